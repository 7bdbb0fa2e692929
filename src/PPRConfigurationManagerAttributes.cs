/*
 * Options object placed in a config entry's description tags; ApplyDisplayNames rewrites its
 * DispName and Category.
 */
using System;

namespace PPR
{
    public class PPRConfigurationManagerAttributes
    {
        public int? Order;
        public string DispName;
        public string Category;
        public bool HideSettingName;
        public bool HideDefaultButton;
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
    }
}
