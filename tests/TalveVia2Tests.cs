/*
 * TalveVia2 runs against a Rig and is checked through its private status fields and painted
 * pixels, found by colour within fixed areas. The first test covers status and multiplier text,
 * header width, profile bars and level lines, a later refresh, and a second instance whose invalid
 * settings show an error in the header. The second test checks that the status text block holds
 * the colours of exactly the lines its toggles select, first for classic data and then for State
 * data after GrantState.
 */
using System;
using System.Drawing;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;
using static RalveLix.Tests.Rig;

namespace RalveLix.Tests
{
    /// <summary>
    /// One test for each job of the 1.3 indicator.
    /// </summary>
    public class TalveVia2Tests
    {
        /// <summary>
        /// Status text colours are searched in x 0..419 and y 30..249.
        /// </summary>
        private static readonly Rectangle StatusBlock = new Rectangle(0, 30, 420, 220);

        /// <summary>
        /// The right end of the header bar, read along its top padding.
        /// </summary>
        private static int HeaderRight(Bitmap bitmap)
        {
            // Starting at x = 4 on row 5, the scan walks right while pixels match Black at alpha
            // 240 over the background; it returns the first x that does not, or 4 if the bar is
            // not there.
            int x = 4;
            while (Near(bitmap.GetPixel(x, 5), Over(Color.Black, 240))) x++;
            return x;
        }

        [Fact]
        public void Loads_and_refreshes_with_header_profile_and_levels()
        {
            using var rig = new Rig();
            var t = rig.StartOk<TalveVia2>(i => { i.ShowMposVol = true; i.ShowZeroGamma = true; });
            Assert.StartsWith("OK SPX Classic/zero GEX", Status(t));
            Assert.Equal("Manual x1.0000 +0.00", Get<string>(t, "multiplierStatus"));
            int okHeader;
            using (var bitmap = Paint(t))
            {
                okHeader = HeaderRight(bitmap);
                // A working header must reach past x = 300.
                Assert.True(okHeader > 300, "header bar");
                AssertPixel(bitmap, 987, Y(t, 6020), Over(t.PositiveColor, 180));
                AssertPixel(bitmap, 987, Y(t, 5970), Over(t.NegativeColor, 180));
                Assert.True(LinePixels(bitmap, t, 6030, t.MajorPositiveColor) > 200, "mpos_vol");
                Assert.True(LinePixels(bitmap, t, 5985, t.ZeroGammaColor) > 200, "zero gamma");
            }
            WaitRefresh(t);

            // A second indicator on the same rig asks for Gamma without Type=State. Its header
            // must run over 100 px past the OK header to hold the error, and no bar may be painted
            // at 6020.
            var gamma = rig.Start<TalveVia2>(i => i.DataToDisplay = "Gamma");
            WaitFor(() => Status(gamma) == "Gamma/Delta requires Type=State", () => Status(gamma));
            using (var bitmap = Paint(gamma))
            {
                Assert.True(HeaderRight(bitmap) > okHeader + 100, "header carries the error");
                AssertPixel(bitmap, 987, Y(gamma, 6020), PriceChart.Background);
            }
        }

        [Fact]
        public void Status_text_shows_the_lines_its_toggles_ask_for()
        {
            using var rig = new Rig();
            // History majors are off so only status text colours the block. MajorPositiveColor
            // becomes HotPink to prove the text uses the configured colour. Net GEX, net GEX (OI)
            // and delta reversal are expected in LimeGreen, DeepSkyBlue and Orange.
            var all = rig.StartOk<TalveVia2>(i =>
            {
                i.ShowHistoryMajors = false;
                i.ShowStatusText = true;
                i.StatusFontSize = 14;
                i.TextShowNetGexVol = i.TextShowNetGexOi = i.TextShowMposVol = i.TextShowMnegVol = true;
                i.TextShowZeroGamma = i.TextShowDeltaReversal = true;
                i.MajorPositiveColor = Color.HotPink;
            });
            using (var bitmap = Paint(all))
            {
                Assert.True(Count(bitmap, StatusBlock, Color.LimeGreen) > 10, "net GEX");
                Assert.True(Count(bitmap, StatusBlock, Color.DeepSkyBlue) > 10, "net GEX (OI)");
                Assert.True(Count(bitmap, StatusBlock, Color.HotPink) > 10, "major positive");
                Assert.True(Count(bitmap, StatusBlock, all.MajorNegativeColor) > 10, "major negative");
                Assert.True(Count(bitmap, StatusBlock, all.ZeroGammaColor) > 10, "zero gamma");
                Assert.True(Count(bitmap, StatusBlock, Color.Orange) > 10, "delta reversal");
            }

            // Granting State lets Gamma load. With only the Greek-major and zero-gamma toggles on,
            // zero LimeGreen and DeepSkyBlue pixels show the net GEX lines are left out.
            rig.Server.GrantState(Key);
            var greeks = rig.StartOk<TalveVia2>(i =>
            {
                i.ShowHistoryMajors = false;
                i.ShowStatusText = true;
                i.StatusFontSize = 14;
                i.SubscriptionType = "State";
                i.DataToDisplay = "Gamma";
                i.TextShowGreekMajors = i.TextShowZeroGamma = true;
                i.GreekMajorPositiveColor = Color.Blue;
            });
            using (var bitmap = Paint(greeks))
            {
                Assert.True(Count(bitmap, StatusBlock, Color.Blue) > 10, "greek major +");
                Assert.True(Count(bitmap, StatusBlock, greeks.ZeroGammaColor) > 10, "zero gamma");
                Assert.Equal(0, Count(bitmap, StatusBlock, Color.LimeGreen));
                Assert.Equal(0, Count(bitmap, StatusBlock, Color.DeepSkyBlue));
            }
        }
    }
}
