/*
 * Keeps per-player shield-push timing: last press time, cooldown ready time, an optional active
 * dash and a forced-guard end time. Every accessor goes through Get, which creates an entry on
 * first use. A player not seen before therefore reads as press time -999, cooldown 0 and no dash.
 * Forced guard lasts while a dash exists, then until ForceGuardUntil, so callers set the landing
 * margin apart from EndDash.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PPR;

/// <summary>밀치기 규칙 — 플레이어별 쿨다운/더블탭/돌진/강제가드.</summary>
internal static class PPRShieldPushState
{
    private sealed class Entry
    {
        /// <summary>
        /// Set far in the past, and put back by ResetPressTracking, so a first press measured
        /// against it shows a very large gap.
        /// </summary>
        public double LastPressTime = -999.0;
        /// <summary>
        /// Null means no dash; IsDashActive and IsForceGuardActive both test this field.
        /// </summary>
        public DashEntry Dash;
        public double CooldownReadyAt;
        public double ForceGuardUntil;
    }

    internal sealed class DashEntry
    {
        public double StartTime;
        public Vector3 Direction;
        public Vector3 StartPos;
        public ItemDrop.ItemData Blocker;
        public double SafetyTimeout;

        public float TraveledAtLastTick;
        public int TickCount;
        public double StuckSeconds;

        public float MaxGroundDistance;
        public bool HadCliffDrop;
        public double AirborneSeconds;
    }

    /// <summary>
    /// Keyed by Player reference; entries are created on first access and nothing in this class
    /// removes them.
    /// </summary>
    private static readonly Dictionary<Player, Entry> _entries = new();

    private static Entry Get(Player player)
    {
        if (!_entries.TryGetValue(player, out var entry))
        {
            entry = new Entry();
            _entries[player] = entry;
        }
        return entry;
    }

    // ---- 더블탭 ----
    public static double LastPressTime(Player player) => Get(player).LastPressTime;
    public static void SetLastPressTime(Player player, double value) => Get(player).LastPressTime = value;
    public static void ResetPressTracking(Player player) => Get(player).LastPressTime = -999.0;

    // ---- 전역 쿨다운 ----
    public static double CooldownReadyAt(Player player) => Get(player).CooldownReadyAt;
    public static void SetCooldownReadyAt(Player player, double value) => Get(player).CooldownReadyAt = value;

    // ---- 돌진 ----
    public static bool IsDashActive(Player player) => Get(player).Dash != null;
    public static DashEntry GetDash(Player player) => Get(player).Dash;

    public static void StartDash(Player player, Vector3 direction, ItemDrop.ItemData blocker,
                                 double now, double safetyTimeout, Vector3 startPos)
    {
        // Replaces any current dash, so tick, stuck and airborne counters start again from their
        // defaults.
        Get(player).Dash = new DashEntry
        {
            StartTime = now,
            SafetyTimeout = safetyTimeout,
            Direction = direction,
            StartPos = startPos,
            Blocker = blocker,
        };
    }

    public static void EndDash(Player player) => Get(player).Dash = null;

    // ---- 강제 가드 (돌진 중 + 착지 여유) ----
    public static void SetForceGuardUntil(Player player, double value) => Get(player).ForceGuardUntil = value;

    public static bool IsForceGuardActive(Player player, double now)
    {
        var entry = Get(player);
        // An active dash wins over the timestamp; with ForceGuardUntil 10 and now 12, this is true
        // while Dash is set and false after EndDash.
        return entry.Dash != null || now < entry.ForceGuardUntil;
    }
}
