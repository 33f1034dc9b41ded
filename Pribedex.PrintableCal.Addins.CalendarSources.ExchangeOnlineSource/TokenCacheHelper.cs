using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;
using Pribedex.PrintableCal.Common;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    /// <summary>
    /// Keeps the sign-in token cache in a file, so accounts stay signed in between runs. The file is in
    /// the program's local data folder (FileUtils.LocalDataPath) and is encrypted for the current user
    /// (DPAPI; Mono keeps its key under the user's profile).
    /// </summary>
    static class TokenCacheHelper
    {
        private static readonly object FileLock = new object();

        public static string CacheFilePath => Path.Combine(FileUtils.LocalDataPath, "msalcache.bin3");

        public static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        /// <summary>Loads the cache from the file; a missing or unreadable file leaves the cache as it is.</summary>
        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[] state = null;
                try
                {
                    if (File.Exists(CacheFilePath))
                        state = ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
                {
                    state = null;
                }
                args.TokenCache.DeserializeMsalV3(state);
            }
        }

        /// <summary>Writes the cache to the file when a sign-in changed it.</summary>
        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (!args.HasStateChanged)
                return;
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath));
                File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
            }
        }
    }
}
