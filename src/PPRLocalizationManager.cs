/*
 * Loads one embedded JSON string table, English or Korean according to the game's language
 * preference, into a flat key-to-text dictionary and serves lookups from it. Desc returns the
 * stored text, or the key itself while recording it as missing. WarnMissingDescriptions reports
 * those keys. Init can run again on a language switch and then replaces the table when the
 * resource exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PPR
{
    /// <summary>Embedded en/ko JSON string table for PPR's UI and log texts.</summary>
    internal static class PPRLocalizationManager
    {
        private static Dictionary<string, string> _strings = new Dictionary<string, string>();
        private static readonly HashSet<string> _missingDescKeys = new HashSet<string>();

        public static bool IsKorean { get; private set; }

        public static void Init()
        {
            string language = PlatformPrefs.GetString("language", "English");
            // Only the exact value "Korean" selects ko; every other language, including a missing
            // preference, uses en.
            IsKorean = language == "Korean";

            string code = IsKorean ? "ko" : "en";
            string resourceName = $"PPR.Localization.{code}.json";

            Assembly asm = Assembly.GetExecutingAssembly();
            using Stream stream = asm.GetManifestResourceStream(resourceName);
            // If the resource is missing, the previous table stays in place even though IsKorean
            // has already been updated.
            if (stream == null)
            {
                // The null-conditional keeps a call made before Plugin.Log is assigned from
                // throwing.
                Plugin.Log?.LogWarning($"[PPR] Localization resource not found: {resourceName}");
                return;
            }
            using StreamReader reader = new StreamReader(stream);
            _strings = ParseJson(reader.ReadToEnd());
            Plugin.Log?.LogInfo($"[PPR] Localization loaded: {code} ({_strings.Count} keys)");
        }

        /// <summary>Description lookup — returns the key itself as a fallback if missing.</summary>
        public static string Desc(string key)
        {
            if (_strings.TryGetValue(key, out string value)) return value;
            _missingDescKeys.Add(key);
            return key;
        }

        /// <summary>Logs every description/string key that had no translation.</summary>
        public static void WarnMissingDescriptions()
        {
            if (_missingDescKeys.Count == 0) return;
            // The set is never cleared here, so every key missed since load is listed.
            Plugin.Log.LogWarning($"[PPR:설정화면] 설명/문구 번역 누락 {_missingDescKeys.Count}건 — " + string.Join(", ", _missingDescKeys) + " (원문 키가 그대로 표시됨)");
        }

        private static Dictionary<string, string> ParseJson(string json)
        {
            var result = new Dictionary<string, string>();
            // Matches each "key": "value" pair anywhere in the text; escaped quotes are allowed
            // inside strings and only spaces or tabs around the colon. Nesting is ignored and
            // non-string values are skipped.
            var regex = new Regex(@"""((?:[^""\\]|\\.)*?)""[ \t]*:[ \t]*""((?:[^""\\]|\\.)*?)""");
            foreach (Match m in regex.Matches(json))
                result[m.Groups[1].Value] = Unescape(m.Groups[2].Value);
            return result;
        }

        /// <summary>
        /// Decodes only the \n, \t, \" and \\ escapes; any other backslash sequence is left as
        /// written.
        /// </summary>
        private static string Unescape(string s) =>
            s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\");
    }
}
