/*
 * Checks the state the plug-in leaves after start-up, using the log the fixture captured during
 * load and the config file written afterwards. It looks for the build and access-check lines,
 * exactly one patch summary with zero failures and no failure lines, the block method patched on
 * both sides, one orphaned key dropped, and the surviving values in the file and the live entry.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PPR.Tests
{
    // Load.
    public class LoadTests : GameTest
    {
        public LoadTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void Awake_BindsSettings_PatchesEveryClass_AndDropsOrphanedKeys()
        {
            var log = Fixture.LoadLog;
            Assert.Contains(log, l => l.Contains("[PPR:빌드정보]"));
            Assert.Contains(log, l => l.Contains("[PPR:접근검사]") && l.Contains("/ 실패 0 —"));
            string summary = Assert.Single(log, l => l.Contains("[PPR:패치요약]"));
            Assert.Contains("/ 실패 0개", summary);
            Assert.DoesNotContain(log, l => l.Contains("[PPR:패치실패]"));
            Assert.Contains(log, l => l.Contains("[PPR:패치목록] Humanoid.BlockAttack (Prefix+Postfix)"));
            // The cleanup line must report a count of one, which matches the single old key that
            // must be gone from the file below.
            Assert.Contains(log, l => l.Contains("[PPR:설정정리]") && l.Contains("1개"));

            string cfg = File.ReadAllText(Fixture.ConfigFile);
            Assert.DoesNotContain("(Old) Removed Setting", cfg);
            Assert.Contains("(Effect) Offset Y = 2", cfg);
            Assert.Equal(2f, PPRConfig.VFXOffsetY.Value);
            Assert.Contains("(Enable) Verbose Log = false", cfg);
        }
    }
}
