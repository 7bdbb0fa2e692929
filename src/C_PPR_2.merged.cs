/*
 * Loads the string table for the current game language from an embedded JSON resource and serves
 * description text by key. Init reads the language preference, picks "ko" or "en", and parses the
 * resource with a regex into _strings. Desc falls back to the key and records misses for
 * WarnMissingDescriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PPR
{
    internal static class PPRLocalizationManager
    {
        public static bool IsKorean { get; private set; }

        /// <summary>
        /// If the resource is missing, IsKorean is still updated but _strings keeps whatever table
        /// it held before, so names and descriptions can come from different languages.
        /// </summary>
        public static void Init()
        {
            string lang = PlatformPrefs.GetString("language", "English");
            IsKorean = lang == "Korean";
            string langCode = IsKorean ? "ko" : "en";
            string resourceName = $"PPR.Localization.{langCode}.json";
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log?.LogWarning($"[PPR] Localization resource not found: {resourceName}");
                    return;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    _strings = ParseJson(reader.ReadToEnd());
                }
            }
            Plugin.Log?.LogInfo($"[PPR] Localization loaded: {langCode} ({_strings.Count} keys)");
        }

        /// <summary>
        /// Keys that Desc could not find, kept for a single combined warning.
        /// </summary>
        private static readonly HashSet<string> _missingDescKeys = new HashSet<string>();

        public static string Desc(string key)
        {
            if (_strings.TryGetValue(key, out string value))
                return value;
            _missingDescKeys.Add(key);
            return key;
        }

        public static void WarnMissingDescriptions()
        {
            if (_missingDescKeys.Count == 0) return;
            Plugin.Log.LogWarning($"[PPR:설정화면] 설명/문구 번역 누락 {_missingDescKeys.Count}건 — "
                + string.Join(", ", _missingDescKeys) + " (원문 키가 그대로 표시됨)");
        }

        private static Dictionary<string, string> ParseJson(string json)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Only matches "string": "string" pairs, with spaces or tabs allowed around the colon
            // but no line break. Numbers, booleans and nesting are ignored, and a repeated key
            // overwrites the earlier value.
            var matches = Regex.Matches(json, @"""((?:[^""\\]|\\.)*?)""[ \t]*:[ \t]*""((?:[^""\\]|\\.)*?)""");
            foreach (Match m in matches)
                result[m.Groups[1].Value] = Unescape(m.Groups[2].Value);
            return result;
        }

        private static string Unescape(string s)
            => s.Replace("\\n", "\n").Replace("\\t", "\t")
                .Replace("\\\"", "\"").Replace("\\\\", "\\");

        private static Dictionary<string, string> _strings = new Dictionary<string, string>();
    }
}
