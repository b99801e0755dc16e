/*
 * Each rig copies the sample data into a fresh temp folder, serves it with a GexApiServer on a
 * free loopback port, and sets CALVORIA_API_HOST to that server before any indicator starts. Start
 * attaches an indicator to a chart and calls Init, and StartOk also waits for an "OK" status.
 * Dispose clears and disposes every started indicator, closes the server, unsets the variable and
 * deletes the copy. The static helpers reach private members by reflection, poll conditions with a
 * deadline, and compare painted pixels with colours blended over the chart background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using GexApi;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;

// The indicators read CALVORIA_API_HOST, which each rig points at its own data service.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveLix.Tests
{
    /// <summary>
    /// A data service on a copy of the sample data, and charts that drive indicators against it
    /// the way the example host does.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const string Key = "demo-classic-key";
        /// <summary>
        /// The GUID in "N" format gives each rig its own folder, so rigs never read each other's
        /// files.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "ralvelix-" + Guid.NewGuid().ToString("N"));
        public readonly GexApiServer Server;
        /// <summary>
        /// This list holds every indicator passed to Start, so Dispose can clean it up.
        /// </summary>
        private readonly List<Indicator> started = new List<Indicator>();

        public Rig(string keysJson = null)
        {
            // A keysJson argument overwrites the copied keys.json before the server reads it in
            // its constructor.
            CopyFolder(Path.Combine(RepoRoot(), "stubs", "GexApi", "sample"), Data);
            if (keysJson != null) Write("keys", keysJson);
            // Port 0 makes the system pick a free port; the probe is stopped so the server can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new GexApiServer(Data, port);
            Server.Start();
            Environment.SetEnvironmentVariable("CALVORIA_API_HOST", Server.Url);
        }

        /// <summary>
        /// Writes [data]/[path].json.
        /// </summary>
        public void Write(string path, string json)
        {
            string file = Path.Combine(Data, path + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }

        /// <summary>
        /// A 1000x700 chart over 5900..6100 and five days either side of now, with the indicator
        /// on the sample key, refreshing every second.
        /// </summary>
        public T Start<T>(Action<T> setup = null) where T : Indicator, new() => Start(new T(), setup);

        /// <summary>
        /// ApiKey and RefreshInterval are set before setup runs, so setup can override them. The
        /// indicator joins started before Init, so Dispose still clears it if Init throws.
        /// </summary>
        public T Start<T>(T indicator, Action<T> setup = null) where T : Indicator
        {
            Set(indicator, "ApiKey", Key);
            Set(indicator, "RefreshInterval", 1);
            setup?.Invoke(indicator);
            DateTime now = DateTime.UtcNow;
            new PriceChart(1000, 700, 5900, 6100, now.AddDays(-5), now.AddDays(5)).Attach(indicator);
            started.Add(indicator);
            indicator.Init();
            return indicator;
        }

        public T StartOk<T>(Action<T> setup = null) where T : Indicator, new() => StartOk(new T(), setup);

        public T StartOk<T>(T indicator, Action<T> setup = null) where T : Indicator
        {
            // StartOk waits up to the 10-second default; on timeout the assert message carries the
            // last status.
            Start(indicator, setup);
            WaitFor(() => Status(indicator).StartsWith("OK"), () => "status: " + Status(indicator));
            return indicator;
        }

        /// <summary>
        /// History rows every minute of the last four days, so every session window holds some.
        /// </summary>
        public void WriteHistory(double callGamma, double putGamma, double zeroGamma)
        {
            // There are 4*24*60 = 5760 rows a minute apart, from now-345600 to now-60 seconds, all
            // with the same three values.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var rows = Enumerable.Range(0, 4 * 24 * 60).Select(m =>
                $"{{\"timestamp\": {now - 4 * 86400 + m * 60}, \"major_call_gamma\": {callGamma}, \"major_put_gamma\": {putGamma}, \"zero_gamma\": {zeroGamma}}}");
            Write("hist/spx/classic/gex_full/majors/7", "[" + string.Join(",", rows) + "]");
        }

        public void Dispose()
        {
            // Indicators are cleared before the server closes. A delete that fails with
            // IOException is ignored, leaving the temp folder behind.
            foreach (var indicator in started)
            {
                indicator.Clear();
                indicator.Dispose();
            }
            Server.Dispose();
            Environment.SetEnvironmentVariable("CALVORIA_API_HOST", null);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        // ---- Reading the indicator ----

        public static T Get<T>(object owner, string field)
        {
            // Fields are looked up on the runtime type, public or not; a name that is not found
            // gives a null FieldInfo and a NullReferenceException.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }

        public static void Set(object owner, string field, object value)
        {
            owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(owner, value);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            // Only non-public methods match, static or instance. An overloaded name throws
            // AmbiguousMatchException.
            return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(owner, args);
        }

        public static string Status(object indicator) => Get<string>(indicator, "status");

        /// <summary>
        /// Waits for a refresh that starts after this call and finishes.
        /// </summary>
        public static void WaitRefresh(object indicator)
        {
            // Two changes of lastUpdate are awaited. The first may end a refresh already running
            // at the call; the second must come from one that started afterwards.
            for (int i = 0; i < 2; i++)
            {
                DateTime last = Get<DateTime>(indicator, "lastUpdate");
                WaitFor(() => Get<DateTime>(indicator, "lastUpdate") != last, () => "no refresh, status: " + Status(indicator));
            }
        }

        /// <summary>
        /// The condition is polled every 50 ms and then checked once more for the assert, so a
        /// condition met right at the deadline still passes.
        /// </summary>
        public static void WaitFor(Func<bool> condition, Func<string> what, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            Assert.True(condition(), what());
        }

        // ---- Reading the painted chart ----

        public static Bitmap Paint(Indicator indicator) => indicator.CurrentChart.Paint();

        public static int Y(Indicator indicator, double price) => (int)indicator.CurrentChart.MainWindow.GetChartY(price);

        public static int X(Indicator indicator, DateTime time) => (int)indicator.CurrentChart.MainWindow.GetChartX(time);

        /// <summary>
        /// The colour painted with the given alpha over the chart's background.
        /// </summary>
        public static Color Over(Color color, int alpha)
        {
            // Blending is integer per channel: 255 at alpha 180 over background 40 gives
            // (45900+3000)/255 = 191.
            int Mix(int c, int b) => (c * alpha + b * (255 - alpha)) / 255;
            Color bg = PriceChart.Background;
            return Color.FromArgb(Mix(color.R, bg.R), Mix(color.G, bg.G), Mix(color.B, bg.B));
        }

        public static bool Near(Color a, Color b, int tolerance = 4)
        {
            // Only R, G and B are compared; alpha is ignored.
            return Math.Abs(a.R - b.R) <= tolerance && Math.Abs(a.G - b.G) <= tolerance && Math.Abs(a.B - b.B) <= tolerance;
        }

        public static void AssertPixel(Bitmap bitmap, int x, int y, Color expected)
        {
            Color actual = bitmap.GetPixel(x, y);
            Assert.True(Near(actual, expected), $"pixel ({x},{y}) is {actual}, expected {expected}");
        }

        public static int Count(Bitmap bitmap, Rectangle area, Color color, int tolerance = 4)
        {
            // The area is clipped to the bitmap, so rectangles running past its edges are allowed.
            area.Intersect(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            int count = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (Near(bitmap.GetPixel(x, y), color, tolerance)) count++;
            return count;
        }

        /// <summary>
        /// Pixels of a full-width level line at the price.
        /// </summary>
        public static int LinePixels(Bitmap bitmap, Indicator indicator, double price, Color color)
        {
            // Only the single pixel row at the price's truncated Y counts, and only exact colour
            // matches (tolerance 0).
            return Count(bitmap, new Rectangle(0, Y(indicator, price), bitmap.Width, 1), color, 0);
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The search climbs from the test binary folder to the first folder holding
            // RalveLix.slnx; reaching the root makes dir null and throws.
            while (!File.Exists(Path.Combine(dir.FullName, "RalveLix.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static void CopyFolder(string from, string to)
        {
            // Relative paths are kept. File.Copy does not overwrite, which works because the
            // target folder is new.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
