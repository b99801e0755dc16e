/*
 * Fetches option-exposure data over HTTP and paints it on the main price chart as a strike profile
 * of bars and prior-value dots, horizontal major-level lines, intraday history ticks, a header and
 * an optional status block. A repeating timer calls FetchAllAsync, which runs its steps in order:
 * the history backfill when one is due, then the profile or greek rows, then the majors and an
 * optional live history point, and finally the OK status. A second timer, created only when a
 * futures target is set, refreshes a multiplier and premium during New York market hours. Every
 * fetched field is written under dataLock, and OnPaintChart copies those fields under the same
 * lock before passing the copies to the Draw helpers. OnInit must run before painting, because it
 * creates the shared HttpClient, both timers and the fonts and brushes that OnClear later
 * disposes. Every strike and level passes through ScalePrice, so changing the conversion moves
 * every drawn y position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace RalveLix
{
    /// <summary>
    /// Indicator that keeps its user settings in public fields tagged with InputParameter and its
    /// fetched data in private fields. The fetch code and the paint code share that data only
    /// through dataLock and the snapshots OnPaintChart takes under it.
    /// </summary>
    public class TalveVia2 : Indicator
    {
        // ================= TalveVia Version 1.3=================
        // - Quantower endpts:https://api.gex.bot/v2/quantower/*
        // - Auth: Authorization: Basic <API KEY>
        // - Subscription Type: Classic or State
        // - Aggregation: full, zero, or one
        // ================================================================

        private const string HeaderText = "CalvoRia AMP Version 1.3";
        /// <summary>
        /// Expression-bodied, so it is recomputed on every access. Its result is the prefix for the
        /// profile, greek and majors URLs; the conversion and history URLs are built separately.
        /// </summary>
        private static string BaseApiUrl => CalvoRiaHeaders.ApiUrl("https://api.gex.bot/v2/quantower");

        // --- Inputs: API & Symbol ---
        [InputParameter("API Key", 0)]
        public string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Trimmed and lowercased for URL path segments, trimmed only for the conversion query
        /// string, and uppercased when IsOneToOneFuturesPair compares it.
        /// </summary>
        [InputParameter("Ticker", 1)]
        public string Ticker = "SPX";
        /// <summary>
        /// Any non-blank text switches ScalePrice to the fetched multiplier and premium and makes
        /// OnInit create the conversion timer. Blank or whitespace-only text leaves
        /// ManualMultiplier and ManualPremium in charge.
        /// </summary>
        [InputParameter("Futures Target (filled = auto, empty = manual)", 2)]
        public string FuturesTarget = "";

    /// <summary>
    /// Applied as price * ManualMultiplier + ManualPremium. With 1.0 and 0.0 a strike of 5000 is
    /// drawn at 5000; with 0.1 and 12.5 it would be drawn at 512.5.
    /// </summary>
    [InputParameter("Manual Multiplier (used when Futures Target empty)", 4)]
        public double ManualMultiplier = 1.0;

        /// <summary>
        /// Added after the multiplier, so it moves every strike and level by the same number of
        /// price units, whatever the multiplier is.
        /// </summary>
        [InputParameter("Manual Premium +/- (used when Futures Target empty)", 5)]
        public double ManualPremium = 0.0;

        /// <summary>
        /// FetchAllAsync lowercases this to choose the 'classic' or 'state' path segment. The paint
        /// code compares it case-insensitively to decide which level lines it may draw, and Gamma
        /// or Delta data are fetched only when it is State.
        /// </summary>
        [InputParameter("Type", 8, variants: new object[]
        {
            "Classic", "Classic",
            "State",   "State"
        })]
        public string SubscriptionType = "Classic";

        /// <summary>
        /// Lowercased and used as the last path segment of the profile URL and as the suffix of the
        /// greek endpoint, for example 'gamma_zero'. The majors and history requests ignore it and
        /// ask for full data.
        /// </summary>
        [InputParameter("Aggregation", 9, variants: new object[]
        {
            "full", "full",
            "zero", "zero",
            "one",  "one"
        })]
        public string AggregationPeriod = "zero";

        /// <summary>
        /// GEX sends FetchAllAsync to FetchProfileAsync, while Gamma and Delta send it to
        /// FetchGreeksAsync. Gamma or Delta with Type Classic empties the profile, and the status
        /// then names the required type.
        /// </summary>
        [InputParameter("Data", 10, variants: new object[]
        {
            "GEX",   "GEX",
            "Gamma", "Gamma",
            "Delta", "Delta"
        })]
        public string DataToDisplay = "GEX";

        /// <summary>
        /// Only used for Classic GEX. OI makes each bar take the third column of its strike row
        /// instead of the second, renames the mode 'GEX(OI)' in the status, and turns off prior
        /// dots for those bars.
        /// </summary>
        [InputParameter("Classic Profile: GEX Source", 11, variants: new object[]
        {
            "Volume", "Volume",
            "OI", "OI"
        })]
        public string ClassicGexSource = "Volume";

        // --- Display ---
        [InputParameter("Refresh (seconds)", 12)]
        public int RefreshInterval = 10;

        /// <summary>
        /// Full lane width in pixels, which a bar reaches at the largest absolute value. In Split
        /// mode each side gets ProfileWidth / 2.
        /// </summary>
        [InputParameter("Profile Width (px)", 13)]
        public int ProfileWidth = 220;

        /// <summary>
        /// Pixel inset of the lane's anchored edge. For Left and Split it is measured from the
        /// chart's right edge, and for Right it is measured from the left edge.
        /// </summary>
        [InputParameter("X Position from Right (px)", 14)]
        public int XPositionFromRight = 10;

        /// <summary>
        /// Bar thickness in pixels, placed at yPos - BarHeight / 2 with integer division. With a
        /// height of 5, each bar starts 2 px above the strike's y.
        /// </summary>
        [InputParameter("Bar Height (px)", 15)]
        public int BarHeight = 4;

        /// <summary>
        /// Left grows bars leftward from the right-anchored edge, and Right grows them rightward
        /// from the left-anchored edge. Split draws positive values to the right and negative
        /// values to the left of a center line at the right-anchored edge.
        /// </summary>
        [InputParameter("Direction", 16, variants: new object[]
        {
            "Left",  "Left",
            "Right", "Right",
            "Split", "Split"
        })]
        public string ProfileDirection = "Left";

        /// <summary>
        /// Turns on the small circles that show each strike's earlier values. When it is off,
        /// OnPaintChart also skips recomputing dotScale.
        /// </summary>
        [InputParameter("Show Prior Dots", 17)]
        public bool ShowPriorDots = true;

        /// <summary>
        /// Circle diameter in pixels. DrawPriorDots centres each circle using DotSize / 2, raised
        /// to at least 1.
        /// </summary>
        [InputParameter("Dot Size", 18)]
        public int DotSize = 4;

        /// <summary>
        /// Absolute places each dot by the prior value itself. Change places it by the current
        /// value minus the prior, so a strike at 300 with a prior of 100 puts its dot at 200.
        /// </summary>
        [InputParameter("Prior Dots Mode", 19, variants: new object[]
        {
            "Change",   "Change",
            "Absolute", "Absolute"
        })]
        public string PriorDotsMode = "Absolute";

        /// <summary>
        /// Dots rescales dot offsets to the largest absolute dot value among the first five priors
        /// of all strikes. Profile reuses the bars' maxAbs, so dots and bars share one scale.
        /// </summary>
        [InputParameter("Prior Dots Scale", 20, variants: new object[]
        {
            "Dots",    "Dots",
            "Profile", "Profile"
        })]
        public string PriorDotsScale = "Dots";

        /// <summary>
        /// Read by CreateLinePen on every paint; any unrecognised text falls back to a dashed pen.
        /// </summary>
        [InputParameter("Line Style", 21, variants: new object[]
        {
            "Dash",  "Dash",
            "Solid", "Solid",
            "Dot",   "Dot"
        })]
        public string LineStyle = "Dash";

        /// <summary>
        /// When false, DrawLevel returns right after drawing the line, so that level reserves no
        /// label position in usedLabelYs.
        /// </summary>
        [InputParameter("Show Level Labels", 22)]
        public bool ShowLevelLabels = true;

        /// <summary>
        /// Right aligns the label's right edge to the chart's right edge minus the padding;
        /// anything else places it at the left edge plus the padding.
        /// </summary>
        [InputParameter("Label Position", 23, variants: new object[]
        {
            "Left",  "Left",
            "Right", "Right"
        })]
        public string LevelLabelPosition = "Left";

        /// <summary>
        /// Negative input is treated as 0.
        /// </summary>
        [InputParameter("Label Padding X (px)", 24)]
        public int LevelLabelPaddingX = 8;

        /// <summary>
        /// Added after the label is centred on its line and before overlap resolution and clamping,
        /// so a large offset is still pulled back inside the chart.
        /// </summary>
        [InputParameter("Label Offset Y (px)", 25)]
        public int LevelLabelOffsetY = 0;

        /// <summary>
        /// Enables ResolveLabelOverlap, which moves a label in steps of MinLabelGapPx until it is
        /// at least that far from every label already placed in this paint.
        /// </summary>
        [InputParameter("Avoid Label Overlap", 26)]
        public bool AvoidLabelOverlap = true;

        /// <summary>
        /// Used with a floor of 6 px, so smaller values still separate labels by 6 px.
        /// </summary>
        [InputParameter("Min Label Gap (px)", 27)]
        public int MinLabelGapPx = 12;

        /// <summary>
        /// FormatPrice clamps this to 0..10 and always uses the invariant culture, so prices on the
        /// chart show a dot as the decimal separator.
        /// </summary>
        [InputParameter("Price Decimals", 28)]
        public int PriceDecimals = 2;

        // --- Which major levels to draw ---
        [InputParameter("Show Major + by Volume", 29)]
        public bool ShowMposVol = false;

        [InputParameter("Show Major - by Volume", 30)]
        public bool ShowMnegVol = false;

        /// <summary>
        /// Draws the zero-gamma line in both Classic and State modes, preferring the profile's
        /// zero_gamma and falling back to the majors value. It also makes FetchAllAsync fetch
        /// majors, and the profile summary when greeks are shown.
        /// </summary>
        [InputParameter("Show Zero Gamma", 31)]
        public bool ShowZeroGamma = false;

        /// <summary>
        /// The OI major lines are drawn only when Type is Classic.
        /// </summary>
        [InputParameter("Show Major + by OI", 32)]
        public bool ShowMposOi = false;

        [InputParameter("Show Major - by OI", 33)]
        public bool ShowMnegOi = false;

        /// <summary>
        /// The greek, long-gamma and short-gamma lines draw only in State mode with Data set to
        /// Gamma or Delta. Their values come from the greek endpoint, and FetchProfileAsync resets
        /// them to zero.
        /// </summary>
        [InputParameter("Show Major + (Greek)", 34)]
        public bool ShowGreekMajorPositive = false;

        [InputParameter("Show Major - (Greek)", 35)]
        public bool ShowGreekMajorNegative = false;

        [InputParameter("Show Major Long Gamma", 36)]
        public bool ShowMajorLongGamma = false;

        [InputParameter("Show Major Short Gamma", 37)]
        public bool ShowMajorShortGamma = false;

        /// <summary>
        /// Shows the block built by DrawStatusText. Its Text toggles also widen what FetchAllAsync
        /// requests, such as majors or the profile summary.
        /// </summary>
        [InputParameter("Show Status Text", 38)]
        public bool ShowStatusText = false;

        [InputParameter("Status Text Position", 39, variants: new object[]
        {
            "Left",  "Left",
            "Right", "Right"
        })]
        public string StatusTextPosition = "Left";

        /// <summary>
        /// Inset from the left edge, or from the right edge less the widest line when the position
        /// is Right.
        /// </summary>
        [InputParameter("Status X (px)", 40)]
        public int StatusTextX = 10;

        /// <summary>
        /// Offset from the top of the chart area to the header line of the block.
        /// </summary>
        [InputParameter("Status Y (px)", 41)]
        public int StatusTextY = 40;

        /// <summary>
        /// Raised to at least 7 points.
        /// </summary>
        [InputParameter("Status Font Size", 42)]
        public int StatusFontSize = 9;

        /// <summary>
        /// Raised to at least the body font size, so the header is never smaller than the lines
        /// below it.
        /// </summary>
        [InputParameter("Status Header Font Size", 43)]
        public int StatusHeaderFontSize = 10;

        /// <summary>
        /// Negative values are treated as 0. The spacing is added between lines, but not after the
        /// last one.
        /// </summary>
        [InputParameter("Status Line Spacing (px)", 44)]
        public int StatusLineSpacing = 2;

        [InputParameter("Status Background", 45)]
        public bool StatusBackground = true;

        /// <summary>
        /// Clamped to 0..255 before it reaches Color.FromArgb, which would otherwise reject values
        /// outside that range.
        /// </summary>
        [InputParameter("Status Background Alpha (0-255)", 46)]
        public int StatusBackgroundAlpha = 140;

        /// <summary>
        /// Only affects the Net GEX and Delta Reversal lines. Price lines go through FormatPrice,
        /// which always uses the invariant culture.
        /// </summary>
        [InputParameter("Status Text: Use Locale Formatting", 47)]
        public bool StatusUseLocaleFormatting = true;

        /// <summary>
        /// Clamped to 0..10 and used with the "N" format, so values get group separators.
        /// </summary>
        [InputParameter("Status Text: Value Decimals", 48)]
        public int StatusValueDecimals = 3;

        /// <summary>
        /// Prefers the profile's sum_gex_vol and falls back to the majors' net_gex_vol. The line is
        /// left out when both are zero.
        /// </summary>
        [InputParameter("Text: Net GEX (Vol)", 49)]
        public bool TextShowNetGexVol = false;

        /// <summary>
        /// Same fallback as the volume line, using sum_gex_oi first and then net_gex_oi.
        /// </summary>
        [InputParameter("Text: Net GEX (OI)", 50)]
        public bool TextShowNetGexOi = false;

        /// <summary>
        /// The line is skipped while the majors value is zero, which is also what a missing field
        /// parses to.
        /// </summary>
        [InputParameter("Text: Major + (Vol)", 51)]
        public bool TextShowMposVol = false;

        [InputParameter("Text: Major - (Vol)", 52)]
        public bool TextShowMnegVol = false;

        /// <summary>
        /// Uses the profile's zero_gamma when it is non-zero and otherwise the majors value; it
        /// also causes majors to be fetched.
        /// </summary>
        [InputParameter("Text: Zero Gamma", 53)]
        public bool TextShowZeroGamma = false;

        /// <summary>
        /// The value comes from delta_risk_reversal in the profile response. For greek data it
        /// needs the extra summary request.
        /// </summary>
        [InputParameter("Text: Delta Reversal", 54)]
        public bool TextShowDeltaReversal = false;

        /// <summary>
        /// Shows up to four lines, one for each greek major that is non-zero.
        /// </summary>
        [InputParameter("Text: Greek Majors", 55)]
        public bool TextShowGreekMajors = false;

        /// <summary>
        /// A value label is drawn only when the bar's absolute value is above 10% of maxAbs. With a
        /// maxAbs of 1,000,000, only bars above 100,000 get one.
        /// </summary>
        [InputParameter("Show Values", 56)]
        public bool ShowValues = false;

        // --- Colors ---
        [InputParameter("Positive Color", 57)]
        public Color PositiveColor = Color.LimeGreen;

        [InputParameter("Negative Color", 58)]
        public Color NegativeColor = Color.Orange;

        /// <summary>
        /// DrawLevel sets the shared line pen to each of these colors just before drawing that
        /// level.
        /// </summary>
        [InputParameter("Major +Vol Color", 59)]
        public Color MajorPositiveColor = Color.LimeGreen;

        [InputParameter("Major -Vol Color", 60)]
        public Color MajorNegativeColor = Color.Red;

        [InputParameter("Major +OI Color", 61)]
        public Color MajorPositiveOiColor = Color.Cyan;

        [InputParameter("Major -OI Color", 62)]
        public Color MajorNegativeOiColor = Color.Orange;

        [InputParameter("Zero Gamma Color", 63)]
        public Color ZeroGammaColor = Color.Yellow;

        [InputParameter("Greek Major + Color", 64)]
        public Color GreekMajorPositiveColor = Color.LimeGreen;

        [InputParameter("Greek Major - Color", 65)]
        public Color GreekMajorNegativeColor = Color.Red;

        [InputParameter("Long Gamma Color", 66)]
        public Color MajorLongGammaColor = Color.Cyan;

        [InputParameter("Short Gamma Color", 67)]
        public Color MajorShortGammaColor = Color.Orange;

        // --- Prior Dot Colors ---
        [InputParameter("Prior Dot 1 (1m)", 68)]
        public Color PriorColor1 = Color.Red;

        /// <summary>
        /// PriorColor1..5 map to priors[0..4] for GEX rows. Greek rows with exactly three priors
        /// use colors 2, 4 and 5 instead.
        /// </summary>
        [InputParameter("Prior Dot 2 (5m)", 69)]
        public Color PriorColor2 = Color.Lime;

        [InputParameter("Prior Dot 3 (10m)", 70)]
        public Color PriorColor3 = Color.Green;

        [InputParameter("Prior Dot 4 (15m)", 71)]
        public Color PriorColor4 = Color.DarkGreen;

        [InputParameter("Prior Dot 5 (30m)", 72)]
        public Color PriorColor5 = Color.White;

        // --- History Majors display ---
        [InputParameter("--- History Majors ---", 73)]
        public bool HistorySectionDivider = true;

        /// <summary>
        /// Controls the one-time backfill request, the drawing of history ticks and the history
        /// status line under the header. Live points are appended only after a backfill has
        /// succeeded.
        /// </summary>
        [InputParameter("Show History Majors", 74)]
        public bool ShowHistoryMajors = true;

        /// <summary>
        /// Each series is drawn only for points whose value is non-zero.
        /// </summary>
        [InputParameter("History: Show Call Gamma ticks", 75)]
        public bool HistShowCallGamma = true;

        [InputParameter("History: Show Put Gamma ticks", 76)]
        public bool HistShowPutGamma = true;

        [InputParameter("History: Show Zero Gamma ticks", 77)]
        public bool HistShowZeroGamma = true;

        /// <summary>
        /// Halved with a floor of 1, so a width of 3 gives a half-width of 1 and a tick from x-1 to
        /// x+1.
        /// </summary>
        [InputParameter("History: Tick Width (px)", 78)]
        public int HistTickWidth = 3;

        /// <summary>
        /// Raised to at least 1 px; it is also the live thickness when LiveTickThickness is 0.
        /// </summary>
        [InputParameter("History: Tick Thickness (px)", 79)]
        public int HistTickThickness = 2;

        /// <summary>
        /// These history defaults use alpha 180, so the ticks are partly transparent over the
        /// candles.
        /// </summary>
        [InputParameter("History: Call Gamma Color", 80)]
        public Color HistCallGammaColor = Color.FromArgb(180, 0, 220, 80);

        [InputParameter("History: Put Gamma Color", 81)]
        public Color HistPutGammaColor = Color.FromArgb(180, 220, 50, 50);

        [InputParameter("History: Zero Gamma Color", 82)]
        public Color HistZeroGammaColor = Color.FromArgb(180, 255, 200, 0);

        /// <summary>
        /// After the backfill has loaded, each refresh adds a point from the classic/full majors.
        /// It also changes how majors are fetched for the level lines.
        /// </summary>
        [InputParameter("Show Live History", 83)]
        public bool ShowLiveHistory = true;

        /// <summary>
        /// 0 or a negative value makes live ticks use the history tick width.
        /// </summary>
        [InputParameter("Live Tick Width (px, 0=follow History)", 84)]
        public int LiveTickWidth = 0;

        [InputParameter("Live Tick Thickness (px, 0=follow History)", 85)]
        public int LiveTickThickness = 0;

        /// <summary>
        /// Limits drawn points by stepping through the visible ones. With 1,000 visible points and
        /// a cap of 200 the stride is 5; values below 10 are raised to 10.
        /// </summary>
        [InputParameter("History: Max Ticks Visible (perf)", 86)]
        public int HistMaxVisibleTicks = 200;

        /// <summary>
        /// Minimum horizontal distance between two drawn ticks of the same series, with a floor of
        /// 1 px.
        /// </summary>
        [InputParameter("History: Min Gap Between Ticks (px)", 87)]
        public int HistMinPixelGapX = 3;

        // --- HTTP ---
        private static HttpClient httpClient;
        /// <summary>
        /// Set at the start of FetchAllAsync and cleared in its finally block. A timer tick that
        /// arrives while a fetch is running returns at once instead of starting a second fetch.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// The refresh timer. OnUpdate may change its interval, and OnClear disposes it and sets it
        /// to null.
        /// </summary>
        private System.Timers.Timer timer;

        // --- Drawing fonts ---
        private Font fontHeader;
        /// <summary>
        /// Created in OnInit and disposed in OnClear. OnPaintChart returns early while either font
        /// is null.
        /// </summary>
        private Font fontLabel;
        private SolidBrush brushBgHeader;
        private SolidBrush brushBgLabel;
        private SolidBrush brushShadow;
        private SolidBrush brushWhite;
        private Pen penBorder;

        // --- Data ---
        private readonly object dataLock = new object();
        /// <summary>
        /// The fetchers replace this with a new list under dataLock and never change it in place,
        /// so OnPaintChart can keep the reference without copying it.
        /// </summary>
        private List<StrikeData> profileData = new List<StrikeData>();
        /// <summary>
        /// Largest absolute bar value of the current profile. It is forced to 1.0 when the profile
        /// is empty or all zero, so the bar-width division always has a non-zero divisor.
        /// </summary>
        private double maxAbsValue = 1.0;
        /// <summary>
        /// Replaced with a new MajorsData instance, not changed field by field, so a paint sees a
        /// complete set of majors.
        /// </summary>
        private MajorsData majors = new MajorsData();
        /// <summary>
        /// The header shows 'OK' only when this starts with OK and otherwise shows 'ERR: ' plus the
        /// text. Until the first successful fetch, the initial 'Init' appears as 'ERR: Init'.
        /// </summary>
        private string status = "Init";
        /// <summary>
        /// Set by the profile and greek fetchers on a non-success HTTP status and reset before each
        /// profile fetch. While it is set, FetchAllAsync keeps the HTTP error in status instead of
        /// writing OK.
        /// </summary>
        private bool profileFetchFailed;
        private string historyStatus = "Hist: not started";
        /// <summary>
        /// Written by FetchFuturesConversionAsync and read directly by ScalePrice during paint. It
        /// starts at 1.0 with a premium of 0.0, so levels draw unscaled until the first conversion
        /// arrives.
        /// </summary>
        private double _futuresMultiplier = 1.0;
        /// <summary>
        /// Guards FetchFuturesConversionAsync so that the timer and the initial OnInit task do not
        /// run two conversion requests at once.
        /// </summary>
        private volatile bool _conversionInProgress = false;
        private double _futuresPremium        = 0.0;
        private string _futuresContract       = "";
        /// <summary>
        /// Created only when FuturesTarget is set, so it may be null when OnClear runs.
        /// </summary>
        private System.Timers.Timer _conversionTimer;
        /// <summary>
        /// MinValue means no conversion has succeeded yet, which makes the next in-hours timer tick
        /// fetch at once.
        /// </summary>
        private DateTime _lastConversionTime  = DateTime.MinValue;
        /// <summary>
        /// Third part of the header, either the manual factors or the fetched contract with its
        /// multiplier and premium.
        /// </summary>
        private string multiplierStatus       = "";
        /// <summary>
        /// Local time of the last fully successful refresh, shown in the OK status.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;

        // --- Aux data ---
        private double profileZeroGamma = 0.0;
        /// <summary>
        /// The zero gamma and the two totals come from FetchProfileAsync or FetchProfileMetaAsync.
        /// The greek majors below come only from FetchGreeksAsync and are reset to zero by each GEX
        /// profile fetch.
        /// </summary>
        private double profileSumGexVol = 0.0;
        private double profileSumGexOi  = 0.0;
        private double greekMajorPos    = 0.0;
        private double greekMajorNeg    = 0.0;
        private double majorLongGamma   = 0.0;
        private double majorShortGamma  = 0.0;
        /// <summary>
        /// Read from the profile's delta_risk_reversal field and shown only as a status line.
        /// </summary>
        private double deltaRiskReversal = 0.0;

        // --- History Majors cache ---
        private List<HistoryMajorPoint> historyMajors = new List<HistoryMajorPoint>();
        /// <summary>
        /// At one live point per refresh, 20,000 points cover about 55 hours at the default 10 s
        /// interval.
        /// </summary>
        private const int MaxLiveHistoryPoints = 20000;
        /// <summary>
        /// Set to true after a non-empty backfill or an empty time range. While it is false,
        /// FetchAllAsync tries the backfill again at most once every 30 s.
        /// </summary>
        private bool historyFetched = false;
        /// <summary>
        /// Start time of the last backfill attempt, used to space out the retries.
        /// </summary>
        private DateTime _lastHistAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Only sets the display name, the description, and drawing on the main price panel; all
        /// resources wait for OnInit.
        /// </summary>
        public TalveVia2()
        {
            Name = "CalvoRia AMP";
            Description = "CalvoRia: profiles + major levels (Classic/State) + Gamma/Delta (State) + History + AutoMultiplier.";
            SeparateWindow = false;
        }

        /// <summary>
        /// Builds a POST whose body is the given JSON, an empty string by default, together with
        /// the auth and client headers. The caller owns the returned message and disposes it in its
        /// finally block.
        /// </summary>
        private HttpRequestMessage BuildPostRequest(string url, string jsonBody = "")
        {
            var req = new HttpRequestMessage(
                HttpMethod.Post,
                url)
            {
                Content = new StringContent(
                    jsonBody,
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            // The key is placed after 'Basic ' exactly as typed. TryAddWithoutValidation adds
            // header values without the framework's format checks.
            req.Headers.TryAddWithoutValidation("Authorization",
                "Basic " + ApiKey);
            req.Headers.TryAddWithoutValidation("Accept",
                "application/json");
            // Client-identifying headers sent with every POST. The conversion GET sets its own
            // smaller set of headers.
            req.Headers.TryAddWithoutValidation(
                "X-calvoria-client", "quantower");
            req.Headers.TryAddWithoutValidation(
                "X-calvoria-plugin", "v2.2026.03.05");
            req.Headers.TryAddWithoutValidation(
                "User-Agent", "quantower/1.0");
            return req;
        }
        /// <summary>
        /// The one switch between automatic and manual scaling. The timer, the conversion fetch,
        /// ScalePrice and IsOneToOneFuturesPair all check it.
        /// </summary>
        private bool IsFuturesConversionEnabled()
        {
            return !string.IsNullOrWhiteSpace(FuturesTarget);
        }

        /// <summary>
        /// True on weekdays from 9:30 inclusive to 16:00 exclusive New York time; only the weekday
        /// and the clock time are checked.
        /// </summary>
        private bool IsWithinConversionHours()
        {
            try
            {
                // Uses the Windows time-zone id. Where it is missing, the lookup throws and the
                // catch below allows conversion.
                var easternTime  = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                var easternNow   = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, easternTime);
                // Skip weekends
                if (easternNow.DayOfWeek == DayOfWeek.Saturday ||
                    easternNow.DayOfWeek == DayOfWeek.Sunday)
                    return false;
                var timeOfDay    = easternNow.TimeOfDay;
                return timeOfDay >= new TimeSpan(9, 30, 0) &&
                       timeOfDay <  new TimeSpan(16, 0, 0);
            }
            catch
            {
                return true; // fallback: always allow if timezone lookup fails
            }
        }

        /// <summary>
        /// Runs every 30 s on a pool thread and starts a conversion fetch without waiting when one
        /// is due. Example: after a fetch at 9:30:10, ticks until 9:32 skip, a tick between 9:32
        /// and 9:33 fetches because more than a minute has passed, and later ticks fetch again once
        /// 15 minutes have passed.
        /// </summary>
        private void OnConversionTimer(object sender, ElapsedEventArgs e)
        {
            // The cheap flag checks run before the time-zone work, so most ticks return at once
            // outside hours or while a fetch is running.
            if (!IsFuturesConversionEnabled()) return;
            if (_conversionInProgress)         return;
            if (!IsWithinConversionHours())    return;

            // The zone is looked up again here, and a failure skips this tick. On a system without
            // this zone id, only the fetch started by OnInit runs.
            TimeZoneInfo easternTime;
            try
            {
                easternTime = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch { return; }

            var easternNow   = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, easternTime);
            var timeOfDay    = easternNow.TimeOfDay;
            bool shouldFetch = false;

            // How long since last successful fetch
            TimeSpan sinceLast = DateTime.UtcNow - _lastConversionTime;

            // Force fetch at open (9:30-9:31)
            bool atOpen = timeOfDay >= new TimeSpan(9, 30, 0) &&
                          timeOfDay <  new TimeSpan(9, 31, 0);

            // Force fetch at 9:32
            bool atSecondRefresh = timeOfDay >= new TimeSpan(9, 32, 0) &&
                                   timeOfDay <  new TimeSpan(9, 33, 0);

            // Background refresh every 15 minutes during market hours
            bool periodicRefresh = sinceLast.TotalMinutes >= 15.0;

            // A conversion that has never succeeded is fetched on the first in-hours tick,
            // whatever the other windows say.
            if (_lastConversionTime == DateTime.MinValue)
                shouldFetch = true;
            else if (atOpen && sinceLast.TotalMinutes > 1.0)
                shouldFetch = true;
            else if (atSecondRefresh && sinceLast.TotalMinutes > 1.0)
                shouldFetch = true;
            else if (periodicRefresh)
                shouldFetch = true;

            if (shouldFetch)
            {
                // Fire and forget. FetchFuturesConversionAsync catches its own errors, so nothing
                // escapes into the timer thread.
                Task.Run(async () => await FetchFuturesConversionAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Sends a GET for the conversion from Ticker to FuturesTarget. On success it stores the
        /// multiplier, the additive premium and the contract name, using 1.0, 0.0 and the
        /// uppercased target when a field is missing.
        /// </summary>
        private async Task FetchFuturesConversionAsync()
        {
            if (!IsFuturesConversionEnabled()) return;
            // Check-then-set on the volatile flag. The finally block below clears it on every
            // path, including exceptions.
            if (_conversionInProgress)         return;
            _conversionInProgress = true;
            try
            {
                // NDX to NQ and SPX to ES ask for the additive model; every other pair asks for
                // the affine one.
                string model = IsOneToOneFuturesPair() ? "additive" : "affine";
                string url   = CalvoRiaHeaders.ApiUrl($"https://api.gex.bot/v2/futures/conversion?ticker={Ticker.Trim()}&future={FuturesTarget.Trim().ToUpper()}&model={model}");

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation(
                    "Authorization", "Basic " + ApiKey);
                req.Headers.TryAddWithoutValidation(
                    "X-calvoria-client", "quantower");
                req.Headers.TryAddWithoutValidation(
                    "User-Agent", "quantower/1.0");

                var response = await httpClient.SendAsync(req).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var obj  = JObject.Parse(json);
                    // The multiplier scales and the additive term shifts; ScalePrice applies them
                    // as price * mult + premium.
                    double mult    = obj["multiplier"]?.Value<double>() ?? 1.0;
                    double premium = obj["additive"]?.Value<double>()   ?? 0.0;
                    string contract = obj["future_contract"]?.Value<string>() ?? FuturesTarget.Trim().ToUpper();
                    // The new factors take effect on the next paint, because ScalePrice reads
                    // these fields directly.
                    _futuresMultiplier   = mult;
                    _futuresPremium      = premium;
                    _futuresContract     = contract;
                    // The time is stamped only on success, so a failed request stays due and is
                    // retried on a later tick.
                    _lastConversionTime  = DateTime.UtcNow;
                    lock (dataLock)
                        multiplierStatus = $"{Ticker} => {contract} (x{mult:F4} +{premium:F2})";
                    Core.Instance.Loggers.Log(
                        $"[CalvoRia] Futures conversion {Ticker}->{contract}: mult={mult}, additive={premium}",
                        LoggingLevel.System);
                }
                else
                {
                    lock (dataLock)
                        multiplierStatus = $"Futures conv. failed HTTP {(int)response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                lock (dataLock)
                    multiplierStatus = $"Futures conv. error: {ex.Message.Substring(0, Math.Min(50, ex.Message.Length))}";
            }
            finally
            {
                _conversionInProgress = false;
            }
        }

        /// <summary>
        /// Resets the per-load state, builds the shared HttpClient once, and starts the refresh
        /// timer and, when a target is set, the conversion timer. It then creates the drawing
        /// resources and, in the background, fetches the conversion before the first data refresh.
        /// </summary>
        protected override void OnInit()
        {
            lastUpdate = DateTime.MinValue;
            isProcessing = false;
            historyFetched       = false;
            _futuresMultiplier   = 1.0;
            _futuresPremium      = 0.0;
            _futuresContract     = "";
            _lastConversionTime  = DateTime.MinValue;
            _conversionInProgress = false;

            // The header's multiplier part shows 'Auto: fetching ...' until the first conversion
            // replaces it, or the manual factors, e.g. 'Manual x1.0000 +0.00'.
            multiplierStatus = IsFuturesConversionEnabled()
                ? $"Auto: fetching {FuturesTarget.Trim().ToUpper()}..."
                : $"Manual x{ManualMultiplier:F4} +{ManualPremium:F2}";

            // Static, so one client is shared by every instance and reload. Its handler, default
            // headers and timeout are fixed when it is first created.
            if (httpClient == null)
            {
                var handler = new HttpClientHandler();
                // Compressed responses are decoded by the handler before the JSON is parsed.
                if (handler.SupportsAutomaticDecompression)
                    handler.AutomaticDecompression =
                        System.Net.DecompressionMethods.GZip |
                        System.Net.DecompressionMethods.Deflate;
                httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.Add("User-Agent", "quantower/1.0");
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                // A request that times out throws, and the catch of the fetch method that sent it
                // records the failure.
                httpClient.Timeout = TimeSpan.FromSeconds(30);
            }

            // Creates the refresh timer, or updates the interval and restarts it if it already
            // exists.
            StartOrRestartTimer();

            // Futures conversion timer starts only if FuturesTarget is filled
            if (IsFuturesConversionEnabled())
            {
                // The conversion timer fires every 30 s; OnConversionTimer decides whether a fetch
                // is actually due.
                _conversionTimer = new System.Timers.Timer(30 * 1000);
                _conversionTimer.AutoReset = true;
                _conversionTimer.Elapsed  += OnConversionTimer;
                _conversionTimer.Start();
            }

            fontHeader = new Font("Arial", 12, FontStyle.Bold);
            fontLabel  = new Font("Arial", 7,  FontStyle.Regular);
            brushBgHeader = new SolidBrush(Color.FromArgb(240, Color.Black));
            brushBgLabel  = new SolidBrush(Color.FromArgb(150, Color.Black));
            brushShadow   = new SolidBrush(Color.FromArgb(180, Color.Black));
            brushWhite    = new SolidBrush(Color.White);
            penBorder     = new Pen(Color.White, 1);

            // Also stops the timers when the indicator is disposed, in addition to OnClear; each
            // call sits in its own try.
            OnDispose += (obj) =>
            {
                try { timer?.Stop(); timer?.Dispose(); } catch { }
                try { _conversionTimer?.Stop(); _conversionTimer?.Dispose(); } catch { }
            };

            // Kick off initial fetches quickly
            Task.Run(async () =>
            {
                // Awaiting the conversion first means the first data refresh already has the
                // fetched multiplier instead of 1.0.
                if (IsFuturesConversionEnabled())
                    await FetchFuturesConversionAsync().ConfigureAwait(false);
                await FetchAllAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Applies a changed refresh interval to the running timer in whole seconds, so 0 or a
        /// negative value becomes 1000 ms.
        /// </summary>
        protected override void OnUpdate(UpdateArgs args)
        {
            // If user changes refresh interval, apply without recreating
            // Timer will be recreated on next OnInit call (when chart reloads).
            if (timer != null)
            {
                int ms = Math.Max(1, RefreshInterval) * 1000;
                if (timer.Interval != ms)
                    timer.Interval = ms;
            }
        }

        /// <summary>
        /// Stops and disposes both timers and all GDI objects, setting each to null. Later paints
        /// then return early, and a later OnInit builds everything again. Each step has its own
        /// try, so one failure does not skip the rest.
        /// </summary>
        protected override void OnClear()
        {
            try { timer?.Stop(); }
            catch { }

            try
            {
                timer?.Dispose();
                timer = null;
            }
            catch { }


            // Stop and dispose futures conversion timer
            try { _conversionTimer?.Stop(); }
            catch { }

            // Unsubscribe the timer handler so a late-firing timer can't call
            // into a disposed instance.
            try { _conversionTimer.Elapsed -= OnConversionTimer; }
            catch { }

            try
            {
                _conversionTimer?.Dispose();
                _conversionTimer = null;
            }
            catch { }
            // Dispose GDI resources created in OnInit
            try { fontHeader?.Dispose(); fontHeader = null; } catch { }
            try { fontLabel?.Dispose();  fontLabel  = null; } catch { }
            try { brushBgHeader?.Dispose(); brushBgHeader = null; } catch { }
            try { brushBgLabel?.Dispose();  brushBgLabel = null; } catch { }
            try { brushShadow?.Dispose();   brushShadow = null; } catch { }
            try { brushWhite?.Dispose();    brushWhite = null; } catch { }
            try { penBorder?.Dispose();     penBorder = null; } catch { }

            // Called after the indicator's own cleanup.
            base.OnClear();
        }

        /// <summary>
        /// The interval is at least 1 s. The Elapsed handler is an async lambda, and because
        /// AutoReset is true ticks keep arriving while a fetch is still running; FetchAllAsync
        /// turns those away.
        /// </summary>
        private void StartOrRestartTimer()
        {
            int ms = Math.Max(1, RefreshInterval) * 1000;
            if (timer == null)
            {
                timer = new System.Timers.Timer(ms);
                timer.AutoReset = true;
                // The handler awaits the whole fetch and then requests a redraw.
                timer.Elapsed += async (s, e) => await OnTimerTick().ConfigureAwait(false);
                timer.Start();
                return;
            }

            // Timer already exists: just update interval and ensure running.
            timer.Interval = ms;
            // A timer stopped earlier is started again here.
            if (!timer.Enabled) timer.Start();
        }

        /// <summary>
        /// A redraw is requested after every tick, even when the fetch was skipped or failed, so a
        /// new status text still shows.
        /// </summary>
        private async Task OnTimerTick()
        {
            await FetchAllAsync().ConfigureAwait(false);
            RequestChartRedraw();
        }

        /// <summary>
        /// One refresh cycle. Each stage writes its own fields under dataLock, so a paint between
        /// stages may show new bars with the previous majors.
        /// </summary>
        private async Task FetchAllAsync()
        {
            // Returns at once if another run has not finished.
            if (isProcessing) return;
            isProcessing = true;

            try
            {
                // Nothing can be fetched before OnInit has created the client.
                if (httpClient == null) return;
                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    lock (dataLock)
                        status = "API key missing";
                    return;
                }

                // Null settings fall back to the defaults and are compared in lowercase from here
                // on.
                string agg  = (AggregationPeriod ?? "zero").Trim().ToLowerInvariant();
                string type = (SubscriptionType  ?? "Classic").Trim().ToLowerInvariant();
                string data = (DataToDisplay     ?? "GEX").Trim().ToLowerInvariant();

                // Gamma/Delta valid only for State
                if ((data == "gamma" || data == "delta") && type != "state")
                {
                    // The profile is cleared so the chart shows no bars, rather than old GEX bars,
                    // while the settings do not fit together.
                    lock (dataLock)
                    {
                        status = "Gamma/Delta requires Type=State";
                        profileData = new List<StrikeData>();
                        maxAbsValue = 1.0;
                        greekMajorPos = greekMajorNeg = majorLongGamma = majorShortGamma = 0;
                    }
                    return;
                }

                // --- 0) History Majors (start this immediately so we never get stuck "not started") ---
                if (ShowHistoryMajors && !historyFetched)
                {
                    // Allow one retry every 30s if the first call got rate-limited or returned empty
                    if ((DateTime.UtcNow - _lastHistAttemptUtc).TotalSeconds >= 30)
                    {
                        // The time is stamped before awaiting, so the 30 s retry window counts
                        // from the start of each attempt.
                        _lastHistAttemptUtc = DateTime.UtcNow;
                        await FetchHistoryMajorsAsync().ConfigureAwait(false);
                    }
                }

                // --- 1) Fetch profile data (per selected Data) ---
                profileFetchFailed = false;
                // Greek data replace the bars, but their response has no zero gamma, totals or
                // delta reversal.
                if (data == "gamma" || data == "delta")
                {
                    await FetchGreeksAsync(data, agg).ConfigureAwait(false);
                    // That second request is made only when some setting needs zero gamma, a net
                    // total or the delta reversal.
                    if ((ShowStatusText && (TextShowNetGexVol || TextShowNetGexOi || TextShowZeroGamma || TextShowDeltaReversal)) || ShowZeroGamma)
                        await FetchProfileMetaAsync(type, agg).ConfigureAwait(false);
                }
                else
                {
                    // The GEX profile request also fills zero gamma, the totals and the delta
                    // reversal.
                    await FetchProfileAsync(type, agg).ConfigureAwait(false);
                }

                // --- 2) Fetch majors + live history datapoint if enabled ---
                bool needMajors = ShowMposVol || ShowMnegVol || ShowMposOi || ShowMnegOi ||
                                  ShowGreekMajorPositive || ShowGreekMajorNegative ||
                                  ShowMajorLongGamma || ShowMajorShortGamma || ShowZeroGamma ||
                                  (ShowStatusText && (TextShowMposVol || TextShowMnegVol || TextShowZeroGamma));

                // Majors errors are caught here and shown in historyStatus, so they do not stop
                // the OK status below.
                try
                {
                    // Once the history backfill is loaded, append a live point from classic/full majors on each tick.
                    if (ShowHistoryMajors && historyFetched && ShowLiveHistory)
                    {
                        // The live point always comes from classic/full majors, the same kind of
                        // series as the classic gex_full backfill, so the ticks continue the
                        // history.
                        var apiMajors = await FetchMajorsAsync("classic", "full").ConfigureAwait(false);

                        lock (dataLock)
                        {
                            // On Classic the same response also feeds the level lines, saving a
                            // request. When no majors are needed, majors keeps whatever it held
                            // before.
                            if (needMajors && type == "classic")
                                majors = apiMajors;

                            // Live points are appended at the end, after the backfill points, so
                            // the list stays in time order.
                            historyMajors.Add(new HistoryMajorPoint
                            {
                                TimeUtc       = DateTime.UtcNow,
                                MajCallGamma  = apiMajors.mpos_vol,
                                MajPutGamma   = apiMajors.mneg_vol,
                                ZeroGamma     = apiMajors.zero_gamma,
                                IsLive        = true
                            });
                            // Called while dataLock is still held, as TrimHistoryMajors requires.
                            TrimHistoryMajors();
                        }

                        // If user is specifically on State, refresh the live levels too.
                        if (needMajors && type == "state")
                        {
                            // On State the level lines need the state majors, which costs a second
                            // request on each tick.
                            var stateMajors = await FetchMajorsAsync(type, agg).ConfigureAwait(false);
                            lock (dataLock) { majors = stateMajors; }
                        }
                    }
                    else
                    {
                        // Majors for the chosen profile type
                        if (needMajors)
                        {
                            // Without live history, a single request for the chosen type gives the
                            // majors.
                            var chosen = await FetchMajorsAsync(type, agg).ConfigureAwait(false);
                            lock (dataLock) { majors = chosen; }
                        }
                        else
                        {
                            // An empty MajorsData has every level at 0, so no level lines or
                            // majors status lines are drawn.
                            lock (dataLock) { majors = new MajorsData(); }
                        }
                    }
                }
                catch (Exception mex)
                {
                    // The message is cut to 60 characters for the small history status line.
                    lock (dataLock)
                        historyStatus = "Majors/live err: " + mex.Message.Substring(0, Math.Min(60, mex.Message.Length));
                }
                // Only used in the OK text, for example 'GEX(OI)' for Classic GEX from open
                // interest.
                string modeStr = DataToDisplay;
                if (type == "classic" && data == "gex" && ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase))
                    modeStr = "GEX(OI)";

                // A profile or greeks HTTP error keeps its status instead of OK.
                lock (dataLock)
                {
                    // Returning inside the lock still runs the finally block, so isProcessing is
                    // cleared.
                    if (profileFetchFailed) return;
                    // Local time, shown as HH:mm:ss in the OK status.
                    lastUpdate = DateTime.Now;
                    status     = $"OK {Ticker} {SubscriptionType}/{AggregationPeriod} {modeStr} {lastUpdate:HH:mm:ss}";
                }
            }
            catch (Exception ex)
            {
                // The full exception message becomes the status, which the header shows after
                // 'ERR: '.
                lock (dataLock)
                    status = "Fetch error: " + ex.Message;
            }
            finally
            {
                // Cleared on every path, so the next timer tick can fetch again.
                isProcessing = false;
            }
        }

        // =====================================================================
        // History Majors fetch
        // =====================================================================
        private async Task FetchHistoryMajorsAsync()
        {
            // Fetch market open-to-close (9:30 ET -> 16:00 ET).
            // On weekends and during premarket, use the previous trading day. During market, use today up to now.
            var utcNow = DateTime.UtcNow;
            // Tries the IANA id first and, if it throws, the Windows id. If neither exists the
            // exception reaches FetchAllAsync's catch.
            TimeZoneInfo eastern;
            try
            {
                eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            }
            catch
            {
                eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            var easternNow   = TimeZoneInfo.ConvertTimeFromUtc(utcNow, eastern);

            bool isWeekend = easternNow.DayOfWeek == DayOfWeek.Saturday || easternNow.DayOfWeek == DayOfWeek.Sunday;
            bool isPremarket = !isWeekend && easternNow.TimeOfDay < new TimeSpan(9, 30, 0);

            DateTime tradingDate;
            // Example: Monday 08:00 New York time is premarket, so the date steps back to Sunday,
            // then Saturday, then Friday, and Friday 09:30–16:00 is requested. Tuesday 11:15 uses
            // Tuesday 09:30–11:15.
            if (isWeekend || isPremarket)
            {
                tradingDate = easternNow.Date.AddDays(-1);
                while (tradingDate.DayOfWeek == DayOfWeek.Saturday || tradingDate.DayOfWeek == DayOfWeek.Sunday)
                    tradingDate = tradingDate.AddDays(-1);
            }
            else
            {
                tradingDate = easternNow.Date;
            }
            bool usePreviousDay = isWeekend || isPremarket;
            // The session always opens at 09:30 on the chosen trading date.
            var   openLocal  = tradingDate.Add(new TimeSpan(9, 30, 0));
            DateTime closeLocal;
            if (usePreviousDay)
            {
                closeLocal = tradingDate.Add(new TimeSpan(16, 0, 0));
            }
            else
            {
                var maxClose = tradingDate.Add(new TimeSpan(16, 0, 0));
                // During or after today's session the window ends now, but never later than 16:00.
                closeLocal = easternNow > maxClose ? maxClose : easternNow;
            }

            // The Unspecified kind makes ConvertTimeToUtc treat these as wall-clock times in the
            // New York zone, including daylight saving time.
            var openUtc  = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(openLocal,  DateTimeKind.Unspecified), eastern);
            var closeUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(closeLocal, DateTimeKind.Unspecified), eastern);

            // The values are already UTC, so a zero offset gives the correct Unix seconds.
            long startUnix = new DateTimeOffset(openUtc,  TimeSpan.Zero).ToUnixTimeSeconds();
            long endUnix   = new DateTimeOffset(closeUtc, TimeSpan.Zero).ToUnixTimeSeconds();

            // Shows which window is being requested until the result replaces this text.
            lock (dataLock)
            {
                historyStatus = $"Hist req: {(usePreviousDay ? "PREV" : "TODAY")} {tradingDate:MM/dd} {openLocal:HH:mm}-{closeLocal:HH:mm} NY | nowNY={easternNow:HH:mm}";
            }

            // The range is empty when, for example, the request runs within the first second after
            // 09:30. Setting historyFetched here stops the retries for this load.
            if (endUnix <= startUnix)
            {
                lock (dataLock)
                {
                    historyFetched = true;
                    historyStatus = "Hist: invalid time range";
                }
                return;
            }

            // Quantower endpoint range:
            //   /v2/quantower/hist/{ticker}/classic/gex_full/majors/7
            string tickerLower = Ticker.Trim().ToLowerInvariant();
            // The backfill uses this fixed classic gex_full series, whatever the Type and
            // Aggregation settings are.
            string url = CalvoRiaHeaders.ApiUrl($"https://api.gex.bot/v2/quantower/hist/{tickerLower}/classic/gex_full/majors/7");
            // The body holds start and end as Unix seconds, matching the window above.
            string jsonBody = "{\"start\": " + startUnix + ", \"end\": " + endUnix + "}";
            var req = BuildPostRequest(url, jsonBody);
            try
            {
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                // historyFetched stays false on failure, so FetchAllAsync tries again after 30 s.
                if (!response.IsSuccessStatusCode)
                {
                    // Do NOT mark historyFetched=true on failure, retry later
                    var errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    lock (dataLock)
                        historyStatus = $"Hist HTTP {(int)response.StatusCode} (will retry) | {errBody.Substring(0, Math.Min(80, errBody.Length))}";
                    return;
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Throws if the body is not a JSON array, and the catch below records that as a
                // retryable error.
                var parsed = ParseHistoryResponse(json);

                lock (dataLock)
                {
                    var rawJsonDbg = (json ?? "").Trim();
                    if (parsed.Count > 0)
                    {
                        // Replace historical points with fresh API data (keep live ones)
                        historyMajors.RemoveAll(p => !p.IsLive);
                        historyMajors.InsertRange(0, parsed);
                        historyFetched = true;
                        historyStatus = $"Hist OK: {parsed.Count} pts | {(usePreviousDay ? "PREV" : "TODAY")} {tradingDate:MM/dd} | nowNY={easternNow:HH:mm} | 1st: call={parsed[0].MajCallGamma:F2} put={parsed[0].MajPutGamma:F2} zero={parsed[0].ZeroGamma:F2}";
                    }
                    else
                    {
                        // A literal '[]' means the server has no rows yet. Any other empty result
                        // shows the first 160 characters of the raw response instead.
                        if (rawJsonDbg == "[]")
                        {
                            // Keep retrying
                            historyStatus = $"Hist: 0 rows yet — retrying | {(usePreviousDay ? "PREV" : "TODAY")} {tradingDate:MM/dd} {openLocal:HH:mm}-{closeLocal:HH:mm} NY";
                        }
                        else
                        {
                            // Diagnostic: show first N chars of raw response so we can see what the server returned
                            historyStatus = "Hist: 0 pts (will retry) | RAW: " + rawJsonDbg.Replace("\n", " ").Replace("\r", " ")
                                            .Substring(0, Math.Min(160, rawJsonDbg.Length));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Could be a transient timeout or 504 - keep the flag false so we retry
                lock (dataLock)
                    historyStatus = "Hist error (will retry): " + ex.Message;
            }
            finally
            {
                // The request message is disposed whether the call succeeded, failed or threw.
                req?.Dispose();

            }
        }
        /// <summary>
        /// The caller must hold dataLock. Example: 20,003 live points give an excess of 3, so the
        /// first three live entries, the oldest, are removed and backfill points are left alone.
        /// </summary>
        private void TrimHistoryMajors()
        {
            // Keep memory bounded if the chart runs all day with 10s polling.
            // We trim only live points; backfill points stay intact.
            int live = 0;
            foreach (var p in historyMajors)
                if (p.IsLive) live++;

            int excess = live - MaxLiveHistoryPoints;
            if (excess <= 0) return;

            // Remove oldest live points first
            for (int i = 0; i < historyMajors.Count && excess > 0; )
            {
                // i advances only when nothing was removed, because RemoveAt moves the next
                // element into position i.
                if (historyMajors[i].IsLive)
                {
                    historyMajors.RemoveAt(i);
                    excess--;
                }
                else
                {
                    i++;
                }
            }
        }

        // Parses JSON array response from /hist/{ticker}/classic/gex_full/majors/7
        private List<HistoryMajorPoint> ParseHistoryResponse(string json)
        {
            // Expects a top-level JSON array of objects. Missing level fields become 0, which
            // DrawHistoryMajors treats as no tick for that series.
            var list = new List<HistoryMajorPoint>();
            var arr  = JArray.Parse(json);
            foreach (var item in arr)
            {
                // Skip rows without a timestamp
                if (item["timestamp"] == null)
                    continue;

                // Timestamps are Unix seconds, converted to UTC to match the visible-range filter
                // in DrawHistoryMajors.
                var dt  = DateTimeOffset.FromUnixTimeSeconds(item["timestamp"].Value<long>()).UtcDateTime;
                double callG = item["major_call_gamma"] != null ? ToDouble(item["major_call_gamma"]) : 0;
                double putG  = item["major_put_gamma"]  != null ? ToDouble(item["major_put_gamma"])  : 0;
                double zeroG = item["zero_gamma"]       != null ? ToDouble(item["zero_gamma"])       : 0;
                list.Add(new HistoryMajorPoint
                {
                    TimeUtc      = dt,
                    MajCallGamma = callG,
                    MajPutGamma  = putG,
                    ZeroGamma    = zeroG,
                    IsLive       = false
                });
            }
            return list;
        }

        // =====================================================================
        // Profile fetch (Classic + State, GEX only)
        // =====================================================================
        private async Task FetchProfileAsync(string type, string agg)
        {
            // Any type other than 'state' maps to 'classic', giving a URL such as
            // .../spx/classic/zero.
            string model = type == "state" ? "state" : "classic";
            string tickerLower = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{tickerLower}/{model}/{agg}";

            // The profile request is a POST with an empty body.
            var req = BuildPostRequest(url, "");
            try
            {
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                // Sets the status and profileFetchFailed but leaves the previous bars as they
                // were.
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    lock (dataLock)
                    {
                        // The error body is cut to 120 characters so the header line stays
                        // readable.
                        status = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} | {errBody.Substring(0, Math.Min(120, errBody.Length))}";
                        profileFetchFailed = true;
                    }
                    return;
                }

                JObject profile;
                // The JSON is parsed straight from the response stream, so the whole body is never
                // built as one string.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(stream))
                using (var reader = new JsonTextReader(sr))
                    profile = await JObject.LoadAsync(reader).ConfigureAwait(false);

                var newData = new List<StrikeData>();

                // Only Classic can take its bar values from open interest.
                bool useOiForClassic = (model == "classic") &&
                                       ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase);

                // A missing or non-array strikes field produces an empty profile, which makes
                // OnPaintChart stop before drawing any levels.
                if (profile["strikes"] is JArray strikes)
                {
                    foreach (var row in strikes)
                    {
                        // Each row is read as [strike, gexVol, gexOi, priors], and rows with fewer
                        // than two items are skipped.
                        if (row is JArray arr && arr.Count >= 2)
                        {
                            double strike = ToDouble(arr[0]);

                            double gexVol = arr.Count > 1 ? ToDouble(arr[1]) : 0.0;
                            // Rows with only two columns get an OI value of 0.
                            double gexOi  = arr.Count > 2 ? ToDouble(arr[2]) : 0.0;

                            // If OI is selected for Classic, use OI as the bar magnitude.
                            double val = useOiForClassic ? gexOi : gexVol;

                            newData.Add(new StrikeData
                            {
                                Strike = strike,
                                Value  = val,
                                Priors = ParsePriors(arr, 3) // row[3] = priors
                            });
                        }
                    }
                }

                // Example: values 120, -450 and 80 give 450, so the -450 bar fills the lane and
                // the 120 bar fills about 27% of it.
                double newMax = newData.Count > 0 ? newData.Max(x => Math.Abs(x.Value)) : 1.0;
                if (newMax == 0) newMax = 1.0;

                lock (dataLock)
                {
                    profileData = newData;
                    maxAbsValue = newMax;

                    // Profile extra fields (help fill Zero Gamma / metrics when majors omit them)
                    profileZeroGamma = ToDouble(profile["zero_gamma"]);
                    // Missing fields parse to 0, and a zero makes the paint and status code fall
                    // back to the majors values.
                    profileSumGexVol = ToDouble(profile["sum_gex_vol"]);
                    profileSumGexOi  = ToDouble(profile["sum_gex_oi"]);
                    deltaRiskReversal = ToDouble(profile["delta_risk_reversal"]);

                    // GEX profiles carry no greek majors, so old greek levels are cleared instead
                    // of staying on the chart.
                    greekMajorPos = 0; greekMajorNeg = 0; majorLongGamma = 0; majorShortGamma = 0;
                }
            }
            finally
            {
                req?.Dispose();
            }
        }

        /// <summary>
        /// Sends the same request as FetchProfileAsync but keeps only the summary fields and leaves
        /// the bars alone. A failed status is ignored, and the previous values remain.
        /// </summary>
        private async Task FetchProfileMetaAsync(string type, string agg)
        {
            // Minimal extra call to get zero_gamma / sum_* for the state ticker
            string model = type == "state" ? "state" : "classic";
            string tickerLower = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{tickerLower}/{model}/{agg}";
            var req = BuildPostRequest(url, "");
            try
            {
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return;
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var profile = JObject.Parse(json);

                lock (dataLock)
                {
                    profileZeroGamma = ToDouble(profile["zero_gamma"]);
                    profileSumGexVol = ToDouble(profile["sum_gex_vol"]);
                    profileSumGexOi  = ToDouble(profile["sum_gex_oi"]);
                    deltaRiskReversal = ToDouble(profile["delta_risk_reversal"]);
                }
            }
            finally
            {
                req?.Dispose();
            }
        }

        // =====================================================================
        // Greeks fetch (State)
        // =====================================================================
        private async Task FetchGreeksAsync(string greek, string agg)
        {
            string tickerLower = Ticker.Trim().ToLowerInvariant();
            // Builds a URL such as .../spx/state/gamma_zero. It is always a state URL, which is
            // why FetchAllAsync rejects greeks on Classic.
            string url = $"{BaseApiUrl}/{tickerLower}/state/{greek}_{agg}";

            var req = BuildPostRequest(url, "");
            try
            {
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    lock (dataLock)
                    {
                        status = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} | {errBody.Substring(0, Math.Min(120, errBody.Length))}";
                        profileFetchFailed = true;
                    }
                    return;
                }

                JObject gexData;
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(stream))
                using (var reader = new JsonTextReader(sr))
                    gexData = await JObject.LoadAsync(reader).ConfigureAwait(false);

                var newData = new List<StrikeData>();

                // Each mini_contracts row needs at least four items: [0] is the strike, [3] the
                // bar value and [4] the priors.
                if (gexData["mini_contracts"] is JArray mini)
                {
                    foreach (var row in mini)
                    {
                        if (row is JArray arr && arr.Count >= 4)
                        {
                            double strike = ToDouble(arr[0]);
                            double val    = ToDouble(arr[3]);
                            newData.Add(new StrikeData
                            {
                                Strike = strike,
                                Value  = val,
                                Priors = ParsePriors(arr, 4) // mini_contracts[4] = priors
                            });
                        }
                    }
                }

                // The same scaling rule as the GEX profile: the largest absolute value fills the
                // lane, with a floor of 1.0.
                double newMax = newData.Count > 0 ? newData.Max(x => Math.Abs(x.Value)) : 1.0;
                if (newMax == 0) newMax = 1.0;

                lock (dataLock)
                {
                    profileData = newData;
                    maxAbsValue = newMax;

                    // These become the greek level lines and status lines; a missing field gives 0
                    // and draws nothing.
                    greekMajorPos  = ToDouble(gexData["major_positive"]);
                    greekMajorNeg  = ToDouble(gexData["major_negative"]);
                    majorLongGamma = ToDouble(gexData["major_long_gamma"]);
                    majorShortGamma = ToDouble(gexData["major_short_gamma"]);
                }
            }
            finally
            {
                req?.Dispose();
            }
        }

        // =====================================================================
        // Majors fetch
        // =====================================================================
        private async Task<MajorsData> FetchMajorsAsync(string type, string agg)
        {
            // majors endpoints:
            //   Classic: {T}/classic/full/majors
            //   State:   {T}/state/full/majors
            string model = type == "state" ? "state" : "classic";
            string tickerLower = Ticker.Trim().ToLowerInvariant();
            // The agg argument does not affect the URL; every call asks for the full majors of the
            // chosen model.
            string url = $"{BaseApiUrl}/{tickerLower}/{model}/full/majors";

            var req = BuildPostRequest(url, "");
            try
            {
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                // Throws instead of setting the status, so the caller's catch shows it in
                // historyStatus.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Majors HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var m = JObject.Parse(json);

                // The levels are raw, unscaled prices; DrawLevel and DrawStatusText scale them and
                // skip any that are 0.
                return new MajorsData
                {
                    mpos_vol = ToDouble(m["mpos_vol"]),
                    mneg_vol = ToDouble(m["mneg_vol"]),
                    mpos_oi  = ToDouble(m["mpos_oi"]),
                    mneg_oi  = ToDouble(m["mneg_oi"]),
                    zero_gamma = ToDouble(m["zero_gamma"]),
                    net_gex_vol = ToDouble(m["net_gex_vol"]),
                    net_gex_oi  = ToDouble(m["net_gex_oi"])
                };
            }
            finally
            {
                req?.Dispose();
            }
        }

        

        // ============================================================
        // Paint
        // ============================================================
        public override void OnPaintChart(PaintChartEventArgs args)
        {
            // Drawing order is header, history status, status block, history ticks, level lines,
            // bars with dots and labels, then the separator. Later drawings cover earlier ones.
            base.OnPaintChart(args);

            if (CurrentChart == null) return;   // plugin not loaded yet
            // The fonts are null before OnInit and after OnClear, and both are needed below.
            if (fontHeader == null || fontLabel == null) return;
            try
            {
            Graphics gr = args.Graphics;

            var window = CurrentChart.MainWindow;
            // The converter maps prices to y and times to x in the main window's pixel space.
            var converter = window.CoordinatesConverter;
            var rect = window.ClientRectangle;

            List<StrikeData> dataSnapshot;
            double maxAbs;
            MajorsData majorsSnapshot;
            double profileZGSnapshot;
            double sumVolSnapshot;
            double sumOiSnapshot;
            double greekPosSnapshot;
            double greekNegSnapshot;
            double longGSnapshot;
            double shortGSnapshot;
            double drrSnapshot;
            string statusSnapshot;
            string histStatusSnapshot;
            string multiplierStatusSnapshot;
            List<HistoryMajorPoint> historySnapshot;

            // All shared fields are read in one locked block, so a fetch cannot change them
            // partway through a paint.
            lock (dataLock)
            {
                dataSnapshot = profileData ?? new List<StrikeData>();
                maxAbs = maxAbsValue <= 0 ? 1.0 : maxAbsValue;
                majorsSnapshot = majors;

                profileZGSnapshot = profileZeroGamma;
                sumVolSnapshot = profileSumGexVol;
                sumOiSnapshot = profileSumGexOi;
                greekPosSnapshot = greekMajorPos;
                greekNegSnapshot = greekMajorNeg;
                longGSnapshot = majorLongGamma;
                shortGSnapshot = majorShortGamma;
                drrSnapshot = deltaRiskReversal;

                statusSnapshot = status;
                histStatusSnapshot = historyStatus;
                multiplierStatusSnapshot = multiplierStatus;
                // The history list is changed in place by Add, RemoveAll and the trimming, so it
                // is copied here; profileData and majors are only ever replaced, so their
                // references are enough.
                historySnapshot = new List<HistoryMajorPoint>(historyMajors);
            }

            // Header
            string stripped = statusSnapshot.StartsWith("OK", StringComparison.OrdinalIgnoreCase) ? "OK" : ("ERR: " + statusSnapshot);
            // The header reads like 'CalvoRia | OK | Classic/zero | Manual x1.0000 +0.00'.
            string subInfo = SubscriptionType + "/" + AggregationPeriod;
            string headerText = $"CalvoRia | {stripped} | {subInfo} | {multiplierStatusSnapshot}";
            var headerSize = gr.MeasureString(headerText, fontHeader);
            float headerX = rect.Left + 10;
            float headerY = rect.Top + 8;

            float padX = 8, padY = 5;
            // The background box adds 8 px of padding on each side and 5 px above and below the
            // measured text.
            var headerBg = new RectangleF(headerX - padX, headerY - padY, headerSize.Width + padX*2, headerSize.Height + padY*2);
            gr.FillRectangle(brushBgHeader, headerBg);
            gr.DrawRectangle(penBorder, headerBg.X, headerBg.Y, headerBg.Width, headerBg.Height);
            // The text is drawn a second time at a 1 px offset in a dark brush to give it a
            // shadow.
            gr.DrawString(headerText, fontHeader, brushShadow, headerX + 1, headerY + 1);
            gr.DrawString(headerText, fontHeader, brushWhite, headerX, headerY);

            // History status line (tiny, below header)
            if (ShowHistoryMajors && !string.IsNullOrEmpty(histStatusSnapshot))
            {
                // The history status sits 3 px below the header box and uses the small label font.
                float hY = headerBg.Bottom + 3;
                using var hBrush = new SolidBrush(Color.FromArgb(200, Color.Black));
                var hSize = gr.MeasureString(histStatusSnapshot, fontLabel);
                gr.FillRectangle(hBrush, headerX - 4, hY - 1, hSize.Width + 8, hSize.Height + 2);
                gr.DrawString(histStatusSnapshot, fontLabel, brushWhite, headerX, hY);
            }

            // Extra status text block
            if (ShowStatusText)
                DrawStatusText(gr, rect, majorsSnapshot, profileZGSnapshot, sumVolSnapshot, sumOiSnapshot, greekPosSnapshot, greekNegSnapshot, longGSnapshot, shortGSnapshot, drrSnapshot);

            // History Majors ticks on chart
            if (ShowHistoryMajors && historySnapshot != null && historySnapshot.Count > 0)
            {
                // Errors while drawing history are ignored, so the level lines and bars still
                // draw.
                try { DrawHistoryMajors(gr, rect, converter, historySnapshot); }
                catch { }
            }

            // With no bars, nothing below this line is drawn, including level lines and the
            // separator.
            if (dataSnapshot.Count == 0) return;

            // One pen is created per paint and recoloured by DrawLevel for each level; the using
            // releases it at the end.
            using var pen = CreateLinePen();
            // Only "Right" counts as right; Split is treated as not right for the lane edge.
            bool directionRight = ProfileDirection.Equals("RIGHT", StringComparison.OrdinalIgnoreCase);

            // Without rescaling, dots use the bars' maxAbs.
            double dotScale = maxAbs;
            if (ShowPriorDots)
            {
                bool changeMode = PriorDotsMode.Equals("Change", StringComparison.OrdinalIgnoreCase);
                if (PriorDotsScale.Equals("Dots", StringComparison.OrdinalIgnoreCase))
                {
                    double localMax = 0.0;
                    foreach (var d in dataSnapshot)
                    {
                        if (d?.Priors == null || d.Priors.Count == 0) continue;
                        // Only the first five priors count, matching the five colours
                        // DrawPriorDots has.
                        int count = Math.Min(d.Priors.Count, 5);
                        for (int i = 0; i < count; i++)
                        {
                            double val = changeMode ? (d.Value - d.Priors[i]) : d.Priors[i];
                            localMax = Math.Max(localMax, Math.Abs(val));
                        }
                    }
                    // Example: in Absolute mode, priors of 50 and -200 give a dotScale of 200, so
                    // the -200 dot sits at the full lane width.
                    dotScale = localMax > 0 ? localMax : 1.0;
                }
            }

            // Collects the y of each label placed in this paint so that later labels can avoid it.
            List<int> usedLabelYs = new List<int>();

            // An unrecognised type matches neither mode, and then no level lines are drawn.
            bool classicMode = SubscriptionType.Equals("Classic", StringComparison.OrdinalIgnoreCase);
            bool stateMode   = SubscriptionType.Equals("State",   StringComparison.OrdinalIgnoreCase);

            // Major levels
            if (classicMode)
            {
                if (ShowMposVol)  DrawLevel(gr, rect, converter, pen, majorsSnapshot.mpos_vol, MajorPositiveColor, "mpos_vol", usedLabelYs);
                if (ShowMnegVol)  DrawLevel(gr, rect, converter, pen, majorsSnapshot.mneg_vol, MajorNegativeColor, "mneg_vol", usedLabelYs);
                if (ShowMposOi)   DrawLevel(gr, rect, converter, pen, majorsSnapshot.mpos_oi,  MajorPositiveOiColor,"mpos_oi",  usedLabelYs);
                if (ShowMnegOi)   DrawLevel(gr, rect, converter, pen, majorsSnapshot.mneg_oi,  MajorNegativeOiColor,"mneg_oi",  usedLabelYs);

                if (ShowZeroGamma)
                {
                    // Zero gamma from the profile wins and the majors value is the fallback, the
                    // same rule the status text uses.
                    double zg = profileZGSnapshot != 0 ? profileZGSnapshot : majorsSnapshot.zero_gamma;
                    DrawLevel(gr, rect, converter, pen, zg, ZeroGammaColor, "zero_gamma", usedLabelYs);
                }
            }

            if (stateMode)
            {
                if (ShowZeroGamma)
                {
                    double zg = profileZGSnapshot != 0 ? profileZGSnapshot : majorsSnapshot.zero_gamma;
                    DrawLevel(gr, rect, converter, pen, zg, ZeroGammaColor, "zero_gamma", usedLabelYs);
                }

                // Greek lines need greek data, because only FetchGreeksAsync fills these values.
                if (DataToDisplay.Equals("Gamma", StringComparison.OrdinalIgnoreCase) ||
                    DataToDisplay.Equals("Delta", StringComparison.OrdinalIgnoreCase))
                {
                    if (ShowGreekMajorPositive) DrawLevel(gr, rect, converter, pen, greekPosSnapshot, GreekMajorPositiveColor, "major_positive", usedLabelYs);
                    if (ShowGreekMajorNegative) DrawLevel(gr, rect, converter, pen, greekNegSnapshot, GreekMajorNegativeColor, "major_negative", usedLabelYs);
                    if (ShowMajorLongGamma)     DrawLevel(gr, rect, converter, pen, longGSnapshot,   MajorLongGammaColor,    "major_long_gamma", usedLabelYs);
                    if (ShowMajorShortGamma)    DrawLevel(gr, rect, converter, pen, shortGSnapshot,  MajorShortGammaColor,   "major_short_gamma", usedLabelYs);
                }
            }

            // Uses the same zero-gamma fallback as the level line and passes it to DrawProfile.
            double profileZero = (profileZGSnapshot != 0) ? profileZGSnapshot : majorsSnapshot.zero_gamma;
            DrawProfile(gr, rect, converter, directionRight, dataSnapshot, maxAbs,
                majorsSnapshot.mpos_vol, majorsSnapshot.mneg_vol, profileZero, dotScale);

            // The separator is drawn last, so it lies on top of the bars.
            DrawProfileSeparator(gr, rect, directionRight);
            }
            catch (Exception)
            {
                // chart window swapped out mid-paint — safe to skip this frame
            }
        }

        // ============================================================
        // History Majors chart drawing
        // Short horizontal ticks for call gamma, put gamma and zero gamma
        // ============================================================
        private void DrawHistoryMajors(Graphics gr, Rectangle rect,
            IChartWindowCoordinatesConverter converter, List<HistoryMajorPoint> history)
        {
            // Draws a short horizontal tick for each history point and series, at the point's time
            // x and its scaled level y. Points are filtered to the visible time range, thinned by
            // stride to stay near HistMaxVisibleTicks, and spaced so each series keeps at least
            // HistMinPixelGapX.
            if (history == null || history.Count == 0) return;

            // Visible time range in UTC so filtering matches HistoryMajorPoint.TimeUtc
            DateTime timeLeft  = DateTime.MinValue;
            DateTime timeRight = DateTime.MaxValue;
            // If the time conversion fails, every point counts as visible and the per-point x
            // check below does the clipping.
            bool convOk = true;
            try
            {
                // SpecifyKind only labels the converter's times as UTC, without shifting them, so
                // they compare with TimeUtc.
                timeLeft  = DateTime.SpecifyKind(converter.GetTime(rect.Left),  DateTimeKind.Utc);
                timeRight = DateTime.SpecifyKind(converter.GetTime(rect.Right), DateTimeKind.Utc);
            }
            catch { convOk = false; }

            // Thickness: use custom LiveTickThickness if set, else HistTickThickness
            int histThick = Math.Max(1, HistTickThickness);
            // Live ticks can be thicker or thinner than backfill ticks; 0 means they use the
            // backfill setting.
            int liveThick = LiveTickThickness > 0 ? Math.Max(1, LiveTickThickness) : histThick;

            // Width each tick — LiveTickWidth used for live ticks, HistTickWidth for backfill
            int histHalfW = Math.Max(1, HistTickWidth / 2);
            // Example: a LiveTickWidth of 0 uses the backfill half-width, while 5 gives a
            // half-width of 2.
            int liveHalfW = LiveTickWidth > 0 ? Math.Max(1, LiveTickWidth / 2) : histHalfW;

            // Visibility controls for rendering
            int minGapX = Math.Max(1, HistMinPixelGapX);
            // At least 10 ticks are allowed, whatever the setting is.
            int maxVisibleTicks = Math.Max(10, HistMaxVisibleTicks);

            // The initial capacity is capped at 4,096 so a very long history does not pre-allocate
            // a huge list.
            var visibleIdx = new List<int>(Math.Min(history.Count, 4096));
            for (int i = 0; i < history.Count; i++)
            {
                var pt = history[i];
                if (convOk && (pt.TimeUtc < timeLeft || pt.TimeUtc > timeRight))
                    continue;
                visibleIdx.Add(i);
            }
            if (visibleIdx.Count == 0) return;

            // Example: 450 visible points with a cap of 200 give a stride of ceil(2.25) = 3, so
            // every third point is drawn, 150 in all.
            int stride = Math.Max(1, (int)Math.Ceiling(visibleIdx.Count / (double)maxVisibleTicks));

            // Per-series last X to enforce min horizontal spacing
            int lastCallX = int.MinValue;
            // int.MinValue means nothing has been drawn yet for that series.
            int lastPutX = int.MinValue;
            int lastZeroX = int.MinValue;

            using var callPen = new Pen(HistCallGammaColor, histThick);
            using var putPen  = new Pen(HistPutGammaColor,  histThick);
            using var zeroPen = new Pen(HistZeroGammaColor, histThick);

            for (int vi = 0; vi < visibleIdx.Count; vi += stride)
            {
                var pt = history[visibleIdx[vi]];
                int x;
                // Points whose time cannot be mapped to x are skipped.
                try { x = (int)converter.GetChartX(pt.TimeUtc); }
                catch { continue; }
                if (x < rect.Left || x > rect.Right) continue;

                // Use LiveTickWidth for live ticks, HistTickWidth for backfill
                int halfW = pt.IsLive ? liveHalfW : histHalfW;
                int thck  = pt.IsLive ? liveThick  : histThick;
                // Casting to long avoids overflow in x - int.MinValue, so the first tick of each
                // series passes the gap test.
                if (HistShowCallGamma && pt.MajCallGamma != 0 && Math.Abs((long)x - lastCallX) >= minGapX)
                {
                    // A tick whose y falls outside the chart is skipped without updating the last
                    // x, so the next point may still draw.
                    int yc = (int)converter.GetChartY(ScaleLevelPrice(pt.MajCallGamma));
                    if (yc >= rect.Top && yc <= rect.Bottom)
                    {
                        // The pen width is set for each tick, because live and backfill points can
                        // differ in thickness.
                        callPen.Width = thck;
                        gr.DrawLine(callPen, x - halfW, yc, x + halfW, yc);
                        lastCallX = x;
                    }
                }

                if (HistShowPutGamma && pt.MajPutGamma != 0 && Math.Abs((long)x - lastPutX) >= minGapX)
                {
                    int yp = (int)converter.GetChartY(ScaleLevelPrice(pt.MajPutGamma));
                    if (yp >= rect.Top && yp <= rect.Bottom)
                    {
                        putPen.Width = thck;
                        gr.DrawLine(putPen, x - halfW, yp, x + halfW, yp);
                        lastPutX = x;
                    }
                }

                if (HistShowZeroGamma && pt.ZeroGamma != 0 && Math.Abs((long)x - lastZeroX) >= minGapX)
                {
                    int yz = (int)converter.GetChartY(ScaleLevelPrice(pt.ZeroGamma));
                    if (yz >= rect.Top && yz <= rect.Bottom)
                    {
                        zeroPen.Width = thck;
                        gr.DrawLine(zeroPen, x - halfW, yz, x + halfW, yz);
                        lastZeroX = x;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a list of text and colour lines from the toggles, skipping zero values, and
        /// measures them to size one background block. It then draws the header in the larger font
        /// and the other lines below it. lines[0] is always the header, so the code can index it
        /// without a check.
        /// </summary>
        private void DrawStatusText(Graphics gr, Rectangle rect, MajorsData m,
            double profileZeroGamma, double sumVol, double sumOi,
            double greekPos, double greekNeg, double longG, double shortG, double drr)
        {
            // Build lines with per-line colors
            var culture = StatusUseLocaleFormatting ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
            // Decimals are clamped to 0..10 before they go into the "N" format string.
            int dec = Math.Max(0, Math.Min(10, StatusValueDecimals));
            string subInfo = (SubscriptionType ?? "Classic").Trim().ToLowerInvariant();
            string aggInfo = (AggregationPeriod ?? "zero").Trim().ToLowerInvariant();
            var lines = new List<(string Text, Color Color)>();
            // The header line is the constant title followed by the lowercase type and
            // aggregation.
            lines.Add(($"{HeaderText} ({subInfo}/{aggInfo})", Color.White));

        // Net GEX (Volume)
if (TextShowNetGexVol)
{
    // Takes the profile total first and falls back to the majors' net value.
    double val = (sumVol != 0 ? sumVol : m.net_gex_vol);
    if (val != 0) lines.Add(("Net GEX: " + val.ToString("N" + dec, culture), Color.LimeGreen));
}

// Net GEX (OI)
if (TextShowNetGexOi)
{
    double val = (sumOi != 0 ? sumOi : m.net_gex_oi);
    if (val != 0) lines.Add(("Net GEX (OI): " + val.ToString("N" + dec, culture), Color.DeepSkyBlue));
}

            // Major Positive (Vol) -> mpos
            if (TextShowMposVol && m.mpos_vol != 0)
                lines.Add(("Major Positive: " + FormatPrice(ScaleLevelPrice(m.mpos_vol)), MajorPositiveColor));

            // Major Negative (Vol) -> mneg
            if (TextShowMnegVol && m.mneg_vol != 0)
                lines.Add(("Major Negative: " + FormatPrice(ScaleLevelPrice(m.mneg_vol)), MajorNegativeColor));

            if (TextShowZeroGamma)
            {
                // The same zero-gamma preference as the chart line: the profile value first, then
                // the majors value.
                double zg = (profileZeroGamma != 0) ? profileZeroGamma : m.zero_gamma;
                if (zg != 0)
                    lines.Add(("Zero Gamma: " + FormatPrice(ScaleLevelPrice(zg)), ZeroGammaColor));
            }

            if (TextShowDeltaReversal && drr != 0)
                lines.Add(("Delta Reversal: " + drr.ToString("N" + dec, culture), Color.Orange));

            if (TextShowGreekMajors)
            {
                if (greekPos != 0) lines.Add(("Greek Major +: "   + FormatPrice(ScaleLevelPrice(greekPos)), GreekMajorPositiveColor));
                if (greekNeg != 0) lines.Add(("Greek Major -: "   + FormatPrice(ScaleLevelPrice(greekNeg)), GreekMajorNegativeColor));
                if (longG    != 0) lines.Add(("Major Long Gamma: "+ FormatPrice(ScaleLevelPrice(longG)),   MajorLongGammaColor));
                if (shortG   != 0) lines.Add(("Major Short Gamma: "+FormatPrice(ScaleLevelPrice(shortG)),  MajorShortGammaColor));
            }

            // Measure for layout (we draw each line in its own color)
            int fontSize = Math.Max(7, StatusFontSize);
            // The header font is never smaller than the body font.
            int headerSize = Math.Max(fontSize, StatusHeaderFontSize);
            int lineSpacing = Math.Max(0, StatusLineSpacing);

            using var headerFont = new Font("Arial", headerSize, FontStyle.Regular);
            using var textFont   = new Font("Arial", fontSize, FontStyle.Regular);

            float maxPixelWidth = 0f;
            float totalH = 0f;
            {
                // The header is measured with its own font, because it may be larger than the
                // other lines.
                var s0 = gr.MeasureString(lines[0].Text, headerFont);
                maxPixelWidth = Math.Max(maxPixelWidth, s0.Width);
                totalH += s0.Height + lineSpacing;

                for (int i = 1; i < lines.Count; i++)
                {
                    var s = gr.MeasureString(lines[i].Text, textFont);
                    maxPixelWidth = Math.Max(maxPixelWidth, s.Width);
                    totalH += s.Height + lineSpacing;
                }
                totalH = Math.Max(0f, totalH - lineSpacing);
            }

            bool posRight = StatusTextPosition.Equals("Right", StringComparison.OrdinalIgnoreCase);
            // On the right, the block's right edge sits StatusTextX pixels from the chart's right
            // edge.
            int x = posRight ? (int)(rect.Right - StatusTextX - maxPixelWidth) : rect.Left + StatusTextX;
            int y = rect.Top + StatusTextY;

            // Optional background (single block behind all lines)
            if (StatusBackground)
            {
                using var bg = new SolidBrush(Color.FromArgb(Math.Max(0, Math.Min(255, StatusBackgroundAlpha)), Color.Black));
                // The background extends 6 px beyond the text on each side and 4 px above and
                // below.
                gr.FillRectangle(bg, x - 6, y - 4, maxPixelWidth + 12, totalH + 8);
            }

            float cy = y;

            // Header line
            using (var b0 = new SolidBrush(lines[0].Color))
                gr.DrawString(lines[0].Text, headerFont, b0, x, cy);

            // Each line moves down by its measured height plus the spacing, matching the measuring
            // pass above.
            cy += gr.MeasureString(lines[0].Text, headerFont).Height + lineSpacing;

            // Other lines (each uses its own color)
            for (int i = 1; i < lines.Count; i++)
            {
                using var b = new SolidBrush(lines[i].Color);
                gr.DrawString(lines[i].Text, textFont, b, x, cy);
                cy += gr.MeasureString(lines[i].Text, textFont).Height + lineSpacing;
            }
        }

        /// <summary>
        /// The caller owns and disposes the pen. Its colour is a placeholder that DrawLevel
        /// overwrites for each level.
        /// </summary>
        private Pen CreateLinePen()
        {
            var pen = new Pen(Color.White, 1);
            // Null falls back to Dash, and the comparison ignores case.
            switch ((LineStyle ?? "Dash").ToUpperInvariant())
            {
                case "SOLID": pen.DashStyle = DashStyle.Solid; break;
                case "DASH":  pen.DashStyle = DashStyle.Dash;  break;
                case "DOT":   pen.DashStyle = DashStyle.Dot;   break;
                default:      pen.DashStyle = DashStyle.Dash;  break;
            }
            return pen;
        }

        /// <summary>
        /// Draws one full-width horizontal line at the scaled price and, when labels are on, a
        /// label whose final y is stored in usedLabelYs so later labels avoid it. A raw price of 0
        /// means no level and draws nothing.
        /// </summary>
        private void DrawLevel(Graphics gr, Rectangle rect, IChartWindowCoordinatesConverter converter,
            Pen pen, double price, Color color, string label, List<int> usedLabelYs)
        {
            double scaled = ScaleLevelPrice(price);
            if (price == 0) return;

            int y;
            // If the price cannot be mapped to y, the level is skipped.
            try { y = (int)converter.GetChartY(scaled); }
            catch { return; }
            // Levels off the chart draw nothing and reserve no label position.
            if (y < rect.Top || y > rect.Bottom) return;

            // The pen is shared across levels, so it must be recoloured before each line.
            pen.Color = color;
            gr.DrawLine(pen, rect.Left, y, rect.Right, y);

            if (!ShowLevelLabels) return;

            // The label shows the scaled price, for example 'mpos_vol: 5012.50'.
            string lbl = label + ": " + FormatPrice(scaled);
            using var font = new Font("Arial", 7, FontStyle.Regular);
            using var textBrush = new SolidBrush(Color.White);
            using var bg   = new SolidBrush(Color.FromArgb(160, Color.Black));

            var size = gr.MeasureString(lbl, font);

            bool posRight = LevelLabelPosition.Equals("Right", StringComparison.OrdinalIgnoreCase);
            int padX = Math.Max(0, LevelLabelPaddingX);
            // On the right, the label's right edge sits padX pixels inside the chart.
            int x = posRight ? (int)(rect.Right - padX - size.Width) : rect.Left + padX;

            // The label is centred vertically on its line before the user offset is added.
            int yy = y - (int)(size.Height / 2) + LevelLabelOffsetY;

            if (AvoidLabelOverlap)
                yy = ResolveLabelOverlap(yy, rect, Math.Max(6, MinLabelGapPx), usedLabelYs);

            // Clamped to stay 2 px inside the chart top and bottom, after overlap resolution.
            yy = Math.Max(rect.Top + 2, Math.Min(rect.Bottom - (int)size.Height - 2, yy));
            // Records the final position, so later levels in this paint move away from it.
            usedLabelYs.Add(yy);

            gr.FillRectangle(bg, x - 2, yy - 1, size.Width + 4, size.Height + 2);
            gr.DrawString(lbl, font, textBrush, x, yy);
        }

        /// <summary>
        /// First steps down by gap, up to 50 times. If that ends below rect.Bottom - 5, it starts
        /// again from the original y and steps up. Example: used [100], y 105, gap 12: 105 is
        /// within 12 of 100, so it moves to 117, which is 17 away and is returned.
        /// </summary>
        private int ResolveLabelOverlap(int y, Rectangle rect, int gap, List<int> used)
        {
            int attempts = 0;
            int yCur = y;

            while (used.Any(u => Math.Abs(u - yCur) < gap) && attempts < 50)
            {
                yCur += gap;
                attempts++;
            }

            // The upward search starts again from the original y, not from where the downward
            // search stopped.
            if (yCur > rect.Bottom - 5)
            {
                yCur = y;
                attempts = 0;
                while (used.Any(u => Math.Abs(u - yCur) < gap) && attempts < 50)
                {
                    yCur -= gap;
                    attempts++;
                }
            }

            return yCur;
        }

        /// <summary>
        /// Draws a faint dotted vertical line at the lane's anchored edge, using the same x formula
        /// as DrawProfile.
        /// </summary>
        private void DrawProfileSeparator(Graphics gr, Rectangle rect, bool directionRight)
        {
            using var pen = new Pen(Color.FromArgb(100, Color.White), 1);
            pen.DashStyle = DashStyle.Dot;

            int xEdge = directionRight
                ? rect.Left + XPositionFromRight
                : rect.Right - XPositionFromRight;

            gr.DrawLine(pen, xEdge, rect.Top, xEdge, rect.Bottom);
        }

        /// <summary>
        /// Works out the lane from the direction, then draws one bar per non-zero strike, with its
        /// dots and an optional value label at the strike's scaled y.
        /// </summary>
        private void DrawProfile(Graphics gr, Rectangle rect, IChartWindowCoordinatesConverter converter,
            bool directionRight, List<StrikeData> data, double maxAbs, double majorPos, double majorNeg, double zeroGamma, double dotScale)
        {
            bool splitMode = ProfileDirection.Equals("SPLIT", StringComparison.OrdinalIgnoreCase);
            int profileLeft, profileRight, profileCenter;

            // Example: a right edge of 1000, an inset of 10 and a width of 220 put the centre at
            // 990 and the lane from 880 to 1100.
            if (splitMode)
            {
                int edgeX = directionRight ? rect.Left + XPositionFromRight : rect.Right - XPositionFromRight;
                profileCenter = edgeX;
                profileLeft = edgeX - ProfileWidth / 2;
                profileRight = edgeX + ProfileWidth / 2;
            }
            else if (directionRight)
            {
                // Right anchors the lane's left edge, and bars grow to the right from it.
                profileLeft = rect.Left + XPositionFromRight;
                profileRight = profileLeft + ProfileWidth;
                profileCenter = profileLeft;
            }
            else
            {
                // Example: a right edge of 1000, an inset of 10 and a width of 220 give a lane
                // from 770 to 990, with bars growing left from 990.
                profileRight = rect.Right - XPositionFromRight;
                profileLeft = profileRight - ProfileWidth;
                profileCenter = profileRight;
            }

            foreach (var s in data)
            {
                // Zero values get no bar, no dots and no label.
                if (s.Value == 0) continue;

                int yPos;
                try { yPos = (int)converter.GetChartY(ScaleProfilePrice(s.Strike)); }
                catch { continue; }

                // A 10 px margin keeps partly visible bars at the chart edges.
                if (yPos < rect.Top - 10 || yPos > rect.Bottom + 10) continue;

                // Truncated to whole pixels. Example: maxAbs 450 and width 220 give 220 px for
                // -450 and 58 px for 120 (58.67 truncated).
                int barWidth = (int)(Math.Abs(s.Value / maxAbs) * (splitMode ? ProfileWidth / 2 : ProfileWidth));

                Color barColor = (s.Value > 0) ? PositiveColor : NegativeColor;
                // Bars use alpha 180, so the candles behind them stay visible.
                using (var barBrush = new SolidBrush(Color.FromArgb(180, barColor)))
                {
                    if (splitMode)
                    {
                        if (s.Value > 0)
                            gr.FillRectangle(barBrush, profileCenter, yPos - BarHeight / 2, barWidth, BarHeight);
                        else
                            gr.FillRectangle(barBrush, profileCenter - barWidth, yPos - BarHeight / 2, barWidth, BarHeight);
                    }
                    else
                    {
                        if (directionRight) gr.FillRectangle(barBrush, profileLeft, yPos - BarHeight / 2, barWidth, BarHeight);
                        else               gr.FillRectangle(barBrush, profileRight - barWidth, yPos - BarHeight / 2, barWidth, BarHeight);
                    }
                }

                // Classic GEX from open interest draws its bars without prior dots.
                bool omitPriorDots =
                    SubscriptionType.Equals("Classic", StringComparison.OrdinalIgnoreCase) &&
                    DataToDisplay.Equals("GEX", StringComparison.OrdinalIgnoreCase) &&
                    ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase);

                if (ShowPriorDots && !omitPriorDots && s.Priors != null && s.Priors.Count > 0)
                    DrawPriorDots(gr, s, yPos, profileLeft, profileRight, profileCenter, directionRight, splitMode, dotScale);

                // Only bars above 10% of the largest get a value label, which keeps small bars
                // unlabelled.
                if (ShowValues && Math.Abs(s.Value) > maxAbs * 0.1)
                    DrawStrikeLabel(gr, s, yPos, profileLeft, profileRight, profileCenter, directionRight, splitMode);
            }
        }

        /// <summary>
        /// Draws up to five dots for one strike, each offset from the lane's anchored side in
        /// proportion to the prior, or to the change, divided by dotScale.
        /// </summary>
        private void DrawPriorDots(Graphics gr, StrikeData s, int y, int profileLeft, int profileRight, int profileCenter,
            bool directionRight, bool splitMode, double dotScale)
        {
            if (s?.Priors == null || s.Priors.Count == 0) return;

            Color[] priorColors = {
                PriorColor1, PriorColor2, PriorColor3, PriorColor4, PriorColor5
            };

            bool changeMode = PriorDotsMode.Equals("Change", StringComparison.OrdinalIgnoreCase);

            // A floor of 1e-9 keeps the division defined even if dotScale reaches zero.
            double scale = Math.Max(1e-9, dotScale);

            bool greeksMode = DataToDisplay.Equals("Gamma", StringComparison.OrdinalIgnoreCase) ||
                              DataToDisplay.Equals("Delta", StringComparison.OrdinalIgnoreCase);

            // Determine which color to use for each prior.
            // Default (GEX): priors[0..4] use PriorColor1..5.
            // Greeks with 3 priors: priors[0..2] use PriorColor2, PriorColor4, PriorColor5.
            int[] priorIndices;
            // Greek rows with three priors skip colours 1 and 3, so they use colours 2, 4 and 5.
            if (greeksMode && s.Priors != null && s.Priors.Count == 3)
                priorIndices = new int[] { 1, 3, 4 };
            else
                priorIndices = new int[] { 0, 1, 2, 3, 4 };

            // At most three dots in the three-prior greek case, otherwise at most five.
            int count = Math.Min(s.Priors.Count, Math.Min(5, priorIndices.Length)); // allowed dots
            int dotHalf = Math.Max(1, DotSize / 2);

            int barWidthAllowed = splitMode ? ProfileWidth / 2 : ProfileWidth;

            for (int i = 0; i < count; i++)
            {
                // A zero value in either mode produces no dot.
                double v = changeMode ? (s.Value - s.Priors[i]) : s.Priors[i];
                if (v == 0) continue;

                // Example: a dotScale of 200, a value of 100 and a width of 220 give an offset of
                // 110 px.
                int offset = (int)(Math.Abs(v / scale) * barWidthAllowed);
                // The offset is clamped to the lane width, because a prior can exceed dotScale
                // when it is the bars' maxAbs.
                offset = Math.Max(0, Math.Min(barWidthAllowed, offset));

                int dotX;
                if (splitMode)
                {
                    // Put dots on the side matching the sign of the value.
                    if (v > 0)
                        dotX = profileCenter + offset;
                    else
                        dotX = profileCenter - offset;
                }
                else
                {
                    dotX = directionRight
    ? profileLeft + offset
    : profileRight - offset;
                }

                // keep inside the profile lane
                dotX = Math.Max(profileLeft + dotHalf, Math.Min(profileRight - dotHalf, dotX));
                // The colour is chosen through priorIndices, so the greek three-prior case maps to
                // the matching colours.
                int colorIdx = priorIndices[i];
                // A brush is created and disposed for each dot.
                using var dotBrush = new SolidBrush(priorColors[colorIdx]);
                gr.FillEllipse(dotBrush, dotX - dotHalf, y - dotHalf, DotSize, DotSize);
            }
        }

        private void DrawStrikeLabel(Graphics gr, StrikeData s, int y, int profileLeft, int profileRight, int profileCenter,
            bool directionRight, bool splitMode)
        {
            // Shows the scaled strike and the bar value with the invariant culture, for example
            // '5000.00 | 1,234'.
            string label = FormatPrice(ScaleProfilePrice(s.Strike)) + " | " + s.Value.ToString("N0", CultureInfo.InvariantCulture);
            SizeF size = gr.MeasureString(label, fontLabel);
            int yOff = (int)(y - size.Height / 2);

            // In split mode, keep labels strictly on the same chosen side as the profile.
            int xOff = splitMode
                ? (directionRight
                    ? (profileRight + 10)
                    : (int)(profileLeft - size.Width - 10))
                : (directionRight
                    ? (profileRight + 5)
                    : (int)(profileLeft - size.Width - 5));

            // The label sits outside the lane, 10 px away in Split and 5 px otherwise. In Split,
            // directionRight is false, so labels go to the left of the lane.
            gr.FillRectangle(brushBgLabel, xOff - 2, yOff - 1, size.Width + 4, size.Height + 2);
            gr.DrawString(label, fontLabel, brushWhite, xOff, yOff);
        }

        // ---------------- Helpers ----------------
        private bool IsOneToOneFuturesPair()
        {
            // Only applies when automatic conversion is on; the comparison is on trimmed,
            // uppercased text.
            if (!IsFuturesConversionEnabled()) return false;

            string ticker = (Ticker ?? "").Trim().ToUpperInvariant();
            string target = (FuturesTarget ?? "").Trim().ToUpperInvariant();

            // NDX -> NQ and SPX -> ES are effectively 1:1 pairs
            if (ticker == "NDX" && target == "NQ") return true;
            if (ticker == "SPX" && target == "ES") return true;

            return false;
        }

        // Scale a price to futures price space
        private double ScalePrice(double price)
        {
            // Example: a multiplier of 1.0 and a premium of 35.5 move a 5000 level to 5035.5.
            // Without a target the manual factors are used instead.
            if (IsFuturesConversionEnabled())
                return (price * _futuresMultiplier) + _futuresPremium;

            return (price * ManualMultiplier) + ManualPremium;
        }

        // Scale major levels (gamma walls / net levels) to futures price space
        private double ScaleLevelPrice(double price)
        {
            // Levels and strikes both delegate to ScalePrice, so bars and lines stay aligned.
            return ScalePrice(price);
        }

        // Scale profile strikes to futures price space
        private double ScaleProfilePrice(double price)
        {
            // Used for bar y positions and strike labels.
            return ScalePrice(price);
        }

        private string FormatPrice(double price)
        {
            // Clamped to 0..10 decimals and formatted with the invariant culture.
            int dec = Math.Max(0, Math.Min(10, PriceDecimals));
            return price.ToString("F" + dec, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses reflection to find a public parameterless Invalidate, InvalidateVisual or Refresh
        /// method on the window's runtime type and calls the first one found. Errors are ignored,
        /// so the update then appears on the next paint.
        /// </summary>
        private void RequestChartRedraw()
        {
            try
            {
                if (CurrentChart?.MainWindow == null) return;
                var win = CurrentChart.MainWindow;
                var t = win.GetType();

                var m = t.GetMethod("Invalidate", Type.EmptyTypes);
                if (m != null) { m.Invoke(win, null); return; }

                m = t.GetMethod("InvalidateVisual", Type.EmptyTypes);
                if (m != null) { m.Invoke(win, null); return; }

                m = t.GetMethod("Refresh", Type.EmptyTypes);
                if (m != null) { m.Invoke(win, null); return; }
            }
            catch { }
        }

        /// <summary>
        /// Reads numeric tokens directly and parses anything else as text. Example: "1 234,5" loses
        /// its space, and because it has a comma but no dot the comma becomes a dot, giving 1234.5.
        /// Null tokens and unparseable text return 0.
        /// </summary>
        private static double ToDouble(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
                return t.Value<double>();

            // Both normal and non-breaking spaces are removed, because either may serve as a
            // thousands separator.
            string s = (t.ToString() ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
            if (s.Contains(",") && !s.Contains("."))
                s = s.Replace(",", ".");

            // NumberStyles.Any with the invariant culture accepts '1,234.5' by reading the comma
            // as a group separator.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static List<double> ParsePriors(JArray row, int priorsIndex)
        {
            var list = new List<double>();
            // A short row gives no priors instead of throwing.
            if (row.Count <= priorsIndex) return list;
            if (row[priorsIndex] is not JArray priors) return list;

            foreach (var p in priors)
                list.Add(ToDouble(p));

            return list;
        }

        // ---------------- Data structs ----------------
        private class StrikeData
        {
            /// <summary>
            /// In the source ticker's price space; ScaleProfilePrice maps it to chart price when
            /// drawn.
            /// </summary>
            public double Strike { get; set; }
            /// <summary>
            /// Signed: the sign picks the bar colour and, in Split mode, the side.
            /// </summary>
            public double Value { get; set; }
            /// <summary>
            /// The shown parsers always set a list here, which may be empty.
            /// </summary>
            public List<double> Priors { get; set; }
        }

        private class MajorsData
        {
            /// <summary>
            /// Raw levels in the source ticker's price space, where 0 means the level is absent and
            /// is not drawn.
            /// </summary>
            public double mpos_vol;
            public double mneg_vol;
            public double mpos_oi;
            public double mneg_oi;
            public double zero_gamma;
            /// <summary>
            /// The net totals are used only when the profile's sum fields are zero.
            /// </summary>
            public double net_gex_vol;
            public double net_gex_oi;
        }

        private class HistoryMajorPoint
        {
            /// <summary>
            /// UTC, so it can be compared directly with the visible range DrawHistoryMajors gets
            /// from the converter.
            /// </summary>
            public DateTime TimeUtc      { get; set; }
            public double MajCallGamma   { get; set; }
            public double MajPutGamma    { get; set; }
            public double ZeroGamma      { get; set; }
            /// <summary>
            /// Live points are added on each refresh, survive a backfill replacement, and are the
            /// only points TrimHistoryMajors removes.
            /// </summary>
            public bool IsLive           { get; set; }
        }
    }
}
