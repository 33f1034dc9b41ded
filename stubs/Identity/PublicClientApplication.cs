// Stand-in for Microsoft.Identity.Client (MSAL.NET 4.x): the public client application, its builder and
// its token requests. Nothing is asked of an identity platform. The interactive sign-in has no window:
// the account the user picks is the one named by the environment variable MSAL_SIGNIN_ACCOUNT, and when
// that variable is not set no account is picked, so the sign-in ends as a cancelled one does
// (MsalClientException with ErrorCode "authentication_canceled"). A signed-in account gets an opaque
// access token, kept in the user token cache; the cache is serialized through the callbacks set on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    /// <summary>Builds a public client application for an application (client) id.</summary>
    public sealed class PublicClientApplicationBuilder
    {
        private readonly string _clientId;

        private PublicClientApplicationBuilder(string clientId)
        {
            _clientId = clientId;
        }

        public static PublicClientApplicationBuilder Create(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
                throw new ArgumentNullException(nameof(clientId));
            return new PublicClientApplicationBuilder(clientId);
        }

        /// <summary>The authority is not contacted by the stand-in; it is only checked to be an absolute URI.</summary>
        public PublicClientApplicationBuilder WithAuthority(string authorityUri, bool validateAuthority = true)
        {
            if (!Uri.IsWellFormedUriString(authorityUri, UriKind.Absolute))
                throw new ArgumentException("The authority must be an absolute URI.", nameof(authorityUri));
            return this;
        }

        public PublicClientApplicationBuilder WithDefaultRedirectUri()
        {
            return this;
        }

        public IPublicClientApplication Build()
        {
            return new PublicClientApplication();
        }
    }

    public interface IPublicClientApplication
    {
        ITokenCache UserTokenCache { get; }
        Task<IEnumerable<IAccount>> GetAccountsAsync();
        AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
        AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
    }

    internal sealed class PublicClientApplication : IPublicClientApplication
    {
        private readonly TokenCache _cache = new TokenCache();

        public ITokenCache UserTokenCache => _cache;

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            IEnumerable<IAccount> accounts = _cache.Read(entries => entries.Keys.Select(name => (IAccount)new Account(name)).ToList());
            return Task.FromResult(accounts);
        }

        public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account)
        {
            return new AcquireTokenSilentParameterBuilder(_cache, account);
        }

        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes)
        {
            return new AcquireTokenInteractiveParameterBuilder(_cache);
        }
    }

    /// <summary>Returns the cached token of an account that has signed in before.</summary>
    public sealed class AcquireTokenSilentParameterBuilder
    {
        private readonly TokenCache _cache;
        private readonly IAccount _account;

        internal AcquireTokenSilentParameterBuilder(TokenCache cache, IAccount account)
        {
            _cache = cache;
            _account = account;
        }

        /// <summary>Throws MsalUiRequiredException when no account is given or the account has no cached token.</summary>
        public Task<AuthenticationResult> ExecuteAsync()
        {
            if (_account == null)
                throw new MsalUiRequiredException("user_null", "No account or login hint was passed to the AcquireTokenSilent call.");
            string token = _cache.Read(entries => entries.TryGetValue(_account.Username, out string value) ? value : null);
            if (token == null)
                throw new MsalUiRequiredException("no_tokens_found", "No token found for the account " + _account.Username + ".");
            return Task.FromResult(new AuthenticationResult(token));
        }
    }

    /// <summary>Signs in the account picked by the user: the one named by MSAL_SIGNIN_ACCOUNT.</summary>
    public sealed class AcquireTokenInteractiveParameterBuilder
    {
        private const string AccountVariable = "MSAL_SIGNIN_ACCOUNT";

        private readonly TokenCache _cache;

        internal AcquireTokenInteractiveParameterBuilder(TokenCache cache)
        {
            _cache = cache;
        }

        /// <summary>The account offered first; the user still picks the one that signs in.</summary>
        public AcquireTokenInteractiveParameterBuilder WithAccount(IAccount account)
        {
            return this;
        }

        public AcquireTokenInteractiveParameterBuilder WithPrompt(Prompt prompt)
        {
            return this;
        }

        public Task<AuthenticationResult> ExecuteAsync()
        {
            string username = Environment.GetEnvironmentVariable(AccountVariable);
            if (string.IsNullOrWhiteSpace(username))
                throw new MsalClientException("authentication_canceled", "User canceled authentication.");
            username = username.Trim();
            string token = Guid.NewGuid().ToString("N");
            _cache.Write(entries => entries[username] = token);
            return Task.FromResult(new AuthenticationResult(token));
        }
    }

    /// <summary>How the sign-in prompts the user.</summary>
    public struct Prompt
    {
        /// <summary>The user picks an account.</summary>
        public static readonly Prompt SelectAccount = new Prompt();
    }

    public interface IAccount
    {
        string Username { get; }
    }

    internal sealed class Account : IAccount
    {
        public Account(string username)
        {
            Username = username;
        }

        public string Username { get; }
    }

    /// <summary>The outcome of a sign-in: the access token to send as a bearer token.</summary>
    public sealed class AuthenticationResult
    {
        internal AuthenticationResult(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}
