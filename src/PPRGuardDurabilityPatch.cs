using System;
using HarmonyLib;

namespace PPR
{
    /// <summary>The kinds of blocker that the Guard Durability settings name.</summary>
    internal enum PPRBlockerClass { Other, Shield, Weapon, Tool }

    /// <summary>
    /// Marks that the current hit's guard succeeded. The mark is cleared around every RPC_Damage,
    /// so it lives for one hit only.
    /// </summary>
    internal static class PPRGuardDurabilityState
    {
        public static bool GuardSucceeded { get; private set; }

        public static void MarkGuardSucceeded() => GuardSucceeded = true;

        public static void Clear() => GuardSucceeded = false;
    }

    /// <summary>
    /// Guard Durability: a successful block keeps the blocker's durability by kind, and a guarded hit
    /// does not wear the local player's armour.
    /// </summary>
    [HarmonyPatch]
    internal static class PPRGuardDurabilityPatch
    {
        private static ItemDrop.ItemData _blocker;
        private static float _durabilityBefore;

        public static PPRBlockerClass ClassifyBlocker(ItemDrop.ItemData item)
        {
            if (item == null) return PPRBlockerClass.Other;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return PPRBlockerClass.Shield;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    return PPRBlockerClass.Weapon;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return PPRBlockerClass.Tool;
                default: return PPRBlockerClass.Other;
            }
        }

        public static bool ShouldProtectBlocker(ItemDrop.ItemData item)
        {
            switch (ClassifyBlocker(item))
            {
                case PPRBlockerClass.Shield: return PPRConfig.NoDurabilityLossShield.Value;
                case PPRBlockerClass.Weapon: return PPRConfig.NoDurabilityLossWeapon.Value;
                case PPRBlockerClass.Tool: return PPRConfig.NoDurabilityLossTool.Value;
                default: return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        public static void RPC_Damage_Prefix() => PPRGuardDurabilityState.Clear();

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyFinalizer]
        public static Exception RPC_Damage_Finalizer(Exception __exception)
        {
            PPRGuardDurabilityState.Clear();
            return __exception;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPrefix]
        public static void BlockAttack_Prefix(Humanoid __instance, bool __runOriginal)
        {
            _blocker = null;
            // When the back guard took the block over, it keeps its own shield's durability.
            if (!__runOriginal || __instance != Player.m_localPlayer) return;
            PPRExceptionGuard.Run("GuardDurability.BlockAttack.Prefix", () =>
            {
                _blocker = PPRAccess.GetCurrentBlocker(__instance);
                _durabilityBefore = _blocker != null ? _blocker.m_durability : 0f;
            });
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPostfix]
        public static void BlockAttack_Postfix(Humanoid __instance, bool __result)
        {
            ItemDrop.ItemData blocker = _blocker;
            _blocker = null;
            // As with the back guard, the guard succeeded only if it held: stamina left and no stagger.
            if (!__result || blocker == null || !__instance.HaveStamina(0f) || __instance.IsStaggering()) return;
            PPRExceptionGuard.Run("GuardDurability.BlockAttack.Postfix", () =>
            {
                PPRGuardDurabilityState.MarkGuardSucceeded();
                if (ShouldProtectBlocker(blocker) && blocker.m_durability < _durabilityBefore)
                {
                    blocker.m_durability = _durabilityBefore;
                    PPRDebugLog.Log("PPR-GUARD", $"블로커 내구도 복원 — {blocker.m_shared.m_name}({ClassifyBlocker(blocker)})");
                }
            });
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        [HarmonyPrefix]
        public static bool DamageArmorDurability_Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !PPRConfig.NoArmorWearOnGuard.Value) return true;
            if (!PPRGuardDurabilityState.GuardSucceeded) return true;
            PPRDebugLog.Log("PPR-GUARD", "방어구 내구도 유지 — 가드 성공한 히트");
            // Skips the wear for this guarded hit only.
            return false;
        }
    }
}
