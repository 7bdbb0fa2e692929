/*
 * Tests the plug-in's handling of exceptions thrown by ZNetScene.RemoveObjects. Ghost makes
 * objects whose network view is gone while the scene still lists them, and one frame makes the
 * scene step throw. The plug-in then writes a log dump, adds an entry to the freeze report and
 * rethrows. The test resets the patch's private static counter by reflection so that numbering
 * starts at #1, and it removes its ghosts in finally. A second test checks that the VerboseLog
 * setting turns the tagged debug lines on and off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // RemoveObjects diagnostics and the freeze report; the verbose log switch.
    public class DiagnosticsTests : GameTest
    {
        public DiagnosticsTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// The tests add and remove entries through this map, which holds the scene's ZDO-to-view
        /// pairs.
        /// </summary>
        private static Dictionary<ZDO, ZNetView> Instances => PPRAccess.GetInstances(ZNetScene.instance);

        /// <summary>A live copy of the prefab whose view is destroyed at once but stays registered.</summary>
        private static GameObject Ghost(GameObject prefab)
        {
            GameObject go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            go.SetActive(true);
            Object.DestroyImmediate(go.GetComponent<ZNetView>());
            return go;
        }

        /// <summary>
        /// Counts the report headers, or returns 0 if the report file has not been written yet.
        /// </summary>
        private static int ReportEntries(string path) =>
            File.Exists(path) ? Regex.Matches(File.ReadAllText(path), "RemoveObjects 예외 =====").Count : 0;

        [Fact]
        public void Diagnostics_GhostView_IsDumpedReportedAndRethrown_ThenSampled()
        {
            // Start from no ghosts and a fresh occurrence count, as a new session would.
            foreach (var zdo in Instances.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) Instances.Remove(zdo);
            // The counter is static and persists between tests, so it is set back to 0 here.
            AccessTools.Field(typeof(PPRRemoveObjectsDiagnosticsPatch), "_exceptionCount").SetValue(null, 0);
            string report = Path.Combine(Path.GetDirectoryName(Fixture.ConfigFile), "PPR_FreezeReport.txt");
            // The report may already hold entries from earlier tests, so later checks count only
            // what this test adds.
            int reportsBefore = ReportEntries(report);

            var thrown = new List<string>();
            // Collects the rethrown exceptions as they reach Unity's log.
            Application.LogCallback hook = (text, stack, type) => { if (type == LogType.Exception) thrown.Add(text); };
            var ghosts = new[] { Ghost(World.VfxBlocked), Ghost(ZNetScene.instance.GetPrefab("fx_Adrenaline1")) };
            // These keys are taken before the first frame so that finally can unregister exactly
            // these ghosts.
            var ghostZdos = Instances.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList();
            Application.logMessageReceived += hook;
            try
            {
                World.Frames(1);

                // Both ghosts appear in a single dump. The vfx_blocked prefab, the block effect
                // World gives to shields, is attributed to PPR, and the other prefab to UNKNOWN.
                string dump = Assert.Single(Log.Lines, l => l.Contains("[VFX-DIAG] RemoveObjects 예외 #1") && l.Contains("유령 ZNetView 2개"));
                Assert.Contains("prefab='vfx_blocked' owner=PPR", dump);
                Assert.Contains("prefab='fx_Adrenaline1' owner=UNKNOWN", dump);
                Assert.Contains(Log.Lines, l => l.Contains("[RO-DIAG] RemoveObjects 예외 #1:") && l.Contains("MissingReferenceException"));
                Assert.Equal(reportsBefore + 1, ReportEntries(report));
                Assert.Contains("prefab='vfx_blocked' owner=PPR", File.ReadAllText(report));
                // The exception is rethrown once per frame.
                Assert.StartsWith("MissingReferenceException", Assert.Single(thrown));

                // Full dumps for the first five only; after that one line every 100th.
                World.Frames(99);
                // 1 + 99 frames make 100 failing passes, and every one of them is rethrown.
                Assert.Equal(100, thrown.Count);
                Assert.Equal(reportsBefore + 5, ReportEntries(report));
                Assert.Equal(5, Log.Lines.Count(l => l.Contains("[RO-DIAG] RemoveObjects 예외 #")));
                // The 100th occurrence writes one running-total line in place of a full dump.
                Assert.Single(Log.Lines, l => l.Contains("[RO-DIAG] RemoveObjects 예외 누적 100회"));
            }
            finally
            {
                // Without this cleanup, every frame in later tests would throw again.
                foreach (ZDO zdo in ghostZdos) Instances.Remove(zdo);
                foreach (GameObject go in ghosts) Object.DestroyImmediate(go);
            }
            Application.logMessageReceived -= hook;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Diagnostics_VerboseLog_SwitchesDebugLines(bool verbose)
        {
            using var _ = new Setting<bool>(PPRConfig.VerboseLog, verbose);
            Player player = World.SpawnPlayer();
            World.Frames(1);
            Log.Clear();

            ZInput.PressButton("Hide");
            // With equip motion skipped, the hand items are put away within this one frame.
            World.Frames(1);

            Assert.Null(player.RightItem);
            Assert.Equal(verbose, Log.Has("[PPR-EQUIP] 손 아이템 넣기 모션 생략"));
            // When verbose logging is off, no PPR-tagged debug line appears at all.
            if (!verbose) Assert.DoesNotContain(Log.Lines, l => l.Contains("] [PPR-"));
        }
    }
}
