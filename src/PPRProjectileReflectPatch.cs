/*
 * Reflects a blocked projectile or area-effect hit back along the blocker's aim. Harmony prefixes
 * and postfixes around Projectile.OnHit and Aoe.OnHit record which object is hitting, but only
 * while that call runs. A BlockAttack prefix clones the incoming damage during that span.
 * TryReflect then reads both the recorded source and the saved damage, so it only does anything
 * when called inside the same OnHit, after BlockAttack's prefix. It spawns a fresh copy of the
 * source's prefab and hands it a new HitData owned by the blocker. For plain Projectile components
 * it writes the private fields directly through reflection.
 */
using System;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace PPR
{
    [HarmonyPatch]
    public static class PPRProjectileReflectPatch
    {
        /// <summary>
        /// Shared between BlockAttack_Prefix and TryReflect. It is a clone taken before the
        /// original BlockAttack body runs, so later changes to hit.m_damage during blocking do not
        /// reach the reflected damage. It is only refreshed when a projectile or area hit is in
        /// progress; otherwise it keeps the last saved value.
        /// </summary>
        private static HitData.DamageTypes _originalDamage;

        /// <summary>
        /// Non-null only between the OnHit prefix and postfix. It is the signal that a block is
        /// happening because of a projectile.
        /// </summary>
        private static Projectile _currentProjectile = null;
        /// <summary>
        /// Same idea as the projectile slot, for Aoe.OnHit. When both are set, TryReflect prefers
        /// the projectile.
        /// </summary>
        private static Aoe _currentAoe = null;

        /// <summary>
        /// AccessTools returns null when a field name is not found. Every use below is
        /// null-conditional, so a missing field skips that write instead of throwing.
        /// </summary>
        private static readonly FieldInfo _fVel            = AccessTools.Field(typeof(Projectile), "m_vel");
        private static readonly FieldInfo _fOwner          = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo _fOrigHit        = AccessTools.Field(typeof(Projectile), "m_originalHitData");
        private static readonly FieldInfo _fDamage         = AccessTools.Field(typeof(Projectile), "m_damage");
        private static readonly FieldInfo _fBlock          = AccessTools.Field(typeof(Projectile), "m_blockable");
        private static readonly FieldInfo _fDodge          = AccessTools.Field(typeof(Projectile), "m_dodgeable");
        private static readonly FieldInfo _fForce          = AccessTools.Field(typeof(Projectile), "m_attackForce");
        private static readonly FieldInfo _fBackstab       = AccessTools.Field(typeof(Projectile), "m_backstabBonus");
        private static readonly FieldInfo _fHealth         = AccessTools.Field(typeof(Projectile), "m_healthReturn");
        private static readonly FieldInfo _fSEHash         = AccessTools.Field(typeof(Projectile), "m_statusEffectHash");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        public static void OnHit_Prefix(Projectile __instance)
        {
            _currentProjectile = __instance;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        public static void OnHit_Postfix()
        {
            _currentProjectile = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
        public static bool AoeOnHit_Prefix(Aoe __instance)
        {
            _currentAoe = __instance;
            // Returning true lets the original Aoe.OnHit run; the prefix only records the
            // instance.
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
        public static void AoeOnHit_Postfix()
        {
            _currentAoe = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        public static void BlockAttack_Prefix(HitData hit)
        {
            // Melee blocks have neither slot set, so they leave the saved damage untouched.
            if (_currentProjectile == null && _currentAoe == null)
                return;

            PPRExceptionGuard.Run("ProjectileReflect.SaveOriginalDamage", delegate
            {
                _originalDamage = hit.m_damage.Clone();
            });
        }

        public static void TryReflect(Humanoid blocker, HitData hit, Character attacker, bool isPerfect)
        {
            // The cast to Component lets ?? pick whichever of the two differently typed sources is
            // set.
            Component source = (Component)_currentProjectile ?? _currentAoe;
            if (source == null) return;
            if (attacker == null) return;

            try
            {
                // Spawned instances carry the "(Clone)" suffix; stripping it gives the name
                // ZNetScene registers. For example, "arrow(Clone)" becomes "arrow".
                string prefabName = source.gameObject.name.Replace("(Clone)", "").Trim();
                GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning($"[PPR] 투사체 반사: prefab 없음 ({prefabName})");
                    return;
                }

                // Speed has a floor of 10. A projectile moving at 4 reflects at 10, and one at 40
                // keeps 40. Aoe sources read their Rigidbody instead, and stay at 10 if they have
                // none.
                float speed = 10f;
                if (_currentProjectile != null && _fVel != null)
                    speed = Mathf.Max(((Vector3)_fVel.GetValue(_currentProjectile)).magnitude, 10f);
                else if (_currentAoe != null)
                {
                    Rigidbody rb = _currentAoe.GetComponent<Rigidbody>();
                    if (rb != null) speed = Mathf.Max(rb.linearVelocity.magnitude, 10f);
                }

                Vector3 dir = blocker.GetLookDir();
                // Falls back to the body's facing when the look direction is near zero length.
                if (dir.sqrMagnitude < 0.001f) dir = blocker.transform.forward;

                // The spawn point is 1.5 units above the blocker's origin, so the copy leaves from
                // roughly chest height rather than the feet.
                Vector3 spawnPos = blocker.transform.position + Vector3.up * 1.5f;
                GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.LookRotation(dir));

                // Perfect and normal parries scale damage by separate config values.
                float mult = isPerfect
                    ? PPRConfig.ProjectileReflectDamageMult.Value
                    : PPRConfig.NormalParryReflectDamageMult.Value;

                HitData reflected = new HitData();
                reflected.m_damage = _originalDamage.Clone();
                reflected.m_damage.Modify(mult);
                reflected.m_pushForce = hit.m_pushForce;
                reflected.m_toolTier  = hit.m_toolTier;
                reflected.m_ranged    = true;
                // The blocker becomes the attacker, so hits from the reflected copy are credited
                // to the blocker.
                reflected.SetAttacker(blocker);

                Projectile proj = go.GetComponent<Projectile>();
                if (proj != null)
                {
                    SetupProjectileReflection(proj, blocker, dir * speed, reflected);
                }
                else
                {
                    IProjectile iface = go.GetComponent<IProjectile>() ?? go.GetComponentInChildren<IProjectile>();
                    // A spawned object with no projectile behaviour anywhere in its hierarchy is
                    // removed through ZNetScene before returning.
                    if (iface == null) { ZNetScene.instance?.Destroy(go); return; }
                    iface.Setup(blocker, dir * speed, -1f, reflected, null, null);
                }

                string label = isPerfect ? "퍼펙트" : "일반";
                Plugin.Log.LogInfo($"[PPR] {label} 투사체 반사: {prefabName} " +
                                   $"(speed={speed:F1}, dmg={reflected.m_damage.GetTotalDamage():F1}x{mult})");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so blocking itself continues normally.
                Plugin.Log.LogError($"[PPR] 투사체 반사 오류: {ex}");
            }
        }

        /// <summary>
        /// The spawned Projectile is configured by writing its private fields in place. Owner,
        /// velocity and the original hit are set, and then the individual hit properties are copied
        /// out of hitData. Flags that TryReflect never sets, such as blockable, dodgeable and
        /// backstab, take whatever values a new HitData starts with.
        /// </summary>
        private static void SetupProjectileReflection(
            Projectile proj, Character owner, Vector3 vel, HitData hitData)
        {
            _fOwner ?.SetValue(proj, owner);
            _fVel   ?.SetValue(proj, vel);
            _fOrigHit?.SetValue(proj, hitData);
            _fDamage ?.SetValue(proj, hitData.m_damage);
            _fBlock  ?.SetValue(proj, hitData.m_blockable);
            _fDodge  ?.SetValue(proj, hitData.m_dodgeable);
            _fForce  ?.SetValue(proj, hitData.m_pushForce);
            _fBackstab?.SetValue(proj, hitData.m_backstabBonus);
            _fHealth ?.SetValue(proj, hitData.m_healthReturn);
            _fSEHash ?.SetValue(proj, hitData.m_statusEffectHash);
        }
    }
}
