/*
 * Runs the TalveVia indicator end to end against a Rig. Each test starts one or more instances,
 * waits until their Status text or private fields reach an expected state, then paints them to a
 * bitmap and checks pixel colors on rows and columns taken from prices and times. Instances in one
 * test share the rig and its server, so granting the state tier or writing new data changes what
 * instances started or refreshed afterwards see. Private fields such as timer, lastUpdate and
 * multiplierStatus are read by name through Get, so renaming them in the indicator breaks these
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;
using static RalveLix.Tests.Rig;

namespace RalveLix.Tests
{
    /// <summary>
    /// One test for each job of the 2.1 indicator.
    /// </summary>
    public class TalveViaTests
    {
        /// <summary>
        /// Success color of the status line, counted in StatusArea and in the max-change panel.
        /// </summary>
        private static readonly Color Ok = Color.FromArgb(0, 220, 0);
        /// <summary>
        /// Error color; a status in error must paint pixels of it, and a healthy one must paint
        /// none.
        /// </summary>
        private static readonly Color Err = Color.FromArgb(255, 70, 70);
        /// <summary>
        /// Bitmap region where status lines are counted, so text drawn elsewhere cannot satisfy the
        /// checks.
        /// </summary>
        private static readonly Rectangle StatusArea = new Rectangle(0, 540, 430, 160);

        /// <summary>
        /// Checks a single pixel of a profile bar against the color Over(color, 180) produces
        /// rather than the raw bar color.
        /// </summary>
        private static void AssertBar(Bitmap bitmap, TalveVia t, int x, double price, Color color)
        {
            AssertPixel(bitmap, x, Y(t, price), Over(color, 180));
        }

        [Fact]
        public void Loads_and_refreshes_until_cleared()
        {
            using var rig = new Rig();
            var t = rig.StartOk<TalveVia>();
            // The status prefix carries symbol, model/aggregation and greek, so "Classic/zero GEX"
            // is the default combination.
            Assert.StartsWith("OK SPX Classic/zero GEX", Status(t));
            using (var bitmap = Paint(t))
            {
                // More than 20 Ok pixels and no Err pixels shows the status line is drawn in the
                // success color only.
                Assert.True(Count(bitmap, StatusArea, Ok) > 20);
                Assert.Equal(0, Count(bitmap, StatusArea, Err));
            }

            WaitRefresh(t);
            // RefreshInterval is in seconds: after Update, a value of 2 must reach the timer as
            // 2000 ms.
            t.RefreshInterval = 2;
            t.Update(new UpdateArgs());
            Assert.Equal(2000, Get<System.Timers.Timer>(t, "timer").Interval);

            // After Clear, lastUpdate must stay fixed for 2.5 s, longer than the 2 s interval, so
            // no refresh ran; the 300 ms sleep lets a refresh already in progress finish before
            // the baseline is read.
            t.Clear();
            Thread.Sleep(300);
            DateTime last = Get<DateTime>(t, "lastUpdate");
            Thread.Sleep(2500);
            Assert.Equal(last, Get<DateTime>(t, "lastUpdate"));
        }

        [Fact]
        public void Classic_profile_draws_bars_dots_and_labels_in_each_direction()
        {
            using var rig = new Rig();
            // ShowValues enables the strike label that is checked left of the dots.
            var t = rig.StartOk<TalveVia>(i => i.ShowValues = true);
            using (var bitmap = Paint(t))
            {
                // Left: bars end at the right margin (x 990), by the volume column's sign.
                AssertBar(bitmap, t, 987, 6020, t.PositiveColor);
                // In this data 5970 and 5950 carry negative values, so their bars take
                // NegativeColor.
                AssertBar(bitmap, t, 987, 5970, t.NegativeColor);
                AssertBar(bitmap, t, 987, 5950, t.NegativeColor);
                var row = new Rectangle(770, Y(t, 6020), 220, 1);
                Assert.True(Count(bitmap, row, t.PriorColor1, 0) > 0, "1 min prior dot");
                Assert.True(Count(bitmap, row, t.PriorColor5, 0) > 0, "30 min prior dot");
                Assert.True(Count(bitmap, new Rectangle(600, Y(t, 6020) - 5, 170, 10), Color.White, 60) > 5, "strike label");
            }

            // Right: bars start at the left margin (x 13), and the right-margin pixel of the same
            // row stays background.
            t.ProfileDirection = "Right";
            using (var bitmap = Paint(t))
            {
                AssertBar(bitmap, t, 13, 6020, t.PositiveColor);
                AssertBar(bitmap, t, 13, 5970, t.NegativeColor);
                AssertPixel(bitmap, 987, Y(t, 6020), PriceChart.Background);
            }

            // Split: positive bars go right of x 990 and negative bars left of it, so x 987 on a
            // positive row is empty.
            t.ProfileDirection = "Split";
            using (var bitmap = Paint(t))
            {
                AssertBar(bitmap, t, 993, 6020, t.PositiveColor);
                AssertBar(bitmap, t, 987, 5970, t.NegativeColor);
                AssertPixel(bitmap, 987, Y(t, 6020), PriceChart.Background);
            }

            // Started on the same rig with the OI source; signs differ from the volume profile
            // (5950 positive, 6050 negative) and no 1 min prior dot is drawn.
            var oi = rig.StartOk<TalveVia>(i => i.ClassicGexSource = "OI");
            Assert.Contains("GEX(OI)", Status(oi));
            using (var bitmap = Paint(oi))
            {
                AssertBar(bitmap, oi, 987, 5950, oi.PositiveColor);
                AssertBar(bitmap, oi, 987, 6050, oi.NegativeColor);
                Assert.Equal(0, Count(bitmap, new Rectangle(770, Y(oi, 6020), 220, 1), oi.PriorColor1, 0));
            }
        }

        [Fact]
        public void State_model_needs_the_state_tier()
        {
            using var rig = new Rig();
            // Start rather than StartOk: with a classic-tier key the indicator is expected to fall
            // back, so the test waits until Model reads Classic and the status is OK.
            var classicKey = rig.Start<TalveVia>(i => i.Model = "State");
            WaitFor(() => classicKey.Model == "Classic" && Status(classicKey).StartsWith("OK SPX Classic"), () => Status(classicKey));
            using (var bitmap = Paint(classicKey))
            {
                AssertBar(bitmap, classicKey, 987, 6020, classicKey.PositiveColor);
                // 6015 has no bar in the classic profile, which tells the classic data apart from
                // the state data used below.
                AssertPixel(bitmap, 987, Y(classicKey, 6015), PriceChart.Background);
            }

            // Raises the shared key to the state tier; only instances started after this are
            // checked for state output.
            rig.Server.GrantState(Key);
            // AggregationPeriod "one" shows up in the status as State/one.
            var state = rig.StartOk<TalveVia>(i => { i.Model = "State"; i.AggregationPeriod = "one"; });
            Assert.StartsWith("OK SPX State/one GEX", Status(state));
            using (var bitmap = Paint(state))
            {
                AssertBar(bitmap, state, 987, 6005, state.PositiveColor);
                AssertBar(bitmap, state, 987, 5965, state.NegativeColor);
                AssertPixel(bitmap, 987, Y(state, 6020), PriceChart.Background);
            }
        }

        [Fact]
        public void Gamma_and_delta_profiles_draw_greek_bars_and_majors()
        {
            using var rig = new Rig();
            rig.Server.GrantState(Key);
            var gamma = rig.StartOk<TalveVia>(i =>
            {
                i.Model = "StateGammaZero";
                // Distinct major colors let LinePixels tell each major line apart on its own row.
                i.GreekMajorPositiveColor = Color.Blue;
                i.GreekMajorNegativeColor = Color.Magenta;
                i.MajorLongGammaColor = Color.Gold;
                i.MajorShortGammaColor = Color.Teal;
            });
            Assert.StartsWith("OK SPX State/zero Gamma", Status(gamma));
            using (var bitmap = Paint(gamma))
            {
                AssertBar(bitmap, gamma, 987, 6018, gamma.GreekPositiveColor);
                AssertBar(bitmap, gamma, 987, 5958, gamma.GreekNegativeColor);
                Assert.True(LinePixels(bitmap, gamma, 6018, Color.Blue) > 100, "major_positive");
                Assert.True(LinePixels(bitmap, gamma, 5958, Color.Magenta) > 100, "major_negative");
                Assert.True(LinePixels(bitmap, gamma, 6008, Color.Gold) > 100, "major_long_gamma");
                Assert.True(LinePixels(bitmap, gamma, 5968, Color.Teal) > 100, "major_short_gamma");
                // Zero gamma comes from the state/zero profile (5992), not from the majors (5997).
                Assert.True(LinePixels(bitmap, gamma, 5992, gamma.ZeroGammaColor) > 100, "zero gamma");
                Assert.Equal(0, LinePixels(bitmap, gamma, 5997, gamma.ZeroGammaColor));
            }

            var delta = rig.StartOk<TalveVia>(i => { i.Model = "StateDeltaOne"; i.GreekMajorPositiveColor = Color.Blue; });
            Assert.StartsWith("OK SPX State/one Delta", Status(delta));
            using (var bitmap = Paint(delta))
            {
                AssertBar(bitmap, delta, 987, 6006, delta.GreekPositiveColor);
                AssertBar(bitmap, delta, 987, 5966, delta.GreekNegativeColor);
                Assert.True(LinePixels(bitmap, delta, 6006, Color.Blue) > 100, "major_positive");
            }
        }

        [Fact]
        public void Major_levels_draw_lines_and_labels_apart()
        {
            using var rig = new Rig();
            var t = rig.StartOk<TalveVia>();
            using (var bitmap = Paint(t))
            {
                // Lines must cover more than 200 pixels of their row, more than labels or ticks
                // could.
                Assert.True(LinePixels(bitmap, t, 6030, t.MajorPositiveColor) > 200, "mpos_vol");
                Assert.True(LinePixels(bitmap, t, 5965, t.MajorNegativeColor) > 200, "mneg_vol");
                Assert.True(LinePixels(bitmap, t, 6045, t.MajorPositiveOiColor) > 200, "mpos_oi");
                Assert.True(LinePixels(bitmap, t, 5955, t.MajorNegativeOiColor) > 200, "mneg_oi");
                // The profile's zero gamma (5985) wins over the majors' (5990).
                Assert.True(LinePixels(bitmap, t, 5985, t.ZeroGammaColor) > 200, "zero gamma");
                // The mpos_vol label sits at the left edge, within 6 pixels of its line's row.
                Assert.True(Count(bitmap, new Rectangle(8, Y(t, 6030) - 6, 100, 12), Color.White, 60) > 5, "mpos_vol label");
            }

            // mpos_oi one point above mpos_vol: its label moves down below the other one.
            rig.Write("spx/classic/full/majors", "{\"mpos_vol\": 6030, \"mpos_oi\": 6031}");
            WaitRefresh(t);
            var below = new Rectangle(8, Y(t, 6030) + 10, 100, 16);
            using (var bitmap = Paint(t))
                Assert.True(Count(bitmap, below, Color.White, 60) > 5, "moved label");
            // With overlap avoidance off, nothing is drawn in the area below, so the labels stay
            // on their own rows.
            t.AvoidLabelOverlap = false;
            using (var bitmap = Paint(t))
                Assert.Equal(0, Count(bitmap, below, Color.White, 60));
        }

        [Fact]
        public void History_ticks_show_the_session_then_live_points()
        {
            using var rig = new Rig();
            // History points used below: call gamma 6070, put gamma 5930, zero gamma 6080.
            rig.WriteHistory(6070, 5930, 6080);
            // The mpos_vol major line would sit on the 6030 row that the live tick check reads, so
            // it is switched off.
            var t = rig.StartOk<TalveVia>(i => i.ShowMposVol = false);
            WaitFor(() => Get<bool>(t, "historyFetched"), () => Get<string>(t, "historyStatus"));

            // Session ticks are searched from x 0 to the current time column inclusive.
            int nowX = X(t, DateTime.UtcNow);
            using (var bitmap = Paint(t))
            {
                var session = new Rectangle(0, 0, nowX + 1, 1);
                session.Y = Y(t, 6070);
                Assert.True(Count(bitmap, session, Over(t.HistCallGammaColor, 180)) > 10, "call gamma ticks");
                session.Y = Y(t, 5930);
                Assert.True(Count(bitmap, session, Over(t.HistPutGammaColor, 180)) > 10, "put gamma ticks");
                session.Y = Y(t, 6080);
                Assert.True(Count(bitmap, session, Over(t.HistZeroGammaColor, 180)) > 10, "zero gamma ticks");
            }

            // Live ticks come from the classic/full majors (mpos_vol 6030) at the time of each refresh.
            WaitRefresh(t);
            using (var bitmap = Paint(t))
            {
                // An 8×3 box around the current column and the 6030 row allows for a pixel or so
                // of offset in time and price.
                var live = new Rectangle(nowX - 3, Y(t, 6030) - 1, 8, 3);
                Assert.True(Count(bitmap, live, Over(t.HistCallGammaColor, 180)) > 0, "live tick");
            }
        }

        [Fact]
        public void Futures_conversion_moves_every_drawn_price()
        {
            using var rig = new Rig();
            // From these prices, ES minus SPX is 31.5 and MES divided by SPX is 6060 / 6000 =
            // 1.01, matching the two status strings below.
            rig.Write("prices", "{\"SPX\": 6000, \"ES\": 6031.5, \"MES\": 6060}");

            // A moved profile has its bar and mpos_vol line at the converted price and no mpos_vol
            // line at the raw 6030.
            void AssertMoved(TalveVia t, Func<double, double> convert)
            {
                using var bitmap = Paint(t);
                AssertBar(bitmap, t, 987, convert(6020), t.PositiveColor);
                Assert.True(LinePixels(bitmap, t, convert(6030), t.MajorPositiveColor) > 200, "mpos_vol");
                Assert.Equal(0, LinePixels(bitmap, t, 6030, t.MajorPositiveColor));
            }

            var additive = rig.StartOk<TalveVia>(i => i.FuturesTarget = "ES");
            Assert.Equal("SPX => ES (x1.0000 +31.50)", Get<string>(additive, "multiplierStatus"));
            AssertMoved(additive, p => p + 31.5);

            var affine = rig.StartOk<TalveVia>(i => i.FuturesTarget = "MES");
            Assert.Equal("SPX => MES (x1.0100 +0.00)", Get<string>(affine, "multiplierStatus"));
            AssertMoved(affine, p => p * 1.01);

            // Manual values override the service: 6020 becomes 6020 × 0.5 + 3000 = 6010.
            var manual = rig.StartOk<TalveVia>(i => { i.ManualMultiplier = 0.5; i.ManualPremium = 3000; });
            AssertMoved(manual, p => p * 0.5 + 3000);

            // A future that the service has no price for leaves prices as they are.
            var unknown = rig.StartOk<TalveVia>(i => i.FuturesTarget = "ZZ");
            Assert.Equal("Futures conv. failed HTTP 404", Get<string>(unknown, "multiplierStatus"));
            using (var bitmap = Paint(unknown))
                AssertBar(bitmap, unknown, 987, 6020, unknown.PositiveColor);
        }

        [Fact]
        public void Max_change_table_shows_for_gex_only()
        {
            using var rig = new Rig();
            var panel = new Rectangle(600, 560, 155, 130);
            var gex = rig.StartOk<TalveVia>(i => i.ShowMaxChange = true);
            // The panel is only drawn once maxChangeValue has been fetched, so painting waits for
            // it.
            WaitFor(() => Get<double[]>(gex, "maxChangeValue") != null, () => Status(gex));
            using (var bitmap = Paint(gex))
            {
                // A pixel inside the panel carrying the dark table backdrop.
                AssertPixel(bitmap, 752, 687, Over(Color.Black, 170));
                Assert.True(Count(bitmap, panel, Ok) > 10, "positive changes");
                Assert.True(Count(bitmap, panel, Err) > 10, "negative changes");
            }

            rig.Server.GrantState(Key);
            var gamma = rig.StartOk<TalveVia>(i => { i.ShowMaxChange = true; i.Model = "StateGammaZero"; });
            // For a gamma model the same pixel is plain chart background: the panel is not drawn.
            using (var bitmap = Paint(gamma))
                AssertPixel(bitmap, 752, 687, PriceChart.Background);
        }

        [Fact]
        public void Levels_table_has_an_open_interest_section_for_classic_only()
        {
            using var rig = new Rig();
            // Measures the table by walking down column 753 from y 10 while pixels match the table
            // backdrop; the result is the number of rows walked.
            int TableHeight(TalveVia t)
            {
                using var bitmap = Paint(t);
                int y = 10;
                while (Near(bitmap.GetPixel(753, y), Over(Color.Black, 170))) y++;
                return y - 10;
            }

            var classic = rig.StartOk<TalveVia>(i => i.ShowLevelsTable = true);
            rig.Server.GrantState(Key);
            var state = rig.StartOk<TalveVia>(i => { i.ShowLevelsTable = true; i.Model = "State"; });
            // Both instances run on the same rig after GrantState; the classic table must be over
            // 40 px taller because of its open interest section.
            int classicHeight = TableHeight(classic), stateHeight = TableHeight(state);
            Assert.True(stateHeight > 50, "volume section");
            Assert.True(classicHeight > stateHeight + 40, $"classic {classicHeight}, state {stateHeight}");
        }

        [Fact]
        public void Api_key_and_tier_are_reported()
        {
            // This rig's server knows a classic key and a key scoped to another integration.
            using var rig = new Rig("{\"demo-classic-key\": \"classic\", \"other-app-key\": \"scoped\"}");

            // An empty key is reported as missing rather than being sent to the server.
            var missing = rig.Start<TalveVia>(i => i.ApiKey = "");
            WaitFor(() => Status(missing) == "API key missing", () => Status(missing));

            var invalid = rig.Start<TalveVia>(i => i.ApiKey = "wrong-key");
            WaitFor(() => Status(invalid).StartsWith("Invalid API key (401)"), () => Status(invalid));
            // After 2.2 s the invalid-key status must still be there, and it must be drawn in the
            // error color.
            Thread.Sleep(2200);
            Assert.StartsWith("Invalid API key (401)", Status(invalid));
            using (var bitmap = Paint(invalid))
                Assert.True(Count(bitmap, StatusArea, Err) > 20);
            // Changing ApiKey on a running instance must bring it back to OK without starting a
            // new one.
            invalid.ApiKey = Key;
            WaitFor(() => Status(invalid).StartsWith("OK"), () => Status(invalid));

            var scoped = rig.Start<TalveVia>(i => i.ApiKey = "other-app-key");
            // A scoped key gets a 403 whose text also names what the key is scoped to.
            WaitFor(() => Status(scoped).StartsWith("API key not valid for this integration (403)"), () => Status(scoped));
            Assert.Contains("scoped to", Status(scoped));

            var classic = rig.StartOk<TalveVia>();
            // Once the tier is known as Classic, a subscription line is drawn in StatusArea in its
            // own light blue.
            WaitFor(() => Get<string>(classic, "_keyTier") == "Classic", () => "tier: " + Get<string>(classic, "_keyTier"));
            using (var bitmap = Paint(classic))
                Assert.True(Count(bitmap, StatusArea, Color.FromArgb(170, 200, 255)) > 10, "subscription level line");
        }

        [Fact]
        public void Settings_dialog_has_sections_and_visibility_relations()
        {
            // Settings are read from a bare instance, with no rig and no start.
            IList<SettingItem> settings = new TalveVia().Settings;
            Assert.Equal("Connection", settings.Single(s => s.Name == "API Key").SeparatorGroup.Text);
            // Aggregation is only shown while the Model setting is Classic or State.
            var aggregation = settings.Single(s => s.Name == "Aggregation (Classic / State only)");
            Assert.Equal("Model", aggregation.Relation.ParentName);
            Assert.Equal(new object[] { "Classic", "State" }, aggregation.Relation.Values);
            var dotSize = settings.Single(s => s.Name == "Prior dots: Size (px)");
            Assert.Equal("Prior Dots", dotSize.SeparatorGroup.Text);
            // Dot size is only shown while its parent setting is true.
            Assert.Equal(new object[] { true }, dotSize.Relation.Values);
        }
    }
}
