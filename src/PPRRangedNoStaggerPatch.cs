/*
 * Stops an attacker from being staggered when its ranged attack is blocked. A BlockAttack prefix
 * checks whether the hit is ranged or the attacker holds a bow. If so, it saves the attacker's
 * m_staggerWhenBlocked flag and clears it. The postfix restores the saved value. A single static
 * slot carries the attacker between the two, so the pairing depends on the prefix and postfix
 * belonging to the same call.
 */
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [HarmonyPatch]
    public static class PPRRangedNoStaggerPatch
    {
        /// <summary>
        /// Non-null only when the prefix changed this attacker's flag. The postfix uses it to know
        /// whether anything needs restoring.
        /// </summary>
        private static Character _patchedAttacker;
        private static bool _savedStaggerWhenBlocked;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        public static void BlockAttack_Prefix(HitData hit, Character attacker)
        {
            // The slot is cleared first on every call. Without this, a stale attacker from an
            // earlier call could have its flag overwritten by the postfix.
            _patchedAttacker = null;
            if (!PPRConfig.RangedNoStagger.Value) return;
            if (attacker == null) return;

            PPRExceptionGuard.Run("RangedNoStagger.BlockAttack.Prefix", () => PrefixLogic(hit, attacker));
        }

        private static void PrefixLogic(HitData hit, Character attacker)
        {
            // A null hit counts as not ranged, so the equipped-weapon check alone decides.
            bool isRangedHit = hit != null && hit.m_ranged;
            bool isRangedWep = IsRangedWeaponEquipped(attacker);

            if (isRangedHit || isRangedWep)
            {
                _patchedAttacker = attacker;
                // The current value is saved before clearing, so the postfix puts back whatever
                // the attacker had, not a fixed true.
                _savedStaggerWhenBlocked = attacker.m_staggerWhenBlocked;
                attacker.m_staggerWhenBlocked = false;
                Plugin.Log.LogInfo(
                    $"[PPR] 원거리 BlockAttack: m_staggerWhenBlocked=false " +
                    $"(rangedHit={isRangedHit}, rangedWeapon={isRangedWep}, attacker={attacker.name})");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        public static void BlockAttack_Postfix()
        {
            if (_patchedAttacker == null) return;

            PPRExceptionGuard.Run("RangedNoStagger.BlockAttack.Postfix", delegate
            {
                _patchedAttacker.m_staggerWhenBlocked = _savedStaggerWhenBlocked;
                // The slot is cleared after restoring, so a repeated postfix does nothing.
                _patchedAttacker = null;
            });
        }

        /// <summary>
        /// Characters that are not Humanoid have no weapon to inspect, so they return false. Any
        /// exception while reading the item also yields false.
        /// </summary>
        private static bool IsRangedWeaponEquipped(Character c)
        {
            try
            {
                if (c == null) return false;
                Humanoid h = c as Humanoid;
                if (h == null) return false;
                ItemDrop.ItemData item = h.GetCurrentWeapon();
                if (item == null) return false;
                ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
                // Counts only the Bow item type as a ranged weapon.
                return t == ItemDrop.ItemData.ItemType.Bow;
            }
            catch { return false; }
        }
    }
}
