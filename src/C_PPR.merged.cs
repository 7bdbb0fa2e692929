/*
 * Rewrites the settings-screen name, category and description of each config entry so they show
 * Korean text when the game language is Korean and the English key text otherwise.
 * ApplyDisplayNames walks every key, splits it with KeyPattern, looks up the three translation
 * tables, and writes the results into the entry's PPRConfigurationManagerAttributes tag. It also
 * swaps the description text through a reflected backing field. Untranslated sections, prefixes
 * and items are gathered in three sets and logged after the pass. HookLanguageChangeEvent
 * subscribes RefreshForLanguageChange once; that handler reloads the strings, reapplies the names,
 * then asks a loaded ConfigurationManager to rebuild its list by reflection.
 */
using System;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PPR
{
    internal static class PPRConfigDisplayLocalization
    {
        /// <summary>
        /// Once true, TryRefreshDescriptionText returns at its first line for every later entry, so
        /// its warning is logged once and the reflection write is not retried.
        /// </summary>
        private static bool s_descRefreshFailed;
        /// <summary>
        /// Guards against a second subscription, which would run the whole refresh twice on each
        /// language change.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Every language change reaches the "not installed" branch, so this keeps that info line
        /// to a single write.
        /// </summary>
        private static bool s_configManagerMissingLogged;

        /// <summary>
        /// Only entries whose description tags hold a PPRConfigurationManagerAttributes are
        /// touched; entries with no tags or other tag types are skipped. IsKorean is read once
        /// here, so PPRLocalizationManager.Init must already have run for the current language.
        /// </summary>
        public static void ApplyDisplayNames(ConfigFile cfg)
        {
            bool isKorean = PPRLocalizationManager.IsKorean;
            foreach (ConfigDefinition key in cfg.Keys)
            {
                ConfigEntryBase entry = cfg[key];
                // A null Description makes tags null through the null-conditional, so such entries
                // are skipped rather than throwing.
                object[] tags = entry.Description?.Tags;
                if (tags == null) continue;
                PPRConfigurationManagerAttributes attrs = null;
                // Only the first attributes object found in the tags is updated.
                foreach (object t in tags) { if (t is PPRConfigurationManagerAttributes a) { attrs = a; break; } }
                if (attrs == null) continue;
                attrs.DispName = BuildDispName(key.Key, isKorean);
                attrs.Category = BuildCategory(key.Section, isKorean);
                // The description swap is separate from the naming above, so a failed swap still
                // leaves the new name and category in place.
                TryRefreshDescriptionText(entry, key.Key);
            }

            // The sets are HashSets, so a prefix shared by many keys is listed once. Nothing here
            // clears them, so a later call also repeats names collected by earlier passes.
            if (s_missingSections.Count > 0)
                Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 칸 제목 번역 누락 {s_missingSections.Count}건 — "
                    + string.Join(", ", s_missingSections) + " (영어 원문으로 표시됨)");
            if (s_missingPrefixes.Count > 0)
                Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 접두어 번역 누락 {s_missingPrefixes.Count}건 — "
                    + string.Join(", ", s_missingPrefixes) + " (영어 원문으로 표시됨)");
            if (s_missingItems.Count > 0)
                Plugin.Log.LogWarning($"[PPR:설정화면] 한국어 항목명 번역 누락 {s_missingItems.Count}건 — "
                    + string.Join(", ", s_missingItems) + " (영어 원문으로 표시됨)");
        }

        /// <summary>
        /// In English mode the raw section name is the category. In Korean mode an unknown section
        /// keeps its English name and is recorded for the warning.
        /// </summary>
        private static string BuildCategory(string section, bool korean)
        {
            if (!korean) return section;
            if (SectionNameKo.TryGetValue(section, out string translated)) return translated;
            s_missingSections.Add(section);
            return section;
        }

        /// <summary>
        /// Example: "(Parry) Input Window (sec)" gives prefix "Parry" and item "Input Window
        /// (sec)". Both are in the tables, so the result is the Korean prefix in parentheses, a
        /// space, then the Korean item. Keys that don't fit the "(prefix) item" form come back
        /// unchanged and are not recorded as missing. Prefix and item are looked up on their own,
        /// so a missing prefix still lets the item be translated.
        /// </summary>
        private static string BuildDispName(string key, bool korean)
        {
            if (!korean) return key;
            Match m = KeyPattern.Match(key);
            if (!m.Success) return key;
            string prefix = m.Groups[1].Value;
            string item = m.Groups[2].Value;
            if (!PrefixNameKo.TryGetValue(prefix, out string koPrefix))
            {
                koPrefix = prefix;
                s_missingPrefixes.Add(prefix);
            }
            if (!ItemNameKo.TryGetValue(item, out string koItem))
            {
                koItem = item;
                s_missingItems.Add(item);
            }
            return $"({koPrefix}) {koItem}";
        }

        /// <summary>
        /// Builds a whole new ConfigDescription because its text can't be set in place, and stores
        /// it on the entry through the property's backing field. It returns early when the text
        /// already matches, so repeat calls with an unchanged language write nothing.
        /// </summary>
        private static void TryRefreshDescriptionText(ConfigEntryBase entry, string key)
        {
            if (s_descRefreshFailed) return;
            // Desc returns the key itself when there is no translation, so an untranslated entry
            // shows its key as its description.
            string expected = PPRLocalizationManager.Desc(key);
            ConfigDescription cur = entry.Description;
            if (cur == null || cur.Description == expected) return;
            // A null field means the lookup at type initialization failed. This is treated as
            // permanent for the session.
            if (DescriptionBackingField == null)
            {
                s_descRefreshFailed = true;
                Plugin.Log.LogWarning("[PPR:설정화면] 설명(Desc) 실시간 갱신 불가 — BepInEx 내부 필드를 못 찾음, 설명은 재시작 후에만 반영됩니다(항목 이름·칸 제목은 정상 작동).");
                return;
            }
            try
            {
                // Reuses the same acceptable-value range and tag array, so the attributes object
                // edited in ApplyDisplayNames stays attached to the replacement.
                var replacement = new ConfigDescription(expected, cur.AcceptableValues, (object[])cur.Tags);
                DescriptionBackingField.SetValue(entry, replacement);
            }
            catch (Exception ex)
            {
                s_descRefreshFailed = true;
                Plugin.Log.LogWarning($"[PPR:설정화면] 설명(Desc) 실시간 갱신 실패 — 설명은 재시작 후에만 반영됩니다(항목 이름·칸 제목은 정상 작동): {ex.Message}");
            }
        }

        /// <summary>
        /// Safe to call more than once; only the first call adds the handler.
        /// </summary>
        public static void HookLanguageChangeEvent()
        {
            if (s_hooked) return;
            s_hooked = true;
            Localization.OnLanguageChange += RefreshForLanguageChange;
        }

        /// <summary>
        /// Order matters. Init must run first so IsKorean and the string table reflect the new
        /// language, and the settings list is rebuilt last so it picks up the recomputed names.
        /// </summary>
        public static void RefreshForLanguageChange()
        {
            PPRLocalizationManager.Init();
            ApplyDisplayNames(Plugin.Instance.Config);
            ForceConfigManagerRebuild();
        }

        /// <summary>
        /// Finds the ConfigurationManager type by name, so there is no compile-time dependency on
        /// it. It then reads its static "instance" field and invokes "BuildSettingList". A missing
        /// instance returns quietly, and any exception is logged as a warning and not rethrown, so
        /// the language-change handler itself does not throw from here.
        /// </summary>
        private static void ForceConfigManagerRebuild()
        {
            try
            {
                var cmType = HarmonyLib.AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");
                if (cmType == null)
                {
                    if (!s_configManagerMissingLogged)
                    {
                        s_configManagerMissingLogged = true;
                        Plugin.Log.LogInfo("[PPR:설정화면] ConfigurationManager 미설치 — 설정 창 즉시 갱신 생략(기능 자체엔 영향 없음, 설치돼 있다면 재시작 없이 바로 반영됩니다).");
                    }
                    return;
                }
                var instanceFi = HarmonyLib.AccessTools.Field(cmType, "instance");
                object cm = instanceFi?.GetValue(null);
                if (cm == null) return;
                var buildMethod = HarmonyLib.AccessTools.Method(cmType, "BuildSettingList");
                buildMethod?.Invoke(cm, null);
                Plugin.Log.LogInfo("[PPR:설정화면] 언어 변경 감지 — 칸 제목/항목 이름/설명 재계산 + 설정 목록 재구성 완료.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[PPR:설정화면] 설정 목록 강제 재구성 실패 — {ex.Message}");
            }
        }

        /// <summary>
        /// Group 1 is the text inside the leading parentheses, up to the first ")". Group 2 is
        /// everything after optional whitespace. In "(Parry) Input Window (sec)", group 1 stops at
        /// the first ")" and gives "Parry", while the later "(sec)" stays in group 2.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex KeyPattern =
            new System.Text.RegularExpressions.Regex(@"^\(([^)]+)\)\s*(.+)$");

        /// <summary>
        /// Keys must equal config section names exactly, using the default case-sensitive comparer.
        /// A section added without an entry here shows in English and is listed in the warning.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SectionNameKo =
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["Perfect Parry"]                       = "퍼펙트 패링",
                ["Perfect Parry - Damage Reduction"]    = "퍼펙트 패링 - 피해 감소",
                ["Perfect Parry - Effect"]              = "퍼펙트 패링 - 이펙트",
                ["Perfect Parry - Ranged"]              = "퍼펙트 패링 - 원거리",
                ["Shield Assignment"]                   = "방패 지정",
                ["Auto Shield Equip"]                   = "방패 자동 장착",
                ["Back Shield Guard"]                   = "후방 방패 가드",
                ["Guard Durability"]                    = "가드 내구도",
                ["Equip Motion Cancel"]                 = "장비 착용 모션 스킵",
                ["Guard Sprint"]                        = "가드 질주",
                ["Debug"]                               = "디버그",
            };

        /// <summary>
        /// Translations for the parenthesized part of a key (group 1 of KeyPattern), matched
        /// exactly.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> PrefixNameKo =
            new System.Collections.Generic.Dictionary<string, string>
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
            };

        /// <summary>
        /// Translations for the text after the prefix (group 2 of KeyPattern). Keys must match
        /// exactly, including unit suffixes such as "(sec)" or "%".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ItemNameKo =
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["Perfect Parry"]                   = "퍼펙트 패링",
                ["Detection Window (sec)"]          = "판정 시간(초)",
                ["Input Window (sec)"]              = "입력 시간(초)",
                ["Animation Speed Multiplier"]      = "애니메이션 속도 배율",
                ["Damage Reduction"]                = "피해 감소",
                ["Reduction Rate (%)"]              = "감소율(%)",
                ["Head Effect"]                     = "머리 이펙트",
                ["VFX Name"]                        = "이펙트 이름",
                ["Offset X"]                        = "X 오프셋",
                ["Offset Y"]                        = "Y 오프셋",
                ["Offset Z"]                        = "Z 오프셋",
                ["Custom Color Enabled"]            = "커스텀 색상 사용",
                ["Custom Color (Hex)"]              = "커스텀 색상(Hex)",
                ["Ranged No Stagger"]               = "원거리 스태거 방지",
                ["Projectile Reflect"]              = "투사체 반사",
                ["Perfect Parry Damage Multiplier"] = "퍼펙트 패링 데미지 배율",
                ["Normal Parry Reflect"]            = "일반 패링 반사",
                ["Normal Parry Damage Multiplier"]  = "일반 패링 데미지 배율",

                ["Assign Key"]                      = "지정 키",
                ["Show Role Icons"]                 = "역할 아이콘 표시",
                ["Auto-Equip Assigned Shield"]      = "지정 방패 자동 장착",
                ["Back Shield Guard"]               = "후방 방패 가드",
                ["Rear Cone Half-Angle (deg)"]      = "후방 판정각(도)",
                ["Position Offset X"]               = "위치 오프셋 X",
                ["Position Offset Y"]               = "위치 오프셋 Y",
                ["Position Offset Z"]               = "위치 오프셋 Z",
                ["Rotation Offset X"]               = "회전 오프셋 X",
                ["Rotation Offset Y"]               = "회전 오프셋 Y",
                ["Rotation Offset Z"]               = "회전 오프셋 Z",
                ["No Armor Wear On Guard"]          = "가드 시 방어구 내구도 보호",
                ["No Durability Loss - Weapon"]     = "무기 내구도 보호",
                ["No Durability Loss - Tool"]       = "도구 내구도 보호",
                ["No Durability Loss - Shield"]     = "방패 내구도 보호",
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
                ["Verbose Log"]                     = "상세 로그",
            };

        /// <summary>
        /// Names with no Korean translation, collected across calls for the warnings at the end of
        /// ApplyDisplayNames.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_missingSections =
            new System.Collections.Generic.HashSet<string>();
        private static readonly System.Collections.Generic.HashSet<string> s_missingPrefixes =
            new System.Collections.Generic.HashSet<string>();
        private static readonly System.Collections.Generic.HashSet<string> s_missingItems =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Resolved once when the class is initialized. It is null if the loaded BepInEx has no
        /// field of this name, which TryRefreshDescriptionText treats as a permanent failure.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DescriptionBackingField =
            HarmonyLib.AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
    }
}
