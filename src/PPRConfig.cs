/*
 * Declares the plugin's settings as static BepInEx ConfigEntry fields, grouped under section-name
 * constants, and binds all of them in Init against the ConfigFile passed in. Init loads
 * localization first, because BindSetting takes each description from PPRLocalizationManager.Desc
 * by key. After binding, Init logs a weapon-deflect summary, removes stale entries from the file,
 * applies localized display names, hooks language changes and reports missing descriptions. Other
 * code reads the fields through .Value. Every field stays null until Init assigns it, which is why
 * PPRDebugLog checks VerboseLog for null.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// PPR 설정 시스템
    /// </summary>
    public static class PPRConfig
    {
        // 설정 섹션 상수
        private const string SEC = "Perfect Parry";
        /// <summary>
        /// Each constant is the section header written to the config file. Renaming one moves its
        /// settings into a new section. Values saved under the old header are no longer bound, so
        /// CleanupOrphanedEntries deletes them on the next Init and users get the defaults back.
        /// </summary>
        private const string SEC_DMG = "Perfect Parry - Damage Reduction";
        private const string SEC_VFX = "Perfect Parry - Effect";
        private const string SEC_RANGED = "Perfect Parry - Ranged";
        private const string SEC_SHIELDASSIGN = "Shield Assignment";
        private const string SEC_AUTOSHIELD = "Auto Shield Equip";
        private const string SEC_BACKGUARD = "Back Shield Guard";
        private const string SEC_GUARDDUR = "Guard Durability";
        private const string SEC_EQUIPCANCEL = "Equip Motion Cancel";
        private const string SEC_GUARDSPRINT = "Guard Sprint";
        private const string SEC_STAGGER_REDUCTION = "Stagger Reduction";
        private const string SEC_SHIELDPUSH = "Shield Push";
        private const string SEC_WEAPONDEFLECT = "Weapon Deflect";
        private const string SEC_DEBUG = "Debug";

        // 기본 설정
        public static ConfigEntry<bool> Enable;
        /// <summary>
        /// Parry timing and counter tuning for the main section. ParryWindow is capped at 0.24
        /// seconds by its acceptable-value range in Init.
        /// </summary>
        public static ConfigEntry<float> ParryWindow;
        public static ConfigEntry<float> CounterWindow;
        public static ConfigEntry<float> CounterSpeedMultiplier;

        // 데미지 감소 설정
        public static ConfigEntry<bool> DamageReductionEnabled;
        /// <summary>
        /// Percentage from 0 to 100. PPRDamagePatch turns it into the multiplier 1 - value/100.
        /// </summary>
        public static ConfigEntry<float> DamageReductionPercent;

        // VFX 설정
        public static ConfigEntry<bool> VFXEnabled;
        /// <summary>
        /// Name of the effect to spawn, plus a positional offset and an optional color override
        /// given as a hex string.
        /// </summary>
        public static ConfigEntry<string> VFXPrefab;
        public static ConfigEntry<float> VFXOffsetX;
        public static ConfigEntry<float> VFXOffsetY;
        public static ConfigEntry<float> VFXOffsetZ;
        public static ConfigEntry<bool> VFXColorEnabled;
        public static ConfigEntry<string> VFXColorHex;

        // 원거리 설정
        public static ConfigEntry<bool> RangedNoStagger;
        /// <summary>
        /// Perfect-parry and normal-parry reflection are configured separately. Each has its own
        /// enable flag and damage multiplier.
        /// </summary>
        public static ConfigEntry<bool> ProjectileReflect;
        public static ConfigEntry<float> ProjectileReflectDamageMult;
        public static ConfigEntry<bool> NormalParryReflect;
        public static ConfigEntry<float> NormalParryReflectDamageMult;

        // 방패 태그 할당
        public static ConfigEntry<KeyCode> ShieldAssignKey;
        public static ConfigEntry<bool> ShieldAssignIconsEnabled;

        // 방패 자동 장착
        public static ConfigEntry<bool> AutoEquipShieldEnabled;

        // 뒷방패막기 설정
        public static ConfigEntry<bool> BackGuardEnabled;
        public static ConfigEntry<float> BackGuardHalfAngle;

        // 뒷방패막기 비주얼 설정
        public static ConfigEntry<float> BackGuardOffsetX;
        public static ConfigEntry<float> BackGuardOffsetY;
        public static ConfigEntry<float> BackGuardOffsetZ;
        public static ConfigEntry<float> BackGuardRotationX;
        public static ConfigEntry<float> BackGuardRotationY;
        public static ConfigEntry<float> BackGuardRotationZ;

        // 막기 내구도 제어
        public static ConfigEntry<bool> NoArmorWearOnGuard;
        public static ConfigEntry<bool> NoDurabilityLossWeapon;
        public static ConfigEntry<bool> NoDurabilityLossTool;
        public static ConfigEntry<bool> NoDurabilityLossShield;

        // 장비 장착 모션 취소 설정
        public static ConfigEntry<bool> EquipMotionCancelEnabled;
        public static ConfigEntry<bool> EquipCancelShield;
        public static ConfigEntry<bool> EquipCancelHelmet;
        public static ConfigEntry<bool> EquipCancelChest;
        public static ConfigEntry<bool> EquipCancelLegs;
        public static ConfigEntry<bool> EquipCancelCape;
        public static ConfigEntry<bool> EquipCancelUtility;
        public static ConfigEntry<bool> EquipCancelTrinket;
        public static ConfigEntry<bool> EquipCancelWeapon;
        public static ConfigEntry<bool> EquipCancelTool;
        public static ConfigEntry<bool> EquipCancelHideShow;

        // 막기 달리기 설정
        public static ConfigEntry<bool> GuardSprintEnabled;
        /// <summary>
        /// Speed penalties are percentages from 0 to 100, one per shield class and one for weapons.
        /// Shields are classified through the three prefab-list strings.
        /// </summary>
        public static ConfigEntry<float> GuardSprintMinBlockingSkill;
        public static ConfigEntry<float> GuardSprintBucklerPenaltyPercent;
        public static ConfigEntry<float> GuardSprintNormalShieldPenaltyPercent;
        public static ConfigEntry<float> GuardSprintTowerPenaltyPercent;
        public static ConfigEntry<float> GuardSprintWeaponPenaltyPercent;
        public static ConfigEntry<string> GuardSprintBucklerPrefabs;
        public static ConfigEntry<string> GuardSprintNormalPrefabs;
        public static ConfigEntry<string> GuardSprintTowerPrefabs;
        public static ConfigEntry<bool> GuardSprintSyncLegAnimation;
        public static ConfigEntry<float> GuardSprintMaxLegSpeedUp;
        public static ConfigEntry<float> GuardSprintStaminaMultiplier;

        // 스태거 감소 설정 (3)
        public static ConfigEntry<bool> StaggerReductionEnabled;
        public static ConfigEntry<float> StaggerReductionMaxPercent;
        public static ConfigEntry<bool> StaggerReductionApplyToUnblockedHits;

        // 방패 밀치기 설정
        public static ConfigEntry<bool> ShieldPushEnabled;
        /// <summary>
        /// Shield-push tuning covers input timing, dash, hit area, damage, push distance by skill,
        /// cost, cooldown and impact effect.
        /// </summary>
        public static ConfigEntry<float> ShieldPushDoublePressWindow;
        public static ConfigEntry<float> ShieldPushDashSpeed;
        public static ConfigEntry<float> ShieldPushContactDistance;
        public static ConfigEntry<float> ShieldPushHitRange;
        public static ConfigEntry<float> ShieldPushHitAngle;
        public static ConfigEntry<float> ShieldPushDamageMultiplier;
        public static ConfigEntry<float> ShieldPushDistanceAtSkill0;
        public static ConfigEntry<float> ShieldPushDistanceAtSkill100;
        public static ConfigEntry<bool> ShieldPushPushBosses;
        public static ConfigEntry<float> ShieldPushStaminaCost;
        public static ConfigEntry<float> ShieldPushCooldown;
        public static ConfigEntry<float> ShieldPushImpactDiscScale;

        // 무기 쳐내기 설정 (3)
        public static ConfigEntry<bool> WeaponDeflectEnabled;
        public static ConfigEntry<float> WeaponDeflectWindow;
        public static ConfigEntry<bool> WeaponDeflectStaggerBosses;

        // 디버그 설정
        public static ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// 설정 초기화
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Localization must be loaded before any setting is bound.
            PPRLocalizationManager.Init();

            // The key string serves two purposes: it is the entry's identity in the config file
            // and the lookup key for its localized description. Changing it orphans the saved
            // value and can leave the description missing.
            Enable = BindSetting(cfg, SEC, "(Enable) Perfect Parry", true);

            // AcceptableValueRange makes BepInEx clamp out-of-range values when they are loaded or
            // set. A file value of 0.5 would come back as 0.24.
            ParryWindow = BindSetting(cfg, SEC, "(Parry) Detection Window (sec)", 0.1f,
                new AcceptableValueRange<float>(0.01f, 0.24f));
            // Counter input window from 0.1 to 2 seconds, default 1. The speed multiplier starts
            // at 1, so the counter animation is never slowed down.
            CounterWindow = BindSetting(cfg, SEC, "(Counter) Input Window (sec)", 1f,
                new AcceptableValueRange<float>(0.1f, 2f));
            CounterSpeedMultiplier = BindSetting(cfg, SEC, "(Counter) Animation Speed Multiplier", 2f,
                new AcceptableValueRange<float>(1f, 5f));

            DamageReductionEnabled = BindSetting(cfg, SEC_DMG, "(Enable) Damage Reduction", true);
            // With the 0–100 range, the multiplier in PPRDamagePatch always falls between 0 and 1.
            // The default 50 gives 0.5, so incoming damage is halved while the window is open.
            DamageReductionPercent = BindSetting(cfg, SEC_DMG, "(Damage Reduction) Reduction Rate (%)", 50f,
                new AcceptableValueRange<float>(0f, 100f));

            VFXEnabled = BindSetting(cfg, SEC_VFX, "(Enable) Head Effect", true);
            // A free-text name with no acceptable-value check, so any string is kept as written.
            VFXPrefab = BindSetting(cfg, SEC_VFX, "(Effect) VFX Name", "vfx_blocked");
            VFXOffsetX = BindSetting(cfg, SEC_VFX, "(Effect) Offset X", 0f,
                new AcceptableValueRange<float>(-5f, 5f));
            // The vertical offset allows -2 to 8, a wider span than X and Z at ±5. It defaults to
            // 1.25 so the effect sits above the origin.
            VFXOffsetY = BindSetting(cfg, SEC_VFX, "(Effect) Offset Y", 1.25f,
                new AcceptableValueRange<float>(-2f, 8f));
            VFXOffsetZ = BindSetting(cfg, SEC_VFX, "(Effect) Offset Z", 0f,
                new AcceptableValueRange<float>(-5f, 5f));
            VFXColorEnabled = BindSetting(cfg, SEC_VFX, "(Effect) Custom Color Enabled", true);
            // Stored as plain text with no acceptable-value constraint attached.
            VFXColorHex = BindSetting(cfg, SEC_VFX, "(Effect) Custom Color (Hex)", "#4DB8FF");

            RangedNoStagger = BindSetting(cfg, SEC_RANGED, "(Enable) Ranged No Stagger", true);

            ProjectileReflect = BindSetting(cfg, SEC_RANGED, "(Enable) Projectile Reflect", true);
            // The range is 0 to 10, so a multiplier of 0 is accepted.
            ProjectileReflectDamageMult = BindSetting(cfg, SEC_RANGED, "(Reflect) Perfect Parry Damage Multiplier", 3f,
                new AcceptableValueRange<float>(0f, 10f));

            NormalParryReflect = BindSetting(cfg, SEC_RANGED, "(Enable) Normal Parry Reflect", true);
            // Same range as the perfect-parry multiplier but a lower default, 2 instead of 3.
            NormalParryReflectDamageMult = BindSetting(cfg, SEC_RANGED, "(Reflect) Normal Parry Damage Multiplier", 2f,
                new AcceptableValueRange<float>(0f, 10f));

            // Defaults to the middle mouse button.
            ShieldAssignKey = BindSetting(cfg, SEC_SHIELDASSIGN, "(Input) Assign Key", KeyCode.Mouse2);
            ShieldAssignIconsEnabled = BindSetting(cfg, SEC_SHIELDASSIGN, "(Display) Show Role Icons", true);

            AutoEquipShieldEnabled = BindSetting(cfg, SEC_AUTOSHIELD, "(Enable) Auto-Equip Assigned Shield", true);

            BackGuardEnabled = BindSetting(cfg, SEC_BACKGUARD, "(Enable) Back Shield Guard", true);
            // The value is half the cone's width. The default 60 gives a rear cone 120 degrees
            // wide, and the maximum 90 covers the whole rear half.
            BackGuardHalfAngle = BindSetting(cfg, SEC_BACKGUARD, "(Guard) Rear Cone Half-Angle (deg)", 60f,
                new AcceptableValueRange<float>(0f, 90f));

            // (Visual) Position
            BackGuardOffsetX = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Position Offset X", 0f,
                new AcceptableValueRange<float>(-2f, 2f));
            // Position offsets for the back-shield visual, each limited to ±2.
            BackGuardOffsetY = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Position Offset Y", 0f,
                new AcceptableValueRange<float>(-2f, 2f));
            BackGuardOffsetZ = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Position Offset Z", 0f,
                new AcceptableValueRange<float>(-2f, 2f));
            // (Visual) Rotation
            BackGuardRotationX = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Rotation Offset X", 0f,
                new AcceptableValueRange<float>(-180f, 180f));
            // Rotation offsets in degrees, each limited to ±180 so one full turn of range is
            // available per axis.
            BackGuardRotationY = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Rotation Offset Y", 0f,
                new AcceptableValueRange<float>(-180f, 180f));
            BackGuardRotationZ = BindSetting(cfg, SEC_BACKGUARD, "(Visual) Rotation Offset Z", 0f,
                new AcceptableValueRange<float>(-180f, 180f));

            NoArmorWearOnGuard = BindSetting(cfg, SEC_GUARDDUR, "(Armor) No Armor Wear On Guard", true);
            NoDurabilityLossWeapon = BindSetting(cfg, SEC_GUARDDUR, "(Blocker) No Durability Loss - Weapon", true);
            NoDurabilityLossTool = BindSetting(cfg, SEC_GUARDDUR, "(Blocker) No Durability Loss - Tool", true);
            // The shield defaults to false, while weapon and tool default to true, so shields lose
            // durability unless this is changed.
            NoDurabilityLossShield = BindSetting(cfg, SEC_GUARDDUR, "(Blocker) No Durability Loss - Shield", false);

            // The master toggle is bound alongside the per-slot toggles in the same section. Each
            // is a separate entry.
            EquipMotionCancelEnabled = BindSetting(cfg, SEC_EQUIPCANCEL, "(Enable) Equip Motion Cancel", true);
            EquipCancelShield = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Shield", true);
            EquipCancelHelmet = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Helmet", true);
            EquipCancelChest = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Chest", true);
            EquipCancelLegs = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Legs", true);
            EquipCancelCape = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Cape", true);
            EquipCancelUtility = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Utility", true);
            EquipCancelTrinket = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Trinket", true);
            EquipCancelWeapon = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Weapon", true);
            EquipCancelTool = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Tool", true);
            EquipCancelHideShow = BindSetting(cfg, SEC_EQUIPCANCEL, "(Cancel) Hide/Show Hand Items (R)", true);

            GuardSprintEnabled = BindSetting(cfg, SEC_GUARDSPRINT, "(Enable) Guard Sprint", true);
            // Blocking skill on a 0–100 scale. The default requirement is 20.
            GuardSprintMinBlockingSkill = BindSetting(cfg, SEC_GUARDSPRINT, "(Requirement) Min Blocking Skill", 20f,
                new AcceptableValueRange<float>(0f, 100f));
            // Defaults rise by shield class: buckler 0, normal 10 and tower 20 percent.
            GuardSprintBucklerPenaltyPercent = BindSetting(cfg, SEC_GUARDSPRINT, "(Speed) Buckler Penalty %", 0f,
                new AcceptableValueRange<float>(0f, 100f));
            GuardSprintNormalShieldPenaltyPercent = BindSetting(cfg, SEC_GUARDSPRINT, "(Speed) Normal Shield Penalty %", 10f,
                new AcceptableValueRange<float>(0f, 100f));
            GuardSprintTowerPenaltyPercent = BindSetting(cfg, SEC_GUARDSPRINT, "(Speed) Tower Shield Penalty %", 20f,
                new AcceptableValueRange<float>(0f, 100f));
            GuardSprintWeaponPenaltyPercent = BindSetting(cfg, SEC_GUARDSPRINT, "(Speed) Weapon Penalty %", 0f,
                new AcceptableValueRange<float>(0f, 100f));
            // The three classification lists default to empty strings.
            GuardSprintBucklerPrefabs = BindSetting(cfg, SEC_GUARDSPRINT, "(Classify) Buckler Prefabs", "");
            GuardSprintNormalPrefabs = BindSetting(cfg, SEC_GUARDSPRINT, "(Classify) Normal Prefabs", "");
            GuardSprintTowerPrefabs = BindSetting(cfg, SEC_GUARDSPRINT, "(Classify) Tower Prefabs", "");
            GuardSprintSyncLegAnimation = BindSetting(cfg, SEC_GUARDSPRINT, "(Animation) Sync Leg Animation", true);
            // The range starts at 1, so this value can never slow the legs down.
            GuardSprintMaxLegSpeedUp = BindSetting(cfg, SEC_GUARDSPRINT, "(Animation) Max Leg Speed-Up", 2f,
                new AcceptableValueRange<float>(1f, 5f));
            // Default 1.1, allowed from 0.1 to 5.
            GuardSprintStaminaMultiplier = BindSetting(cfg, SEC_GUARDSPRINT, "(Stamina) Guard Sprint Stamina Multiplier", 1.1f,
                new AcceptableValueRange<float>(0.1f, 5f));

            StaggerReductionEnabled = BindSetting(cfg, SEC_STAGGER_REDUCTION, "(Enable) Stagger Reduction", true);
            // Percentage from 0 to 100, default 50.
            StaggerReductionMaxPercent = BindSetting(cfg, SEC_STAGGER_REDUCTION, "(Reduction) Max Reduction %", 50f,
                new AcceptableValueRange<float>(0f, 100f));
            // Defaults to false.
            StaggerReductionApplyToUnblockedHits = BindSetting(cfg, SEC_STAGGER_REDUCTION, "(Scope) Apply To Unblocked Hits", false);

            ShieldPushEnabled = BindSetting(cfg, SEC_SHIELDPUSH, "(Enable) Shield Push", true);
            // Allowed from 0.1 to 1 second.
            ShieldPushDoublePressWindow = BindSetting(cfg, SEC_SHIELDPUSH, "(Input) Double Press Window (s)", 0.3f,
                new AcceptableValueRange<float>(0.1f, 1f));
            // The default of 40 is also the upper bound of the range.
            ShieldPushDashSpeed = BindSetting(cfg, SEC_SHIELDPUSH, "(Dash) Dash Speed (m/s)", 40f,
                new AcceptableValueRange<float>(5f, 40f));
            ShieldPushContactDistance = BindSetting(cfg, SEC_SHIELDPUSH, "(Range) Contact Distance (m)", 0.3f,
                new AcceptableValueRange<float>(0f, 1.5f));
            // Hit range from 0.5 to 3 meters. The hit angle is in degrees from 30 to 180.
            ShieldPushHitRange = BindSetting(cfg, SEC_SHIELDPUSH, "(Range) Hit Range (m)", 1.5f,
                new AcceptableValueRange<float>(0.5f, 3f));
            ShieldPushHitAngle = BindSetting(cfg, SEC_SHIELDPUSH, "(Range) Hit Angle (deg)", 90f,
                new AcceptableValueRange<float>(30f, 180f));
            ShieldPushDamageMultiplier = BindSetting(cfg, SEC_SHIELDPUSH, "(Damage) Block Power Multiplier", 1f,
                new AcceptableValueRange<float>(0f, 5f));
            // The skill-0 and skill-100 distances share the 0–10 range, but neither is checked
            // against the other, so the skill-0 distance may be set higher.
            ShieldPushDistanceAtSkill0 = BindSetting(cfg, SEC_SHIELDPUSH, "(Push) Push Distance At Skill 0 (m)", 1f,
                new AcceptableValueRange<float>(0f, 10f));
            ShieldPushDistanceAtSkill100 = BindSetting(cfg, SEC_SHIELDPUSH, "(Push) Push Distance At Skill 100 (m)", 5f,
                new AcceptableValueRange<float>(0f, 10f));
            ShieldPushPushBosses = BindSetting(cfg, SEC_SHIELDPUSH, "(Push) Push Bosses", false);
            ShieldPushStaminaCost = BindSetting(cfg, SEC_SHIELDPUSH, "(Cost) Stamina Cost", 20f,
                new AcceptableValueRange<float>(0f, 100f));
            // A cooldown of 0 is within range.
            ShieldPushCooldown = BindSetting(cfg, SEC_SHIELDPUSH, "(Cooldown) Cooldown (s)", 7f,
                new AcceptableValueRange<float>(0f, 60f));
            ShieldPushImpactDiscScale = BindSetting(cfg, SEC_SHIELDPUSH, "(Effect) Impact Disc Scale", 3f,
                new AcceptableValueRange<float>(1f, 10f));

            WeaponDeflectEnabled = BindSetting(cfg, SEC_WEAPONDEFLECT, "(Enable) Weapon Deflect", true);
            // Deflect window from 0.02 to 0.5 seconds, default 0.1.
            WeaponDeflectWindow = BindSetting(cfg, SEC_WEAPONDEFLECT, "(Timing) Deflect Window (s)", 0.1f,
                new AcceptableValueRange<float>(0.02f, 0.5f));
            WeaponDeflectStaggerBosses = BindSetting(cfg, SEC_WEAPONDEFLECT, "(Stagger) Stagger Bosses", false);

            // Bound last among the settings, so the summary log below can already be gated by it.
            VerboseLog = BindSetting(cfg, SEC_DEBUG, "(Enable) Verbose Log", false);

            // This summary goes through PPRDebugLog, so it appears only when VerboseLog, bound
            // just above, is true. Its last figure is PPRWeaponDeflectPatch.DeflectImmuneDuration,
            // not a setting.
            PPRDebugLog.Log("PPR-DEFLECT",
                $"초기화 — 사용={WeaponDeflectEnabled.Value}, 판정시간={WeaponDeflectWindow.Value:F2}s, " +
                $"보스스태거={WeaponDeflectStaggerBosses.Value}, " +
                $"추가타격무효={PPRWeaponDeflectPatch.DeflectImmuneDuration:F2}s");

            // This must come after every BindSetting call. BepInEx keeps values read from the file
            // as orphaned until a matching Bind claims them, so cleaning earlier would delete the
            // saved values of settings bound later.
            CleanupOrphanedEntries(cfg);
            // Runs after binding so that every entry it renames already exists. The
            // language-change hook is registered only after that first pass.
            PPRConfigDisplayLocalization.ApplyDisplayNames(cfg);
            PPRConfigDisplayLocalization.HookLanguageChangeEvent();
            // Runs last, after Desc has been called for every key.
            PPRLocalizationManager.WarnMissingDescriptions();
        }

        /// <summary>
        /// Wraps ConfigFile.Bind with a localized description and a new
        /// ConfigurationManagerAttributes object for each entry. Passing null for acceptableValues
        /// leaves the entry unconstrained. The returned entry holds the value from the file if
        /// present, otherwise defaultValue.
        /// </summary>
        private static ConfigEntry<T> BindSetting<T>(ConfigFile cfg, string section, string key,
            T defaultValue, AcceptableValueBase acceptableValues = null)
        {
            // The key must match a localization entry. Desc is called after
            // PPRLocalizationManager.Init, which Init guarantees by calling it first.
            string description = PPRLocalizationManager.Desc(key);
            var attrs = new ConfigurationManagerAttributes();
            return cfg.Bind(section, key, defaultValue,
                new ConfigDescription(description, acceptableValues, attrs));
        }

        // ---------------------------------------------------------------
        // Obsolete-entry cleanup
        // ---------------------------------------------------------------

        private static readonly PropertyInfo OrphanedEntriesProp =
            AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");

        /// <summary>
        /// Removes config entries that are no longer bound and saves the file if any were removed.
        /// </summary>
        private static void CleanupOrphanedEntries(ConfigFile cfg)
        {
            // Reflection and saving can throw. The catch only logs a warning, so Init always
            // continues.
            try
            {
                // OrphanedEntriesProp is null if AccessTools found no such property, and then the
                // ?. makes entries null.
                var entries = OrphanedEntriesProp?.GetValue(cfg) as IDictionary;
                // With nothing orphaned, the method returns without saving, so the file is left
                // untouched.
                if (entries == null || entries.Count == 0) return;

                // The count is read before Clear, which drops it to zero. Example: three stale
                // keys log 3.
                int count = entries.Count;
                entries.Clear();
                // Saving after Clear rewrites the file from the bound entries only, which removes
                // the stale keys from disk.
                cfg.Save();

                Plugin.Log.LogInfo(
                    $"[PPR:설정정리] 연결되지 않은 옛 설정 항목 {count}개 삭제 후 저장.");
            }
            catch (Exception ex)
            {
                // Cleanup is cosmetic — never let a config-cleanup failure block Init().
                Plugin.Log.LogWarning(
                    "[PPR] 옛 설정 정리 실패(무해, 옛 항목이 파일에 남을 수 있음): " + ex.Message);
            }
        }

    }
}
