/*
 * Plain settings holder placed among a config entry's description tags;
 * PPRConfigDisplayLocalization later rewrites its DispName and Category fields.
 */
using System;
using BepInEx.Configuration;

namespace PPR
{
    public class ConfigurationManagerAttributes
    {
        public int? Order;
        public string DispName;
        public string Category;
        public bool HideSettingName;
        public bool HideDefaultButton;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
