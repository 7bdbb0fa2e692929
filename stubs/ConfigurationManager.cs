// Stand-in for the optional ConfigurationManager plug-in (the in-game settings window): the list of setting rows it shows.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    /// <summary>One row of the settings window.</summary>
    public class SettingEntry
    {
        public SettingEntry(string category, string dispName, string description, ConfigEntryBase entry)
        {
            Category = category;
            DispName = dispName;
            Description = description;
            Entry = entry;
        }

        public string Category { get; }
        public string DispName { get; }
        public string Description { get; }
        public ConfigEntryBase Entry { get; }
    }

    /// <summary>The settings window plug-in: one row per bound setting, named by its tags' Category / DispName.</summary>
    [BepInPlugin(GUID, "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "stubs.ConfigurationManager";

        /// <summary>The running instance; null until the host starts the plug-in.</summary>
        public static ConfigurationManager instance;

        private List<SettingEntry> _settings = new List<SettingEntry>();

        /// <summary>The rows as of the last BuildSettingList.</summary>
        public IReadOnlyList<SettingEntry> Settings { get { return _settings; } }

        private void Awake()
        {
            instance = this;
            BuildSettingList();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }

        /// <summary>Rebuilds the rows from the plug-ins' settings and their current tags.</summary>
        public void BuildSettingList()
        {
            var rows = new List<SettingEntry>();
            foreach (var info in Chainloader.PluginInfos.Values.ToList())
            {
                var plugin = info?.Instance;
                if (plugin == null) continue;
                var config = plugin.Config;
                if (config == null) continue;

                foreach (var definition in config.Keys)
                {
                    var entry = config[definition];
                    var description = entry.Description;
                    string category = TagText(description?.Tags, "Category") ?? definition.Section;
                    string dispName = TagText(description?.Tags, "DispName") ?? definition.Key;
                    rows.Add(new SettingEntry(category, dispName, description?.Description, entry));
                }
            }
            _settings = rows;
        }

        /// <summary>The first non-empty public string field <paramref name="member"/> of the tags, or null.</summary>
        private static string TagText(object[] tags, string member)
        {
            if (tags == null) return null;
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                var field = tag.GetType().GetField(member, BindingFlags.Public | BindingFlags.Instance);
                var text = field?.GetValue(tag) as string;
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return null;
        }
    }
}
