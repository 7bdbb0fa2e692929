using System;

namespace PPR
{
    /// <summary>
    /// Runs a patch body so that an exception in it never reaches the game: the exception is logged
    /// with its scope and the fallback is returned instead.
    /// </summary>
    internal static class PPRExceptionGuard
    {
        public static void Run(string scope, Action body)
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                LogFailure(scope, e);
            }
        }

        public static T Run<T>(string scope, Func<T> body, T fallback)
        {
            try
            {
                return body();
            }
            catch (Exception e)
            {
                LogFailure(scope, e);
                return fallback;
            }
        }

        private static void LogFailure(string scope, Exception e)
        {
            // Logging itself must not throw, so a missing log source is skipped.
            try { Plugin.Log?.LogError($"[PPR:예외] {scope} 처리 중 오류 — 이 호출만 건너뜀: {e}"); }
            catch { }
        }
    }
}
