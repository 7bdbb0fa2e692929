using System;
using System.IO;

namespace PPR
{
    /// <summary>
    /// Appends timestamped entries to a freeze-report text file beside the plug-in's config file, so
    /// a report survives a game that hangs or is killed.
    /// </summary>
    internal static class PPRFreezeReporter
    {
        private const string FileName = "PPR_FreezeReport.txt";

        private static string ReportPath
        {
            get
            {
                string cfgPath = Plugin.Instance?.Config?.ConfigFilePath;
                string dir = string.IsNullOrEmpty(cfgPath) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(cfgPath);
                return Path.Combine(dir, FileName);
            }
        }

        public static void Append(string title, string body)
        {
            // A report must never add a second failure, so every error here is swallowed after a
            // log line.
            try
            {
                string entry = $"===== [{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title} =====\n{body}\n\n";
                File.AppendAllText(ReportPath, entry);
                Plugin.Log?.LogWarning($"[PPR:프리즈리포트] '{title}' 기록 — {ReportPath}");
            }
            catch (Exception e)
            {
                try { Plugin.Log?.LogError($"[PPR:프리즈리포트] 기록 실패: {e.Message}"); }
                catch { }
            }
        }
    }
}
