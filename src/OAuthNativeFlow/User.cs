using Newtonsoft.Json;
using Xamarin.Auth;

namespace OAuthNativeFlow
{
    /// <summary>
    /// Google's user info; only the email is read.
    /// </summary>
    public class User
    {
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    /// <summary>
    /// Facebook's answer to me?fields=email.
    /// </summary>
    public class FacebookEmail
    {
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    /// <summary>
    /// Keeps the authenticator reachable while the provider's sign-in screen has control.
    /// </summary>
    public static class AuthenticationState
    {
        public static OAuth2Authenticator Authenticator;
    }
}
