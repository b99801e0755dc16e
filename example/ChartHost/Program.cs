// Example host: plays the trading platform's part for one indicator of the plug-in.
//   ChartHost <TalveVia|TalveVia2> <out.png> <low>:<high> [Field=Value ...]
//   ChartHost <TalveVia|TalveVia2> --settings
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Threading;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace ChartHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments prints the usage and exits with 2; every other path reads
            // at least args[0] and args[1].
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ChartHost <TalveVia|TalveVia2> <out.png> <low>:<high> [Field=Value ...]");
                Console.Error.WriteLine("       ChartHost <TalveVia|TalveVia2> --settings");
                return 2;
            }
            // The name is looked up case-sensitively under the RalveLix namespace of the assembly
            // holding RalveLix.TalveVia. Only types assignable to Indicator pass, so any other
            // class there also gives exit code 2.
            Type type = typeof(RalveLix.TalveVia).Assembly.GetType("RalveLix." + args[0]);
            if (type == null || !typeof(Indicator).IsAssignableFrom(type))
            {
                Console.Error.WriteLine("no indicator named " + args[0]);
                return 2;
            }
            // Activator.CreateInstance needs a public parameterless constructor on the chosen
            // type.
            var indicator = (Indicator)Activator.CreateInstance(type);

            if (args[1] == "--settings")
            {
                // Each setting prints as "[group] Name = Value", with "-" when it has no separator
                // group. When a Relation exists, the parent setting and the values that show it
                // are appended, joined with " or ".
                foreach (var item in indicator.Settings)
                {
                    string relation = item.Relation == null ? ""
                        : $"  (shown when {item.Relation.ParentName} = {string.Join(" or ", item.Relation.Values)})";
                    Console.WriteLine($"[{item.SeparatorGroup?.Text ?? "-"}] {item.Name} = {item.Value}{relation}");
                }
                return 0;
            }

            // The range is split on ':' and parsed with the invariant culture, so "5900:6100.5"
            // gives low 5900 and high 6100.5. Field assignments then run before Attach and Init,
            // so Init already sees them.
            string[] range = args[2].Split(':');
            double low = double.Parse(range[0], CultureInfo.InvariantCulture);
            double high = double.Parse(range[1], CultureInfo.InvariantCulture);
            for (int i = 3; i < args.Length; i++)
                SetField(indicator, args[i]);

            // The chart is 1000x700 pixels and spans the 24 hours up to now.
            DateTime now = DateTime.UtcNow;
            var chart = new PriceChart(1000, 700, low, high, now.AddHours(-24), now);
            // Attach sets indicator.CurrentChart, so it comes before Init.
            chart.Attach(indicator);
            indicator.Init();
            // Five Update calls one second apart let about five seconds pass between Init and
            // painting.
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(1000);
                indicator.Update(new UpdateArgs());
            }
            // The bitmap is disposed once saved; Clear and Dispose follow only after the file is
            // written.
            using (Bitmap bitmap = chart.Paint())
                bitmap.Save(args[1], ImageFormat.Png);
            indicator.Clear();
            indicator.Dispose();
            Console.WriteLine("wrote " + args[1]);
            return 0;
        }

        /// <summary>
        /// Field=Value for an [InputParameter] field: text, numbers, booleans, or colours by name
        /// or #hex.
        /// </summary>
        private static void SetField(Indicator indicator, string assignment)
        {
            // The name is the text before the first '=', so a value may itself contain '='. Only
            // public instance fields marked InputParameter match, not properties. A bad assignment
            // throws ArgumentException, which nothing in Main catches.
            int eq = assignment.IndexOf('=');
            string name = eq < 0 ? assignment : assignment.Substring(0, eq);
            FieldInfo field = indicator.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (eq < 0 || field == null || field.GetCustomAttribute<InputParameterAttribute>() == null)
                throw new ArgumentException("not a Field=Value for an input of the indicator: " + assignment);
            string text = assignment.Substring(eq + 1);
            // Colour fields go through ColorTranslator.FromHtml, which takes names like "Red" or
            // hex like "#FF8800". Every other type goes through Convert.ChangeType with the
            // invariant culture, so "1.5" or "true" parse the same on any machine.
            object value = field.FieldType == typeof(Color)
                ? ColorTranslator.FromHtml(text)
                : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture);
            field.SetValue(indicator, value);
        }
    }
}
