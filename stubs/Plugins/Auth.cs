// Stand-in for Xamarin.Auth (not served by NuGet here), a sign-in service. The presenter stands in
// for the provider's sign-in screen: it signs in the phone's own account (PHONE_ACCOUNT, by default
// owner@phone.example), asks the provider's authorize address for a token through the network, and
// completes the authenticator with an Account holding that access_token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public delegate Task<string> GetUsernameAsyncFunc(IDictionary<string, string> accountProperties);

    public class Account
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Accounts live in a static in-memory dictionary and are lost when the process ends, unlike
    /// Xamarin.Auth, which saves them in the platform's secure store.
    /// </summary>
    public class AccountStore
    {
        static readonly Dictionary<string, List<Account>> accounts = new Dictionary<string, List<Account>>();

        public static AccountStore Create() => new AccountStore();

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            lock (accounts) return accounts.TryGetValue(serviceId, out var list) ? list.ToList() : new List<Account>();
        }

        public Task SaveAsync(Account account, string serviceId)
        {
            lock (accounts)
            {
                if (!accounts.TryGetValue(serviceId, out var list))
                    accounts[serviceId] = list = new List<Account>();
                list.Remove(account);
                list.Add(account);
            }
            return Task.CompletedTask;
        }

        public void Delete(Account account, string serviceId)
        {
            lock (accounts)
            {
                if (accounts.TryGetValue(serviceId, out var list))
                    list.Remove(account);
            }
        }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account) => Account = account;
        public Account Account { get; }
        public bool IsAuthenticated => Account != null;
    }

    /// <summary>
    /// Carries no Message or Exception here, unlike Xamarin.Auth's error arguments.
    /// </summary>
    public class AuthenticatorErrorEventArgs : EventArgs
    {
    }

    public class OAuth2Authenticator
    {
        /// <summary>
        /// The scope, getUsernameAsync and isUsingNativeUI are ignored here. The second constructor
        /// also drops the client secret and the access token address, so no scope is sent and no
        /// code is exchanged for a token.
        /// </summary>
        public OAuth2Authenticator(string clientId, string scope, Uri authorizeUrl, Uri redirectUrl, GetUsernameAsyncFunc getUsernameAsync = null, bool isUsingNativeUI = false)
        {
            ClientId = clientId;
            AuthorizeUrl = authorizeUrl;
            RedirectUrl = redirectUrl;
        }

        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, GetUsernameAsyncFunc getUsernameAsync = null, bool isUsingNativeUI = false)
            : this(clientId, scope, authorizeUrl, redirectUrl, getUsernameAsync, isUsingNativeUI)
        {
        }

        public string ClientId { get; }
        public Uri AuthorizeUrl { get; }
        public Uri RedirectUrl { get; }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;
        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        internal void OnSucceeded(Account account) => Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));
        internal void OnError() => Error?.Invoke(this, new AuthenticatorErrorEventArgs());
    }

    public class Response
    {
        readonly HttpResponseMessage message;

        internal Response(HttpResponseMessage message) => this.message = message;

        public Task<string> GetResponseTextAsync() => message.Content.ReadAsStringAsync();
    }

    public class OAuth2Request
    {
        static readonly HttpClient client = new HttpClient();
        readonly string method;
        readonly Uri url;
        readonly Account account;

        /// <summary>
        /// The parameters are ignored, so none of them reach the request, unlike Xamarin.Auth.
        /// </summary>
        public OAuth2Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
        {
            this.method = method;
            this.url = url;
            this.account = account;
        }

        public async Task<Response> GetResponseAsync()
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (account != null && account.Properties.TryGetValue("access_token", out var token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return new Response(await client.SendAsync(request));
        }
    }
}

namespace Xamarin.Auth.Presenters
{
    public class OAuthLoginPresenter
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public async void Login(OAuth2Authenticator authenticator)
        {
            try
            {
                var email = Environment.GetEnvironmentVariable("PHONE_ACCOUNT") ?? "owner@phone.example";
                var address = $"{authenticator.AuthorizeUrl}?client_id={Uri.EscapeDataString(authenticator.ClientId ?? "")}"
                    + $"&redirect_uri={Uri.EscapeDataString(authenticator.RedirectUrl.ToString())}&response_type=token&login_hint={Uri.EscapeDataString(email)}";
                Console.WriteLine($"[sign-in] {authenticator.AuthorizeUrl.Host}: signing in as {email}");
                var response = await client.GetAsync(address);
                var location = response.Headers.Location?.ToString() ?? "";
                var fragment = location.Contains("#") ? location.Substring(location.IndexOf('#') + 1) : "";
                var values = fragment.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                if (response.StatusCode != HttpStatusCode.Found || !values.ContainsKey("access_token"))
                {
                    authenticator.OnError();
                    return;
                }
                var account = new Account();
                foreach (var value in values)
                    account.Properties[value.Key] = value.Value;
                authenticator.OnSucceeded(account);
            }
            catch (Exception)
            {
                authenticator.OnError();
            }
        }
    }
}
