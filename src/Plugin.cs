/*
 * Plugin entry point. Awake publishes the instance and logger as statics, logs the DLL's
 * timestamp, forces PPRAccess to resolve its accessors and initializes configuration. It then
 * applies Harmony patches one class at a time, so a failing class is logged and skipped while the
 * rest still apply. Finally it lists every method this plugin patched, together with the kinds of
 * patches attached.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PPR
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "DALSAVEX.PPR";
        public const string PluginName = "PPR";
        public const string PluginVersion = "1.2.13";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            // Must be set first: PPRAccess's static constructor and the later steps log through
            // Plugin.Log, and the language-change refresh reads Plugin.Instance.Config.
            Instance = this;
            Log = Logger;

            LogBuildInfo();

            // Runs before patching, so the accessor summary appears at load time ahead of the
            // patch log.
            PPRAccess.WarmUp();
            PPRConfig.Init(Config);
            PPRBackGuardPatch.HookConfig();
            ApplyHarmonyPatchesIsolated();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>Patches each Harmony-attributed class one at a time. A single failure (for example a feature whose target game method signature changed) no longer takes down the entire patch pass — that feature is disabled and every other feature still applies. The per-class failure log and the end-of-pass summary are easy to tell apart.</summary>
        private void ApplyHarmonyPatchesIsolated()
        {
            int success = 0;
            int failed = 0;
            // Picks classes carrying a class-level HarmonyPatch attribute declared directly on
            // them; classes with only method-level attributes are not included.
            var patchTypes = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly())
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .ToList();

            foreach (var type in patchTypes)
            {
                try
                {
                    // Applies every patch method of that class; an exception here aborts only this
                    // class.
                    _harmony.CreateClassProcessor(type).Patch();
                    success++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError($"[PPR:패치실패] '{type.FullName}' 패치 적용 실패 — 이 기능만 비활성화된 채로 나머지는 계속 진행됨. {e}");
                }
            }

            // success plus failed always equals patchTypes.Count.
            Log.LogInfo($"[PPR:패치요약] 대상 클래스 {patchTypes.Count}개 — 성공 {success}개 / 실패 {failed}개");

            LogPatchedMethods();
        }

        /// <summary>Lists, for each patched method, which kinds of PPR patches (Prefix/Postfix/Finalizer/Transpiler) are attached to it.</summary>
        private void LogPatchedMethods()
        {
            try
            {
                // GetAllPatchedMethods covers methods patched by any Harmony instance, so each
                // method's patches are filtered by owner to this plugin's GUID.
                var patched = Harmony.GetAllPatchedMethods();
                foreach (var method in patched)
                {
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;

                    var prefixes   = info.Prefixes.Where(p => p.owner == PluginGUID).ToList();
                    var postfixes  = info.Postfixes.Where(p => p.owner == PluginGUID).ToList();
                    var finalizers = info.Finalizers.Where(p => p.owner == PluginGUID).ToList();
                    var transpilers = info.Transpilers.Where(p => p.owner == PluginGUID).ToList();

                    // Methods patched only by other plugins are skipped.
                    if (prefixes.Count == 0 && postfixes.Count == 0 && finalizers.Count == 0 && transpilers.Count == 0)
                        continue;

                    // Example: one prefix plus one postfix yields "Prefix+Postfix".
                    string kinds = string.Join("+", new[]
                    {
                        prefixes.Count   > 0 ? "Prefix"    : null,
                        postfixes.Count  > 0 ? "Postfix"   : null,
                        finalizers.Count > 0 ? "Finalizer" : null,
                        transpilers.Count > 0 ? "Transpiler" : null
                    }.Where(s => s != null));

                    Log.LogInfo($"[PPR:패치목록] {method.DeclaringType?.Name}.{method.Name} ({kinds})");
                }
            }
            catch (Exception e)
            {
                Log.LogError($"[PPR] 패치 목록 조회 오류: {e.Message}");
            }
        }

        private void LogBuildInfo()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                // Uses the loaded DLL file's last-write time; an empty Location or an I/O error
                // throws and is only logged below.
                DateTime stamp = File.GetLastWriteTime(path);
                Log.LogInfo($"[PPR:빌드정보] {PluginVersion} — DLL 빌드 시각 {stamp:yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception e)
            {
                Log.LogError($"[PPR] 빌드 정보 로그 오류: {e.Message}");
            }
        }
    }
}
