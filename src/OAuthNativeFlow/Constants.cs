/*
 * Holds the settings for signing in with Google or Facebook through OAuth: client IDs and redirect
 * addresses for iOS and Android, the requested scope, and the authorize, token and user-info
 * endpoints. The fields are static but neither const nor readonly, so any code can reassign them
 * at run time.
 */
namespace OAuthNativeFlow
{
    public static class Constants
    {
        public static string AppName = "EvraLor";

        // Google: https://console.developers.google.com
        public static string GoogleiOSClientId = "YOUR_GOOGLE_IOS_CLIENT_ID";
        public static string GoogleAndroidClientId = "YOUR_GOOGLE_ANDROID_CLIENT_ID";
        /// <summary>
        /// Only the email scope is requested from Google, so the sign-in grants access to the
        /// account's email address and nothing wider.
        /// </summary>
        public static string GoogleScope = "https://www.googleapis.com/auth/userinfo.email";
        public static string GoogleAuthorizeUrl = "https://accounts.google.com/o/oauth2/auth";
        public static string GoogleAccessTokenUrl = "https://www.googleapis.com/oauth2/v4/token";
        public static string GoogleUserInfoUrl = "https://www.googleapis.com/oauth2/v2/userinfo";
        /// <summary>
        /// Each platform has its own redirect, and each must match the client ID used on that
        /// platform.
        /// </summary>
        public static string GoogleiOSRedirectUrl = "com.googleusercontent.apps.your-google-ios-client-id:/oauth2redirect";
        public static string GoogleAndroidRedirectUrl = "com.googleusercontent.apps.your-google-android-client-id:/oauth2redirect";

        // Facebook: https://developers.facebook.com
        public static string FacebookiOSClientId = "YOUR_FACEBOOK_APP_ID";
        public static string FacebookAndroidClientId = "YOUR_FACEBOOK_APP_ID";
        public static string FacebookScope = "email";
        public static string FacebookAuthorizeUrl = "https://www.facebook.com/dialog/oauth/";
        /// <summary>
        /// For Facebook the token field holds the same address as both redirect fields.
        /// </summary>
        public static string FacebookAccessTokenUrl = "https://www.facebook.com/connect/login_success.html";
        public static string FacebookiOSRedirectUrl = "https://www.facebook.com/connect/login_success.html";
        public static string FacebookAndroidRedirectUrl = "https://www.facebook.com/connect/login_success.html";
    }
}
