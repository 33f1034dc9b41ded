// Stand-in for the update server (UPDATE_SERVER_URL): it reports the version a test sets, as the
// text file next to the setup, and has no setup to download.
namespace LicenseServer
{
    public sealed class LocalUpdateServer : LocalHttpServer
    {
        /// <summary>The version offered, e.g. "2.1.0.0".</summary>
        public string Version { get; set; } = "1.0.0.0";

        protected override (int Status, string Text) Answer(string method, string path, string query, string body)
        {
            if (method == "GET" && path == "/download/PrintableCal_Version.txt")
                return (200, Version);
            return (404, "Not found");
        }
    }
}
