/*
 * Each rule runs against both TalveVia and TalveVia2 through InlineData, with private state read
 * and set by reflection through the Rig helpers. Several tests rewrite or delete served files
 * while the indicator runs, to drive its error and retry paths. The trim and price-format tests
 * call private methods on an indicator that is never attached or started.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;
using static RalveLix.Tests.Rig;

namespace RalveLix.Tests
{
    /// <summary>
    /// The rules and error paths that both indicators' jobs rest on.
    /// </summary>
    public class RulesTests
    {
        private static (double Strike, double Value)[] Profile(Indicator indicator)
        {
            // Each profileData item is read as a (Strike, Value) pair of doubles, keeping the list
            // order.
            return Get<IList>(indicator, "profileData").Cast<object>()
                .Select(s => ((double)s.GetType().GetProperty("Strike").GetValue(s), (double)s.GetType().GetProperty("Value").GetValue(s)))
                .ToArray();
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void Numbers_as_text_are_read_and_short_rows_skipped(Type type)
        {
            using var rig = new Rig();
            rig.Write("spx/classic/zero", "{\"zero_gamma\": \"5 985,5\", \"strikes\": ["
                + "[\"6 020\", \"1,234.5\", 0], [\"5\u00A0990\", \"12,5\", 0], [\"6000\", \"n/a\", 0], [6010], \"6030\"]}");
            var t = rig.StartOk((Indicator)Activator.CreateInstance(type));
            Assert.Equal(new[] { (6020.0, 1234.5), (5990.0, 12.5), (6000.0, 0.0) }, Profile(t));
            Assert.Equal(5985.5, Get<double>(t, "profileZeroGamma"));
        }

        [Fact]
        public void Greek_rows_shorter_than_four_items_are_skipped()
        {
            using var rig = new Rig();
            // The state path answers 403 unless the key is granted State first.
            rig.Server.GrantState(Key);
            // The three-item row is dropped. The other row's value comes from its fourth item,
            // "2,5", giving 2.5, and its extra fifth item is ignored.
            rig.Write("spx/state/gamma_zero", "{\"mini_contracts\": [[6000, 0, 0], [6010, 0, 0, \"2,5\", [1]]]}");
            var t = rig.StartOk<TalveVia>(i => i.Model = "StateGammaZero");
            Assert.Equal(new[] { (6010.0, 2.5) }, Profile(t));
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void An_http_error_on_the_profile_is_reported_and_keeps_the_last_profile(Type type)
        {
            using var rig = new Rig();
            var t = rig.StartOk((Indicator)Activator.CreateInstance(type));
            // Deleting the file makes the server answer 404. The bar at 6020 must still be painted
            // from the profile loaded before.
            File.Delete(Path.Combine(rig.Data, "spx/classic/zero.json"));
            WaitFor(() => !Get<bool>(t, "isProcessing") && Status(t).StartsWith("HTTP 404"), () => Status(t));
            using var bitmap = Paint(t);
            AssertPixel(bitmap, 987, Y(t, 6020), Over(Get<Color>(t, "PositiveColor"), 180));
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void History_that_is_empty_or_not_an_array_is_retried(Type type)
        {
            using var rig = new Rig();
            const string hist = "hist/spx/classic/gex_full/majors/7";
            // "[]" must give "Hist: 0 rows yet" and an object must give "Hist error (will retry)",
            // neither setting historyFetched. Before each new file, _lastHistAttemptUtc is set to
            // DateTime.MinValue so the next attempt is not held back.
            rig.Write(hist, "[]");
            var t = rig.Start((Indicator)Activator.CreateInstance(type));
            WaitFor(() => Get<string>(t, "historyStatus").StartsWith("Hist: 0 rows yet"), () => Get<string>(t, "historyStatus"));
            Assert.False(Get<bool>(t, "historyFetched"));

            rig.Write(hist, "{\"error\": \"busy\"}");
            Set(t, "_lastHistAttemptUtc", DateTime.MinValue);
            WaitFor(() => Get<string>(t, "historyStatus").StartsWith("Hist error (will retry)"), () => Get<string>(t, "historyStatus"));
            Assert.False(Get<bool>(t, "historyFetched"));

            rig.WriteHistory(6070, 5930, 6080);
            Set(t, "_lastHistAttemptUtc", DateTime.MinValue);
            WaitFor(() => Get<bool>(t, "historyFetched"), () => Get<string>(t, "historyStatus"));
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void History_ticks_are_drawn_from_the_window_left_edge(Type type)
        {
            using var rig = new Rig();
            rig.WriteHistory(6070, 5930, 6080);
            var t = rig.Start((Indicator)Activator.CreateInstance(type));
            WaitFor(() => Get<bool>(t, "historyFetched"), () => Get<string>(t, "historyStatus"));
            // The chart starts at the first session tick, which then lies at x = 0.
            var history = Get<IList>(t, "historyMajors");
            var first = (DateTime)history[0].GetType().GetProperty("TimeUtc").GetValue(history[0]);
            // Attaching a new chart that spans one day replaces the rig's chart as CurrentChart;
            // more than 10 matching pixels on the 6070 row count as drawn ticks.
            new PriceChart(1000, 700, 5900, 6100, first, first.AddDays(1)).Attach(t);
            using var bitmap = Paint(t);
            Color tick = Over(Get<Color>(t, "HistCallGammaColor"), 180);
            Assert.True(Count(bitmap, new Rectangle(0, Y(t, 6070), 1000, 1), tick) > 10);
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void Live_history_is_trimmed_oldest_first_and_keeps_the_session(Type type)
        {
            // The indicator is only constructed: one non-live point and 20002 live points make
            // 20003. After trimming, 20001 remain: the non-live point stays first and live minutes
            // 1 and 2 are dropped, so minute 3 comes second.
            var t = Activator.CreateInstance(type);
            Type pointType = type.GetNestedType("HistoryMajorPoint", BindingFlags.NonPublic);
            var start = new DateTime(2026, 12, 14, 14, 30, 0, DateTimeKind.Utc);
            object Point(bool live, int minute)
            {
                object p = Activator.CreateInstance(pointType, true);
                pointType.GetProperty("IsLive").SetValue(p, live);
                pointType.GetProperty("TimeUtc").SetValue(p, start.AddMinutes(minute));
                return p;
            }
            var history = Get<IList>(t, "historyMajors");
            history.Add(Point(false, 0));
            for (int minute = 1; minute <= 20002; minute++)
                history.Add(Point(true, minute));

            Call(t, "TrimHistoryMajors");

            Assert.Equal(20001, history.Count);
            Assert.False((bool)pointType.GetProperty("IsLive").GetValue(history[0]));
            Assert.Equal(start.AddMinutes(3), pointType.GetProperty("TimeUtc").GetValue(history[1]));
        }

        [Theory]
        [InlineData(typeof(TalveVia))]
        [InlineData(typeof(TalveVia2))]
        public void Price_decimals_are_clamped_to_zero_through_ten(Type type)
        {
            var t = Activator.CreateInstance(type);
            // Worked clamps: 3 decimals gives "6020.125", 15 is held to 10 giving
            // "6020.1254000000", and -1 is held to 0 giving "6020".
            string Format(int decimals)
            {
                Set(t, "PriceDecimals", decimals);
                return (string)Call(t, "FormatPrice", 6020.1254);
            }
            Assert.Equal("6020.125", Format(3));
            Assert.Equal("6020.1254000000", Format(15));
            Assert.Equal("6020", Format(-1));
        }

        [Fact]
        public void Panels_are_placed_in_their_corner_and_kept_inside_the_window()
        {
            using var rig = new Rig();
            var t = rig.StartOk<TalveVia>();
            // The panel fill is Black at alpha 170 over the background. In the 1000x700 chart each
            // corner is probed 12 px from its edges, and the default lands bottom-left. "Middle"
            // falls back to where TopLeft goes. Offsets of 5000 are pulled back until the panel
            // covers (2,2).
            void AssertPanelAt(int x, int y)
            {
                using var bitmap = Paint(t);
                AssertPixel(bitmap, x, y, Over(Color.Black, 170));
            }

            AssertPanelAt(12, 688);
            t.StatusCorner = "TopLeft";
            AssertPanelAt(12, 12);
            t.StatusCorner = "TopRight";
            AssertPanelAt(988, 12);
            t.StatusCorner = "BottomRight";
            AssertPanelAt(988, 688);
            t.StatusCorner = "Middle";
            AssertPanelAt(12, 12);
            t.StatusCorner = "BottomRight";
            t.StatusOffsetX = 5000;
            t.StatusOffsetY = 5000;
            AssertPanelAt(2, 2);
        }
    }
}
