// Stand-in for the trading platform's SDK (TradingPlatform.BusinessLayer): the indicator base
// class with the members the CalvoRia indicators use, and the calls by which a host drives it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using TradingPlatform.BusinessLayer.Chart;

namespace TradingPlatform.BusinessLayer
{
    /// <summary>
    /// Marks a field as a setting. The name is shown in the settings dialog, ordered by sortIndex.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InputParameterAttribute : Attribute
    {
        public InputParameterAttribute(string name = null, int sortIndex = 0, object[] variants = null)
        {
            Name = name;
            SortIndex = sortIndex;
        }

        public string Name { get; }
        public int SortIndex { get; }
    }

    public class UpdateArgs
    {
    }

    public class PaintChartEventArgs : EventArgs
    {
        public PaintChartEventArgs(Graphics graphics)
        {
            Graphics = graphics;
        }

        public Graphics Graphics { get; }
    }

    public abstract class Indicator
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool SeparateWindow { get; set; }

        /// <summary>
        /// Set when a chart attaches the indicator.
        /// </summary>
        public PriceChart CurrentChart { get; internal set; }

        public event Action<Indicator> OnDispose;

        /// <summary>
        /// One item per [InputParameter] field, in sort order. Setting the list writes each
        /// item's value back to the field of the same name.
        /// </summary>
        public virtual IList<SettingItem> Settings
        {
            get
            {
                return InputFields()
                    .Select(f => new SettingItem { Name = f.Attribute.Name ?? f.Field.Name, Value = f.Field.GetValue(this) })
                    .ToList();
            }
            set
            {
                foreach (var item in value)
                {
                    var match = InputFields().FirstOrDefault(f => (f.Attribute.Name ?? f.Field.Name) == item.Name);
                    match.Field?.SetValue(this, item.Value);
                }
            }
        }

        private IEnumerable<(FieldInfo Field, InputParameterAttribute Attribute)> InputFields()
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(f => (Field: f, Attribute: f.GetCustomAttribute<InputParameterAttribute>(true)))
                .Where(f => f.Attribute != null)
                .OrderBy(f => f.Attribute.SortIndex);
        }

        protected virtual void OnInit() { }
        protected virtual void OnUpdate(UpdateArgs args) { }
        protected virtual void OnClear() { }
        public virtual void OnPaintChart(PaintChartEventArgs args) { }

        // ---- Host calls ----
        public void Init() => OnInit();
        public void Update(UpdateArgs args) => OnUpdate(args);
        public void Clear() => OnClear();
        public void Dispose() => OnDispose?.Invoke(this);
    }
}
