/*
 * Checks that the plug-in's config descriptions, and the ConfigurationManager rows built from
 * them, follow the game language. English is checked at load, Korean after the game's language
 * switch, and English again after switching back. The expected texts come from the embedded JSON
 * string tables. The ConfigurationManager plugin is loaded inside the test and its object
 * destroyed at the end. The language is reset in a finally block, so a failed assertion cannot
 * leave later tests in Korean.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Bootstrap;
using Xunit;
using CM = ConfigurationManager.ConfigurationManager;

namespace PPR.Tests
{
    // Settings display in the game language, refreshed live on a language switch.
    public class SettingsDisplayTests : GameTest
    {
        public SettingsDisplayTests(GameFixture fixture) : base(fixture) { }

        /// <summary>The shipped string table, read with a real JSON parser.</summary>
        private static Dictionary<string, string> Table(string code)
        {
            using Stream s = typeof(Plugin).Assembly.GetManifestResourceStream($"PPR.Localization.{code}.json");
            // Deserialising the embedded JSON checks the shipped table as a real parser reads it,
            // keyed by setting key.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        }

        /// <summary>
        /// Only rows whose entry belongs to this plug-in's config are kept, so rows from other
        /// plugins do not affect the counts.
        /// </summary>
        private static List<ConfigurationManager.SettingEntry> Rows() =>
            CM.instance.Settings.Where(r => r.Entry.ConfigFile == Plugin.Instance.Config).ToList();

        /// <summary>
        /// The range U+AC00 to U+D7A3 is the Unicode block of precomposed Hangul syllables, so one
        /// such character is enough to mark a string as Korean.
        /// </summary>
        private static bool Hangul(string s) => s.Any(c => c >= '\uAC00' && c <= '\uD7A3');

        [Fact]
        public void SettingsDisplay_FollowsGameLanguage_AndRebuildsConfigurationManager()
        {
            var en = Table("en");
            var ko = Table("ko");
            var cfg = Plugin.Instance.Config;

            // English at load: every description is its English text, nothing reported missing.
            Assert.DoesNotContain(Fixture.LoadLog, l => l.Contains("누락"));
            foreach (var def in cfg.Keys)
                Assert.Equal(en[def.Key], cfg[def].Description.Description);

            // The ConfigurationManager plugin is loaded here so that its rows are built after the
            // plug-in's English descriptions are in place. In English, each display name is the
            // bare key.
            Chainloader.LoadPlugins(typeof(CM).Assembly);
            try
            {
                Assert.Equal(cfg.Keys.Count, Rows().Count);
                Assert.All(Rows(), r => Assert.Equal(r.Entry.Definition.Key, r.DispName));

                // The game's language switch turns every row Korean after the rebuild.
                Localization.SetLanguage("Korean");
                Assert.DoesNotContain(Log.Lines, l => l.Contains("누락"));
                // The log line confirms that the rows were rebuilt after the switch, which is why
                // the rows fetched next carry Korean names.
                Assert.True(Log.Has("설정 목록 재구성 완료"));
                var rows = Rows();
                Assert.Equal(cfg.Keys.Count, rows.Count);
                Assert.All(rows, r =>
                {
                    Assert.True(Hangul(r.Category) && Hangul(r.DispName), r.Entry.Definition.Key);
                    Assert.Equal(ko[r.Entry.Definition.Key], r.Description);
                });
                var offsetY = rows.Single(r => r.Entry == PPRConfig.VFXOffsetY);
                Assert.Equal("퍼펙트 패링 - 이펙트", offsetY.Category);
                Assert.Equal("(이펙트) Y 오프셋", offsetY.DispName);

                // A Back shield's tooltip in the open inventory carries the Korean role line.
                Player player = World.SpawnPlayer();
                ItemDrop.ItemData shield = player.GetInventory().GetAllItems()
                    .First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                PPRShieldRole.Cycle(player, shield);
                InventoryGui.instance.Show();
                World.Frames(1);
                UITooltip tip = World.Element(shield.m_gridPos.x, shield.m_gridPos.y).m_tooltip;
                // The role line is appended last, on its own line and wrapped in a colour tag, so
                // the check is anchored to the end of the tooltip.
                Assert.EndsWith("\n<color=#F2902A>" + ko["Tooltip.AssignedBack"] + "</color>", tip.m_text);
            }
            finally
            {
                // The language is restored even when an assertion above fails, so that later tests
                // start in English.
                Localization.SetLanguage("English");
            }

            // And back: English names and descriptions again, no translation stacked.
            try
            {
                // Every field must equal its English source exactly. If the earlier translation
                // had been stacked on top, the names would no longer equal the bare keys.
                Assert.All(Rows(), r =>
                {
                    Assert.Equal(r.Entry.Definition.Section, r.Category);
                    Assert.Equal(r.Entry.Definition.Key, r.DispName);
                    Assert.Equal(en[r.Entry.Definition.Key], r.Description);
                });
            }
            finally
            {
                // The ConfigurationManager object is destroyed whether or not the English checks
                // pass, so the next test does not start with the object it loaded.
                UnityEngine.Object.DestroyImmediate(CM.instance.gameObject);
            }
        }
    }
}
