/*
 * Sets how each PPR config entry appears in ConfigurationManager, based on the current language.
 * ApplyDisplayNames walks every entry and finds the ConfigurationManagerAttributes object among
 * its description tags. It sets that object's DispName and Category from the key and section,
 * consulting the Korean tables only when IsKorean is set. It then swaps the description text for
 * PPRLocalizationManager.Desc(key). Untranslated sections, prefixes and items are gathered into
 * sets and reported after each pass. On a language switch, RefreshForLanguageChange reloads the
 * string table first, reapplies everything, then asks ConfigurationManager to rebuild its list.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PPR
{
    /// <summary>
    /// Translates the in-game BepInEx ConfigurationManager display (section headers / item names /
    /// descriptions) to Korean when the game language is Korean.
    ///
    /// Item names and section headers are written into the ConfigurationManagerAttributes tag of each entry.
    /// BepInEx's ConfigEntryBase.Description has no public setter, so the displayed description text is
    /// replaced through its compiler-generated backing field via reflection.
    /// On a game language change, all names/descriptions are recomputed and ConfigurationManager
    /// is asked to rebuild its setting list so no restart is needed.
    /// </summary>
    internal static class PPRConfigDisplayLocalization
    {
        // Key pattern is "(Prefix) Item name".
        private static readonly Regex KeyPattern = new Regex(@"^\(([^)]+)\)\s*(.+)$");

        // ── Section header translation ──
        private static readonly Dictionary<string, string> SectionNameKo = new Dictionary<string, string>
        {
            ["Perfect Parry"]                          = "퍼펙트 패링",
            ["Perfect Parry - Damage Reduction"]       = "퍼펙트 패링 - 피해 감소",
            ["Perfect Parry - Effect"]                 = "퍼펙트 패링 - 이펙트",
            ["Perfect Parry - Ranged"]                 = "퍼펙트 패링 - 원거리",
            ["Shield Assignment"]                      = "방패 지정",
            ["Auto Shield Equip"]                      = "방패 자동 장착",
            ["Back Shield Guard"]                      = "후방 방패 가드",
            ["Guard Durability"]                       = "가드 내구도",
            ["Equip Motion Cancel"]                    = "장비 착용 모션 스킵",
            ["Guard Sprint"]                           = "가드 질주",
            ["Stagger Reduction"]                      = "스태거 감소",
            ["Shield Push"]                            = "방패 밀치기",
            ["Weapon Deflect"]                         = "무기 쳐내기",
            ["Debug"]                                  = "디버그",
        };

        // ── Prefix translation ──
        private static readonly Dictionary<string, string> PrefixNameKo = new Dictionary<string, string>
        {
            ["Enable"]             = "사용",
            ["Parry"]              = "패링",
            ["Counter"]            = "반격",
            ["Damage Reduction"]   = "피해 감소",
            ["Effect"]             = "이펙트",
            ["Reflect"]            = "반사",
            ["Input"]              = "입력",
            ["Display"]            = "표시",
            ["Guard"]              = "가드",
            ["Visual"]             = "외형",
            ["Armor"]              = "방어구",
            ["Blocker"]            = "블로커",
            ["Cancel"]             = "취소",
            ["Requirement"]        = "요구조건",
            ["Speed"]              = "속도",
            ["Classify"]           = "분류",
            ["Animation"]          = "애니메이션",
            ["Stamina"]            = "스태미나",
            ["Reduction"]          = "감소",
            ["Scope"]              = "적용 범위",
            ["Dash"]               = "돌진",
            ["Range"]              = "범위",
            ["Damage"]             = "피해",
            ["Push"]               = "밀쳐내기",
            ["Cost"]               = "비용",
            ["Cooldown"]           = "쿨타임",
            ["Timing"]             = "판정",
            ["Stagger"]            = "스태거",
        };

        // ── Key-name translation (English Item name → Korean Item name) ──
        private static readonly Dictionary<string, string> ItemNameKo = new Dictionary<string, string>
        {
            // Perfect Parry
            ["Perfect Parry"]                   = "퍼펙트 패링",
            ["Detection Window (sec)"]          = "판정 시간(초)",
            ["Input Window (sec)"]              = "입력 시간(초)",
            ["Animation Speed Multiplier"]      = "애니메이션 속도 배율",

            // Damage Reduction
            ["Damage Reduction"]                = "피해 감소",
            ["Reduction Rate (%)"]              = "감소율(%)",

            // Effect
            ["Head Effect"]                     = "머리 이펙트",
            ["VFX Name"]                        = "이펙트 이름",
            ["Offset X"]                        = "X 오프셋",
            ["Offset Y"]                        = "Y 오프셋",
            ["Offset Z"]                        = "Z 오프셋",
            ["Custom Color Enabled"]            = "커스텀 색상 사용",
            ["Custom Color (Hex)"]              = "커스텀 색상(Hex)",

            // Ranged
            ["Ranged No Stagger"]               = "원거리 스태거 방지",
            ["Projectile Reflect"]              = "투사체 반사",

            // Counter
            ["Perfect Parry Damage Multiplier"] = "퍼펙트 패링 데미지 배율",
            ["Normal Parry Reflect"]            = "일반 패링 반사",
            ["Normal Parry Damage Multiplier"]  = "일반 패링 데미지 배율",

            // Shield Assignment
            ["Assign Key"]                      = "지정 키",
            ["Show Role Icons"]                 = "역할 아이콘 표시",

            // Auto Shield Equip
            ["Auto-Equip Assigned Shield"]      = "지정 방패 자동 장착",

            // Back Shield Guard
            ["Back Shield Guard"]               = "후방 방패 가드",
            ["Rear Cone Half-Angle (deg)"]      = "후방 판정각(도)",

            // Shield offset
            ["Position Offset X"]               = "위치 오프셋 X",
            ["Position Offset Y"]               = "위치 오프셋 Y",
            ["Position Offset Z"]               = "위치 오프셋 Z",
            ["Rotation Offset X"]               = "회전 오프셋 X",
            ["Rotation Offset Y"]               = "회전 오프셋 Y",
            ["Rotation Offset Z"]               = "회전 오프셋 Z",

            // Guard Durability
            ["No Armor Wear On Guard"]          = "가드 시 방어구 내구도 보호",
            ["No Durability Loss - Weapon"]     = "무기 내구도 보호",
            ["No Durability Loss - Tool"]       = "도구 내구도 보호",
            ["No Durability Loss - Shield"]     = "방패 내구도 보호",

            // Equip Motion Cancel
            ["Equip Motion Cancel"]             = "장비 착용 모션 스킵",
            ["Shield"]                          = "방패",
            ["Helmet"]                          = "투구",
            ["Chest"]                           = "상의",
            ["Legs"]                            = "하의",
            ["Cape"]                            = "망토",
            ["Utility"]                         = "유틸리티",
            ["Trinket"]                         = "장신구",
            ["Weapon"]                          = "무기",
            ["Tool"]                            = "도구",
            ["Hide/Show Hand Items (R)"]        = "무기 숨기기/꺼내기(R)",

            // Guard Sprint
            ["Guard Sprint"]                    = "가드 질주",
            ["Min Blocking Skill"]              = "최소 막기 스킬",
            ["Buckler Penalty %"]               = "버클러 감속 %",
            ["Normal Shield Penalty %"]         = "일반 방패 감속 %",
            ["Tower Shield Penalty %"]          = "대형 방패 감속 %",
            ["Weapon Penalty %"]                = "무기 감속 %",
            ["Buckler Prefabs"]                 = "버클러 지정 목록",
            ["Normal Prefabs"]                  = "일반 방패 지정 목록",
            ["Tower Prefabs"]                   = "대형 방패 지정 목록",
            ["Sync Leg Animation"]              = "다리 모션 동기화",
            ["Max Leg Speed-Up"]                = "다리 모션 최대 배속",
            ["Guard Sprint Stamina Multiplier"] = "가드 질주 스태미나 배율",

            // Stagger Reduction
            ["Stagger Reduction"]               = "스태거 감소",
            ["Max Reduction %"]                 = "최대 감소율(%)",
            ["Apply To Unblocked Hits"]         = "그냥 맞을 때도 적용",

            // Shield Push
            ["Shield Push"]                     = "방패 밀치기",
            ["Double Press Window (s)"]         = "두 번 누르기 간격(초)",
            ["Dash Speed (m/s)"]                = "돌진 속도(m/s)",
            ["Contact Distance (m)"]            = "부딪히는 거리(m)",
            ["Hit Range (m)"]                   = "맞는 거리(m)",
            ["Hit Angle (deg)"]                 = "맞는 각도(도)",
            ["Block Power Multiplier"]          = "피해 배율(방어력 ×)",
            ["Push Distance At Skill 0 (m)"]    = "스킬 0일 때 밀쳐내기(m)",
            ["Push Distance At Skill 100 (m)"]  = "스킬 100일 때 밀쳐내기(m)",
            ["Push Bosses"]                     = "보스도 밀기",
            ["Stamina Cost"]                    = "스태미나 소모",
            ["Cooldown (s)"]                    = "쿨타임(초)",
            ["Impact Disc Scale"]               = "부딪힘 원반 크기(배)",

            // Weapon Deflect
            ["Weapon Deflect"]                  = "무기 쳐내기",
            ["Deflect Window (s)"]              = "쳐내기 시간(초)",
            ["Stagger Bosses"]                  = "보스도 스태거",

            // Debug
            ["Verbose Log"]                     = "상세 로그",
        };

        // Collects keys missing from the tables above so they can be logged together.
        private static readonly HashSet<string> s_missingSections = new HashSet<string>();
        /// <summary>
        /// These sets, like the section set above, only grow; nothing here clears them, so each
        /// pass's warnings also repeat misses found in earlier passes.
        /// </summary>
        private static readonly HashSet<string> s_missingPrefixes = new HashSet<string>();
        private static readonly HashSet<string> s_missingItems    = new HashSet<string>();

        // ── Reflection for updating Description (no public setter on BepInEx ConfigEntryBase) ──
        private static readonly FieldInfo DescriptionBackingField =
            AccessTools.Field(typeof(ConfigEntryBase), $"<{nameof(ConfigEntryBase.Description)}>k__BackingField");

        /// <summary>
        /// Once set, TryRefreshDescriptionText skips every later entry and every later call, so the
        /// failure warning appears only once.
        /// </summary>
        private static bool s_descRefreshFailed; // log only once if the field doesn't exist
        /// <summary>
        /// Guards HookLanguageChangeEvent so the handler is subscribed at most once.
        /// </summary>
        private static bool s_hooked;

        /// <summary>Applies display names, section headers and descriptions for the current language
        /// (Korean names when in Korean, the original English otherwise). Also re-called on a language switch.</summary>
        public static void ApplyDisplayNames(ConfigFile cfg)
        {
            // Only Korean uses the manual tables; other languages keep the English names
            // and only go through the recalculation path.
            bool korean = PPRLocalizationManager.IsKorean;

            // Counts entries that carried a ConfigurationManagerAttributes tag, not entries whose
            // text actually changed.
            int translated = 0;
            var samples = new List<string>(); // a few samples for the log

            // cfg.Keys yields ConfigDefinition values, which supply both the Section and the Key
            // used below.
            foreach (var kv in cfg.Keys)
            {
                ConfigEntryBase entry = cfg[kv];
                // Entries with no description or no tags are skipped entirely, including their
                // description refresh.
                var tags = entry.Description?.Tags;
                if (tags == null) continue;

                ConfigurationManagerAttributes attr = null;
                // If several ConfigurationManagerAttributes tags are present, only the first is
                // used.
                foreach (var t in tags)
                {
                    if (t is ConfigurationManagerAttributes a) { attr = a; break; }
                }
                // Entries without the attribute keep their default display and also skip the
                // description refresh.
                if (attr == null) continue;

                // Rebuilt from the raw key on every pass, so switching back to English restores
                // the untranslated name.
                attr.DispName = BuildDispName(kv.Key, korean);
                attr.Category = BuildCategory(kv.Section, korean);
                translated++;

                // Keeps at most three "Category > DispName" strings for the summary log.
                if (samples.Count < 3) samples.Add(attr.Category + " > " + attr.DispName);

                // Runs after DispName and Category are set; the replacement description reuses the
                // same tag array, so the attribute object just edited stays attached.
                TryRefreshDescriptionText(entry, kv.Key);
            }

            Plugin.Log.LogInfo($"[PPR:설정화면] 칸 제목/항목 이름 적용 — {translated}개" + (samples.Count > 0 ? ", 예시: " + string.Join(" | ", samples) : ""));
            // The sets are filled only during Korean passes, but because they persist, a later
            // non-Korean pass still reports misses from earlier Korean passes.
            if (s_missingSections.Count > 0) Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 칸 제목 번역 누락 {s_missingSections.Count}건 — " + string.Join(", ", s_missingSections) + " (영어 원문으로 표시됨)");
            if (s_missingPrefixes.Count > 0) Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 접두어 번역 누락 {s_missingPrefixes.Count}건 — " + string.Join(", ", s_missingPrefixes) + " (영어 원문으로 표시됨)");
            if (s_missingItems.Count > 0)    Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 항목명 번역 누락 {s_missingItems.Count}건 — " + string.Join(", ", s_missingItems) + " (영어 원문으로 표시됨)");
        }

        /// <summary>
        /// Maps a section to its Korean header; an unknown section is recorded as missing and shown
        /// as written.
        /// </summary>
        private static string BuildCategory(string section, bool korean)
        {
            if (!korean) return section;
            if (SectionNameKo.TryGetValue(section, out string ko)) return ko;
            s_missingSections.Add(section);
            return section;
        }

        /// <summary>
        /// Example: "(Parry) Detection Window (sec)" splits into "Parry" and "Detection Window
        /// (sec)", both of which are in the tables, giving "(패링) 판정 시간(초)".
        /// </summary>
        private static string BuildDispName(string key, bool korean)
        {
            if (!korean) return key;

            // Keys without a leading parenthesized prefix, such as "Verbose Log", fail the match
            // and are returned unchanged without being recorded as missing.
            var m = KeyPattern.Match(key);
            if (!m.Success) return key;

            // [^)]+ stops at the first ')', so a later parenthesis, as in "Cooldown (s)", stays
            // inside the item group.
            string prefix = m.Groups[1].Value;
            string item   = m.Groups[2].Value;

            // Prefix and item are translated separately, so either can fall back to English while
            // the other is translated.
            string koPrefix;
            if (!PrefixNameKo.TryGetValue(prefix, out koPrefix))
            {
                koPrefix = prefix;
                s_missingPrefixes.Add(prefix);
            }
            string koItem;
            if (!ItemNameKo.TryGetValue(item, out koItem))
            {
                koItem = item;
                s_missingItems.Add(item);
            }

            // The output always has one space after ')', even when the source key had none or
            // several, because \s* swallowed them.
            return $"({koPrefix}) {koItem}";
        }

        /// <summary>
        /// Replaces the entry's ConfigDescription with one carrying the current language's text,
        /// keeping its acceptable values and tags.
        /// </summary>
        private static void TryRefreshDescriptionText(ConfigEntryBase entry, string key)
        {
            if (s_descRefreshFailed) return;

            // Desc returns the key itself, and records it as missing, when the loaded table lacks
            // it.
            string newText = PPRLocalizationManager.Desc(key);
            var oldDesc = entry.Description;
            // Equal text means no write is needed.
            if (oldDesc == null || oldDesc.Description == newText) return;

            // The backing field is resolved once, when the type is initialized; if it is absent,
            // description updates stop for the rest of the session while names and categories
            // still change.
            if (DescriptionBackingField == null)
            {
                s_descRefreshFailed = true;
                Plugin.Log.LogWarning("[PPR:설정화면] 설명(Desc) 실시간 갱신 불가 — BepInEx 내부 필드를 못 찾음, 설명은 재시작 후에만 반영됩니다(항목 이름·칸 제목은 정상 작동).");
                return;
            }

            try
            {
                // Keep the original tags so the ConfigurationManagerAttributes stay attached to the entry.
                var newDesc = new ConfigDescription(newText, oldDesc.AcceptableValues, oldDesc.Tags);
                DescriptionBackingField.SetValue(entry, newDesc);
            }
            catch (Exception ex)
            {
                // Any failure here also disables later attempts, so description refresh logs at
                // most one warning.
                s_descRefreshFailed = true;
                Plugin.Log.LogWarning($"[PPR:설정화면] 설명(Desc) 실시간 갱신 실패 — 설명은 재시작 후에만 반영됩니다(항목 이름·칸 제목은 정상 작동): {ex.Message}");
            }
        }

        // ── Language-change event wiring ──

        private static bool s_configManagerMissingLogged;

        /// <summary>Subscribes to the Localization.OnLanguageChange event that the game fires on language switches.</summary>
        public static void HookLanguageChangeEvent()
        {
            // Without this guard a second call would add a second handler, and every language
            // switch would run the full refresh twice.
            if (s_hooked) return;
            s_hooked = true;
            Localization.OnLanguageChange += RefreshForLanguageChange;
        }

        /// <summary>Triggered by the game language switch event: re-evaluate locale → recalculate all display names and descriptions → force ConfigurationManager to rebuild the settings list.</summary>
        public static void RefreshForLanguageChange()
        {
            // Must run first: it reloads both IsKorean and the string table that ApplyDisplayNames
            // and Desc read.
            PPRLocalizationManager.Init();
            // Uses the plugin's own ConfigFile, so Plugin.Instance must already be assigned when
            // the event fires.
            ApplyDisplayNames(Plugin.Instance.Config);
            // Runs last, so the rebuilt list picks up the names and descriptions just written.
            ForceConfigManagerRebuild();
        }

        private static void ForceConfigManagerRebuild()
        {
            try
            {
                // Resolved by name at call time, so there is no compile-time dependency on
                // ConfigurationManager; null means it isn't loaded.
                var t = AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");
                if (t == null)
                {
                    // This flag keeps the "not installed" notice to a single line across any
                    // number of language switches.
                    if (!s_configManagerMissingLogged)
                    {
                        s_configManagerMissingLogged = true;
                        Plugin.Log.LogInfo("[PPR:설정화면] ConfigurationManager 미설치 — 설정 창 즉시 갱신 생략(기능 자체엔 영향 없음, 설치돼 있다면 재시작 없이 바로 반영됩니다).");
                    }
                    return;
                }

                var instanceField = AccessTools.Field(t, "instance");
                // The static "instance" field can still be null before ConfigurationManager has
                // initialized; then nothing is rebuilt and nothing is logged.
                object instance = instanceField?.GetValue(null);
                if (instance == null) return;

                // BuildSettingList is invoked with no arguments; if the method isn't found, the
                // null-conditional call does nothing.
                var buildSettingList = AccessTools.Method(t, "BuildSettingList");
                buildSettingList?.Invoke(instance, null);

                Plugin.Log.LogInfo("[PPR:설정화면] 언어 변경 감지 — 칸 제목/항목 이름/설명 재계산 + 설정 목록 재구성 완료.");
            }
            catch (System.Exception ex)
            {
                // Reflection errors, including exceptions thrown inside BuildSettingList, end here
                // as a warning; the names and descriptions already applied are kept.
                Plugin.Log.LogWarning($"[PPR:설정화면] 설정 목록 강제 재구성 실패 — {ex.Message}");
            }
        }
    }
}
