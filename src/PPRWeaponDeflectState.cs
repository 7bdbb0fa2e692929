using System.Collections.Generic;

namespace PPR;

/// <summary>
/// Timing state for the weapon deflect, keyed by the target's ZDOID. All times are seconds from
/// PPRWeaponDeflectPatch.Now(). The Unity main thread is assumed.
/// </summary>
internal static class PPRWeaponDeflectState
{
    /// <summary>
    /// Records older than this are pruned. The longest window the patch reads is the deflect
    /// immunity plus its log cap (0.3 + 1.0 s); the deflect window (at most 0.5 s), the late window
    /// (0.3 s) and the early log cap (0.6 s) are shorter, so 5 s leaves a wide margin.
    /// </summary>
    private const double RecordLifetime = 5.0;

    /// <summary>Each exclusion reason is logged at most once per this many seconds.</summary>
    private const double ReasonLogInterval = 1.0;

    private struct ImmuneEntry
    {
        public string Name;
        public double Since;
    }

    private static readonly Dictionary<ZDOID, double> _myHits = new();
    private static readonly Dictionary<ZDOID, double> _monsterHits = new();
    private static readonly Dictionary<ZDOID, ImmuneEntry> _immune = new();
    private static readonly Dictionary<string, double> _reasonLoggedAt = new();

    /// <summary>
    /// Reused by PruneStale, because Unity's Mono runtime does not allow removing entries while a
    /// dictionary is being enumerated.
    /// </summary>
    private static readonly List<ZDOID> _staleKeys = new();

    // ---- 타격 기록 ----
    public static void RecordMyHit(ZDOID target, double now) => _myHits[target] = now;
    public static bool TryGetMyLastHit(ZDOID target, out double time) => _myHits.TryGetValue(target, out time);

    public static void RecordMonsterHit(ZDOID attacker, double now) => _monsterHits[attacker] = now;
    public static bool TryGetMonsterLastHit(ZDOID attacker, out double time) => _monsterHits.TryGetValue(attacker, out time);

    // ---- 쳐내기 후 추가 타격 무효 ----
    /// <summary>A new deflect against the same attacker restarts its immunity.</summary>
    public static void RecordDeflectImmune(ZDOID attacker, string name, double now)
    {
        _immune[attacker] = new ImmuneEntry { Name = name, Since = now };
    }

    /// <summary>
    /// True while 0 &lt;= now - start &lt;= duration. <paramref name="elapsed"/> is the seconds
    /// since the deflect, or 0 when the attacker has no record.
    /// </summary>
    public static bool IsDeflectImmuneActive(ZDOID attacker, double now, double duration, out double elapsed)
    {
        if (!_immune.TryGetValue(attacker, out var entry))
        {
            elapsed = 0;
            return false;
        }
        elapsed = now - entry.Since;
        return elapsed >= 0 && elapsed <= duration;
    }

    /// <summary>Gives the start time of the attacker's last deflect, active or not.</summary>
    public static bool TryGetDeflectImmuneSince(ZDOID attacker, out double since)
    {
        bool found = _immune.TryGetValue(attacker, out var entry);
        since = found ? entry.Since : 0;
        return found;
    }

    /// <summary>
    /// Finds the latest deflect whose immunity is still active, for hits that carry no attacker.
    /// <paramref name="elapsed"/> is the seconds since that deflect.
    /// </summary>
    public static bool TryGetMostRecentActiveImmune(double now, double duration, out string name, out double elapsed)
    {
        name = null;
        elapsed = 0;
        bool found = false;
        foreach (var entry in _immune.Values)
        {
            double e = now - entry.Since;
            if (e < 0 || e > duration) continue;
            if (found && e >= elapsed) continue;
            found = true;
            name = entry.Name;
            elapsed = e;
        }
        return found;
    }

    // ---- 로그 제한 ----
    /// <summary>True on the first call for a reason and then at most once per ReasonLogInterval.</summary>
    public static bool ShouldLogReason(string reasonKey, double now)
    {
        if (_reasonLoggedAt.TryGetValue(reasonKey, out double last) && now - last < ReasonLogInterval)
            return false;
        _reasonLoggedAt[reasonKey] = now;
        return true;
    }

    // ---- 반격 기회 예약 (슬롯 하나) ----
    public static bool IsPendingCounterOpen { get; private set; }
    public static double PendingSince { get; private set; }
    public static double PendingDeadline { get; private set; }

    /// <summary>Replaces any pending open; the deadline is now + timeout.</summary>
    public static void StartPendingCounterOpen(double now, double timeout)
    {
        IsPendingCounterOpen = true;
        PendingSince = now;
        PendingDeadline = now + timeout;
    }

    public static void ClearPendingCounterOpen()
    {
        IsPendingCounterOpen = false;
        PendingSince = 0;
        PendingDeadline = 0;
    }

    // ---- 정리 ----
    /// <summary>
    /// Drops hit and immunity records older than RecordLifetime. The pending slot is left to the
    /// patch's Tick.
    /// </summary>
    public static void PruneStale(double now)
    {
        PruneTimes(_myHits, now);
        PruneTimes(_monsterHits, now);

        _staleKeys.Clear();
        foreach (var pair in _immune)
            if (IsStale(pair.Value.Since, now)) _staleKeys.Add(pair.Key);
        foreach (var key in _staleKeys) _immune.Remove(key);
        _staleKeys.Clear();
    }

    private static void PruneTimes(Dictionary<ZDOID, double> times, double now)
    {
        _staleKeys.Clear();
        foreach (var pair in times)
            if (IsStale(pair.Value, now)) _staleKeys.Add(pair.Key);
        foreach (var key in _staleKeys) times.Remove(key);
        _staleKeys.Clear();
    }

    private static bool IsStale(double stamp, double now) => now - stamp > RecordLifetime;
}
