// Stand-in for the trading platform's SDK (TradingPlatform.BusinessLayer): the settings-dialog
// items that an indicator lists, groups into sections and links by visibility.
namespace TradingPlatform.BusinessLayer
{
    public class SettingItem
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public SettingItemSeparatorGroup SeparatorGroup { get; set; }
        public SettingItemRelationVisibility Relation { get; set; }
    }

    /// <summary>
    /// A section of the settings dialog.
    /// </summary>
    public class SettingItemSeparatorGroup
    {
        public SettingItemSeparatorGroup(string text, int sortIndex)
        {
            Text = text;
        }

        public string Text { get; }
        public string Key { get; set; }
        public bool DefaultExpandedState { get; set; }
    }

    /// <summary>
    /// The item is shown only while the setting named parentName holds one of the values.
    /// </summary>
    public class SettingItemRelationVisibility
    {
        public SettingItemRelationVisibility(string parentName, params object[] values)
        {
            ParentName = parentName;
            Values = values;
        }

        public string ParentName { get; }
        public object[] Values { get; }
    }
}
