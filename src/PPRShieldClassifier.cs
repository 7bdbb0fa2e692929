/*
 * Sorts a shield into buckler, normal or tower, and maps that class to a guard-sprint penalty
 * fraction. Classify tries rules in a fixed order and stops at the first match. The config name
 * lists come first, then "buckler" or "tower" appearing in the prefab name, then the item's
 * timed-block bonus compared against two thresholds. ClassifyBlockerForSpeed puts non-shield
 * blockers into the Weapon class before any of that. GetPenalty turns the configured percentage
 * for a class into a fraction.
 */
using System;
using System.Linq;

namespace PPR
{
    internal static class PPRShieldClassifier
    {
        /// <summary>
        /// Bonuses at or below 1.05 count as tower. Those at or above 1.80 count as buckler, and
        /// anything in between is normal.
        /// </summary>
        private const float TowerThreshold = 1.05f;
        private const float BucklerThreshold = 1.80f;

        public static PPRShieldClass Classify(string prefabName, ItemDrop.ItemData.SharedData shared)
        {
            if (prefabName == null)
                prefabName = string.Empty;

            // The lists are checked buckler, then normal, then tower. A name listed in more than
            // one takes the earliest class.
            if (MatchesList(prefabName, PPRConfig.GuardSprintBucklerPrefabs.Value))
                return PPRShieldClass.Buckler;

            if (MatchesList(prefabName, PPRConfig.GuardSprintNormalPrefabs.Value))
                return PPRShieldClass.Normal;

            if (MatchesList(prefabName, PPRConfig.GuardSprintTowerPrefabs.Value))
                return PPRShieldClass.Tower;

            // Substring matching ignores case, so "Shield_Buckler_X" is classified as a buckler.
            string lower = prefabName.ToLowerInvariant();
            if (lower.Contains("buckler"))
                return PPRShieldClass.Buckler;
            if (lower.Contains("tower"))
                return PPRShieldClass.Tower;

            // With no shared data the ratio defaults to 1.50, which falls between the thresholds
            // and gives Normal. A bonus of 2.5 gives Buckler, and 1.0 gives Tower.
            float ratio = shared != null ? shared.m_timedBlockBonus : 1.50f;

            if (ratio <= TowerThreshold)
                return PPRShieldClass.Tower;

            if (ratio >= BucklerThreshold)
                return PPRShieldClass.Buckler;

            return PPRShieldClass.Normal;
        }

        public static PPRShieldClass ClassifyBlockerForSpeed(ItemDrop.ItemData blocker)
        {
            if (blocker == null)
                return PPRShieldClass.Weapon;

            PPRBlockerClass blockerClass = PPRGuardDurabilityPatch.ClassifyBlocker(blocker);
            if (blockerClass != PPRBlockerClass.Shield)
                return PPRShieldClass.Weapon;

            // A missing drop prefab gives a null name. Classify treats that as empty and skips
            // every list, leaving only the ratio check to decide.
            return Classify(blocker.m_dropPrefab?.name, blocker.m_shared);
        }

        /// <summary>
        /// Percent becomes a fraction, so 25 becomes 0.25. The default branch covers Normal and any
        /// other class value.
        /// </summary>
        public static float GetPenalty(PPRShieldClass cls)
        {
            switch (cls)
            {
                case PPRShieldClass.Buckler: return PPRConfig.GuardSprintBucklerPenaltyPercent.Value / 100f;
                case PPRShieldClass.Tower:   return PPRConfig.GuardSprintTowerPenaltyPercent.Value / 100f;
                case PPRShieldClass.Weapon:  return PPRConfig.GuardSprintWeaponPenaltyPercent.Value / 100f;
                default:                     return PPRConfig.GuardSprintNormalShieldPenaltyPercent.Value / 100f;
            }
        }

        /// <summary>
        /// Entries are comma-separated, trimmed and compared whole without regard to case. Blank
        /// entries are ignored, so " ShieldA , ,shieldb" matches "ShieldB" but not "Shield".
        /// </summary>
        private static bool MatchesList(string prefabName, string csv)
        {
            if (string.IsNullOrWhiteSpace(csv) || string.IsNullOrEmpty(prefabName))
                return false;

            foreach (var raw in csv.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                if (string.Equals(entry, prefabName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
