// Stand-in for the gamma-exposure data service that the CalvoRia indicators poll: an
// HttpListener on 127.0.0.1 that answers from the JSON files of a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GexApi
{
    public class GexApiServer : IDisposable
    {
        private readonly string dataFolder;
        private readonly Dictionary<string, string> keys;
        private readonly HashSet<string> stateKeys = new HashSet<string>();
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// keys.json maps each API key to "classic" or "scoped".
        /// </summary>
        public GexApiServer(string dataFolder, int port)
        {
            this.dataFolder = dataFolder;
            keys = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dataFolder, "keys.json")));
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>
        /// Lifts a classic key to the paid State tier.
        /// </summary>
        public void GrantState(string key)
        {
            lock (stateKeys) stateKeys.Add(key);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            int code;
            string body;
            try
            {
                (code, body) = Answer(context.Request);
            }
            catch (Exception ex)
            {
                (code, body) = (500, Error(ex.Message));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.Trim('/');
            bool whoami = path == "whoami";
            string scheme = whoami ? "Bearer " : "Basic ";
            string authorization = request.Headers["Authorization"] ?? "";
            string key = authorization.StartsWith(scheme) ? authorization.Substring(scheme.Length).Trim() : "";
            if (!keys.TryGetValue(key, out string kind))
                return (401, Error("invalid API key"));
            if (kind == "scoped")
                return (403, Error("this API key is scoped to another integration"));

            bool state;
            lock (stateKeys) state = stateKeys.Contains(key);
            if (!state && path.Split('/').Contains("state"))
                return (403, Error("this API key does not have access to the state package"));

            if (whoami)
                return (200, new JObject { ["entitlements"] = new JObject { ["calvoria"] = new JObject { ["level"] = state ? "state" : "classic" } } }.ToString());
            if (path == "v2/futures/conversion" && request.HttpMethod == "GET")
                return Conversion(request.QueryString["ticker"], request.QueryString["future"], request.QueryString["model"]);
            const string dataPrefix = "v2/quantower/";
            if (path.StartsWith(dataPrefix) && request.HttpMethod == "POST")
            {
                string requestBody;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    requestBody = reader.ReadToEnd();
                return DataFile(path.Substring(dataPrefix.Length), requestBody);
            }
            return (404, Error("no such endpoint"));
        }

        /// <summary>
        /// Serves [data folder]/[path].json. Under hist/ only the rows whose timestamp lies within
        /// the request's start..end are returned.
        /// </summary>
        private (int, string) DataFile(string path, string requestBody)
        {
            string file = Path.Combine(dataFolder, path + ".json");
            if (!File.Exists(file))
                return (404, Error("no data for " + path));
            string text = File.ReadAllText(file);
            if (!path.StartsWith("hist/") || !(JToken.Parse(text) is JArray rows))
                return (200, text);

            var range = JObject.Parse(requestBody);
            long start = range["start"].Value<long>();
            long end = range["end"].Value<long>();
            var inRange = rows.Where(row => row["timestamp"] != null
                && row["timestamp"].Value<long>() >= start && row["timestamp"].Value<long>() <= end);
            return (200, new JArray(inRange).ToString());
        }

        /// <summary>
        /// additive: multiplier 1, additive = future - index. affine: multiplier = future / index,
        /// additive 0. Prices come from prices.json.
        /// </summary>
        private (int, string) Conversion(string ticker, string future, string model)
        {
            var prices = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(Path.Combine(dataFolder, "prices.json")));
            if (ticker == null || future == null || !prices.TryGetValue(ticker, out double index) || !prices.TryGetValue(future, out double futurePrice))
                return (404, Error($"no price for {ticker} or {future}"));
            double multiplier, additive;
            if (model == "additive")
                (multiplier, additive) = (1, futurePrice - index);
            else if (model == "affine")
                (multiplier, additive) = (futurePrice / index, 0);
            else
                return (400, Error("unknown model " + model));
            return (200, new JObject { ["multiplier"] = multiplier, ["additive"] = additive, ["future_contract"] = future }.ToString());
        }

        private static string Error(string message)
        {
            return new JObject { ["error"] = message }.ToString();
        }
    }
}
