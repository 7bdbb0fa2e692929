using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>Shield Push. A double-tap Block dash with a shield.</summary>
    [HarmonyPatch]
    internal static class PPRShieldPushPatch
    {
        /// <summary>
        /// Also used as the delay before TrackHitOutcome samples stagger and as the extra forward
        /// offset of the impact effect, so changing it moves both of those too.
        /// </summary>
        private const float PostHitGuardGraceSeconds = 0.3f;
        private const float FixedDashDistance = 3f;
        private const float StuckProgressRatio = 0.2f;
        private const float StuckTimeThreshold = 0.05f;

        // === Handling SlopeWalker (optional) ===
        // SlopeWalker, an optional mod, relaxes the walkable slope angle.
        // To match its MaxWalkableSlope config entry instead of the vanilla slideAngle, we
        // soft-reference it through PluginInfo/AccessTools rather than a hard dependency, so the dash is unaffected when it is not installed.
        private static bool _slopeWalkerLookupDone;
        private static ConfigEntry<bool> _slopeWalkerEnabled;
        private static ConfigEntry<float> _slopeWalkerMaxSlope;

        // === Ground-height tracking ===
        private const float GroundProbeMaxDistance = 5f;  // check how far down we see ground
        /// <summary>
        /// Also the minimum impact effect scale in SpawnImpactDisc.
        /// </summary>
        private const float AirborneLogThreshold = 0.1f;  // 0.1m counts as "floating" (minor noise below this)

        // === For the impact disc scale log (write once, only the first time) ===
        private static bool _discScaleLogged;
        private static bool _activationCheckLogged;

        /// <summary>
        /// Every timestamp here (press memory, cooldown, dash start, force guard) comes from this
        /// one clock, so comparisons between them stay consistent.
        /// </summary>
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        // === Public entry point ===

        public static void Tick(Player player)
        {
            if (!PPRConfig.ShieldPushEnabled.Value) return;
            PPRExceptionGuard.Run("ShieldPush.Tick", () => TickLogic(player));
        }

        private static void TickLogic(Player player)
        {
            var blocker = PPRAccess.GetCurrentBlocker(player);
            bool hasShield = blocker != null
                && blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            // Any item of type Shield qualifies. Without one, the press memory is cleared so a tap
            // made before equipping cannot pair with a tap made after.
            if (!hasShield)
            {
                PPRShieldPushState.ResetPressTracking(player);
                return;
            }

            // While dashing, hold off on tracking double-tap input (prevent misrecognition from key auto-repeat, too).
            if (PPRShieldPushState.IsDashActive(player)) return;

            // Same as GetButtonDown("Block") || GetButtonDown("JoyBlock") in ZInput.ShouldBlock.
            var blocking = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            if (!blocking) return;

            double now = Now();
            double last = PPRShieldPushState.LastPressTime(player);
            // Stored before the window check, so every press opens a new window, even one that
            // comes too late to pair.
            PPRShieldPushState.SetLastPressTime(player, now);

            // A negative last time means there is no usable earlier press. Example with a 0.3 s
            // window: presses at 10.0 and 10.2 trigger, the memory is then reset, and a third
            // press at 10.4 only starts a new pair.
            if (last < 0 || now - last > PPRConfig.ShieldPushDoublePressWindow.Value) return;

            // Clear the double-tap memory to prevent chain triggers.
            PPRShieldPushState.ResetPressTracking(player);
            TryActivate(player, blocker);
        }

        private static void TryActivate(Player player, ItemDrop.ItemData blocker)
        {
            // Gates are checked before cooldown and stamina, so a refused attempt costs nothing.
            // The double-tap memory is already cleared, though, so a retry needs two fresh
            // presses.
            string failReason = CheckActivationGates(player);
            if (failReason != null)
            {
                PPRDebugLog.Log("PPR-PUSH", "실패 — " + failReason);
                return;
            }

            double now = Now();
            double cooldownReadyAt = PPRShieldPushState.CooldownReadyAt(player);
            if (now < cooldownReadyAt)
            {
                PPRDebugLog.Log("PPR-PUSH", string.Format("실패 — 쿨타임 {0:F1}초 남음", cooldownReadyAt - now));
                return;
            }

            // A negative configured cost counts as zero, and a zero cost skips UseStamina
            // entirely.
            float stamina = Mathf.Max(0f, PPRConfig.ShieldPushStaminaCost.Value);
            if (!player.HaveStamina(stamina))
            {
                PPRDebugLog.Log("PPR-PUSH", "실패 — 스태미나 부족");
                return;
            }

            float staminaBefore = player.GetStamina();
            if (stamina > 0f) player.UseStamina(stamina);
            // The cooldown runs from activation, not from the end of the dash.
            PPRShieldPushState.SetCooldownReadyAt(player, now + Mathf.Max(0f, PPRConfig.ShieldPushCooldown.Value));

            Vector3 dir = player.transform.forward;
            dir.y = 0f;
            // Falls back to world forward when the facing is almost straight up or down and has no
            // usable horizontal part.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();

            float dashSpeed = Mathf.Max(0.01f, PPRConfig.ShieldPushDashSpeed.Value);
            // The 0.01 floor keeps this from dividing by zero. Example: at 12 m/s the 3 m dash
            // takes 0.25 s, and the safety timeout is 0.5 s.
            double dashDuration = FixedDashDistance / dashSpeed;

            // The safety timeout is set to 2x the expected duration.
            double safetyTimeout = dashDuration * 2;

            PPRShieldPushState.StartDash(player, dir, blocker, now, safetyTimeout, player.transform.position);
            // The guard end is set to the activation time. A longer window is only granted by
            // FinishDash after a hit.
            PPRShieldPushState.SetForceGuardUntil(player, now);

            SpawnAdrenalineVfx(player);

            // Diagnostic log: individual components that make up the block effect.
            float basePower = blocker.GetBaseBlockPower(blocker.m_quality);
            float tooltipPower = blocker.GetBlockPowerTooltip(blocker.m_quality);
            float skillFactor = player.GetSkillFactor(Skills.SkillType.Blocking);
            // Computed here only for the log. ApplyPush computes it again for each target.
            float pushDistance = ComputePushDistance(skillFactor);
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("발동 — {0}, 거리 {1:F1}m(고정), 속도 {2:F1}m/s, 예상시간 {3:F2}s, ",
                    blocker.m_shared.m_name, FixedDashDistance, dashSpeed, dashDuration)
                + string.Format("방어력(기본 {0:F1}/스킬포함 {1:F1}), 막기스킬 {2:F0}, ",
                    basePower, tooltipPower, skillFactor * 100f)
                + string.Format("목표밀침 {0:F1}m, 스태미나 {1:F0}->{2:F0}",
                    pushDistance, staminaBefore, player.GetStamina()));
        }

        /// <summary>Checks whether dash activation is allowed in the current state. Returns the reason it cannot be activated, or null if allowed.</summary>
        private static string CheckActivationGates(Player player)
        {
            if (!PPRAccess.TakeInput(player)) return "채팅/인벤토리/지도/메뉴 열림";
            if (player.IsDead()) return "사망 상태";
            if (player.InPlaceMode()) return "건축 모드";
            if (player.IsAttached()) return "탈것/의자/배 조종 중";
            if (player.IsSwimming()) return "수영 중";
            if (!player.IsOnGround()) return "땅 위 아님";
            if (player.IsStaggering()) return "비틀거리는 중";
            if (player.InDodge()) return "구르는 중";
            if (player.InAttack()) return "공격 중";
            return null;
        }

        /// <summary>Target separation distance, linearly increasing from the skill-0 value to the skill-100 value (0.0-1.0).</summary>
        private static float ComputePushDistance(float skillFactor01)
            => Mathf.Lerp(PPRConfig.ShieldPushDistanceAtSkill0.Value,
                          PPRConfig.ShieldPushDistanceAtSkill100.Value,
                          skillFactor01);

        // === Manual dash movement ===
        // Hooked into Character.UpdateWalking (an instance method, not static), using a Prefix.
        // Only intercepts while dashing; when not dashing, the vanilla method runs as-is.

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        public static bool UpdateWalking_Prefix(Character __instance, float dt)
        {
            if (!(__instance is Player player)) return true;
            // Only the local player's movement is driven here. Other characters always run
            // vanilla.
            if (player != Player.m_localPlayer) return true;
            if (!PPRShieldPushState.IsDashActive(player)) return true;

            // On error, deliberately run the vanilla UpdateWalking (return true) so the player is not left with
            // the manual movement logic stuck or overridden.
            return PPRExceptionGuard.Run(
                "ShieldPush.Dash",
                () => RunDashTick(player, dt),
                true);
        }

        /// <summary>
        /// Movement/hit detection for one dash tick. Returns true to run the vanilla UpdateWalking,
        /// or false to suppress it (while dashing, or when the dash just ended).
        /// </summary>
        private static bool RunDashTick(Player player, float dt)
        {
            var dash = PPRShieldPushState.GetDash(player);
            // Without dash data, control goes back to vanilla movement.
            if (dash == null) return true;

            // Runs before the end checks so the final tick is included in the height summary.
            TrackGroundMetrics(player, dash, dt);
            Vector3 currentPos = player.transform.position;
            double elapsed = Now() - dash.StartTime;

            // === Cancellation condition: interrupted while dashing ===
            if (player.IsStaggering())
            {
                LogDashEnd(dash, "취소 — 돌진 중 비틀거림", currentPos, elapsed);
                FinishDash(player, hit: false);
                return false;
            }

            // Unlike TryActivate, the floor here is zero. With speed 0 the player stays put and
            // stuck detection is skipped, leaving contact, slope or the safety timeout to end the
            // dash.
            float speed = Mathf.Max(0f, PPRConfig.ShieldPushDashSpeed.Value);
            // This is the straight-line distance from the start, including height change, not the
            // length of the path walked.
            float traveledSoFar = Vector3.Distance(dash.StartPos, currentPos);

            // === End condition: traveled the fixed distance of 3m ===
            float remaining = FixedDashDistance - traveledSoFar;
            // A 1 mm tolerance absorbs float error.
            bool reachedFixedDistance = remaining <= 0.001f;
            bool safetyTimeoutReached = elapsed >= dash.SafetyTimeout;

            // Predict the next-frame position and check for target contact along the path to it.
            Vector3 nextPos = currentPos + dash.Direction * speed * dt;
            // Contact is tested against where the player will be next tick, so the dash stops
            // before running through a target.
            bool hasContact = HasContact(player, dash, currentPos, nextPos);

            // Check whether the ground underfoot is too steep to climb.
            bool blockedBySteepSlope = !hasContact && IsBlockedBySteepSlope(player);

            // Track no-movement time (catching cases like being boxed in by a heavy object).
            bool stuckNow = UpdateStuckTracking(dash, traveledSoFar, speed, dt);
            // Stuck only counts when contact or a slope does not already explain the stop, so the
            // miss log names the right cause. UpdateStuckTracking still runs every tick to keep
            // its last-tick distance current.
            bool stuck = !hasContact && !blockedBySteepSlope && stuckNow;

            if (hasContact || reachedFixedDistance || blockedBySteepSlope || stuck || safetyTimeoutReached)
            {
                // === Dash ends: look for targets in the forward cone around the current position ===
                var targets = FindTargets(player, dash, currentPos);
                // Contact alone does not guarantee a hit. FindTargets also rejects targets behind
                // view-blocking geometry, and such a dash ends as a miss.
                if (targets.Count > 0)
                {
                    ResolveHit(player, dash, targets, currentPos, elapsed);
                }
                else
                {
                    // Every dash that ends with no target comes through here.
                    string prefix = blockedBySteepSlope ? "헛침 — 오를 수 없는 급경사에 막힘"
                        : stuck                          ? "헛침 — 벽/장애물에 막혀 더 못 나감"
                        : safetyTimeoutReached           ? "헛침 — 안전장치 시간초과"
                        :                                 "헛침 — 맞은 대상 없음";
                    // When several end causes hold, slope wins over stuck, and stuck wins over
                    // timeout. Reaching the full distance uses the plain no-target text.
                    LogDashEnd(dash, prefix, currentPos, elapsed);
                    FinishDash(player, hit: false);
                }
                // Also false on the ending tick, so vanilla walking adds no movement on top of the
                // stop.
                return false;
            }

            // Cap the last frame's speed so we do not overshoot the destination.
            float dashSpeed = speed;
            // Example: 12 m/s at dt 0.02 covers 0.24 m, so with 0.1 m left the last tick runs at 5
            // m/s. The dt floor avoids dividing by a near-zero step.
            if (dt > 0.0001f && remaining < speed * dt)
                dashSpeed = remaining / dt;

            ApplyDashVelocity(player, dash, dashSpeed);
            return false;
        }

        // === No-movement detection ===

        /// <summary>
        /// Updates the accumulated no-movement time by checking whether the dash has been moving at least 20% of its normal speed.
        /// traveledSoFar : distance from the dash start point to the current position, in meters.
        /// speed         : the dash movement-speed setting, in m/s.
        /// dt            : this tick's delta time, in seconds.
        /// </summary>
        private static bool UpdateStuckTracking(PPRShieldPushState.DashEntry dash,
                                                float traveledSoFar,
                                                float speed,
                                                float dt)
        {
            // The first tick only records a baseline, because TraveledAtLastTick has no earlier
            // value yet.
            dash.TickCount++;

            // 취소 조건: 연속 멈춤 시간 0.05초(StuckTimeThreshold) 이상.
            // (보통 정지 마찰이나 충돌로 미세하게 밀리는 구간은 빼고 실제 막힌 상황만 잡아낸다.)
            bool stuckNow = false;
            float expectedMove = speed * dt;
            if (dash.TickCount > 1 && expectedMove > 0.001f)
            {
                float delta = traveledSoFar - dash.TraveledAtLastTick;
                // Example at 12 m/s and dt 0.02: expected movement is 0.24 m, so less than 0.048 m
                // of progress counts as stalled. Three stalled ticks in a row reach 0.06 s and end
                // the dash, while one normal tick resets the count.
                if (delta < expectedMove * StuckProgressRatio)
                    dash.StuckSeconds += dt;
                else
                    dash.StuckSeconds = 0.0;

                stuckNow = dash.StuckSeconds >= StuckTimeThreshold;
            }
            dash.TraveledAtLastTick = traveledSoFar;
            return stuckNow;
        }

        private static void LogDashEnd(PPRShieldPushState.DashEntry dash,
                                       string prefix,
                                       Vector3 currentPos,
                                       double elapsed)
        {
            float dist = Vector3.Distance(dash.StartPos, currentPos);
            // Avoids dividing by a near-zero elapsed time when a dash ends on its first tick.
            float avg = elapsed > 1e-4 ? dist / (float)elapsed : 0f;
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("{0} ({1:F2}s, {2:F2}m 이동, 평균 {3:F1}m/s)",
                    prefix, elapsed, dist, avg));
        }

        /// <summary>Sets the dash velocity, projected along the ground normal when grounded so the player climbs gentle slopes.</summary>
        private static void ApplyDashVelocity(Player player, PPRShieldPushState.DashEntry dash, float speed)
        {
            var rb = player.GetComponent<Rigidbody>();
            if (rb == null) return;

            if (player.IsOnGround())
            {
                var normal = PPRAccess.GetLastGroundNormal(player);
                // Projecting onto the ground plane tilts the direction along the slope.
                // Renormalizing afterwards keeps full speed uphill.
                var moveDir = Vector3.ProjectOnPlane(dash.Direction, normal);
                if (moveDir.sqrMagnitude > 0.0001f)
                {
                    moveDir = moveDir.normalized * speed;
                    // Upward speed is capped at 3 m/s so a steep ramp cannot launch the player.
                    rb.linearVelocity = new Vector3(moveDir.x, Mathf.Min(moveDir.y, 3f), moveDir.z);
                    return;
                }
                // Falling back to level: dash horizontally while keeping the current downward velocity so we descend the same as normal.
                var current = rb.linearVelocity;
                var horizontal = dash.Direction * speed;
                rb.linearVelocity = new Vector3(horizontal.x, current.y, horizontal.z);
                return;
            }

            // In the air only horizontal velocity is replaced, so gravity keeps acting.
            var currentVelocity = rb.linearVelocity;
            var dashVelocity = dash.Direction * speed;
            rb.linearVelocity = new Vector3(dashVelocity.x, currentVelocity.y, dashVelocity.z);
        }

        /// <summary>
        /// Whether the ground underfoot is a slope too steep to walk up under vanilla (and SlopeWalker) rules, so the dash is stopped and counted as blocked.
        /// </summary>
        private static bool IsBlockedBySteepSlope(Player player)
        {
            // Off the ground there is no slope to judge.
            if (!player.IsOnGround()) return false;

            Vector3 normal = PPRAccess.GetLastGroundNormal(player);
            // Clamp01 keeps Acos within its domain. Example: normal.y of 1 gives 0°, and 0.5 gives
            // 60°.
            float groundAngle = Mathf.Clamp(Mathf.Acos(Mathf.Clamp01(normal.y)) * Mathf.Rad2Deg, 0f, 90f);

            float walkableSlope = PPRAccess.GetSlideAngle(player);

            // Use SlopeWalker's MaxWalkableSlope if it is installed, so the ability is preserved on steeper mountains.
            var slopeWalkerMax = GetSlopeWalkerMaxWalkableAngle();
            if (slopeWalkerMax.HasValue)
                walkableSlope = Mathf.Max(walkableSlope, slopeWalkerMax.Value);

            return groundAngle > walkableSlope;
        }

        /// <summary>
        /// If SlopeWalker is installed and enabled, returns its MaxWalkableSlope config value in degrees; otherwise returns null.
        /// Uses PluginInfo/AccessTools to avoid a hard dependency on the mod.
        /// </summary>
        private static float? GetSlopeWalkerMaxWalkableAngle()
        {
            if (!_slopeWalkerLookupDone)
            {
                // Set before the lookup, so the lookup runs once per session even if it throws. A
                // plugin that is missing at the first call is never picked up later.
                _slopeWalkerLookupDone = true;
                try
                {
                    if (Chainloader.PluginInfos.TryGetValue("DALSAVEX.SlopeWalker", out var info)
                        && info?.Instance != null)
                    {
                        var pluginType = info.Instance.GetType();
                        // Read as static fields. A field that is missing or of another type leaves
                        // the entry null.
                        _slopeWalkerEnabled = AccessTools.Field(pluginType, "Enabled")
                            ?.GetValue(null) as ConfigEntry<bool>;
                        _slopeWalkerMaxSlope = AccessTools.Field(pluginType, "MaxWalkableSlope")
                            ?.GetValue(null) as ConfigEntry<float>;

                        PPRDebugLog.Log("PPR-PUSH",
                            string.Format("SlopeWalker 연동 — 찾음, 현재 한계각 {0:F0}도",
                                _slopeWalkerMaxSlope?.Value));
                    }
                    else
                    {
                        PPRDebugLog.Log("PPR-PUSH", "SlopeWalker 연동 — 설치 안 됨(vanilla 기준만 사용)");
                    }
                }
                catch (Exception ex)
                {
                    // If the lookup fails, just fall back silently to vanilla behavior.
                    PPRDebugLog.Log("PPR-PUSH", "SlopeWalker 연동 조회 실패(무시, vanilla 기준만 사용) — " + ex.Message);
                }
            }

            // The entries are cached, but their Value is read on every call, so SlopeWalker config
            // changes apply at once.
            if (_slopeWalkerMaxSlope == null) return null;
            // A missing Enabled entry is treated as enabled.
            if (_slopeWalkerEnabled != null && !_slopeWalkerEnabled.Value) return null;
            return _slopeWalkerMaxSlope.Value;
        }

        /// <summary>
        /// Tracks how far the player rises off the ground during the dash (for the log).
        /// </summary>
        private static void TrackGroundMetrics(Player player, PPRShieldPushState.DashEntry dash, float dt)
        {
            // The ray starts 0.1 m above the feet so it cannot begin below ground. That offset is
            // subtracted from the hit distance again.
            Vector3 origin = player.transform.position + Vector3.up * AirborneLogThreshold;
            int mask = PPRAccess.GetViewBlockMask();

            // Ground more than about 4.9 m below the feet lies outside the 5 m ray and counts as a
            // cliff drop.
            if (Physics.Raycast(origin, Vector3.down, out var hit, GroundProbeMaxDistance, mask))
            {
                float distFromGround = Mathf.Max(0f, hit.distance - AirborneLogThreshold);
                if (distFromGround > dash.MaxGroundDistance) dash.MaxGroundDistance = distFromGround;
                if (distFromGround >= AirborneLogThreshold) dash.AirborneSeconds += dt;
            }
            else
            {
                // No ground within the probe range: record a cliff drop.
                dash.HadCliffDrop = true;
                dash.AirborneSeconds += dt;
            }
        }

        /// <summary>Logs the dash height tracking summary (no-op when there is no dash).</summary>
        private static void LogHeightTracking(Player player, PPRShieldPushState.DashEntry dash)
        {
            if (dash == null) return;

            float endY = player.transform.position.y;
            string cliffNote = dash.HadCliffDrop ? ", 낭떠러지 구간 포함(범위 내 땅 없음)" : "";
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("돌진 높이추적 — Y {0:F2}->{1:F2}, 발밑땅 최대거리 {2:F2}m, ",
                    dash.StartPos.y, endY, dash.MaxGroundDistance)
                + string.Format("0.1m 이상 뜬 시간 {0:F2}s{1}",
                    dash.AirborneSeconds, cliffNote));
        }

        /// <summary>Ends the dash. hit=true keeps a force-guard window of PostHitGuardGraceSeconds.</summary>
        private static void FinishDash(Player player, bool hit)
        {
            // Log the height tracking before clearing the dash state.
            LogHeightTracking(player, PPRShieldPushState.GetDash(player));

            var rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var v = rb.linearVelocity;
                // Only cut the upward velocity so normal gravity/ground movement resumes.
                if (v.y > 0f)
                    rb.linearVelocity = new Vector3(v.x, 0f, v.z);
            }

            PPRShieldPushState.EndDash(player);

            double now = Now();
            // A hit leaves a 0.3 s force-guard window. Any other ending sets the guard end to now.
            PPRShieldPushState.SetForceGuardUntil(
                player,
                hit ? now + PostHitGuardGraceSeconds : now);
        }

        // === Hit Detection ===

        /// <summary>
        /// Checks whether an eligible target inside the forward cone is within contact distance of the path from currentPos to nextPos.
        /// </summary>
        private static bool HasContact(Player player, PPRShieldPushState.DashEntry dash, Vector3 currentPos, Vector3 nextPos)
        {
            float contactDistance = Mathf.Max(0f, PPRConfig.ShieldPushContactDistance.Value);
            // Range is at least the contact distance, so the range filter never discards a target
            // close enough to count as contact.
            float range = Mathf.Max(contactDistance, Mathf.Max(0f, PPRConfig.ShieldPushHitRange.Value));
            // The configured angle is the full cone width, and each side gets half. Example: 90
            // gives 45° either side of the dash direction.
            float halfAngle = Mathf.Max(0f, PPRConfig.ShieldPushHitAngle.Value) * 0.5f;
            float playerRadius = player.GetRadius();
            Vector3 forward = dash.Direction;

            // Work on the XZ plane so height differences between player and target do not affect
            // contact.
            Vector3 start = currentPos;
            start.y = 0f;
            Vector3 end = nextPos;
            end.y = 0f;
            Vector3 move = end - start;
            float moveSq = move.sqrMagnitude;

            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsEligibleTarget(player, ch)) continue;
                Vector3 c = ch.GetCenterPoint();
                c.y = 0f;

                // This is the position of the closest point on this tick's path, clamped to the
                // segment. With no movement it is the current position.
                float contactT = moveSq > 0.0001f
                    ? Mathf.Clamp01(Vector3.Dot(c - start, move) / moveSq)
                    : 0f;
                Vector3 closestPoint = start + move * contactT;
                float centerDist = Vector3.Distance(closestPoint, c);
                // Can be negative when the two radii overlap, which still counts as contact.
                float surfaceDist = centerDist - playerRadius - ch.GetRadius();
                if (surfaceDist > range) continue;

                Vector3 toChar = c - start;
                // 0.0025 is 5 cm squared. Closer than that, the direction is undefined and the
                // angle test is skipped. The angle is measured from the current position, not from
                // the closest point.
                if (toChar.sqrMagnitude > 0.0025f)
                {
                    float angle = Vector3.Angle(forward, toChar);
                    if (angle > halfAngle) continue;
                }

                if (surfaceDist <= contactDistance) return true;
            }
            return false;
        }

        private static bool IsEligibleTarget(Player player, Character ch)
        {
            if (ch == null) return false;
            if (ch == player) return false;
            // Players are never targets, and neither are tamed creatures.
            if (ch.IsPlayer()) return false;
            if (ch.IsDead()) return false;
            if (ch.IsTamed()) return false;
            return true;
        }

        /// <summary>
        /// Collects eligible targets within the hit range and the forward-facing cone from the current position.
        /// Targets behind view-blocking geometry are skipped.
        /// </summary>
        private static List<Character> FindTargets(Player player, PPRShieldPushState.DashEntry dash, Vector3 myPos)
        {
            var result = new List<Character>();
            float range = Mathf.Max(0f, PPRConfig.ShieldPushHitRange.Value);
            float halfAngle = Mathf.Max(0f, PPRConfig.ShieldPushHitAngle.Value) * 0.5f;
            float playerRadius = player.GetRadius();
            Vector3 forward = dash.Direction;

            int wallMask = PPRAccess.GetViewBlockMask();

            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsEligibleTarget(player, ch)) continue;

                // Horizontal distance measured from the player's position, the same as in
                // HasContact.
                Vector3 toCenter = (ch.GetCenterPoint() - myPos);
                toCenter.y = 0f;
                float centerDist = toCenter.magnitude;
                float surfaceDist = centerDist - playerRadius - ch.GetRadius();
                if (surfaceDist > range) continue;

                // When the center is not at the origin, check whether it falls inside the forward-facing fan.
                if (centerDist > 0.05f)
                {
                    float ang = Vector3.Angle(forward, toCenter);
                    if (ang > halfAngle) continue;
                }

                // Wall check: skip the target if view-blocking geometry lies between us.
                Vector3 rayDir = ch.GetCenterPoint() - myPos;
                float rayDist = rayDir.magnitude;
                // The ray is 3D, running from the player's position to the target's center. It is
                // skipped when the two are within 0.1 m.
                if (rayDist > 0.1f &&
                    Physics.Raycast(myPos, rayDir.normalized, out _, rayDist, wallMask))
                    continue;

                result.Add(ch);
            }
            return result;
        }

        /// <summary>On contact: applies recoil damage to the hit targets and immediately ends the dash.</summary>
        private static void ResolveHit(Player player, PPRShieldPushState.DashEntry dash, List<Character> targets, Vector3 impactPos, double elapsed)
        {
            // Log: measured path length from the start point, actual average speed, and surface distance to the first target.
            float traveled = Vector3.Distance(dash.StartPos, impactPos);
            // targets is never empty here, because RunDashTick only calls this when Count > 0.
            float surfaceDist = ComputeSurfaceDistance(player, impactPos, targets[0]);
            float avgSpeed = elapsed > 1e-4 ? traveled / (float)elapsed : 0f;
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("쾅 ({0:F2}s, {1:F2}m 이동, 평균 {2:F1}m/s), 첫 대상과 표면거리 {3:F2}m, 대상 {4}명",
                    elapsed, traveled, avgSpeed, surfaceDist, targets.Count));

            var rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var v = rb.linearVelocity;
                // Horizontal velocity is zeroed at impact. Vertical velocity is kept so the player
                // still falls or lands normally.
                rb.linearVelocity = new Vector3(0f, v.y, 0f);
            }

            SpawnImpactDisc(dash.Blocker, player, dash.Direction);

            foreach (var t in targets) ApplyPush(player, dash.Blocker, t);

            FinishDash(player, hit: true);
        }

        private static float ComputeSurfaceDistance(Player player, Vector3 playerPos, Character target)
        {
            Vector3 delta = target.GetCenterPoint() - playerPos;
            delta.y = 0f;
            return delta.magnitude - player.GetRadius() - target.GetRadius();
        }

        /// <summary>Applies the recoil damage.</summary>
        private static void ApplyPush(Player player, ItemDrop.ItemData blocker, Character target)
        {
            float baseTooltipPower = blocker.GetBlockPowerTooltip(blocker.m_quality);
            // Example: a tooltip block power of 40 with a multiplier of 0.5 gives 20 blunt.
            float damage = baseTooltipPower * Mathf.Max(0f, PPRConfig.ShieldPushDamageMultiplier.Value);

            var hitData = new HitData();
            hitData.m_damage.m_blunt = damage;
            // The hit cannot be blocked, but it can be dodged.
            hitData.m_blockable = false;
            hitData.m_dodgeable = true;
            hitData.m_staggerMultiplier = 1f;
            hitData.m_skill = Skills.SkillType.None;

            Vector3 toTarget = target.transform.position - player.transform.position;
            toTarget.y = 0f;
            // Falls back to the player's facing when the two positions coincide horizontally.
            if (toTarget.sqrMagnitude < 0.0001f) toTarget = player.transform.forward;
            toTarget.Normalize();

            hitData.m_point = target.GetCenterPoint();
            hitData.m_dir = toTarget;
            hitData.SetAttacker(player);

            bool isBoss = target.IsBoss();
            float targetPushDistance = ComputePushDistance(player.GetSkillFactor(Skills.SkillType.Blocking));
            // 10 is the mass used when the target has no Rigidbody.
            float mass = 10f;
            var targetRb = target.GetComponent<Rigidbody>();
            if (targetRb != null) mass = targetRb.mass;
            const float pushDivisor = 2.5f;

            if (isBoss && !PPRConfig.ShieldPushPushBosses.Value)
            {
                // Bosses still take damage; only the push is removed.
                hitData.m_pushForce = 0f;
            }
            else
            {
                float forceForTargetDistance = targetPushDistance * 5f;
                // Works out to distance × mass × 2. Example: a 2 m target distance on a mass-50
                // target gives 200.
                hitData.m_pushForce = forceForTargetDistance * mass / pushDivisor;
            }

            // Capture the health before the hit for the outcome tracker.
            float healthBefore = target.GetHealth();
            target.Damage(hitData);

            string targetName = target.GetHoverName();
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("명중대상 — {0}, 보스={1}, 피해={2:F1}, 무게={3:F1}, 계산힘={4:F1}, 목표거리={5:F1}m",
                    targetName, isBoss, damage, mass, hitData.m_pushForce, targetPushDistance));
            // The outcome log is skipped when there is no plugin instance to run the coroutine.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(TrackHitOutcome(target, target.transform.position, healthBefore));
        }

        /// <summary>
        /// Logs whether the target was staggering 0.3s after the hit, and how far it actually moved
        /// within 1s of the hit, compared on the XZ plane to rule out vertical movement.
        /// </summary>
        private static IEnumerator TrackHitOutcome(Character target, Vector3 posAtHit, float healthBefore)
        {
            // Sample the stagger state 0.3s after the hit.
            yield return new WaitForSeconds(PostHitGuardGraceSeconds);
            // Unity's null comparison is also true for a destroyed object, which is how a despawn
            // is detected.
            bool stillAlive = target != null;
            bool staggerAt03 = stillAlive && target.IsStaggering();

            // Wait until 1s after the hit in total.
            yield return new WaitForSeconds(0.7f);
            if (target == null)
            {
                // Target dead/despawned: no distance to measure.
                PPRDebugLog.Log("PPR-PUSH",
                    $"결과 — 대상이 1초 내 사라짐(죽음 등), 0.3초뒤 비틀거림={staggerAt03}");
                yield break;
            }

            Vector3 posAfter = target.transform.position;
            float actualDist = Vector2.Distance(new Vector2(posAtHit.x, posAtHit.z),
                                                new Vector2(posAfter.x, posAfter.z));
            PPRDebugLog.Log("PPR-PUSH",
                string.Format("결과 — 실제 밀린 거리={0:F2}m, 0.3초뒤 비틀거림={1}",
                    actualDist, staggerAt03));
        }

        /// <summary>Spawns the fx_Adrenaline1 effect at the player's feet on activation.</summary>
        private static void SpawnAdrenalineVfx(Player player)
        {
            Vector3 pos = player.transform.position;
            PPRVFXHelper.SpawnLocalVFXDeferred(Plugin.Instance, "fx_Adrenaline1", pos, Quaternion.identity,
                (go) =>
                {
                    if (go == null) return;
                    go.SetActive(true);
                    // Destroyed after 5 s so an activation does not leave an effect object behind.
                    UnityEngine.Object.Destroy(go, 5f);
                });
        }

        /// <summary>Spawns the shield's block effect list in front of the player at the impact.</summary>
        private static void SpawnImpactDisc(ItemDrop.ItemData blocker, Player player, Vector3 direction)
        {
            var effect = blocker?.m_shared?.m_blockEffect;
            if (effect == null) return;

            // Placed the player's radius plus 0.3 m ahead and 1.3 m up.
            Vector3 pos = player.transform.position + direction * (player.GetRadius() + PostHitGuardGraceSeconds)
                        + Vector3.up * 1.3f;
            Quaternion rot = direction.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(direction)
                : Quaternion.identity;

            // The scale never drops below 0.1.
            float discScale = Mathf.Max(AirborneLogThreshold, PPRConfig.ShieldPushImpactDiscScale.Value);
            PPRVFXHelper.SpawnEffectListDeferred(Plugin.Instance, effect, pos, rot, null, 1f, -1,
                (spawned) => ApplyDiscScale(spawned, discScale));
        }

        /// <summary>
        /// Wraps each visual clone in a scaled parent and switches its particle systems to hierarchy scaling,
        /// so the whole effect is enlarged by the given ratio. Sound-only objects are just activated.
        /// </summary>
        private static void ApplyDiscScale(GameObject[] spawned, float scale)
        {
            if (spawned == null) return;
            int activatedCount = 0;
            int playingParticleCount = 0;
            int soundObjectCount = 0;
            foreach (var go in spawned)
            {
                if (go == null)
                {
                    continue;
                }

                bool hasVisualOrParticle =
                    go.GetComponentInChildren<ParticleSystem>(true) != null
                    || go.GetComponentInChildren<Renderer>(true) != null;
                if (!hasVisualOrParticle)
                {
                    // Sound-only objects are not reparented. They are only activated and timed
                    // out.
                    go.SetActive(true);
                    activatedCount++;
                    soundObjectCount++;
                    UnityEngine.Object.Destroy(go, 5f);
                    continue;
                }

                float rootScaleBefore = go.transform.localScale.x;
                float particleSizeBefore = GetRepresentativeParticleSize(go);

                // The clone is scaled through a parent, so its own localScale stays as authored
                // and the result is scale times the original.
                var scaler = new GameObject("PPR_ShieldPushDiscScaler");
                scaler.transform.position = go.transform.position;
                scaler.transform.rotation = go.transform.rotation;
                scaler.transform.localScale = Vector3.one * scale;

                // worldPositionStays is false and the local pose is zeroed, so the clone sits
                // exactly at the scaler with the scaler's rotation.
                go.transform.SetParent(scaler.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;

                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Hierarchy mode makes particles follow the parent's scale. In the other modes
                    // they would not grow with the scaler.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                go.SetActive(true);
                activatedCount++;
                playingParticleCount += CountPlayingParticles(go);

                // These flags are static, so this log and the count log below appear only once per
                // session.
                if (!_discScaleLogged)
                {
                    _discScaleLogged = true;
                    float rootScaleAfter = go.transform.lossyScale.x;
                    float particleSizeAfter = particleSizeBefore * scale;
                    PPRDebugLog.Log("PPR-PUSH",
                        string.Format("원반 배율 적용 — 프리팹={0}, 루트 크기 {1:F2}->{2:F2}, ",
                            go.name, rootScaleBefore, rootScaleAfter)
                        + string.Format("파티클 대표크기 {0:F2}->{1:F2}(배율 {2:F1}x)",
                            particleSizeBefore, particleSizeAfter, scale));
                }

                // The scaler is only a temporary container and is destroyed along with the clone.
                UnityEngine.Object.Destroy(scaler, 5f);
            }

            // Logged once: how many clones were activated, how many particle systems are playing,
            // and how many sound-only objects (no particle/renderer) were activated.
            if (!_activationCheckLogged)
            {
                _activationCheckLogged = true;
                PPRDebugLog.Log("PPR-PUSH",
                    string.Format("원반 켜짐 확인 — {0}/{1} 활성화, ", activatedCount, spawned.Length)
                    + string.Format("재생 중인 파티클 {0}개, 소리 오브젝트 활성화 {1}개",
                        playingParticleCount, soundObjectCount));
            }
        }

        /// <summary>Reads a representative StartSize from the effect's first particle system.</summary>
        private static float GetRepresentativeParticleSize(GameObject go)
        {
            var ps = go.GetComponentInChildren<ParticleSystem>(true);
            if (ps == null) return 0f;
            // .constant reads the single-value form of startSize.
            return ps.main.startSize.constant;
        }

        private static int CountPlayingParticles(GameObject go)
        {
            int count = 0;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.isPlaying) count++;
            return count;
        }

        // === Freeze Input While Dashing ===

        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        public static void SetControls_Prefix(Player __instance,
                                              ref Vector3 movedir,
                                              ref bool attack,
                                              ref bool attackHold,
                                              ref bool secondaryAttack,
                                              ref bool secondaryAttackHold,
                                              ref bool jump,
                                              ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!PPRShieldPushState.IsDashActive(__instance)) return;

            // Clearing every input keeps vanilla from steering, attacking, jumping or dodging
            // during the dash.
            movedir = Vector3.zero;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            jump = false;
            dodge = false;
        }

        /// <summary>Forces the player to be treated as blocking through the vanilla block-resolution path while the force guard is active.</summary>
        [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
        [HarmonyPrefix]
        public static bool IsBlocking_ForceGuardPrefix(Humanoid __instance, ref bool __result)
        {
            var player = __instance as Player;
            // Only the local player is forced.
            if (player == null || player != Player.m_localPlayer) return true;
            if (!PPRShieldPushState.IsForceGuardActive(player, Now())) return true;
            // Returning false skips the original method, so the forced result stands.
            __result = true;
            return false;
        }
    }
}
