using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Data;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Web requests to the program's services, with JSON bodies, through the proxy of the settings.
    /// Each service is reached at the address written in the code, unless its environment variable
    /// gives another base address (scheme, host and port, e.g. "http://127.0.0.1:5000/"), to which
    /// the path and query are then appended.
    /// </summary>
    public static class WebUtils
    {
        /// <summary>Each service's environment variable and the addresses the code writes for it.</summary>
        private static readonly (string Variable, string[] Addresses)[] Services =
        {
            ("LICENSE_SERVER_URL", new[] { "https://licensing.vendor.example", "https://licensing.calendar-vendor.example" }),
            ("STORE_URL", new[] { "https://store.vendor.example" }),
            ("UPDATE_SERVER_URL", new[] { "https://www.setup-downloads.example" })
        };

        private static readonly DataContractJsonSerializerSettings JsonSettings = new DataContractJsonSerializerSettings
        {
            DateTimeFormat = new DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture) { DateTimeStyles = DateTimeStyles.RoundtripKind }
        };

        /// <summary>GETs the address and reads the JSON answer; throws a WebException when the server fails or refuses.</summary>
        public static T PerformWebRequest<T>(string url)
        {
            return FromJson<T>(Send(url));
        }

        public static async Task<T> PerformWebRequestAsync<T>(string url)
        {
            return FromJson<T>(await SendAsync(url).ConfigureAwait(false));
        }

        /// <summary>
        /// Makes the settings' proxy the one every request uses: none when the settings have no
        /// proxy, the system's, or the given server with its credentials.
        /// </summary>
        public static void UpdateDefaultWebProxy(ProgramSettings settings)
        {
            var proxySettings = settings.ProxySettings;
            if (proxySettings == null)
            {
                WebRequest.DefaultWebProxy = null;
            }
            else if (proxySettings.UseInternetExplorer)
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                WebRequest.DefaultWebProxy = proxy;
            }
            else
            {
                var proxy = new WebProxy(new UriBuilder(proxySettings.ProxyServer) { Port = proxySettings.ProxyPort }.Uri, true);
                if (proxySettings.RequiresAuthentication)
                {
                    string password = string.IsNullOrEmpty(proxySettings.EncryptedPassword) ? "" : Security.ToInsecureString(Security.DecryptString(proxySettings.EncryptedPassword));
                    proxy.Credentials = new NetworkCredential(proxySettings.Username, password, proxySettings.Domain);
                }

                WebRequest.DefaultWebProxy = proxy;
            }
        }

        /// <summary>The address to use for one the code writes: the same, or on its service's configured base address.</summary>
        internal static Uri MapAddress(Uri address)
        {
            foreach (var service in Services)
            {
                string configured = Environment.GetEnvironmentVariable(service.Variable);
                if (string.IsNullOrEmpty(configured)) continue;
                foreach (string real in service.Addresses)
                {
                    if (Uri.Compare(address, new Uri(real), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                        return new Uri(configured.TrimEnd('/') + address.PathAndQuery);
                }
            }

            return address;
        }

        /// <summary>
        /// GETs the address, or POSTs the body as JSON, and returns the answer's text. When the server
        /// answers with an error, throws a WebException (ProtocolError) whose message is the text it sent.
        /// </summary>
        internal static async Task<string> SendAsync(string url, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(MapAddress(new Uri(url)));
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] content = Encoding.UTF8.GetBytes(ToJson(body));
                using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    await stream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
            }

            try
            {
                using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                    return ReadText(response);
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError && e.Response != null)
            {
                string reason;
                using (e.Response) reason = ReadText(e.Response);
                throw new WebException(string.IsNullOrWhiteSpace(reason) ? e.Message : reason, e, WebExceptionStatus.ProtocolError, null);
            }
        }

        /// <summary>SendAsync, waited for; it never needs the caller's thread, so this can't deadlock on a UI thread.</summary>
        internal static string Send(string url, object body = null)
        {
            return SendAsync(url, body).GetAwaiter().GetResult();
        }

        internal static string ToJson(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), JsonSettings).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal static T FromJson<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T), JsonSettings).ReadObject(stream);
        }

        private static string ReadText(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
