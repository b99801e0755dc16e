/*
 * Draws an options-exposure overlay on the chart: a per-strike bar profile, horizontal major price
 * levels, small ticks of past major levels and three text panels, all filled from a remote JSON
 * service. A refresh timer drives FetchAllAsync, which checks the API key and its tier, then
 * fetches history, the profile or Gamma/Delta rows, max-change values and majors, and stores the
 * results in fields guarded by dataLock. OnPaintChart copies that shared state under the same lock
 * and draws from the copies. A second timer, created only when a futures target is set at OnInit,
 * refreshes a multiplier and premium that ScalePrice applies to every strike and level before it
 * is placed on the price axis. FetchAllAsync does nothing until OnInit has created the shared
 * HttpClient, and painting waits for the font OnInit creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using TradingPlatform.BusinessLayer;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace RalveLix
{
    /// <summary>
    /// Runs in the price window itself (SeparateWindow is false in the constructor), so its profile
    /// bars and level lines share the chart's own price scale through the window's coordinates
    /// converter.
    /// </summary>
    public class TalveVia : Indicator
    {
        // ==================== API KEY ====================
        [InputParameter("API Key", 0)]
        public string ApiKey = "YOUR_API_KEY";

        // ==================== CONNECTION ====================
        [InputParameter("Ticker", 1)]
        public string Ticker = "SPX";

        /// <summary>
        /// Each variant pair is display text followed by the stored value. The stored value drives
        /// three derived properties: Classic maps to the Classic subscription and every other value
        /// to State; names starting StateGamma or StateDelta switch the profile to that Greek; and
        /// a Zero or One suffix fixes the aggregation, overriding AggregationPeriod.
        /// </summary>
        [InputParameter("Model", 2, variants: new object[] {
            "Classic (Naive GEX)", "Classic",
            "State (Classified GEX)", "State",
            "State Gamma 0DTE", "StateGammaZero",
            "State Gamma 1DTE", "StateGammaOne",
            "State Delta 0DTE", "StateDeltaZero",
            "State Delta 1DTE", "StateDeltaOne" })]
        public string Model = "Classic";

        /// <summary>
        /// Read only when Model has no Zero or One suffix; EffectiveAggregation trims and
        /// lowercases it and puts it straight into the request path, and a null value falls back to
        /// zero.
        /// </summary>
        [InputParameter("Aggregation (Classic / State only)", 3, variants: new object[] {
            "90d (full)", "full",
            "0DTE (zero)", "zero",
            "1DTE (one)", "one" })]
        public string AggregationPeriod = "zero";

        /// <summary>
        /// Picks which column of each Classic strike row becomes the bar value: Volume takes index
        /// 1 and OI index 2. In OI mode prior dots are not drawn and the OK status names the data
        /// GEX(OI).
        /// </summary>
        [InputParameter("Classic profile source (Classic only)", 5, variants: new object[] {
            "Volume", "Volume", "OI", "OI" })]
        public string ClassicGexSource = "Volume";

        /// <summary>
        /// Seconds between refreshes; values below 1 are raised to 1 when the timer interval is
        /// computed, so 0 or a negative number gives a 1000 ms refresh.
        /// </summary>
        [InputParameter("Refresh (seconds)", 6)]
        public int RefreshInterval = 10;

        // ==================== FUTURES CONVERSION ====================
        [InputParameter("Futures target (ES, NQ... = auto, empty = manual)", 10)]
        public string FuturesTarget = "";

        /// <summary>
        /// Used by ScalePrice only while FuturesTarget is blank; once a target is set, the fetched
        /// multiplier and premium replace both manual values.
        /// </summary>
        [InputParameter("Manual multiplier (when target empty)", 11)]
        public double ManualMultiplier = 1.0;

        [InputParameter("Manual premium +/- (when target empty)", 12)]
        public double ManualPremium = 0;

        /// <summary>
        /// FormatPrice clamps this to 0..10 before building the F format string, so 12 prints with
        /// 10 decimals.
        /// </summary>
        [InputParameter("Price decimals", 13)]
        public int PriceDecimals = 2;

        /// <summary>
        /// Auto conversion factors written by FetchFuturesConversionAsync. They start at identity,
        /// multiplier 1 and premium 0, so prices are drawn unconverted until the first response
        /// arrives.
        /// </summary>
        private double _futuresMultiplier = 1.0;
        private double _futuresPremium = 0;
        private string _futuresContract = "";
        /// <summary>
        /// UTC time of the last conversion attempt, stamped when a request starts rather than when
        /// it succeeds; MinValue means no attempt yet and makes the next timer tick fetch.
        /// </summary>
        private DateTime _lastConversionTime = DateTime.MinValue;
        /// <summary>
        /// Stops a second conversion request from starting while one is still awaited; both the
        /// timer thread and the startup task go through the same check.
        /// </summary>
        private volatile bool _conversionInProgress = false;
        /// <summary>
        /// Exists only if a futures target was set when OnInit ran; OnConversionTimer then decides
        /// every 30 seconds whether to refetch.
        /// </summary>
        private System.Timers.Timer _conversionTimer;

        // ==================== PROFILE ====================
        [InputParameter("Profile: Direction", 20, variants: new object[] {
            "Left", "Left", "Right", "Right", "Split", "Split" })]
        public string ProfileDirection = "Left";

        /// <summary>
        /// Bar length in pixels for the largest absolute value; Split mode gives each side half of
        /// it, and prior dots use the same length.
        /// </summary>
        [InputParameter("Profile: Width (px)", 21)]
        public int ProfileWidth = 220;

        /// <summary>
        /// Distance from the anchoring chart edge: the right edge for Left and Split, the left edge
        /// for Right. The dotted profile separator is drawn at this offset too.
        /// </summary>
        [InputParameter("Profile: Edge margin (px)", 22)]
        public int XPositionFromRight = 10;

        /// <summary>
        /// Bar thickness in pixels, centred on the strike's y coordinate by drawing from y -
        /// BarHeight/2.
        /// </summary>
        [InputParameter("Profile: Bar height (px)", 23)]
        public int BarHeight = 4;

        [InputParameter("Profile: GEX positive color", 24)]
        public Color PositiveColor = Color.LimeGreen;

        [InputParameter("Profile: GEX negative color", 25)]
        public Color NegativeColor = Color.Orange;

        [InputParameter("Profile: Gamma/Delta positive color", 26)]
        public Color GreekPositiveColor = Color.Cyan;

        [InputParameter("Profile: Gamma/Delta negative color", 27)]
        public Color GreekNegativeColor = Color.MediumPurple;

        [InputParameter("Profile: Show strike values", 28)]
        public bool ShowValues = false;

        // ==================== PRIOR DOTS ====================
        [InputParameter("Prior dots: Show", 30)]
        public bool ShowPriorDots = true;

        /// <summary>
        /// Absolute places each dot at a prior value; Change places it at the current value minus
        /// that prior, so a strike that grew from 200 to 300 gets a dot at 100.
        /// </summary>
        [InputParameter("Prior dots: Mode", 31, variants: new object[] {
            "Change", "Change", "Absolute", "Absolute" })]
        public string PriorDotsMode = "Absolute";

        /// <summary>
        /// Dots rescales dots so the largest dot value on the current rows fills the width; Profile
        /// reuses the bar scale (maxAbsValue), so a dot and a bar of equal value line up.
        /// </summary>
        [InputParameter("Prior dots: Scale", 32, variants: new object[] {
            "Dots", "Dots", "Profile", "Profile" })]
        public string PriorDotsScale = "Dots";

        [InputParameter("Prior dots: Size (px)", 33)]
        public int DotSize = 4;

        /// <summary>
        /// The five prior colours follow the order of each strike's Priors list; Gamma/Delta rows
        /// with exactly three priors use only the 5, 15 and 30 minute colours.
        /// </summary>
        [InputParameter("Prior dots: 1 min color", 34)]
        public Color PriorColor1 = Color.Red;

        [InputParameter("Prior dots: 5 min color", 35)]
        public Color PriorColor2 = Color.Lime;

        [InputParameter("Prior dots: 10 min color", 36)]
        public Color PriorColor3 = Color.Green;

        [InputParameter("Prior dots: 15 min color", 37)]
        public Color PriorColor4 = Color.DarkGreen;

        [InputParameter("Prior dots: 30 min color", 38)]
        public Color PriorColor5 = Color.White;

        // ==================== LINE: MAJORS / LEVELS ====================
        [InputParameter("Line: Style", 49, variants: new object[] {
            "Dash", "Dash", "Solid", "Solid", "Dot", "Dot" })]
        public string LineStyle = "Dash";

        [InputParameter("Color: Major + (volume)", 50)]
        public Color MajorPositiveColor = Color.LimeGreen;

        [InputParameter("Color: Major - (volume)", 51)]
        public Color MajorNegativeColor = Color.Red;

        [InputParameter("Color: Zero gamma", 52)]
        public Color ZeroGammaColor = Color.Yellow;

        [InputParameter("Color: Major + (open interest)", 53)]
        public Color MajorPositiveOiColor = Color.Cyan;

        [InputParameter("Color: Major - (open interest)", 54)]
        public Color MajorNegativeOiColor = Color.Orange;

        [InputParameter("Color: Major + (Gamma/Delta)", 55)]
        public Color GreekMajorPositiveColor = Color.Cyan;

        [InputParameter("Color: Major - (Gamma/Delta)", 56)]
        public Color GreekMajorNegativeColor = Color.MediumPurple;

        [InputParameter("Color: Major long gamma", 57)]
        public Color MajorLongGammaColor = Color.Cyan;

        [InputParameter("Color: Major short gamma", 58)]
        public Color MajorShortGammaColor = Color.MediumPurple;

        /// <summary>
        /// Line toggles. The volume and open-interest majors apply only in Classic mode, the four
        /// Greek majors only in State Gamma/Delta mode, and zero gamma in both; any toggle being on
        /// makes FetchAllAsync request majors.
        /// </summary>
        [InputParameter("Line: Major + (volume)", 40)]
        public bool ShowMposVol = true;

        [InputParameter("Line: Major - (volume)", 41)]
        public bool ShowMnegVol = true;

        [InputParameter("Line: Zero gamma", 42)]
        public bool ShowZeroGamma = true;

        [InputParameter("Line: Major + (open interest)", 43)]
        public bool ShowMposOi = true;

        [InputParameter("Line: Major - (open interest)", 44)]
        public bool ShowMnegOi = true;

        [InputParameter("Line: Major + (Gamma/Delta)", 45)]
        public bool ShowGreekMajorPositive = true;

        [InputParameter("Line: Major - (Gamma/Delta)", 46)]
        public bool ShowGreekMajorNegative = true;

        [InputParameter("Line: Major long gamma", 47)]
        public bool ShowMajorLongGamma = true;

        [InputParameter("Line: Major short gamma", 48)]
        public bool ShowMajorShortGamma = true;

        /// <summary>
        /// When off, DrawLevel draws only the line and skips measuring, overlap handling and the
        /// label box.
        /// </summary>
        [InputParameter("Labels: Show", 60)]
        public bool ShowLevelLabels = true;

        [InputParameter("Labels: Side", 61, variants: new object[] {
            "Left", "Left", "Right", "Right" })]
        public string LevelLabelPosition = "Left";

        [InputParameter("Labels: Padding X (px)", 62)]
        public int LevelLabelPaddingX = 8;

        [InputParameter("Labels: Offset Y (px)", 63)]
        public int LevelLabelOffsetY = 0;

        /// <summary>
        /// Moves a label down, or up if it would leave the chart, until it is at least
        /// MinLabelGapPx (raised to 6) from every label already placed in the same paint.
        /// </summary>
        [InputParameter("Labels: Avoid overlap", 64)]
        public bool AvoidLabelOverlap = true;

        [InputParameter("Labels: Min gap (px)", 65)]
        public int MinLabelGapPx = 12;

        // ==================== HISTORY MAJORS ====================
        [InputParameter("History: Show", 70)]
        public bool ShowHistoryMajors = true;

        /// <summary>
        /// After history has loaded, each refresh appends the current Classic full-aggregation
        /// majors as a live tick stamped with the current UTC time.
        /// </summary>
        [InputParameter("History: Include live ticks", 71)]
        public bool ShowLiveHistory = true;

        [InputParameter("History: Call gamma ticks", 72)]
        public bool HistShowCallGamma = true;

        [InputParameter("History: Put gamma ticks", 73)]
        public bool HistShowPutGamma = true;

        [InputParameter("History: Zero gamma ticks", 74)]
        public bool HistShowZeroGamma = true;

        [InputParameter("History: Call gamma color", 75)]
        public Color HistCallGammaColor = Color.FromArgb(180, 0, 220, 80);

        [InputParameter("History: Put gamma color", 76)]
        public Color HistPutGammaColor = Color.FromArgb(180, 220, 50, 50);

        [InputParameter("History: Zero gamma color", 77)]
        public Color HistZeroGammaColor = Color.FromArgb(180, 255, 200, 0);

        [InputParameter("History: Tick width (px)", 78)]
        public int HistTickWidth = 3;

        [InputParameter("History: Tick thickness (px)", 79)]
        public int HistTickThickness = 2;

        /// <summary>
        /// 0 means live ticks reuse the history width; a positive value is halved the same way
        /// HistTickWidth is.
        /// </summary>
        [InputParameter("History: Live tick width (px, 0 = same)", 80)]
        public int LiveTickWidth = 0;

        [InputParameter("History: Live tick thickness (px, 0 = same)", 81)]
        public int LiveTickThickness = 0;

        /// <summary>
        /// Raised to at least 10; it sets the sampling step over the visible points rather than
        /// cutting the list off.
        /// </summary>
        [InputParameter("History: Max ticks drawn (performance)", 82)]
        public int HistMaxVisibleTicks = 200;

        /// <summary>
        /// Minimum horizontal distance between two drawn ticks of the same series, raised to at
        /// least 1.
        /// </summary>
        [InputParameter("History: Min gap between ticks (px)", 83)]
        public int HistMinPixelGapX = 3;

        [InputParameter("Max Change: Show", 100)]
        public bool ShowMaxChange = false;
        /// <summary>
        /// PlaceBox matches the stored corner value exactly; anything other than TopRight,
        /// BottomLeft or BottomRight puts the box top left.
        /// </summary>
        [InputParameter("Max Change: Corner", 101, variants: new object[] { "Top Left", "TopLeft", "Top Right", "TopRight", "Bottom Left", "BottomLeft", "Bottom Right", "BottomRight" })]
        public string MaxChangeCorner = "BottomRight";
        [InputParameter("Max Change: X offset (px)", 102)]
        public int MaxChangeOffsetX = 245;
        [InputParameter("Max Change: Y offset (px)", 103)]
        public int MaxChangeOffsetY = 10;
        [InputParameter("Max Change: Font size", 104)]
        public int MaxChangeFontSize = 9;
        /// <summary>
        /// Both tables appear only while the profile shows GEX; this one also needs at least one
        /// profile row, and the max-change table needs a loaded max-change result.
        /// </summary>
        [InputParameter("Levels Table: Show", 110)]
        public bool ShowLevelsTable = false;
        [InputParameter("Levels Table: Corner", 111, variants: new object[] { "Top Left", "TopLeft", "Top Right", "TopRight", "Bottom Left", "BottomLeft", "Bottom Right", "BottomRight" })]
        public string LevelsCorner = "TopRight";
        [InputParameter("Levels Table: X offset (px)", 112)]
        public int LevelsOffsetX = 245;
        [InputParameter("Levels Table: Y offset (px)", 113)]
        public int LevelsOffsetY = 10;
        [InputParameter("Levels Table: Font size", 114)]
        public int LevelsFontSize = 9;
        [InputParameter("Levels Table: Volume zero gamma", 115)]
        public bool LevelsShowZeroGamma = true;
        [InputParameter("Levels Table: Volume major +", 116)]
        public bool LevelsShowMajorPosVol = true;
        [InputParameter("Levels Table: Volume major -", 117)]
        public bool LevelsShowMajorNegVol = true;
        [InputParameter("Levels Table: Volume net GEX", 118)]
        public bool LevelsShowNetGexVol = true;
        [InputParameter("Levels Table: Open interest major +", 119)]
        public bool LevelsShowMajorPosOI = true;
        [InputParameter("Levels Table: Open interest major -", 120)]
        public bool LevelsShowMajorNegOI = true;
        [InputParameter("Levels Table: Open interest net GEX", 121)]
        public bool LevelsShowNetGexOI = true;

        // ==================== STATUS PANEL ====================
        [InputParameter("Status: Show", 90)]
        public bool ShowStatusPanel = true;

        [InputParameter("Status: Corner", 91, variants: new object[] {
            "Top Left", "TopLeft", "Top Right", "TopRight",
            "Bottom Left", "BottomLeft", "Bottom Right", "BottomRight" })]
        public string StatusCorner = "BottomLeft";

        [InputParameter("Status: X offset (px)", 92)]
        public int StatusOffsetX = 10;

        [InputParameter("Status: Y offset (px)", 93)]
        public int StatusOffsetY = 10;

        [InputParameter("Status: Font size", 94)]
        public int StatusFontSize = 9;

        /// <summary>
        /// Bold first line of the status panel.
        /// </summary>
        private const string HeaderText = "CalvoRia AMP Version 2.1";
        /// <summary>
        /// Root of the profile, greeks, majors, max-change and history request paths; the futures
        /// conversion and key-tier requests build their own URLs.
        /// </summary>
        private static string BaseApiUrl => CalvoRiaHeaders.ApiUrl("https://api.provider.example/v2/quantower");

        // ==================== STATE ====================
        private readonly object dataLock = new object();
        /// <summary>
        /// Replaced with a new list by each successful profile or greeks fetch and by a tier
        /// revert, never edited in place, so OnPaintChart can keep using the reference it copied
        /// under the lock.
        /// </summary>
        private List<StrikeData> profileData = new List<StrikeData>();
        /// <summary>
        /// Largest absolute bar value in profileData, replaced by 1 when it would be 0, so bar
        /// lengths can divide by it.
        /// </summary>
        private double maxAbsValue = 1.0;
        /// <summary>
        /// Majors from the separate majors request. A new empty object has every level at 0, and
        /// DrawLevel skips zero prices, so it hides all majors lines.
        /// </summary>
        private MajorsData majors = new MajorsData();
        /// <summary>
        /// Zero gamma from the profile response; the level line, the profile and the levels table
        /// prefer it, and the line and profile fall back to majors.zero_gamma when it is 0.
        /// </summary>
        private double profileZeroGamma;
        private double profileSumGexVol;
        private double profileSumGexOi;
        private double profileMajorPosVol;
        private double profileMajorNegVol;
        private double profileMajorPosOi;
        private double profileMajorNegOi;
        /// <summary>
        /// Set only by the Gamma/Delta fetch and zeroed by a GEX profile fetch or a tier revert, so
        /// lines from an earlier Greek model disappear.
        /// </summary>
        private double greekMajorPos;
        private double greekMajorNeg;
        private double majorLongGamma;
        private double majorShortGamma;
        private double deltaRiskReversal;
        /// <summary>
        /// Two parallel arrays of five entries for the 1, 5, 10, 15 and 30 minute rows; null hides
        /// the max-change table.
        /// </summary>
        private double[] maxChangeStrike;
        private double[] maxChangeValue;
        private string status = "Init";
        /// <summary>
        /// Set by a profile or greeks HTTP error during one FetchAllAsync run, so the error status
        /// written there is not overwritten by OK at the end of that run.
        /// </summary>
        private bool profileFetchFailed;
        /// <summary>
        /// Progress or error text of the history request; the status panel shows it only until
        /// history has loaded, then a point count instead.
        /// </summary>
        private string historyStatus = "Hist: not started";
        /// <summary>
        /// Conversion description or error for the status panel, set in OnInit and by each
        /// conversion attempt.
        /// </summary>
        private string multiplierStatus = "";
        private DateTime lastUpdate = DateTime.MinValue;
        /// <summary>
        /// Fetched points (IsLive false) sit at the front and live points are appended after them;
        /// TrimHistoryMajors relies on this order to remove the oldest live points first.
        /// </summary>
        private List<HistoryMajorPoint> historyMajors = new List<HistoryMajorPoint>();
        /// <summary>
        /// Becomes true once a history request returned rows or hit an invalid range; it stops
        /// further history requests and lets live ticks be appended.
        /// </summary>
        private bool historyFetched;
        /// <summary>
        /// Keeps history attempts at least 30 seconds apart while historyFetched is false.
        /// </summary>
        private DateTime _lastHistAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Set by a 401 or a scoped-to 403; while true, FetchAllAsync only shows _authMessage and
        /// the conversion timer skips its checks. Cleared when the trimmed key changes.
        /// </summary>
        private volatile bool _authFailed;
        private string _authMessage = "";
        private string _lastApiKey;
        /// <summary>
        /// Tier results from CheckKeyTierAsync or a package-type 403. EnforceTier acts only when
        /// both _tierChecked and _keyIsClassicOnly are true.
        /// </summary>
        private volatile bool _tierChecked;
        private volatile bool _keyIsClassicOnly;
        private volatile string _keyTier;
        /// <summary>
        /// When the tier check for the current key fails, the status panel drops the subscription
        /// line instead of showing checking....
        /// </summary>
        private volatile bool _tierCheckFailed;
        /// <summary>
        /// Key for which a tier check was last launched, so FetchAllAsync starts one check per
        /// distinct key rather than one per tick.
        /// </summary>
        private string _tierKeyLaunched;
        /// <summary>
        /// Asks the finally block of FetchAllAsync to start another full cycle at once, after
        /// EnforceTier switched the model in the middle of a run.
        /// </summary>
        private volatile bool _retryNow;

        /// <summary>
        /// Static, so one client with a 30 second timeout and gzip/deflate decoding is built by the
        /// first OnInit and shared by every instance.
        /// </summary>
        private static HttpClient httpClient;
        /// <summary>
        /// Re-entrancy flag for FetchAllAsync, so a timer tick that arrives while a cycle is
        /// running returns at once.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Refresh timer built by StartOrRestartTimer; its Elapsed handler runs on a thread-pool
        /// thread, not the paint thread.
        /// </summary>
        private System.Timers.Timer timer;

        /// <summary>
        /// Drawing objects for strike value labels, created in OnInit and disposed in OnClear;
        /// OnPaintChart returns early while fontLabel is null.
        /// </summary>
        private Font fontLabel;
        private SolidBrush brushBgLabel;
        private SolidBrush brushWhite;

        /// <summary>
        /// Only an exact, case-insensitive Classic counts as Classic; every other model value, the
        /// Gamma and Delta ones included, is State.
        /// </summary>
        private string SubscriptionType
        {
            get { return string.Equals(Model, "Classic", StringComparison.OrdinalIgnoreCase) ? "Classic" : "State"; }
        }

        /// <summary>
        /// Maps the model to the profile kind: names starting StateGamma give Gamma, StateDelta
        /// gives Delta, anything else, null included, gives GEX.
        /// </summary>
        private string DataToDisplay
        {
            get
            {
                string m = Model ?? "";
                if (m.StartsWith("StateGamma", StringComparison.OrdinalIgnoreCase)) return "Gamma";
                if (m.StartsWith("StateDelta", StringComparison.OrdinalIgnoreCase)) return "Delta";
                return "GEX";
            }
        }

        /// <summary>
        /// StateGammaOne gives one from its suffix and StateDeltaZero gives zero; Classic and State
        /// have neither suffix and use the chosen AggregationPeriod.
        /// </summary>
        private string EffectiveAggregation
        {
            get
            {
                string m = Model ?? "";
                if (m.EndsWith("Zero", StringComparison.OrdinalIgnoreCase)) return "zero";
                if (m.EndsWith("One", StringComparison.OrdinalIgnoreCase)) return "one";
                return (AggregationPeriod ?? "zero").Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Only sets the display name and description and keeps drawing in the main chart window;
        /// network and drawing resources are created in OnInit.
        /// </summary>
        public TalveVia()
        {
            this.Name = "CalvoRia AMP";
            this.Description = "CalvoRia: profiles + major levels (Classic/State) + Gamma/Delta (State) + History + AutoMultiplier.";
            this.SeparateWindow = false;
        }

        // Sections in the indicator settings dialog.
        public override System.Collections.Generic.IList<TradingPlatform.BusinessLayer.SettingItem> Settings
        {
            // Regroups the base list on every read; an error while grouping is swallowed, so the
            // dialog still shows the settings ungrouped.
            get
            {
                var items = base.Settings;
                try { ApplySettingGroups(items); } catch { }
                return items;
            }
            set { base.Settings = value; }
        }

        /// <summary>
        /// Sorts settings into collapsible sections and hides child settings behind their parent
        /// toggle. Setting items are matched by display name, so field names are first mapped
        /// through their InputParameter attributes.
        /// </summary>
        private void ApplySettingGroups(System.Collections.Generic.IList<TradingPlatform.BusinessLayer.SettingItem> settings)
        {
            // Map field names to the setting names shown in the dialog.
            var names = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var f in this.GetType().GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                // Inherited attributes are included; fields without InputParameter get no entry,
                // so the helpers below skip them.
                var attr = f.GetCustomAttribute<InputParameterAttribute>(true);
                if (attr != null)
                    names[f.Name] = string.IsNullOrEmpty(attr.Name) ? f.Name : attr.Name;
            }

            // Each G call takes the next order number, so sections appear in the order of the
            // calls below.
            int groupOrder = 0;
            // Creates a section keyed by its title and moves each named setting into it; names
            // with no matching item are skipped.
            void G(string title, bool expanded, string[] fields)
            {
                var g = new SettingItemSeparatorGroup(title, groupOrder++) { Key = title, DefaultExpandedState = expanded };
                foreach (var field in fields)
                {
                    SettingItem item = Item(field);
                    if (item != null) item.SeparatorGroup = g;
                }
            }
            // Returns null when the field has no attribute or no setting item carries its display
            // name.
            SettingItem Item(string field)
            {
                if (!names.TryGetValue(field, out string key)) return null;
                return settings.FirstOrDefault(s => s.Name == key);
            }
            // Child rows are only shown while their parent setting is switched on.
            void Dep(string parentField, string[] childFields)
            {
                // A parent without an attribute leaves its children visible at all times.
                if (!names.TryGetValue(parentField, out string parentKey)) return;
                foreach (var child in childFields)
                {
                    SettingItem item = Item(child);
                    if (item != null) item.Relation = new SettingItemRelationVisibility(parentKey, true);
                }
            }
            // Like Dep, but the child shows only while the parent holds one of the given stored
            // values. Each child keeps only the last relation assigned to it.
            void DepValue(string parentField, string[] childFields, params object[] values)
            {
                if (!names.TryGetValue(parentField, out string parentKey)) return;
                foreach (var child in childFields)
                {
                    SettingItem item = Item(child);
                    if (item != null) item.Relation = new SettingItemRelationVisibility(parentKey, values);
                }
            }

            G("Connection", true, new[] { "ApiKey", "Ticker", "Model", "AggregationPeriod", "ClassicGexSource", "RefreshInterval" });
            // Greek models carry their aggregation in the model name, so the aggregation choice is
            // shown only for Classic and State, and the GEX source only for Classic.
            DepValue("Model", new[] { "AggregationPeriod" }, "Classic", "State");
            DepValue("Model", new[] { "ClassicGexSource" }, "Classic");
            G("Futures Conversion", true, new[] { "FuturesTarget", "ManualMultiplier", "ManualPremium", "PriceDecimals" });
            G("Profile", true, new[] { "ProfileDirection", "ProfileWidth", "XPositionFromRight", "BarHeight", "PositiveColor", "NegativeColor", "GreekPositiveColor", "GreekNegativeColor", "ShowValues" });
            var priorDotKids = new[] { "PriorDotsMode", "PriorDotsScale", "DotSize", "PriorColor1", "PriorColor2", "PriorColor3", "PriorColor4", "PriorColor5" };
            // Each toggle heads its own section, followed by the settings it hides when switched
            // off.
            G("Prior Dots", false, new[] { "ShowPriorDots" }.Concat(priorDotKids).ToArray());
            Dep("ShowPriorDots", priorDotKids);
            G("Level Lines", true, new[] { "ShowMposVol", "ShowMnegVol", "ShowZeroGamma", "ShowMposOi", "ShowMnegOi", "ShowGreekMajorPositive", "ShowGreekMajorNegative", "ShowMajorLongGamma", "ShowMajorShortGamma", "LineStyle" });
            G("Level Colors", false, new[] { "MajorPositiveColor", "MajorNegativeColor", "ZeroGammaColor", "MajorPositiveOiColor", "MajorNegativeOiColor", "GreekMajorPositiveColor", "GreekMajorNegativeColor", "MajorLongGammaColor", "MajorShortGammaColor" });
            var labelKids = new[] { "LevelLabelPosition", "LevelLabelPaddingX", "LevelLabelOffsetY", "AvoidLabelOverlap", "MinLabelGapPx" };
            G("Level Labels", false, new[] { "ShowLevelLabels" }.Concat(labelKids).ToArray());
            Dep("ShowLevelLabels", labelKids);
            var histKids = new[] { "ShowLiveHistory", "HistShowCallGamma", "HistShowPutGamma", "HistShowZeroGamma", "HistCallGammaColor", "HistPutGammaColor", "HistZeroGammaColor", "HistTickWidth", "HistTickThickness", "LiveTickWidth", "LiveTickThickness", "HistMaxVisibleTicks", "HistMinPixelGapX" };
            G("History Majors", false, new[] { "ShowHistoryMajors" }.Concat(histKids).ToArray());
            Dep("ShowHistoryMajors", histKids);
            var statusKids = new[] { "StatusCorner", "StatusOffsetX", "StatusOffsetY", "StatusFontSize" };
            G("Status Panel", true, new[] { "ShowStatusPanel" }.Concat(statusKids).ToArray());
            Dep("ShowStatusPanel", statusKids);
            var maxKids = new[] { "MaxChangeCorner", "MaxChangeOffsetX", "MaxChangeOffsetY", "MaxChangeFontSize" };
            G("Max Change Table", true, new[] { "ShowMaxChange" }.Concat(maxKids).ToArray());
            Dep("ShowMaxChange", maxKids);
            var tableKids = new[] { "LevelsCorner", "LevelsOffsetX", "LevelsOffsetY", "LevelsFontSize", "LevelsShowZeroGamma", "LevelsShowMajorPosVol", "LevelsShowMajorNegVol", "LevelsShowNetGexVol", "LevelsShowMajorPosOI", "LevelsShowMajorNegOI", "LevelsShowNetGexOI" };
            G("Levels Table", true, new[] { "ShowLevelsTable" }.Concat(tableKids).ToArray());
            Dep("ShowLevelsTable", tableKids);
        }

        /// <summary>
        /// Service data requests are POSTs with a JSON body, empty by default, and the key in a
        /// Basic Authorization header. TryAddWithoutValidation adds the header values without
        /// format checks.
        /// </summary>
        private HttpRequestMessage BuildPostRequest(string url, string jsonBody = "")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", "Basic " + ApiKey);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("X-calvoria-client", "quantower");
            request.Headers.TryAddWithoutValidation("X-calvoria-plugin", CalvoRiaHeaders.Plugin);
            return request;
        }

        /// <summary>
        /// A non-blank FuturesTarget makes ScalePrice use the fetched conversion instead of the
        /// manual values and enables the conversion timer at OnInit.
        /// </summary>
        private bool IsFuturesConversionEnabled()
        {
            return !string.IsNullOrWhiteSpace(FuturesTarget);
        }

        /// <summary>
        /// Returns true if it is within the regular US session (Mon-Fri 09:30-16:00 NY).
        /// </summary>
        private bool IsWithinConversionHours()
        {
            try
            {
                // Only the Windows zone id is tried here; where it cannot be found, the catch
                // below counts every moment as inside the session.
                var eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                DateTime easternNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eastern);

                // Saturday and Sunday in New York time are always outside the session.
                if (easternNow.DayOfWeek == DayOfWeek.Saturday || easternNow.DayOfWeek == DayOfWeek.Sunday)
                    return false;

                TimeSpan nowNY = easternNow.TimeOfDay;
                // Half-open window: 09:30:00 counts as inside, 16:00:00 as outside.
                return nowNY >= new TimeSpan(9, 30, 0) && nowNY < new TimeSpan(16, 0, 0);
            }
            catch
            {
                // If unable to determine the timezone, permissively allow the conversion
                // (better to convert outside RTH than never).
                return true;
            }
        }

        /// <summary>
        /// Runs every 30 seconds on a timer thread and decides whether to refetch the conversion.
        /// It returns early when conversion is off, a request is running, the key failed auth, or
        /// it is outside the weekday 09:30-16:00 New York session.
        /// </summary>
        private void OnConversionTimer(object sender, ElapsedEventArgs e)
        {
            if (!IsFuturesConversionEnabled() || _conversionInProgress || _authFailed) return;

            if (!IsWithinConversionHours()) return;

            TimeZoneInfo eastern;
            try { eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch { return; }
            DateTime easternNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eastern);

            // Strategy:
            // - Right after the RTH open (9:30 and 9:32), refresh if more than a minute has passed
            // - Then refresh if more than 15 minutes have passed

            TimeSpan nowET = easternNow.TimeOfDay;
            bool shouldRefresh = false;
            TimeSpan sinceLast = DateTime.UtcNow - _lastConversionTime;

            // 09:30-09:31 and 09:32-09:33 each get a refresh once more than a minute has passed
            // since the last attempt. With a last attempt at 09:20, the tick at 09:30:15
            // refreshes; the tick at 09:30:45 is only 30 seconds later and does not.
            bool isNearRTHOpen = (nowET >= new TimeSpan(9, 30, 0) && nowET < new TimeSpan(9, 31, 0));
            bool isNearRTHCheck = (nowET >= new TimeSpan(9, 32, 0) && nowET < new TimeSpan(9, 33, 0));
            bool isTimePassed = (sinceLast.TotalMinutes >= 15);

            // No attempt yet in this run, so fetch regardless of the time windows.
            if (_lastConversionTime == DateTime.MinValue)
            {
                shouldRefresh = true;
            }
            else if (isNearRTHOpen && sinceLast.TotalMinutes > 1)
            {
                shouldRefresh = true;
            }
            else if (isNearRTHCheck && sinceLast.TotalMinutes > 1)
            {
                shouldRefresh = true;
            }
            else if (isTimePassed)
            {
                shouldRefresh = true;
            }

            if (shouldRefresh)
            {
                // Runs without being awaited, so the timer thread returns at once;
                // FetchFuturesConversionAsync checks _conversionInProgress again itself.
                Task.Run(async () => { await FetchFuturesConversionAsync().ConfigureAwait(false); });
            }
        }

        /// <summary>
        /// Fetches the multiplier and additive premium for converting the ticker's prices to the
        /// futures target and stores them for ScalePrice, with a status line describing the result
        /// or the failure.
        /// </summary>
        private async Task FetchFuturesConversionAsync()
        {
            if (!IsFuturesConversionEnabled() || _conversionInProgress)
                return;

            _conversionInProgress = true;
            // Stamped before the request, so a failed call waits for the next open window or 15
            // minutes instead of retrying on every 30 second tick.
            _lastConversionTime = DateTime.UtcNow;

            try
            {
                // The pairs listed in IsOneToOneFuturesPair ask for the additive model; every
                // other pair asks for affine.
                string model = IsOneToOneFuturesPair() ? "additive" : "affine";
                string url = CalvoRiaHeaders.ApiUrl($"https://api.provider.example/v2/futures/conversion?ticker={Ticker.Trim()}" +
                             $"&future={FuturesTarget.Trim().ToUpper()}&model={model}");

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Authorization", "Basic " + ApiKey);
                req.Headers.TryAddWithoutValidation("X-calvoria-client", "quantower");
                req.Headers.TryAddWithoutValidation("X-calvoria-plugin", CalvoRiaHeaders.Plugin);
                // Goes through the shared client, so its 30 second timeout applies here too.
                var resp = await httpClient.SendAsync(req).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var obj = JObject.Parse(text);

                    // Missing fields fall back to identity, multiplier 1 and premium 0, and a
                    // missing contract name falls back to the trimmed, uppercased target.
                    double multiplier = obj["multiplier"]?.Value<double>() ?? 1.0;
                    double additive = obj["additive"]?.Value<double>() ?? 0;
                    string futureContract = obj["future_contract"]?.Value<string>() ?? FuturesTarget.Trim().ToUpper();

                    _futuresMultiplier = multiplier;
                    _futuresPremium = additive;
                    _futuresContract = futureContract;
                    lock (dataLock)
                    {
                        // Multiplier 1.0021 with additive 3.5 prints as x1.0021 +3.50.
                        multiplierStatus = $"{Ticker} => {futureContract} (x{multiplier:F4} +{additive:F2})";
                    }

                    Core.Instance.Loggers.Log($"[CalvoRia] Futures conversion {Ticker}->{futureContract}: mult={multiplier}, additive={additive}", LoggingLevel.Verbose);
                }
                else
                {
                    lock (dataLock)
                    {
                        multiplierStatus = $"Futures conv. failed HTTP {(int)resp.StatusCode}";
                    }
                }
            }
            catch (Exception ex)
            {
                lock (dataLock)
                {
                    // The error text is cut to 50 characters so the status panel stays narrow.
                    multiplierStatus = "Futures conv. error: " + ex.Message.Substring(0, Math.Min(50, ex.Message.Length));
                }
            }
            finally
            {
                // Cleared in finally so an exception cannot leave later conversions blocked.
                _conversionInProgress = false;
            }
        }

        /// <summary>
        /// Resets all per-run flags and cached results, builds the shared client, timers and
        /// drawing objects, then starts the first fetch in the background.
        /// </summary>
        protected override void OnInit()
        {
            lastUpdate = DateTime.MinValue;
            isProcessing = false;
            historyFetched = false;
            _authFailed = false;
            _authMessage = "";
            _lastApiKey = null;
            _tierChecked = false;
            _keyIsClassicOnly = false;
            _keyTier = null;
            _tierCheckFailed = false;
            _tierKeyLaunched = null;
            _retryNow = false;
            lock (dataLock)
            {
                maxChangeStrike = null;
                maxChangeValue = null;
            }

            _futuresMultiplier = 1.0;
            _futuresPremium = 0;
            _futuresContract = "";
            _lastConversionTime = DateTime.MinValue;
            _conversionInProgress = false;
            // The panel shows the manual factors at once, or a fetching note until the first
            // conversion response replaces it.
            multiplierStatus = IsFuturesConversionEnabled()
                ? "Auto: fetching " + FuturesTarget.Trim().ToUpper() + "..."
                : $"Manual x{ManualMultiplier:F4} +{ManualPremium:F2}";

            // Only the first instance builds the static client; later ones reuse it with its
            // headers and timeout.
            if (httpClient == null)
            {
                var handler = new HttpClientHandler();
                if (handler.SupportsAutomaticDecompression)
                    handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                httpClient = new HttpClient(handler);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", CalvoRiaHeaders.UserAgent);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.Timeout = TimeSpan.FromSeconds(30);
            }

            StartOrRestartTimer();

            if (IsFuturesConversionEnabled())
            {
                // The timer only triggers OnConversionTimer every 30 seconds; that method decides
                // whether a request is sent.
                _conversionTimer = new System.Timers.Timer(30000);
                _conversionTimer.AutoReset = true;
                _conversionTimer.Elapsed += OnConversionTimer;
                _conversionTimer.Start();
            }

            // 7 pt font shared by strike value labels; level labels create their own font on each
            // call.
            fontLabel = new Font("Arial", 7f, FontStyle.Regular);
            brushBgLabel = new SolidBrush(Color.FromArgb(150, Color.Black));
            brushWhite = new SolidBrush(Color.White);

            // Stops and disposes both timers when the indicator is disposed; errors here are
            // swallowed.
            this.OnDispose += obj =>
            {
                try
                {
                    timer?.Stop();
                    timer?.Dispose();
                }
                catch { }
                try
                {
                    _conversionTimer?.Stop();
                    _conversionTimer?.Dispose();
                }
                catch { }
            };

            // The conversion is awaited before the first FetchAllAsync, so when it succeeds the
            // first profile is already drawn with the fetched factors.
            Task.Run(async () =>
            {
                if (IsFuturesConversionEnabled())
                    await FetchFuturesConversionAsync().ConfigureAwait(false);
                await FetchAllAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Keeps the running timer in step with RefreshInterval on each platform update: 10 seconds
        /// becomes 10000 ms, and values below 1 become 1000 ms.
        /// </summary>
        protected override void OnUpdate(UpdateArgs args)
        {
            if (timer != null)
            {
                int intervalMs = Math.Max(1, RefreshInterval) * 1000;
                if ((int)timer.Interval != intervalMs)
                    timer.Interval = intervalMs;
            }
        }

        /// <summary>
        /// Stops and releases the timers, the conversion handler and the GDI objects. Nulling
        /// fontLabel makes OnPaintChart skip drawing afterwards, and nulling timer lets
        /// StartOrRestartTimer build a new one.
        /// </summary>
        protected override void OnClear()
        {
            try
            {
                timer?.Stop();
                timer?.Dispose();
                timer = null;
            }
            catch { }
            try
            {
                _conversionTimer?.Stop();
                if (_conversionTimer != null)
                    _conversionTimer.Elapsed -= OnConversionTimer;
                _conversionTimer?.Dispose();
                _conversionTimer = null;
            }
            catch { }
            try
            {
                fontLabel?.Dispose();
                fontLabel = null;
            }
            catch { }
            try
            {
                brushBgLabel?.Dispose();
                brushBgLabel = null;
                brushWhite?.Dispose();
                brushWhite = null;
            }
            catch { }
            base.OnClear();
        }

        /// <summary>
        /// Builds and starts the refresh timer on first use; later calls only update the interval
        /// and restart the timer if it was stopped.
        /// </summary>
        private void StartOrRestartTimer()
        {
            int intervalMs = Math.Max(1, RefreshInterval) * 1000;
            if (timer == null)
            {
                timer = new System.Timers.Timer(intervalMs);
                timer.AutoReset = true;
                // FetchAllAsync catches its own errors into the status, so a failed cycle does not
                // stop later ticks.
                timer.Elapsed += async (s, e) => { await OnTimerTick().ConfigureAwait(false); };
                timer.Start();
                return;
            }
            timer.Interval = intervalMs;
            if (!timer.Enabled)
                timer.Start();
        }

        /// <summary>
        /// After each cycle the chart is asked to repaint, so new data shows without waiting for
        /// the next price update.
        /// </summary>
        private async Task OnTimerTick()
        {
            await FetchAllAsync().ConfigureAwait(false);
            RequestChartRedraw();
        }

        /// <summary>
        /// One refresh cycle. It checks the key, resets auth and tier state when the key changes,
        /// starts one tier check per key, then fetches history when due, the profile or Greek rows,
        /// max change and majors, and ends with an OK status unless a profile error already set
        /// one. An exception escaping these steps becomes a Fetch error status. The finally block
        /// clears the re-entrancy flag and starts another cycle when _retryNow is set.
        /// </summary>
        private async Task FetchAllAsync()
        {
            // This return sits outside the try, so it leaves the running cycle's flag untouched.
            if (isProcessing) return;
            isProcessing = true;
            try
            {
                if (httpClient == null) return;

                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    lock (dataLock) { status = "API key missing"; }
                    return;
                }

                string key = ApiKey.Trim();
                // A changed key clears the auth failure and all tier results, so a corrected key
                // can resume; on the first run _lastApiKey is null and there is nothing to clear.
                if (_lastApiKey != null && _lastApiKey != key)
                {
                    _authFailed = false;
                    _authMessage = "";
                    _tierChecked = false;
                    _keyIsClassicOnly = false;
                    _keyTier = null;
                    _tierCheckFailed = false;
                }
                _lastApiKey = key;

                if (_tierKeyLaunched != key)
                {
                    _tierKeyLaunched = key;
                    // The tier check runs alongside the fetches without being awaited; its results
                    // reach this method only through the tier fields.
                    _ = CheckKeyTierAsync(key);
                }

                if (_authFailed)
                {
                    lock (dataLock) { status = _authMessage; }
                    return;
                }

                // Reverts a classic-only key to Classic before the request paths below are built
                // from the model.
                EnforceTier();

                string agg = EffectiveAggregation;
                string type = SubscriptionType.ToLowerInvariant();
                string data = DataToDisplay.ToLowerInvariant();

                // History is tried at most every 30 seconds until it succeeds; an auth failure
                // found there ends the cycle.
                if (ShowHistoryMajors && !historyFetched && (DateTime.UtcNow - _lastHistAttemptUtc).TotalSeconds >= 30)
                {
                    _lastHistAttemptUtc = DateTime.UtcNow;
                    await FetchHistoryMajorsAsync().ConfigureAwait(false);
                    if (_authFailed) return;
                }

                // Cleared at the start of each cycle; only the profile or Greek fetch below sets
                // it.
                profileFetchFailed = false;
                // Greek models take their rows from FetchGreeksAsync; their zero-gamma value needs
                // a second request to the profile path, made only when the zero-gamma line is on.
                if (data == "gamma" || data == "delta")
                {
                    await FetchGreeksAsync(data, agg).ConfigureAwait(false);
                    if (ShowZeroGamma)
                        await FetchProfileMetaAsync(type, agg).ConfigureAwait(false);
                }
                else
                {
                    await FetchProfileAsync(type, agg).ConfigureAwait(false);
                }

                if (_authFailed) return;

                // The tier check may have finished during the awaits above. If EnforceTier now
                // switches the model, this cycle stops and the finally block starts a fresh
                // Classic one.
                if (EnforceTier())
                {
                    _retryNow = true;
                    return;
                }

                // Max change is only requested for GEX; otherwise the arrays are cleared so the
                // table cannot show an earlier model's numbers.
                if (ShowMaxChange && data == "gex")
                {
                    await FetchMaxChangeAsync(type, agg).ConfigureAwait(false);
                }
                else
                {
                    lock (dataLock)
                    {
                        maxChangeStrike = null;
                        maxChangeValue = null;
                    }
                }

                if (_authFailed) return;

                // True when any line toggle is on; when false, no majors request is made and
                // majors is reset to an all-zero object.
                bool needMajors = ShowMposVol || ShowMnegVol || ShowMposOi || ShowMnegOi || ShowGreekMajorPositive || ShowGreekMajorNegative || ShowMajorLongGamma || ShowMajorShortGamma || ShowZeroGamma;

                try
                {
                    // With live history on, Classic full majors are fetched every cycle to append
                    // a live tick. In Classic mode that result also feeds the level lines; in
                    // State mode a second majors request fills them.
                    if (ShowHistoryMajors && historyFetched && ShowLiveHistory)
                    {
                        MajorsData classicMajors = await FetchMajorsAsync("classic", "full").ConfigureAwait(false);
                        lock (dataLock)
                        {
                            if (needMajors && type == "classic")
                                majors = classicMajors;
                            historyMajors.Add(new HistoryMajorPoint
                            {
                                TimeUtc = DateTime.UtcNow,
                                MajCallGamma = classicMajors.mpos_vol,
                                MajPutGamma = classicMajors.mneg_vol,
                                ZeroGamma = classicMajors.zero_gamma,
                                IsLive = true
                            });
                            // Caps the live points at MaxLiveHistoryPoints while the lock is still
                            // held.
                            TrimHistoryMajors();
                        }

                        if (needMajors && type == "state")
                        {
                            MajorsData stateMajors = await FetchMajorsAsync(type, agg).ConfigureAwait(false);
                            lock (dataLock) { majors = stateMajors; }
                        }
                    }
                    else if (needMajors)
                    {
                        MajorsData fetched = await FetchMajorsAsync(type, agg).ConfigureAwait(false);
                        lock (dataLock) { majors = fetched; }
                    }
                    else
                    {
                        lock (dataLock) { majors = new MajorsData(); }
                    }
                }
                catch (Exception ex)
                {
                    // A majors failure lands in the history status line and does not stop the OK
                    // status below.
                    lock (dataLock)
                    {
                        historyStatus = "Majors/live err: " + ex.Message.Substring(0, Math.Min(60, ex.Message.Length));
                    }
                }

                string shown = DataToDisplay;
                // Classic GEX from OI is labelled GEX(OI) in the OK status.
                if (type == "classic" && data == "gex" && ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase))
                    shown = "GEX(OI)";

                // A profile or greeks HTTP error keeps its status instead of OK.
                lock (dataLock)
                {
                    // Returning inside the lock still runs finally, so the HTTP error status from
                    // the profile fetch stays on screen.
                    if (profileFetchFailed) return;
                    lastUpdate = DateTime.Now;
                    // Reads, for example, OK SPX State/zero Gamma 14:05:09, with the local clock
                    // time.
                    status = $"OK {Ticker} {SubscriptionType}/{EffectiveAggregation} {shown} {lastUpdate:HH:mm:ss}";
                }
            }
            catch (Exception ex)
            {
                lock (dataLock) { status = "Fetch error: " + ex.Message; }
            }
            finally
            {
                isProcessing = false;
                // Started after isProcessing is cleared, so the new cycle is not rejected by the
                // re-entrancy check.
                if (_retryNow)
                {
                    _retryNow = false;
                    Task.Run(async () => { await FetchAllAsync().ConfigureAwait(false); });
                }
            }
        }

        /// <summary>
        /// Classifies a failed response. A 401, or a 403 whose body contains scoped to, stops all
        /// fetching until the key changes; a 403 mentioning package or does not have access marks
        /// the key Classic-only, so EnforceTier reverts the model. Returns true when it handled the
        /// response and false for any other status or body.
        /// </summary>
        private async Task<bool> HandleAuthErrorAsync(HttpResponseMessage response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _authMessage = "Invalid API key (401) — update your key to resume.";
                _authFailed = true;
                lock (dataLock) { status = _authMessage; }
                return true;
            }

            if (response.StatusCode != System.Net.HttpStatusCode.Forbidden)
                return false;

            string body = "";
            // A body that cannot be read counts as empty and is therefore not classified.
            try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
            string lower = (body ?? "").ToLowerInvariant();

            if (lower.Contains("scoped to"))
            {
                // Shows up to 120 characters of the service's reply next to the message.
                _authMessage = "API key not valid for this integration (403) — " + body.Substring(0, Math.Min(120, body.Length));
                _authFailed = true;
                lock (dataLock) { status = _authMessage; }
                return true;
            }

            if (lower.Contains("package") || lower.Contains("does not have access"))
            {
                _keyIsClassicOnly = true;
                _keyTier = "Classic";
                _tierChecked = true;
                lock (dataLock) { status = "Your key's tier does not include this model (403) — reverting to Classic."; }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when it had to switch: the key is known to be classic-only and the
        /// model is not Classic GEX. Switching rewrites the Model setting and clears the profile,
        /// Greek majors and max change, so nothing from the refused model stays on screen.
        /// </summary>
        private bool EnforceTier()
        {
            if (!_tierChecked || !_keyIsClassicOnly) return false;

            bool isClassic = string.Equals(SubscriptionType, "Classic", StringComparison.OrdinalIgnoreCase);
            bool isGex = string.Equals(DataToDisplay, "GEX", StringComparison.OrdinalIgnoreCase);
            if (isClassic && isGex) return false;

            Model = "Classic";
            lock (dataLock)
            {
                status = "Your key's tier does not include State access — reverted to Classic.";
                profileData = new List<StrikeData>();
                maxAbsValue = 1.0;
                greekMajorPos = greekMajorNeg = majorLongGamma = majorShortGamma = 0;
                maxChangeStrike = null;
                maxChangeValue = null;
            }
            return true;
        }

        /// <summary>
        /// Asks the service for the key's tier and records it. The current trimmed ApiKey is
        /// compared with keyAtStart before any result is stored, so an answer for a key that has
        /// since been replaced changes nothing. The request has its own 10 second cancellation on
        /// top of the client timeout.
        /// </summary>
        private async Task CheckKeyTierAsync(string keyAtStart)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, CalvoRiaHeaders.ApiUrl("https://api.provider.example/whoami"));
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + keyAtStart);
                req.Headers.TryAddWithoutValidation("X-calvoria-plugin", CalvoRiaHeaders.Plugin);
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var resp = await httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    // A failure is recorded only while the checked key is still the current one.
                    if ((ApiKey ?? "").Trim() == keyAtStart) _tierCheckFailed = true;
                    return;
                }

                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if ((ApiKey ?? "").Trim() != keyAtStart) return;

                // A missing nested level gives an empty string, recorded as tier Unknown and not
                // classic-only; a level of state is shown as State.
                string level = JObject.Parse(text)["entitlements"]?["calvoria"]?["level"]?.Value<string>() ?? "";
                _keyIsClassicOnly = string.Equals(level, "classic", StringComparison.OrdinalIgnoreCase);
                _keyTier = !string.IsNullOrEmpty(level)
                    ? char.ToUpperInvariant(level[0]) + level.Substring(1)
                    : "Unknown";
                _tierChecked = true;
                // Repaints so the status panel shows the tier without waiting for the next cycle.
                RequestChartRedraw();
            }
            catch
            {
                if ((ApiKey ?? "").Trim() == keyAtStart) _tierCheckFailed = true;
            }
        }

        /// <summary>
        /// Requests the largest GEX change over five time windows. The reply holds one [strike,
        /// value] pair per window key; a missing or short pair leaves 0 in both arrays, and the
        /// table shows a 0 strike as a dash.
        /// </summary>
        private async Task FetchMaxChangeAsync(string type, string agg)
        {
            try
            {
                string model = type == "state" ? "state" : "classic";
                string url = $"{BaseApiUrl}/{Ticker.Trim().ToLowerInvariant()}/{model}/{agg}/maxchange";
                using var req = BuildPostRequest(url, "");
                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    await HandleAuthErrorAsync(response).ConfigureAwait(false);
                    return;
                }

                var obj = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Key order matches the table labels 1, 5, 10, 15 and 30 min.
                string[] keys = { "one", "five", "ten", "fifteen", "thirty" };
                double[] strikes = new double[5];
                double[] values = new double[5];
                for (int i = 0; i < keys.Length; i++)
                {
                    if (obj[keys[i]] is JArray pair && pair.Count >= 2)
                    {
                        strikes[i] = ToDouble(pair[0]);
                        values[i] = ToDouble(pair[1]);
                    }
                }

                // Both arrays are swapped in together so a paint never mixes strikes and values
                // from different replies.
                lock (dataLock)
                {
                    maxChangeStrike = strikes;
                    maxChangeValue = values;
                }
            }
            catch
            {
                // A failed fetch drops the old numbers so the table does not show them as current.
                lock (dataLock)
                {
                    maxChangeStrike = null;
                    maxChangeValue = null;
                }
            }
        }

        /// <summary>
        /// One profile row: the strike before ScalePrice, the bar value, and earlier values for the
        /// prior dots.
        /// </summary>
        private class StrikeData
        {
            public double Strike { get; set; }
            public double Value { get; set; }
            /// <summary>
            /// The parsers always fill this with a list, which may be empty.
            /// </summary>
            public List<double> Priors { get; set; }
        }

        /// <summary>
        /// Level prices and net values from a majors reply; a missing field is 0, and a level of 0
        /// is not drawn.
        /// </summary>
        private class MajorsData
        {
            public double mpos_vol;
            public double mneg_vol;
            public double mpos_oi;
            public double mneg_oi;
            public double zero_gamma;
            public double net_gex_vol;
            public double net_gex_oi;
        }

        // ==================== HISTORY MAJORS ====================
        private const int MaxLiveHistoryPoints = 20000;

        /// <summary>
        /// One history tick: a UTC time and three unconverted price levels. IsLive separates points
        /// appended each refresh from fetched ones, which a new history fetch replaces.
        /// </summary>
        private class HistoryMajorPoint
        {
            public DateTime TimeUtc { get; set; }
            public double MajCallGamma { get; set; }
            public double MajPutGamma { get; set; }
            public double ZeroGamma { get; set; }
            public bool IsLive { get; set; }
        }

        // History: the previous session on weekends and before the open, otherwise today's session up to now.
        private async Task FetchHistoryMajorsAsync()
        {
            // Works out the session window in New York time, converts it to Unix seconds and posts
            // it as start and end. Monday 08:00 steps back over Sunday and Saturday to Friday
            // 09:30-16:00; Tuesday 11:00 asks for 09:30-11:00; Tuesday 17:00 is capped at 16:00.
            try
            {
                // 1) Determine "now" in NY time (DST-aware)
                DateTime nowUtc = DateTime.UtcNow;
                TimeZoneInfo ny;
                try { ny = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } // Windows + Linux/macOS
                catch { ny = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } // fallback Windows

                DateTime nyNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, ny);

                // 2) Rules
                bool isWeekend = (nyNow.DayOfWeek == DayOfWeek.Saturday || nyNow.DayOfWeek == DayOfWeek.Sunday);
                bool beforeOpenToday = (!isWeekend && nyNow.TimeOfDay < new TimeSpan(9, 30, 0)); // pre / early hours

                // Session day: today, or the previous weekday session on weekends and before the open
                DateTime sessionDayNY = nyNow.Date;

                // Sat -> last completed weekday session = Friday
                // Sun -> last completed weekday session = Friday
                // Mon/Tue/Wed/Thu/Fri before 9:30 NY -> previous weekday session
                if (isWeekend || beforeOpenToday)
                {
                    // Steps back at least one day, then keeps stepping while the day is a weekend.
                    sessionDayNY = sessionDayNY.AddDays(-1);
                    while (sessionDayNY.DayOfWeek == DayOfWeek.Saturday || sessionDayNY.DayOfWeek == DayOfWeek.Sunday)
                        sessionDayNY = sessionDayNY.AddDays(-1);
                }

                // Inside day: 09:30 -> now (we don't go to 16:00 because the session may not exist yet)
                var sessionStartNY = sessionDayNY.Add(new TimeSpan(9, 30, 0));
                DateTime sessionEndNY;

                if (isWeekend || beforeOpenToday)
                {
                    sessionEndNY = sessionDayNY.Add(new TimeSpan(16, 0, 0)); // closed session = full window
                }
                else
                {
                    DateTime scheduledClose = sessionDayNY.Add(new TimeSpan(16, 0, 0));
                    sessionEndNY = nyNow > scheduledClose ? scheduledClose : nyNow; // not closed yet = cap at "now"
                }

                // Used only for the PREV/TODAY marker in the status text.
                bool usingPreviousSessionNY = (isWeekend || beforeOpenToday);

                // Back to UTC for the API range (interpreting the NY clock -> real UTC instant)
                DateTime start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(sessionStartNY, DateTimeKind.Unspecified), ny);
                DateTime end = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(sessionEndNY, DateTimeKind.Unspecified), ny);

                // The values are already UTC, so a zero offset gives the right Unix seconds.
                long startTs = new DateTimeOffset(start, TimeSpan.Zero).ToUnixTimeSeconds();
                long endTs = new DateTimeOffset(end, TimeSpan.Zero).ToUnixTimeSeconds();

                lock (dataLock)
                {
                    historyStatus = $"Hist req: {(usingPreviousSessionNY ? "PREV" : "TODAY")} {sessionDayNY:MM/dd} {sessionStartNY:HH:mm}-{sessionEndNY:HH:mm} NY | nowNY={nyNow:HH:mm}";
                }

                // Sanity: if the range is invalid / too narrow, mark fetched to avoid spamming an invalid request
                if (endTs <= startTs)
                {
                    // Reached, for example, at 09:30:00 to the second, when start and end round to
                    // the same Unix second; the flag then stops history requests for the rest of
                    // this run.
                    lock (dataLock) { historyFetched = true; historyStatus = "Hist: invalid time range"; }
                    return;
                }

                string apiUrl = $"{BaseApiUrl}/hist/{Ticker.Trim().ToLowerInvariant()}/classic/gex_full/majors/7";
                // start and end are sent as plain Unix seconds inside a small JSON object.
                string apiBody = "{\"start\": " + startTs + ", \"end\": " + endTs + "}";

                using var request = BuildPostRequest(apiUrl, apiBody);
                HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // Transient failure: leave historyFetched=false so the refresh loop retries next time,
                    // and surface the HTTP error instead of pretending it worked.
                    if (await HandleAuthErrorAsync(response).ConfigureAwait(false)) return;
                    // Only for errors HandleAuthErrorAsync did not handle; up to 80 characters of
                    // the reply go into the status.
                    string errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    lock (dataLock) { historyStatus = $"Hist HTTP {(int)response.StatusCode} (will retry) | {errBody.Substring(0, Math.Min(80, errBody.Length))}"; }
                    return;
                }

                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Parsed outside the lock; a reply that is not a JSON array throws here and is
                // caught below.
                var historyPoints = ParseHistoryResponse(responseText);

                lock (dataLock)
                {
                    string rawTrim = (responseText ?? "").Trim();

                    if (historyPoints.Count > 0)
                    {
                        // Drops earlier fetched points but keeps live ones, and inserts the new
                        // points in front so fetched points precede live ones.
                        historyMajors.RemoveAll(p => !p.IsLive);
                        historyMajors.InsertRange(0, historyPoints);
                        historyFetched = true;

                        var first = historyPoints[0];

                        historyStatus =
                            $"Hist OK: {historyPoints.Count} pts | " +
                            $"{(usingPreviousSessionNY ? "PREV" : "TODAY")} {sessionDayNY:MM/dd} | nowNY={nyNow:HH:mm} | " +
                            $"1st: call={first.MajCallGamma:F2} put={first.MajPutGamma:F2} zero={first.ZeroGamma:F2}";
                    }
                    else
                    {
                        // Keep retrying — a transient empty/odd response must not permanently
                        // disable retries (historyFetched stays false like in the HTTP-error path).
                        if (rawTrim == "[]")
                        {
                            historyStatus = $"Hist: 0 rows yet — retrying | {(usingPreviousSessionNY ? "PREV" : "TODAY")} {sessionDayNY:MM/dd} {sessionStartNY:HH:mm}-{sessionEndNY:HH:mm} NY";
                        }
                        else
                        {
                            // Line breaks are replaced so the raw reply fits on one status line,
                            // cut to 160 characters.
                            historyStatus =
                                "Hist: 0 pts (will retry) | RAW: " +
                                rawTrim.Replace("\n", " ").Replace("\r", " ").Substring(0, Math.Min(160, rawTrim.Length));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (dataLock)
                {
                    // Also covers parse errors, such as a reply that is a JSON object rather than
                    // an array.
                    historyStatus = "Hist error (will retry): " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Removes the oldest live points, scanning from the front and skipping fetched ones, until
        /// at most MaxLiveHistoryPoints live points remain; with 20001 live points only the first
        /// live point goes. It is called while dataLock is held.
        /// </summary>
        private void TrimHistoryMajors()
        {
            int liveCount = 0;
            foreach (var p in historyMajors)
                if (p.IsLive) liveCount++;
            int overflow = liveCount - MaxLiveHistoryPoints;
            if (overflow <= 0) return;
            // i advances only past kept points, because RemoveAt shifts the next item into
            // position i.
            for (int i = 0; i < historyMajors.Count && overflow > 0;)
            {
                if (historyMajors[i].IsLive)
                {
                    historyMajors.RemoveAt(i);
                    overflow--;
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Turns a history reply into fetched points. Rows without timestamp are skipped and
        /// missing levels become 0, which DrawHistoryMajors leaves out.
        /// </summary>
        private List<HistoryMajorPoint> ParseHistoryResponse(string json)
        {
            var result = new List<HistoryMajorPoint>();
            var arr = JArray.Parse(json);

            foreach (var item in arr)
            {
                if (item["timestamp"] == null) continue;

                // timestamp is read as Unix seconds and converted to a UTC DateTime.
                long ts = item["timestamp"].Value<long>();
                var dt = DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;

                double callGamma = item["major_call_gamma"] != null ? ToDouble(item["major_call_gamma"]) : 0;
                double putGamma = item["major_put_gamma"] != null ? ToDouble(item["major_put_gamma"]) : 0;
                double zeroGamma = item["zero_gamma"] != null ? ToDouble(item["zero_gamma"]) : 0;

                result.Add(new HistoryMajorPoint
                {
                    TimeUtc = dt,
                    MajCallGamma = callGamma,
                    MajPutGamma = putGamma,
                    ZeroGamma = zeroGamma,
                    IsLive = false
                });
            }

            return result;
        }

        /// <summary>
        /// Loads the GEX profile; ticker SPX, model State and aggregation zero give the path
        /// spx/state/zero under BaseApiUrl. On failure an auth error is handled, otherwise the HTTP
        /// code and up to 120 characters of the body become the status and profileFetchFailed is
        /// set, leaving the previous profile on screen.
        /// </summary>
        private async Task FetchProfileAsync(string type, string agg)
        {
            string model = type == "state" ? "state" : "classic";
            string ticker = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{ticker}/{model}/{agg}";

            using var req = BuildPostRequest(url, "");
            HttpResponseMessage response = await httpClient.SendAsync(req).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                if (await HandleAuthErrorAsync(response).ConfigureAwait(false)) return;
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                lock (dataLock)
                {
                    status = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} | {body.Substring(0, Math.Min(120, body.Length))}";
                    profileFetchFailed = true;
                }
                return;
            }

            JObject obj;
            // Parses straight from the response stream instead of reading the whole reply into a
            // string first.
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                obj = await JObject.LoadAsync(reader).ConfigureAwait(false);
            }

            var list = new List<StrikeData>();
            bool useOi = model == "classic" && ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase);
            if (obj["strikes"] is JArray strikes)
            {
                foreach (var token in strikes)
                {
                    // Rows need at least two entries. For Classic with the OI source the bar value
                    // is index 2, otherwise index 1; a two-entry row gives 0 for index 2 and empty
                    // priors, which start at index 3.
                    if (token is JArray row && row.Count >= 2)
                    {
                        double strike = ToDouble(row[0]);
                        double volValue = row.Count > 1 ? ToDouble(row[1]) : 0;
                        double oiValue = row.Count > 2 ? ToDouble(row[2]) : 0;
                        list.Add(new StrikeData
                        {
                            Strike = strike,
                            Value = useOi ? oiValue : volValue,
                            Priors = ParsePriors(row, 3)
                        });
                    }
                }
            }

            // Largest absolute value, replaced by 1 when the list is empty or all zero; values
            // 120, -480 and 300 give 480.
            double maxAbs = list.Count > 0 ? list.Max(x => Math.Abs(x.Value)) : 1.0;
            if (maxAbs == 0) maxAbs = 1.0;

            // All profile fields are replaced together under the lock, so a paint never sees rows
            // and levels from different replies.
            lock (dataLock)
            {
                profileData = list;
                maxAbsValue = maxAbs;
                profileZeroGamma = ToDouble(obj["zero_gamma"]);
                profileSumGexVol = ToDouble(obj["sum_gex_vol"]);
                profileSumGexOi = ToDouble(obj["sum_gex_oi"]);
                deltaRiskReversal = ToDouble(obj["delta_risk_reversal"]);
                // Either key spelling is accepted; when both are absent the level is 0.
                profileMajorPosVol = ToDouble(obj["major_pos_vol"] ?? obj["mpos_vol"]);
                profileMajorNegVol = ToDouble(obj["major_neg_vol"] ?? obj["mneg_vol"]);
                profileMajorPosOi = ToDouble(obj["major_pos_oi"] ?? obj["mpos_oi"]);
                profileMajorNegOi = ToDouble(obj["major_neg_oi"] ?? obj["mneg_oi"]);
                // A GEX profile has no Greek majors; zeroing them removes lines left over from a
                // Greek model.
                greekMajorPos = greekMajorNeg = majorLongGamma = majorShortGamma = 0;
            }
        }

        /// <summary>
        /// Same request as FetchProfileAsync, but keeps only zero gamma, the two sums and
        /// delta_risk_reversal, for Greek models that still show a zero-gamma line. A failed
        /// request is ignored and the previous values stay.
        /// </summary>
        private async Task FetchProfileMetaAsync(string type, string agg)
        {
            string model = type == "state" ? "state" : "classic";
            string ticker = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{ticker}/{model}/{agg}";

            using var req = BuildPostRequest(url, "");
            var response = await httpClient.SendAsync(req).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;

            var obj = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            lock (dataLock)
            {
                profileZeroGamma = ToDouble(obj["zero_gamma"]);
                profileSumGexVol = ToDouble(obj["sum_gex_vol"]);
                profileSumGexOi = ToDouble(obj["sum_gex_oi"]);
                deltaRiskReversal = ToDouble(obj["delta_risk_reversal"]);
            }
        }

        /// <summary>
        /// Loads Gamma or Delta rows from a path such as spx/state/gamma_one under BaseApiUrl.
        /// Index 0 of each mini_contracts row is the strike, index 3 the bar value and index 4 the
        /// priors; error handling matches FetchProfileAsync.
        /// </summary>
        private async Task FetchGreeksAsync(string greek, string agg)
        {
            string ticker = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{ticker}/state/{greek}_{agg}";

            using var req = BuildPostRequest(url, "");
            HttpResponseMessage response = await httpClient.SendAsync(req).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                if (await HandleAuthErrorAsync(response).ConfigureAwait(false)) return;
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                lock (dataLock)
                {
                    status = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} | {body.Substring(0, Math.Min(120, body.Length))}";
                    profileFetchFailed = true;
                }
                return;
            }

            JObject obj;
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                obj = await JObject.LoadAsync(reader).ConfigureAwait(false);
            }

            var list = new List<StrikeData>();
            if (obj["mini_contracts"] is JArray contracts)
            {
                foreach (var token in contracts)
                {
                    // Rows with fewer than four entries are skipped.
                    if (token is JArray row && row.Count >= 4)
                    {
                        list.Add(new StrikeData
                        {
                            Strike = ToDouble(row[0]),
                            Value = ToDouble(row[3]),
                            Priors = ParsePriors(row, 4)
                        });
                    }
                }
            }

            double maxAbs = list.Count > 0 ? list.Max(x => Math.Abs(x.Value)) : 1.0;
            if (maxAbs == 0) maxAbs = 1.0;

            lock (dataLock)
            {
                profileData = list;
                maxAbsValue = maxAbs;
                // Level prices for the four Greek lines; absent keys give 0 and the line is
                // hidden.
                greekMajorPos = ToDouble(obj["major_positive"]);
                greekMajorNeg = ToDouble(obj["major_negative"]);
                majorLongGamma = ToDouble(obj["major_long_gamma"]);
                majorShortGamma = ToDouble(obj["major_short_gamma"]);
            }
        }

        /// <summary>
        /// Requests majors from the full-aggregation path of the model, whatever agg is passed. A
        /// failed request throws after HandleAuthErrorAsync, so the caller's catch puts it in the
        /// history status.
        /// </summary>
        private async Task<MajorsData> FetchMajorsAsync(string type, string agg)
        {
            string model = type == "state" ? "state" : "classic";
            string ticker = Ticker.Trim().ToLowerInvariant();
            string url = $"{BaseApiUrl}/{ticker}/{model}/full/majors";

            using var req = BuildPostRequest(url, "");
            var response = await httpClient.SendAsync(req).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                await HandleAuthErrorAsync(response).ConfigureAwait(false);
                throw new Exception($"Majors HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var obj = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return new MajorsData
            {
                mpos_vol = ToDouble(obj["mpos_vol"]),
                mneg_vol = ToDouble(obj["mneg_vol"]),
                mpos_oi = ToDouble(obj["mpos_oi"]),
                mneg_oi = ToDouble(obj["mneg_oi"]),
                zero_gamma = ToDouble(obj["zero_gamma"]),
                net_gex_vol = ToDouble(obj["net_gex_vol"]),
                net_gex_oi = ToDouble(obj["net_gex_oi"])
            };
        }

        /// <summary>
        /// Copies the profile, majors, levels, status texts and history under dataLock, then draws
        /// from the copies: history ticks first, then level lines, the profile and its separator,
        /// and the status and table overlays last so they sit on top. With no profile rows only
        /// history and overlays are drawn. A drawing exception is swallowed, skipping the rest of
        /// that paint.
        /// </summary>
        public override void OnPaintChart(PaintChartEventArgs args)
        {
            base.OnPaintChart(args);
            if (this.CurrentChart == null) return;
            if (fontLabel == null) return;

            try
            {
                Graphics gr = args.Graphics;
                var mainWindow = this.CurrentChart.MainWindow;
                var converter = mainWindow.CoordinatesConverter;
                Rectangle rect = mainWindow.ClientRectangle;

                List<StrikeData> data;
                double maxAbs;
                MajorsData localMajors;
                double zeroGamma, gPos, gNeg, longGamma, shortGamma;
                string localStatus, localHistStatus, localMulStatus;
                List<HistoryMajorPoint> history;

                lock (dataLock)
                {
                    data = profileData ?? new List<StrikeData>();
                    maxAbs = maxAbsValue <= 0 ? 1.0 : maxAbsValue;
                    localMajors = majors;
                    zeroGamma = profileZeroGamma;
                    gPos = greekMajorPos;
                    gNeg = greekMajorNeg;
                    longGamma = majorLongGamma;
                    shortGamma = majorShortGamma;
                    localStatus = status;
                    localHistStatus = historyStatus;
                    localMulStatus = multiplierStatus;
                    // Copied because refresh threads append to historyMajors while a paint is
                    // running.
                    history = new List<HistoryMajorPoint>(historyMajors);
                }

                // History line for the status panel: none when history is off, a point count once
                // loaded, otherwise the request status cut to 70 characters.
                string histLine = !ShowHistoryMajors ? null
                    : historyFetched ? $"History: {history.Count} pts"
                    : string.IsNullOrEmpty(localHistStatus) ? null
                    : localHistStatus.Length > 70 ? localHistStatus.Substring(0, 70) + "..." : localHistStatus;

                void DrawOverlays()
                {
                    if (ShowStatusPanel)
                        DrawStatusPanel(gr, rect, localStatus, localMulStatus, histLine);
                    DrawTables(gr, rect);
                }

                if (ShowHistoryMajors && history.Count > 0)
                {
                    // Errors here are swallowed so the profile and overlays still draw.
                    try { DrawHistoryMajors(gr, rect, converter, history); } catch { }
                }

                if (data.Count == 0)
                {
                    DrawOverlays();
                    return;
                }

                // Only Right counts as right; Left and Split both anchor at the right edge.
                bool directionRight = ProfileDirection.Equals("RIGHT", StringComparison.OrdinalIgnoreCase);

                // Dots default to the bar scale; in Dots mode the largest absolute dot value over
                // the first five priors of all rows becomes the scale, or 1 when there is none.
                double dotScale = maxAbs;
                if (ShowPriorDots)
                {
                    bool changeMode = PriorDotsMode.Equals("Change", StringComparison.OrdinalIgnoreCase);
                    if (PriorDotsScale.Equals("Dots", StringComparison.OrdinalIgnoreCase))
                    {
                        double maxDot = 0;
                        foreach (var s in data)
                        {
                            if (s?.Priors == null || s.Priors.Count == 0) continue;
                            for (int i = 0; i < Math.Min(s.Priors.Count, 5); i++)
                            {
                                double v = changeMode ? s.Value - s.Priors[i] : s.Priors[i];
                                maxDot = Math.Max(maxDot, Math.Abs(v));
                            }
                        }
                        dotScale = maxDot > 0 ? maxDot : 1.0;
                    }
                }

                // Label y positions placed so far in this paint, shared by every DrawLevel call;
                // earlier calls keep their spot and later labels move around them.
                var usedLabelYs = new List<int>();
                // One pen for all level lines; DrawLevel sets its colour on each call.
                using (Pen pen = CreateLinePen())
                {
                    bool isClassic = SubscriptionType.Equals("Classic", StringComparison.OrdinalIgnoreCase);
                    bool isState = SubscriptionType.Equals("State", StringComparison.OrdinalIgnoreCase);

                    if (isClassic)
                    {
                        if (ShowMposVol) DrawLevel(gr, rect, converter, pen, localMajors.mpos_vol, MajorPositiveColor, "mpos_vol", usedLabelYs);
                        if (ShowMnegVol) DrawLevel(gr, rect, converter, pen, localMajors.mneg_vol, MajorNegativeColor, "mneg_vol", usedLabelYs);
                        if (ShowMposOi) DrawLevel(gr, rect, converter, pen, localMajors.mpos_oi, MajorPositiveOiColor, "mpos_oi", usedLabelYs);
                        if (ShowMnegOi) DrawLevel(gr, rect, converter, pen, localMajors.mneg_oi, MajorNegativeOiColor, "mneg_oi", usedLabelYs);
                        if (ShowZeroGamma)
                        {
                            // The profile's zero gamma wins; the majors value is used only when
                            // the profile gave 0.
                            double zg = zeroGamma != 0 ? zeroGamma : localMajors.zero_gamma;
                            DrawLevel(gr, rect, converter, pen, zg, ZeroGammaColor, "zero_gamma", usedLabelYs);
                        }
                    }

                    if (isState)
                    {
                        if (ShowZeroGamma)
                        {
                            double zg = zeroGamma != 0 ? zeroGamma : localMajors.zero_gamma;
                            DrawLevel(gr, rect, converter, pen, zg, ZeroGammaColor, "zero_gamma", usedLabelYs);
                        }

                        if (DataToDisplay.Equals("Gamma", StringComparison.OrdinalIgnoreCase) || DataToDisplay.Equals("Delta", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ShowGreekMajorPositive) DrawLevel(gr, rect, converter, pen, gPos, GreekMajorPositiveColor, "major_positive", usedLabelYs);
                            if (ShowGreekMajorNegative) DrawLevel(gr, rect, converter, pen, gNeg, GreekMajorNegativeColor, "major_negative", usedLabelYs);
                            if (ShowMajorLongGamma) DrawLevel(gr, rect, converter, pen, longGamma, MajorLongGammaColor, "major_long_gamma", usedLabelYs);
                            if (ShowMajorShortGamma) DrawLevel(gr, rect, converter, pen, shortGamma, MajorShortGammaColor, "major_short_gamma", usedLabelYs);
                        }
                    }

                    double profileZero = zeroGamma != 0 ? zeroGamma : localMajors.zero_gamma;
                    DrawProfile(gr, rect, converter, directionRight, data, maxAbs, localMajors.mpos_vol, localMajors.mneg_vol, profileZero, dotScale);
                    DrawProfileSeparator(gr, rect, directionRight);
                }

                DrawOverlays();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a short horizontal tick at each of a point's three levels. Points outside the
        /// visible time range are dropped, the rest are sampled with a step so at most
        /// HistMaxVisibleTicks are drawn, and each series skips ticks closer than the minimum gap
        /// to its previous tick.
        /// </summary>
        private void DrawHistoryMajors(Graphics gr, Rectangle rect, TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter converter, List<HistoryMajorPoint> history)
        {
            if (history == null || history.Count == 0) return;

            DateTime leftTime = DateTime.MinValue;
            DateTime rightTime = DateTime.MaxValue;
            bool haveRange = true;
            try
            {
                // If the converter throws here, every point counts as visible and only the x test
                // below filters them.
                leftTime = DateTime.SpecifyKind(converter.GetTime(rect.Left), DateTimeKind.Utc);
                rightTime = DateTime.SpecifyKind(converter.GetTime(rect.Right), DateTimeKind.Utc);
            }
            catch
            {
                haveRange = false;
            }

            // A tick width of 3 gives half-width 1, so the tick spans x-1 to x+1.
            int halfWidth = Math.Max(1, HistTickWidth / 2);
            int thickness = Math.Max(1, HistTickThickness);
            int liveHalfWidth = LiveTickWidth > 0 ? Math.Max(1, LiveTickWidth / 2) : halfWidth;
            int liveThickness = LiveTickThickness > 0 ? LiveTickThickness : thickness;
            int minGap = Math.Max(1, HistMinPixelGapX);
            int maxTicks = Math.Max(10, HistMaxVisibleTicks);

            var visible = new List<int>(Math.Min(history.Count, 4096));
            for (int i = 0; i < history.Count; i++)
            {
                DateTime t = history[i].TimeUtc;
                if (!haveRange || (t >= leftTime && t <= rightTime))
                    visible.Add(i);
            }
            if (visible.Count == 0) return;

            // 450 visible points with a maximum of 200 give step ceil(2.25) = 3, drawing points 0,
            // 3, 6 and so on, 150 in all.
            int step = Math.Max(1, (int)Math.Ceiling((double)visible.Count / maxTicks));
            int lastCallX = int.MinValue;
            int lastPutX = int.MinValue;
            int lastZeroX = int.MinValue;

            using (var callPen = new Pen(HistCallGammaColor, thickness))
            using (var putPen = new Pen(HistPutGammaColor, thickness))
            using (var zeroPen = new Pen(HistZeroGammaColor, thickness))
            {
                for (int i = 0; i < visible.Count; i += step)
                {
                    var point = history[visible[i]];
                    int x;
                    try { x = (int)converter.GetChartX(point.TimeUtc); }
                    catch { continue; }

                    // Drops points whose x falls outside the chart, which covers the case where
                    // the time range was unknown.
                    if (x < rect.Left || x > rect.Right) continue;

                    int hw = point.IsLive ? liveHalfWidth : halfWidth;
                    int th = point.IsLive ? liveThickness : thickness;

                    // The long cast keeps x minus int.MinValue from overflowing on a series' first
                    // tick; lastCallX moves only when a tick is drawn.
                    if (HistShowCallGamma && point.MajCallGamma != 0 && Math.Abs((long)x - lastCallX) >= minGap)
                    {
                        int y = (int)converter.GetChartY(ScaleLevelPrice(point.MajCallGamma));
                        if (y >= rect.Top && y <= rect.Bottom)
                        {
                            // Width is set per point because live and fetched ticks can have
                            // different thickness.
                            callPen.Width = th;
                            gr.DrawLine(callPen, x - hw, y, x + hw, y);
                            lastCallX = x;
                        }
                    }

                    if (HistShowPutGamma && point.MajPutGamma != 0 && Math.Abs((long)x - lastPutX) >= minGap)
                    {
                        int y = (int)converter.GetChartY(ScaleLevelPrice(point.MajPutGamma));
                        if (y >= rect.Top && y <= rect.Bottom)
                        {
                            putPen.Width = th;
                            gr.DrawLine(putPen, x - hw, y, x + hw, y);
                            lastPutX = x;
                        }
                    }

                    if (HistShowZeroGamma && point.ZeroGamma != 0 && Math.Abs((long)x - lastZeroX) >= minGap)
                    {
                        int y = (int)converter.GetChartY(ScaleLevelPrice(point.ZeroGamma));
                        if (y >= rect.Top && y <= rect.Bottom)
                        {
                            zeroPen.Width = th;
                            gr.DrawLine(zeroPen, x - hw, y, x + hw, y);
                            lastZeroX = x;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Positions a w by h box at the named corner of rect, with offsets measured inward from
        /// that corner. Right and bottom placements are clamped so the box never starts left of or
        /// above rect. Width 200 with offset 245 in a rect from 0 to 1000 gives x = 555.
        /// </summary>
        private static void PlaceBox(string corner, Rectangle rect, float w, float h, int offX, int offY, out float x, out float y)
        {
            switch (corner)
            {
                case "TopRight":
                    x = Math.Max(rect.Left, rect.Right - w - offX);
                    y = rect.Top + offY;
                    break;
                case "BottomLeft":
                    x = rect.Left + offX;
                    y = Math.Max(rect.Top, rect.Bottom - h - offY);
                    break;
                case "BottomRight":
                    x = Math.Max(rect.Left, rect.Right - w - offX);
                    y = Math.Max(rect.Top, rect.Bottom - h - offY);
                    break;
                default:
                    x = rect.Left + offX;
                    y = rect.Top + offY;
                    break;
            }
        }

        /// <summary>
        /// The four tickers whose net values are divided by 1000 and shown with four decimals in
        /// both tables.
        /// </summary>
        private bool IsIndexTicker()
        {
            string t = (Ticker ?? "").Trim().ToUpperInvariant();
            return t == "SPX" || t == "ES_SPX" || t == "NDX" || t == "NQ_NDX";
        }

        /// <summary>
        /// Reads the max-change arrays and profile level values under the lock, then draws each
        /// enabled table outside it; the tables are GEX-only.
        /// </summary>
        private void DrawTables(Graphics gr, Rectangle rect)
        {
            if (!ShowMaxChange && !ShowLevelsTable) return;
            if (!string.Equals(DataToDisplay, "GEX", StringComparison.OrdinalIgnoreCase)) return;

            double[] strikes, values;
            double zeroGamma, mposVol, mnegVol, mposOi, mnegOi, sumVol, sumOi;
            bool hasProfile;
            lock (dataLock)
            {
                // Cloned under the lock; drawing then uses the copies.
                strikes = maxChangeStrike == null ? null : (double[])maxChangeStrike.Clone();
                values = maxChangeValue == null ? null : (double[])maxChangeValue.Clone();
                zeroGamma = profileZeroGamma;
                mposVol = profileMajorPosVol;
                mnegVol = profileMajorNegVol;
                mposOi = profileMajorPosOi;
                mnegOi = profileMajorNegOi;
                sumVol = profileSumGexVol;
                sumOi = profileSumGexOi;
                hasProfile = profileData != null && profileData.Count > 0;
            }

            if (ShowMaxChange && strikes != null)
                DrawMaxChangeTable(gr, rect, strikes, values);

            if (ShowLevelsTable && hasProfile)
                DrawLevelsTable(gr, rect, zeroGamma, mposVol, mnegVol, mposOi, mnegOi, sumVol, sumOi);
        }

        /// <summary>
        /// Five rows of window label, converted strike and value. A 0 strike prints as a dash;
        /// index tickers print value/1000 with four decimals and Bn, so 2500 becomes 2.5000Bn, and
        /// other tickers print two decimals with MM.
        /// </summary>
        private void DrawMaxChangeTable(Graphics gr, Rectangle rect, double[] strikes, double[] values)
        {
            // Font size is kept within 6..24, as in the other panels.
            int fontSize = Math.Max(6, Math.Min(24, MaxChangeFontSize));
            string[] labels = { "1 min", "5 min", "10 min", "15 min", "30 min" };
            bool isIndex = IsIndexTicker();
            Color labelColor = Color.FromArgb(255, 120, 180, 255);
            Color strikeColor = Color.FromArgb(255, 0, 220, 0);
            Color posColor = Color.FromArgb(255, 0, 220, 0);
            Color negColor = Color.FromArgb(255, 255, 70, 70);

            using (var headerFont = new Font("Arial", fontSize, FontStyle.Bold))
            using (var rowFont = new Font("Arial", fontSize, FontStyle.Regular))
            {
                float rowHeight = gr.MeasureString("A", rowFont).Height;
                SizeF headerSize = gr.MeasureString("max change gex", headerFont);

                string[] strikeTexts = new string[5];
                string[] valueTexts = new string[5];
                float labelWidth = 0;
                float strikeWidth = 0;
                float valueWidth = 0;

                for (int i = 0; i < 5; i++)
                {
                    strikeTexts[i] = strikes[i] == 0 ? "-" : FormatPrice(ScaleLevelPrice(strikes[i]));
                    valueTexts[i] = isIndex
                        ? (values[i] / 1000).ToString("F4", CultureInfo.InvariantCulture) + "Bn"
                        : values[i].ToString("F2", CultureInfo.InvariantCulture) + "MM";
                    labelWidth = Math.Max(labelWidth, gr.MeasureString(labels[i], rowFont).Width);
                    strikeWidth = Math.Max(strikeWidth, gr.MeasureString(strikeTexts[i], rowFont).Width);
                    valueWidth = Math.Max(valueWidth, gr.MeasureString(valueTexts[i], rowFont).Width);
                }

                // Width is the wider of the header and the three columns with 10 px gaps, plus 7
                // px padding on each side; height adds the header, 4 px, five rows with 2 px
                // spacing and 8 px of padding.
                float boxW = Math.Max(headerSize.Width, labelWidth + 10 + strikeWidth + 10 + valueWidth) + 14;
                float boxH = headerSize.Height + 4 + 5 * (rowHeight + 2) + 8;
                PlaceBox(MaxChangeCorner, rect, boxW, boxH, MaxChangeOffsetX, MaxChangeOffsetY, out float x, out float y);

                using (var bg = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                    gr.FillRectangle(bg, x, y, boxW, boxH);

                float rowY = y + 6;
                using (var white = new SolidBrush(Color.White))
                    gr.DrawString("max change gex", headerFont, white, x + 7, rowY);
                rowY += headerSize.Height + 4;

                float colLabel = x + 7;
                float colStrike = colLabel + labelWidth + 10;
                float colValue = colStrike + strikeWidth + 10;

                for (int i = 0; i < 5; i++, rowY += rowHeight + 2)
                {
                    using (var labelBrush = new SolidBrush(labelColor))
                    using (var strikeBrush = new SolidBrush(strikeColor))
                    using (var valueBrush = new SolidBrush(values[i] >= 0 ? posColor : negColor))
                    {
                        gr.DrawString(labels[i], rowFont, labelBrush, colLabel, rowY);
                        gr.DrawString(strikeTexts[i], rowFont, strikeBrush, colStrike, rowY);
                        gr.DrawString(valueTexts[i], rowFont, valueBrush, colValue, rowY);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the rows first, then measures them to size the box. Price rows are skipped when
        /// their level is 0; net gex rows appear whenever enabled, green for 0 or more and red
        /// below. The open interest block is Classic-only, and a block header is added only when
        /// its block has rows.
        /// </summary>
        private void DrawLevelsTable(Graphics gr, Rectangle rect, double zeroGamma, double mposVol, double mnegVol, double mposOi, double mnegOi, double sumVol, double sumOi)
        {
            int fontSize = Math.Max(6, Math.Min(24, LevelsFontSize));
            bool isIndex = IsIndexTicker();
            bool isClassic = string.Equals(SubscriptionType, "Classic", StringComparison.OrdinalIgnoreCase);
            Color zeroColor = Color.FromArgb(255, 255, 160, 0);
            Color cPos = Color.FromArgb(255, 0, 220, 0);
            Color cNeg = Color.FromArgb(255, 255, 70, 70);

            // Levels get ScaleLevelPrice but a fixed two decimals rather than PriceDecimals.
            string Price(double v) => ScaleLevelPrice(v).ToString("F2", CultureInfo.InvariantCulture);
            // Non-index tickers show volume net with 4 decimals and OI net with 2; index tickers
            // show value/1000 with 4 decimals either way.
            string Net(double v, int decimals) => isIndex
                ? (v / 1000).ToString("F4", CultureInfo.InvariantCulture)
                : v.ToString("F" + decimals, CultureInfo.InvariantCulture);
            Color NetColor(double v) => v >= 0 ? cPos : cNeg;

            var rows = new List<(bool IsHeader, string Label, string Value, Color LabelColor, Color ValueColor)>();

            var volumeRows = new List<(bool IsHeader, string Label, string Value, Color LabelColor, Color ValueColor)>();
            if (LevelsShowZeroGamma && zeroGamma != 0)
                volumeRows.Add((false, "zero gamma", Price(zeroGamma), zeroColor, Color.White));
            if (LevelsShowMajorPosVol && mposVol != 0)
                volumeRows.Add((false, "major positive", Price(mposVol), cPos, Color.White));
            if (LevelsShowMajorNegVol && mnegVol != 0)
                volumeRows.Add((false, "major negative", Price(mnegVol), cNeg, Color.White));
            if (LevelsShowNetGexVol)
                volumeRows.Add((false, "net gex", Net(sumVol, 4), Color.White, NetColor(sumVol)));
            if (volumeRows.Count > 0)
            {
                rows.Add((true, "volume", "", Color.White, Color.White));
                rows.AddRange(volumeRows);
            }

            if (isClassic)
            {
                var oiRows = new List<(bool IsHeader, string Label, string Value, Color LabelColor, Color ValueColor)>();
                if (LevelsShowMajorPosOI && mposOi != 0)
                    oiRows.Add((false, "major positive", Price(mposOi), cPos, Color.White));
                if (LevelsShowMajorNegOI && mnegOi != 0)
                    oiRows.Add((false, "major negative", Price(mnegOi), cNeg, Color.White));
                if (LevelsShowNetGexOI)
                    oiRows.Add((false, "net gex", Net(sumOi, 2), Color.White, NetColor(sumOi)));
                if (oiRows.Count > 0)
                {
                    rows.Add((true, "open interest", "", Color.White, Color.White));
                    rows.AddRange(oiRows);
                }
            }

            if (rows.Count == 0) return;

            using (var headerFont = new Font("Arial", fontSize, FontStyle.Bold))
            using (var rowFont = new Font("Arial", fontSize, FontStyle.Regular))
            {
                float headerHeight = gr.MeasureString("A", headerFont).Height;
                float rowHeight = gr.MeasureString("A", rowFont).Height;
                float labelWidth = 0;
                float valueWidth = 0;
                float headerWidth = 0;
                // The starting 12 px is the 6 px top and bottom padding; each header after the
                // first adds another 6 px above itself.
                float boxH = 12;

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    if (row.IsHeader)
                    {
                        headerWidth = Math.Max(headerWidth, gr.MeasureString(row.Label, headerFont).Width);
                        boxH += headerHeight + 4 + (i > 0 ? 6 : 0);
                    }
                    else
                    {
                        labelWidth = Math.Max(labelWidth, gr.MeasureString(row.Label, rowFont).Width);
                        valueWidth = Math.Max(valueWidth, gr.MeasureString(row.Value, rowFont).Width);
                        boxH += rowHeight + 2;
                    }
                }

                float boxW = Math.Max(headerWidth, labelWidth + 14 + valueWidth) + 14;
                PlaceBox(LevelsCorner, rect, boxW, boxH, LevelsOffsetX, LevelsOffsetY, out float x, out float y);

                using (var bg = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                    gr.FillRectangle(bg, x, y, boxW, boxH);

                float left = x + 7;
                float right = x + boxW - 7;
                float rowY = y + 6;

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    if (row.IsHeader)
                    {
                        if (i > 0) rowY += 6;
                        using (var brush = new SolidBrush(row.LabelColor))
                            gr.DrawString(row.Label, headerFont, brush, left, rowY);
                        rowY += headerHeight + 4;
                    }
                    else
                    {
                        float valueW = gr.MeasureString(row.Value, rowFont).Width;
                        using (var labelBrush = new SolidBrush(row.LabelColor))
                        using (var valueBrush = new SolidBrush(row.ValueColor))
                        {
                            gr.DrawString(row.Label, rowFont, labelBrush, left, rowY);
                            // Values are right-aligned 7 px inside the box's right edge.
                            gr.DrawString(row.Value, rowFont, valueBrush, right - valueW, rowY);
                        }
                        rowY += rowHeight + 2;
                    }
                }
            }
        }

        /// <summary>
        /// Lists the header, the connection status (green when it starts with OK, red otherwise,
        /// cut to 90 characters), the conversion text, the session line, the subscription tier and
        /// the history line, then sizes the box from the measured text and places it with PlaceBox.
        /// </summary>
        private void DrawStatusPanel(Graphics gr, Rectangle rect, string connection, string conversion, string history)
        {
            int fontSize = Math.Max(6, Math.Min(24, StatusFontSize));
            Color okColor = Color.FromArgb(255, 0, 220, 0);
            Color errColor = Color.FromArgb(255, 255, 70, 70);

            var lines = new List<(string Text, Color Color, bool Bold)>();
            lines.Add((HeaderText, Color.White, true));

            string conn = string.IsNullOrEmpty(connection) ? "Init" : connection;
            bool ok = conn.StartsWith("OK", StringComparison.OrdinalIgnoreCase);
            if (conn.Length > 90) conn = conn.Substring(0, 90) + "...";
            lines.Add((conn, ok ? okColor : errColor, false));

            if (!string.IsNullOrEmpty(conversion))
                lines.Add((conversion, Color.FromArgb(255, 255, 200, 0), false));

            // Reuses the conversion-hours check, so outside the weekday 09:30-16:00 New York
            // session the panel shows the ETH advice.
            bool rth = IsWithinConversionHours();
            lines.Add((rth ? "RTH session US - live CalvoRia data" : "ETH session - Levels not in live update -> use 1DTE",
                rth ? okColor : Color.FromArgb(255, 255, 180, 0), false));

            // A blank or placeholder key shows No API key; a known tier shows its name; a failed
            // check hides the line; otherwise checking....
            string tierLine = string.IsNullOrWhiteSpace(ApiKey) || ApiKey == "YOUR_API_KEY" ? "Subscription level: No API key"
                : _keyTier != null ? "Subscription level: " + _keyTier
                : _tierCheckFailed ? null
                : "Subscription level: checking...";
            if (tierLine != null)
                lines.Add((tierLine, Color.FromArgb(255, 170, 200, 255), false));

            if (!string.IsNullOrEmpty(history))
                lines.Add((history, Color.Gray, false));

            using (var boldFont = new Font("Arial", fontSize, FontStyle.Bold))
            using (var regularFont = new Font("Arial", fontSize, FontStyle.Regular))
            {
                float maxWidth = 0;
                float boxH = 12;
                var sizes = new SizeF[lines.Count];
                for (int i = 0; i < lines.Count; i++)
                {
                    // Each line is measured in its own font; the box grows by its height plus 1
                    // px.
                    sizes[i] = gr.MeasureString(lines[i].Text, lines[i].Bold ? boldFont : regularFont);
                    maxWidth = Math.Max(maxWidth, sizes[i].Width);
                    boxH += sizes[i].Height + 1;
                }

                float boxW = maxWidth + 14;
                PlaceBox(StatusCorner, rect, boxW, boxH, StatusOffsetX, StatusOffsetY, out float x, out float y);

                using (var bg = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                    gr.FillRectangle(bg, x, y, boxW, boxH);

                float rowY = y + 6;
                for (int i = 0; i < lines.Count; i++)
                {
                    using (var brush = new SolidBrush(lines[i].Color))
                        gr.DrawString(lines[i].Text, lines[i].Bold ? boldFont : regularFont, brush, x + 7, rowY);
                    rowY += sizes[i].Height + 1;
                }
            }
        }

        /// <summary>
        /// Unknown or null styles fall back to Dash.
        /// </summary>
        private Pen CreateLinePen()
        {
            var pen = new Pen(Color.White, 1f);
            switch ((LineStyle ?? "Dash").ToUpperInvariant())
            {
                case "SOLID":
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    break;
                case "DASH":
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    break;
                case "DOT":
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    break;
                default:
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    break;
            }
            return pen;
        }

        /// <summary>
        /// Draws a full-width horizontal line at the converted price and, when labels are on, a
        /// name: price label. Levels of 0, levels the converter rejects and levels outside the
        /// chart's vertical range are skipped. The label is placed on the chosen side, shifted by
        /// the Y offset, moved away from earlier labels, clamped 2 px inside the chart, and its
        /// final y is recorded for later labels.
        /// </summary>
        private void DrawLevel(Graphics gr, Rectangle rect, TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter converter, Pen pen, double price, Color color, string label, List<int> usedLabelYs)
        {
            double scaled = ScaleLevelPrice(price);
            // A level of zero is one the service left out, and nothing is drawn.
            if (price == 0) return;

            int y;
            try { y = (int)converter.GetChartY(scaled); }
            catch { return; }

            if (y < rect.Top || y > rect.Bottom) return;

            pen.Color = color;
            gr.DrawLine(pen, rect.Left, y, rect.Right, y);

            if (!ShowLevelLabels) return;

            string text = label + ": " + FormatPrice(scaled);
            using (var font = new Font("Arial", 7f, FontStyle.Regular))
            using (var textBrush = new SolidBrush(Color.White))
            using (var bgBrush = new SolidBrush(Color.FromArgb(160, Color.Black)))
            {
                SizeF size = gr.MeasureString(text, font);
                bool right = LevelLabelPosition.Equals("Right", StringComparison.OrdinalIgnoreCase);
                int padX = Math.Max(0, LevelLabelPaddingX);
                // Right-side labels end padX pixels before the chart's right edge; left-side
                // labels start padX pixels after the left edge.
                int labelX = right ? (int)(rect.Right - padX - size.Width) : rect.Left + padX;
                int labelY = y - (int)(size.Height / 2) + LevelLabelOffsetY;

                if (AvoidLabelOverlap)
                    labelY = ResolveLabelOverlap(labelY, rect, Math.Max(6, MinLabelGapPx), usedLabelYs);

                // Clamping runs after overlap handling, so near the top or bottom edge two labels
                // can still touch.
                labelY = Math.Max(rect.Top + 2, Math.Min(rect.Bottom - (int)size.Height - 2, labelY));
                usedLabelYs.Add(labelY);

                gr.FillRectangle(bgBrush, labelX - 2, labelY - 1, size.Width + 4, size.Height + 2);
                gr.DrawString(text, font, textBrush, labelX, labelY);
            }
        }

        /// <summary>
        /// Tries y, y+gap, y+2gap and so on, up to 50 steps, until no used y is within gap; if that
        /// passes rect.Bottom - 5 it restarts at y and moves up instead. With y 100, gap 12 and
        /// used 100 and 110, both 100 and 112 clash and 124 is returned.
        /// </summary>
        private int ResolveLabelOverlap(int y, Rectangle rect, int gap, List<int> used)
        {
            int attempts = 0;
            int candidate = y;
            while (used.Any(u => Math.Abs(u - candidate) < gap) && attempts < 50)
            {
                candidate += gap;
                attempts++;
            }

            if (candidate > rect.Bottom - 5)
            {
                candidate = y;
                attempts = 0;
                while (used.Any(u => Math.Abs(u - candidate) < gap) && attempts < 50)
                {
                    candidate -= gap;
                    attempts++;
                }
            }

            return candidate;
        }

        /// <summary>
        /// Dotted line at the profile's anchor, XPositionFromRight from the right edge, or from the
        /// left edge in Right mode.
        /// </summary>
        private void DrawProfileSeparator(Graphics gr, Rectangle rect, bool directionRight)
        {
            using (var pen = new Pen(Color.FromArgb(100, Color.White), 1f))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                int x = directionRight ? rect.Left + XPositionFromRight : rect.Right - XPositionFromRight;
                gr.DrawLine(pen, x, rect.Top, x, rect.Bottom);
            }
        }

        /// <summary>
        /// Draws one bar per strike with a non-zero value. Left mode grows bars leftward from the
        /// right anchor, Right mode rightward from the left anchor, and Split draws positive values
        /// right and negative left of a centre at the right anchor. Length is |Value|/maxAbs times
        /// the available width: maxAbs 500, value -250 and width 220 give 110 px, or 55 px left of
        /// centre in Split.
        /// </summary>
        private void DrawProfile(Graphics gr, Rectangle rect, TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter converter, bool directionRight, List<StrikeData> data, double maxAbs, double majorPos, double majorNeg, double zeroGamma, double dotScale)
        {
            bool split = ProfileDirection.Equals("SPLIT", StringComparison.OrdinalIgnoreCase);
            bool greek = DataToDisplay.Equals("Gamma", StringComparison.OrdinalIgnoreCase) || DataToDisplay.Equals("Delta", StringComparison.OrdinalIgnoreCase);

            int profileLeft, profileRight, profileCenter;
            if (split)
            {
                profileCenter = directionRight ? rect.Left + XPositionFromRight : rect.Right - XPositionFromRight;
                profileLeft = profileCenter - ProfileWidth / 2;
                profileRight = profileCenter + ProfileWidth / 2;
            }
            else if (directionRight)
            {
                profileLeft = rect.Left + XPositionFromRight;
                profileRight = profileLeft + ProfileWidth;
                profileCenter = profileLeft;
            }
            else
            {
                profileRight = rect.Right - XPositionFromRight;
                profileLeft = profileRight - ProfileWidth;
                profileCenter = profileRight;
            }

            foreach (var s in data)
            {
                if (s.Value == 0) continue;

                int y;
                try { y = (int)converter.GetChartY(ScaleProfilePrice(s.Strike)); }
                catch { continue; }

                // The 10 px margin lets bars just past the chart edge still draw partly.
                if (y < rect.Top - 10 || y > rect.Bottom + 10) continue;

                int barLength = (int)(Math.Abs(s.Value / maxAbs) * (split ? ProfileWidth / 2 : ProfileWidth));
                Color color = greek
                    ? (s.Value > 0 ? GreekPositiveColor : GreekNegativeColor)
                    : (s.Value > 0 ? PositiveColor : NegativeColor);

                using (var brush = new SolidBrush(Color.FromArgb(180, color)))
                {
                    if (split)
                    {
                        if (s.Value > 0)
                            gr.FillRectangle(brush, profileCenter, y - BarHeight / 2, barLength, BarHeight);
                        else
                            gr.FillRectangle(brush, profileCenter - barLength, y - BarHeight / 2, barLength, BarHeight);
                    }
                    else if (directionRight)
                    {
                        gr.FillRectangle(brush, profileLeft, y - BarHeight / 2, barLength, BarHeight);
                    }
                    else
                    {
                        gr.FillRectangle(brush, profileRight - barLength, y - BarHeight / 2, barLength, BarHeight);
                    }
                }

                // Prior dots are skipped for Classic GEX from OI.
                bool classicOi = SubscriptionType.Equals("Classic", StringComparison.OrdinalIgnoreCase)
                    && DataToDisplay.Equals("GEX", StringComparison.OrdinalIgnoreCase)
                    && ClassicGexSource.Equals("OI", StringComparison.OrdinalIgnoreCase);

                if (ShowPriorDots && !classicOi && s.Priors != null && s.Priors.Count > 0)
                    DrawPriorDots(gr, s, y, profileLeft, profileRight, profileCenter, directionRight, split, dotScale);

                // Value labels appear only for rows above 10% of the largest value, above 50 when
                // maxAbs is 500.
                if (ShowValues && Math.Abs(s.Value) > maxAbs * 0.1)
                    DrawStrikeLabel(gr, s, y, profileLeft, profileRight, profileCenter, directionRight, split);
            }
        }

        /// <summary>
        /// Places up to five dots per strike along the bar axis. Distance is |v|/scale times the
        /// bar width, capped at the width and kept one radius inside the profile. In Change mode,
        /// value 300, prior 200, scale 400 and width 220 give v = 100 and 55 px. In Split the sign
        /// of v picks the side; otherwise dots go the bars' direction.
        /// </summary>
        private void DrawPriorDots(Graphics gr, StrikeData s, int y, int profileLeft, int profileRight, int profileCenter, bool directionRight, bool splitMode, double dotScale)
        {
            if (s?.Priors == null || s.Priors.Count == 0) return;

            Color[] colors = { PriorColor1, PriorColor2, PriorColor3, PriorColor4, PriorColor5 };
            bool changeMode = PriorDotsMode.Equals("Change", StringComparison.OrdinalIgnoreCase);
            // The floor keeps a zero scale from dividing by zero.
            double scale = Math.Max(1e-9, dotScale);
            bool greek = DataToDisplay.Equals("Gamma", StringComparison.OrdinalIgnoreCase) || DataToDisplay.Equals("Delta", StringComparison.OrdinalIgnoreCase);
            // Greek rows with exactly three priors use colour slots 1, 3 and 4; other rows map
            // priors to slots in order.
            int[] colorIndex = greek && s.Priors.Count == 3 ? new[] { 1, 3, 4 } : new[] { 0, 1, 2, 3, 4 };
            int count = Math.Min(s.Priors.Count, Math.Min(5, colorIndex.Length));
            int radius = Math.Max(1, DotSize / 2);
            int maxLength = splitMode ? ProfileWidth / 2 : ProfileWidth;

            for (int i = 0; i < count; i++)
            {
                double v = changeMode ? s.Value - s.Priors[i] : s.Priors[i];
                if (v == 0) continue;

                int length = Math.Max(0, Math.Min(maxLength, (int)(Math.Abs(v / scale) * maxLength)));
                int x = splitMode
                    ? (v > 0 ? profileCenter + length : profileCenter - length)
                    : (directionRight ? profileLeft + length : profileRight - length);
                x = Math.Max(profileLeft + radius, Math.Min(profileRight - radius, x));

                using (var brush = new SolidBrush(colors[colorIndex[i]]))
                    gr.FillEllipse(brush, x - radius, y - radius, DotSize, DotSize);
            }
        }

        /// <summary>
        /// Text is the converted strike and the value with thousands separators, 1234567 printing
        /// as 1,234,567. It sits outside the profile, right of it in Right mode and left of it
        /// otherwise, 10 px away in Split and 5 px in the other modes.
        /// </summary>
        private void DrawStrikeLabel(Graphics gr, StrikeData s, int y, int profileLeft, int profileRight, int profileCenter, bool directionRight, bool splitMode)
        {
            string text = FormatPrice(ScaleProfilePrice(s.Strike)) + " | " + s.Value.ToString("N0", CultureInfo.InvariantCulture);
            SizeF size = gr.MeasureString(text, fontLabel);
            int labelY = (int)(y - size.Height / 2);
            int labelX = splitMode
                ? (directionRight ? profileRight + 10 : (int)(profileLeft - size.Width - 10))
                : (directionRight ? profileRight + 5 : (int)(profileLeft - size.Width - 5));

            gr.FillRectangle(brushBgLabel, labelX - 2, labelY - 1, size.Width + 4, size.Height + 2);
            gr.DrawString(text, fontLabel, brushWhite, labelX, labelY);
        }

        /// <summary>
        /// True only for the two index-to-futures pairs listed, compared trimmed and uppercase; for
        /// them the conversion request asks for the additive model.
        /// </summary>
        private bool IsOneToOneFuturesPair()
        {
            if (!IsFuturesConversionEnabled()) return false;
            string ticker = (Ticker ?? "").Trim().ToUpperInvariant();
            string target = (FuturesTarget ?? "").Trim().ToUpperInvariant();
            return (ticker == "NDX" && target == "NQ") || (ticker == "SPX" && target == "ES");
        }

        /// <summary>
        /// Linear transform applied to every level, tick and strike before drawing: price times
        /// multiplier plus premium. With auto factors 1.002 and 3, a level of 5000 is drawn at
        /// 5013; with conversion off the manual values are used.
        /// </summary>
        private double ScalePrice(double price)
        {
            if (IsFuturesConversionEnabled())
                return price * _futuresMultiplier + _futuresPremium;
            return price * ManualMultiplier + ManualPremium;
        }

        /// <summary>
        /// Both wrappers apply ScalePrice unchanged.
        /// </summary>
        private double ScaleLevelPrice(double price)
        {
            return ScalePrice(price);
        }

        private double ScaleProfilePrice(double price)
        {
            return ScalePrice(price);
        }

        private string FormatPrice(double price)
        {
            int decimals = Math.Max(0, Math.Min(10, PriceDecimals));
            return price.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up a parameterless Invalidate, InvalidateVisual or Refresh method on the window's
        /// runtime type by reflection and calls the first one found; if none exists or the call
        /// throws, nothing happens.
        /// </summary>
        private void RequestChartRedraw()
        {
            try
            {
                if (this.CurrentChart?.MainWindow != null)
                {
                    var window = this.CurrentChart.MainWindow;
                    Type windowType = window.GetType();
                    MethodInfo method = windowType.GetMethod("Invalidate", Type.EmptyTypes)
                        ?? windowType.GetMethod("InvalidateVisual", Type.EmptyTypes)
                        ?? windowType.GetMethod("Refresh", Type.EmptyTypes);
                    method?.Invoke(window, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a JSON token into a double, giving 0 for null or unparseable input. Numbers are
        /// read directly; strings lose spaces and non-breaking spaces, and a comma becomes a
        /// decimal point only when no dot is present: 1 234,5 becomes 1234.5, while 1,234.5 keeps
        /// its comma as a thousands separator.
        /// </summary>
        private static double ToDouble(JToken t)
        {
            if (t == null) return 0;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
                return t.Value<double>();

            string s = (t.ToString() ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
            if (s.Contains(",") && !s.Contains("."))
                s = s.Replace(",", ".");

            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }

        /// <summary>
        /// Reads the nested array at priorsIndex as numbers; a row without it, or with a non-array
        /// in that slot, gives an empty list.
        /// </summary>
        private static List<double> ParsePriors(JArray row, int priorsIndex)
        {
            var result = new List<double>();
            if (row.Count > priorsIndex && row[priorsIndex] is JArray priors)
            {
                foreach (var p in priors)
                    result.Add(ToDouble(p));
            }
            return result;
        }
    }
}
