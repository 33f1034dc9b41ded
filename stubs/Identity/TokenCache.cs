// Stand-in for Microsoft.Identity.Client (MSAL.NET 4.x): the user token cache and its serialization
// callbacks. The cache maps each signed-in account's user name to its access token. Before each read or
// write the before-access callback may load it (DeserializeMsalV3); after a write the after-access
// callback is told that its state changed and may store it (SerializeMsalV3).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Identity.Client
{
    public delegate void TokenCacheCallback(TokenCacheNotificationArgs args);

    public interface ITokenCache
    {
        void SetBeforeAccess(TokenCacheCallback beforeAccess);
        void SetAfterAccess(TokenCacheCallback afterAccess);
    }

    public interface ITokenCacheSerializer
    {
        byte[] SerializeMsalV3();
        void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache = false);
    }

    public sealed class TokenCacheNotificationArgs
    {
        internal TokenCacheNotificationArgs(ITokenCacheSerializer tokenCache, bool hasStateChanged)
        {
            TokenCache = tokenCache;
            HasStateChanged = hasStateChanged;
        }

        public ITokenCacheSerializer TokenCache { get; }
        public bool HasStateChanged { get; }
    }

    internal sealed class TokenCache : ITokenCache, ITokenCacheSerializer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private TokenCacheCallback _beforeAccess;
        private TokenCacheCallback _afterAccess;

        public void SetBeforeAccess(TokenCacheCallback beforeAccess) => _beforeAccess = beforeAccess;
        public void SetAfterAccess(TokenCacheCallback afterAccess) => _afterAccess = afterAccess;

        internal T Read<T>(Func<Dictionary<string, string>, T> read)
        {
            lock (_lock)
            {
                _beforeAccess?.Invoke(new TokenCacheNotificationArgs(this, false));
                T result = read(_tokens);
                _afterAccess?.Invoke(new TokenCacheNotificationArgs(this, false));
                return result;
            }
        }

        internal void Write(Action<Dictionary<string, string>> write)
        {
            lock (_lock)
            {
                _beforeAccess?.Invoke(new TokenCacheNotificationArgs(this, false));
                write(_tokens);
                _afterAccess?.Invoke(new TokenCacheNotificationArgs(this, true));
            }
        }

        /// <summary>One line per account: the user name, a tab, the token.</summary>
        public byte[] SerializeMsalV3()
        {
            var text = new StringBuilder();
            foreach (var entry in _tokens)
                text.Append(entry.Key).Append('\t').Append(entry.Value).Append('\n');
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        /// <summary>Replaces the entries with those of the state; null or empty state leaves them, unless asked to clear.</summary>
        public void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache = false)
        {
            if (shouldClearExistingCache)
                _tokens.Clear();
            if (msalV3State == null || msalV3State.Length == 0)
                return;
            _tokens.Clear();
            using (var reader = new StringReader(Encoding.UTF8.GetString(msalV3State)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                        _tokens[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            }
        }
    }
}
