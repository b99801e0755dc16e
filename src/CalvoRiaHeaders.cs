using System;

namespace RalveLix
{
    /// <summary>
    /// Shared HTTP header constants for all CalvoRia indicators.
    /// UserAgent is built from the loaded Quantower BusinessLayer assembly version
    /// so it always reflects the actual running Quantower version without hardcoding.
    /// </summary>
    internal static class CalvoRiaHeaders
    {
        public const string Version = "2.1";
        public const string Plugin  = "v2.1";

        private static string BuildUserAgent()
        {
            // Any failure falls back to the plain name, so the static initializer never throws and
            // the class stays usable.
            try
            {
                // Pull the version directly from the Quantower BusinessLayer assembly.
                var version = typeof(TradingPlatform.BusinessLayer.Indicator).Assembly.GetName().Version;
                return version != null ? $"Quantower {version}" : "Quantower";
            }
            catch
            {
                return "Quantower";
            }
        }

        // Computed once at static init. Reflects the actual running Quantower version.
        public static readonly string UserAgent = BuildUserAgent();

        /// <summary>
        /// The environment variable CALVORIA_API_HOST (such as http://127.0.0.1:5057), when set,
        /// replaces the scheme and host of a service URL. Unset, the URL stays as written.
        /// </summary>
        public static string ApiUrl(string url)
        {
            string host = Environment.GetEnvironmentVariable("CALVORIA_API_HOST");
            if (string.IsNullOrWhiteSpace(host)) return url;
            return host.Trim().TrimEnd('/') + url.Substring(url.IndexOf('/', url.IndexOf("://") + 3));
        }
    }
}
