using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    /// <summary>
    /// Gives Graph's requests the access token of one sign-in. It does not renew the token, so a
    /// client built on it stops working once the token expires.
    /// </summary>
    class TokenProvider : IAccessTokenProvider
    {
        private readonly AuthenticationResult _authResult;

        public TokenProvider(AuthenticationResult authResult)
        {
            _authResult = authResult ?? throw new ArgumentNullException(nameof(authResult));
        }

        /// <summary>No host list: the token goes with every request the Graph client makes.</summary>
        public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_authResult.AccessToken);
        }
    }
}
