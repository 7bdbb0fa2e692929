/*
 * Plugin entry point. Awake sets the Instance and Log statics used across the mod, logs build
 * info, then warms up PPRAccess and initializes the config. After that it hooks the back-guard
 * config and applies Harmony patches class by class. A failure in one patch class is caught and
 * logged so the rest still apply. Afterwards every method patched under this plugin's id is listed
 * with its patch kinds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [BepInPlugin("DALSAVEX.PPR", "PPR", "1.2.10")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "DALSAVEX.PPR";
        public const string PluginName = "PPR";
        public const string PluginVersion = "1.2.10";

        /// <summary>
        /// Both are assigned at the start of Awake, before any call that logs or reads the plugin
        /// config.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// The Harmony id equals PluginGUID, which LogPatchedMethods uses as the owner filter.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            LogBuildInfo();
            // PPRAccess의 static 생성자가 패치가 적용되기 전에 리플렉션 검사를 끝내도록 먼저 웜업한다.
            PPRAccess.WarmUp();
            PPRConfig.Init(Config);
            PPRBackGuardPatch.HookConfig();
            // 개별 클래스 패치 실패가 Awake 전체로 전파되지 않도록, 클래스마다 try/catch로 감싸서 몇 개 실패해도 나머지는 계속 적용한다.
            ApplyHarmonyPatchesIsolated();
            Log.LogInfo("PPR v" + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Picks only types carrying a class-level HarmonyPatch attribute (inherit false) and
        /// patches each separately, so a patch class whose target is missing counts as one failure
        /// instead of aborting the rest.
        /// </summary>
        private void ApplyHarmonyPatchesIsolated()
        {
            int success = 0, fail = 0;
            var types = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly())
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .ToList();
            foreach (var type in types)
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                    success++;
                }
                catch (Exception ex)
                {
                    fail++;
                    Log.LogError($"[PPR:패치실패] '{type.FullName}' 패치 적용 실패 — 이 기능만 비활성화된 채로 나머지는 계속 진행됨. {ex}");
                }
            }
            Log.LogInfo($"[PPR:패치요약] 대상 클래스 {types.Count}개 — 성공 {success}개 / 실패 {fail}개");
            LogPatchedMethods();
        }

        /// <summary>
        /// GetAllPatchedMethods includes methods patched by any Harmony instance, so entries are
        /// filtered by owner. A method with this plugin's postfix and finalizer logs as
        /// "Type.Method (Postfix+Finalizer)".
        /// </summary>
        private void LogPatchedMethods()
        {
            try
            {
                foreach (var m in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    bool hasPre = info.Prefixes.Any(p => p.owner == PluginGUID);
                    bool hasPost = info.Postfixes.Any(p => p.owner == PluginGUID);
                    bool hasFin = info.Finalizers.Any(p => p.owner == PluginGUID);
                    bool hasTrans = info.Transpilers.Any(p => p.owner == PluginGUID);
                    if (!hasPre && !hasPost && !hasFin && !hasTrans) continue;

                    string opTypes = string.Join("+", new[] { hasPre ? "Prefix" : null, hasPost ? "Postfix" : null, hasFin ? "Finalizer" : null, hasTrans ? "Transpiler" : null }.Where(s => s != null));
                    Log.LogInfo($"[PPR:패치목록] {m.DeclaringType?.Name}.{m.Name} ({opTypes})");
                }
            }
            catch (Exception ex) { Log.LogError($"[PPR] 패치 목록 조회 오류: {ex.Message}"); }
        }

        /// <summary>
        /// Logs the DLL file's last-write time, which is the file timestamp rather than a stamp
        /// embedded in the assembly.
        /// </summary>
        private void LogBuildInfo()
        {
            try
            {
                string dllPath = Assembly.GetExecutingAssembly().Location;
                DateTime buildTime = File.GetLastWriteTime(dllPath);
                Log.LogInfo($"[PPR:빌드정보] {PluginVersion} — DLL 빌드 시각 {buildTime:yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception ex) { Log.LogError($"[PPR] 빌드 정보 로그 오류: {ex.Message}"); }
        }
    }
}
