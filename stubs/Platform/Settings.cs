// Stand-in for the settings library Ixvera.Ctlrsvc.Dril, written from its callers: settings are
// keys with a getter and a setter each.
using System;
using System.Collections.Generic;

namespace Ixvera.Ctlrsvc.Dril
{
    public class SettingItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class PossibleValues
    {
        public List<string> Values { get; set; } = new List<string>();
    }

    public interface ISettings
    {
        PossibleValues GetPossibleValues(string key);
        List<SettingItem> GetSetting(List<string> keys);
        void SetSetting(List<SettingItem> items);
    }

    public class SettingsImplementation<TItems, TItem, TKeys>
        where TItems : ICollection<TItem>, new()
        where TItem : SettingItem, new()
        where TKeys : IEnumerable<string>
    {
        private readonly Dictionary<string, (Func<string> get, Action<string> set)> settings =
            new Dictionary<string, (Func<string>, Action<string>)>();

        public void Add(string key, Func<string> get, Action<string> set) => settings[key] = (get, set);

        /// <summary>Unknown keys are left out of the result.</summary>
        public TItems GetSetting(TKeys keys)
        {
            var items = new TItems();
            foreach (var key in keys)
            {
                if (settings.TryGetValue(key, out var setting))
                {
                    items.Add(new TItem { Key = key, Value = setting.get() });
                }
            }
            return items;
        }

        public void SetSetting(TItems items)
        {
            foreach (var item in items)
            {
                if (settings.TryGetValue(item.Key, out var setting))
                {
                    setting.set(item.Value);
                }
            }
        }
    }
}
