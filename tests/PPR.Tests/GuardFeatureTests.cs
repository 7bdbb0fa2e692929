/*
 * Tests three features. The first is settings that keep blocker or armour durability on guarded
 * hits. The second is skipping equip motions for each item kind and for hide/show. The third is
 * guard sprint, running while blocking at a reduced speed. Gear makes durable items with 10 block
 * power and a 0.3 s equip time, Swing plays one whole monster attack, and GuardRun holds three
 * buttons and measures the result. Dispose releases those buttons and waits two frames before
 * clearing the world, because ZInput is shared across tests.
 */
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace PPR.Tests
{
    // Guard durability, equip motion cancel and guard sprint.
    public class GuardFeatureTests : GameTest
    {
        public GuardFeatureTests(GameFixture fixture) : base(fixture) { }

        public override void Dispose()
        {
            foreach (string b in new[] { "Block", "Run", "Forward" }) ZInput.SetButton(b, false);
            World.Frames(2);
            base.Dispose();
        }

        private static ItemDrop.ItemData Gear(string name, Type type, float blockPower = 10f)
        {
            ItemDrop.ItemData item = World.Item(name, type);
            item.m_shared.m_useDurability = true;
            item.m_shared.m_blockPower = blockPower;
            item.m_shared.m_equipDuration = 0.3f;
            return item;
        }

        // A monster's whole swing; its hit lands 0.3 s in.
        private static void Swing(Humanoid monster)
        {
            monster.StartAttack(null, false);
            // 45 frames make 0.9 s, which covers the hit at 0.3 s and the end of the swing so the
            // next Swing can start.
            World.Frames(45);
        }

        private static void AssertWear(ItemDrop.ItemData item, float before, bool kept)
        {
            // A kept item must have exactly the same durability, and a worn item must have
            // strictly less.
            if (kept) Assert.Equal(before, item.m_durability);
            else Assert.True(item.m_durability < before, $"{item.m_shared.m_name} should wear");
        }

        [Theory]
        [InlineData(true, false, true, false)]
        [InlineData(false, true, false, true)]
        public void GuardDurability_BlockedHitsKeepWhatTheSettingsSay(bool shield, bool weapon, bool tool, bool armour)
        {
            // Row 1 keeps the shield and tool and lets the weapon and armour wear; row 2 is the
            // reverse.
            using var s = new Setting<bool>(PPRConfig.NoDurabilityLossShield, shield);
            using var w = new Setting<bool>(PPRConfig.NoDurabilityLossWeapon, weapon);
            using var t = new Setting<bool>(PPRConfig.NoDurabilityLossTool, tool);
            using var a = new Setting<bool>(PPRConfig.NoArmorWearOnGuard, armour);
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData chest = Gear("GuardFeatureChest", Type.Chest);
            World.Equip(player, chest);
            Humanoid monster = World.SpawnMonster();

            ZInput.SetButton("Block", true);
            World.Frames(20);
            ItemDrop.ItemData axe = World.Weapon("GuardFeatureAxe");
            axe.m_shared.m_blockPower = 10f;
            ItemDrop.ItemData hammer = Gear("GuardFeatureHammer", Type.Tool);
            // Each blocker is paired with the setting that decides whether it wears.
            foreach (var (blocker, kept) in new[] { (player.LeftItem, shield), (axe, weapon), (hammer, tool) })
            {
                // The shield is taken off so that the axe does the blocking.
                if (blocker == axe) { player.UnequipItem(player.LeftItem); World.Equip(player, axe); }
                if (blocker == hammer) World.Equip(player, hammer);
                float before = blocker.m_durability, armourBefore = chest.m_durability;
                Swing(monster);
                AssertWear(blocker, before, kept);
                AssertWear(chest, armourBefore, armour);
            }
            // A guard that breaks (no stamina left) wears blocker and armour as the game's block does.
            player.UseStamina(player.GetStamina());
            float hammerBefore = hammer.m_durability, chestBefore = chest.m_durability;
            Swing(monster);
            AssertWear(hammer, hammerBefore, false);
            AssertWear(chest, chestBefore, false);
            ZInput.SetButton("Block", false);
            // 150 frames make 3 s, enough for stamina to recover before the back guard.
            World.Frames(150); // stamina back for the back guard

            // Back guard: a Back-role shield waits in the inventory; the hit comes from behind.
            ItemDrop.ItemData back = World.Shield("GuardFeatureBackShield");
            player.GetInventory().AddItem(back);
            PPRShieldRole.Cycle(player, back);
            // Turning the player to 180° puts the monster at +Z behind them.
            player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            float backBefore = back.m_durability;
            Swing(monster);
            // The back guard follows the shield setting.
            AssertWear(back, backBefore, shield);

            // An unblocked hit (no guard, back shield gone) still wears the armour.
            player.GetInventory().RemoveItem(back);
            float armourLast = chest.m_durability, health = player.GetHealth();
            Swing(monster);
            Assert.True(player.GetHealth() < health);
            AssertWear(chest, armourLast, false);
        }

        [Fact]
        public void EquipMotionCancel_PerKind_AndMasterSwitch()
        {
            // The chest's motion cancel is turned off, while the helmet keeps the default and
            // equips at once.
            using var c = new Setting<bool>(PPRConfig.EquipCancelChest, false);
            Player player = World.SpawnPlayer();
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData helmet = Gear("GuardFeatureHelmet", Type.Helmet);
            ItemDrop.ItemData chest = Gear("GuardFeatureChest", Type.Chest);
            inv.AddItem(helmet);
            inv.AddItem(chest);

            player.UseItem(inv, helmet, true);
            Assert.True(helmet.m_equipped);
            player.UseItem(inv, helmet, true);
            Assert.False(helmet.m_equipped);

            player.UseItem(inv, chest, true);
            World.Frames(5);
            // After 5 frames (0.1 s) the 0.3 s equip has not finished; after 20 frames (0.4 s) it
            // has.
            Assert.False(chest.m_equipped);
            World.Frames(15);
            Assert.True(chest.m_equipped);

            // With the master switch off, even the helmet waits for its motion.
            using var m = new Setting<bool>(PPRConfig.EquipMotionCancelEnabled, false);
            player.UseItem(inv, helmet, true);
            World.Frames(5);
            Assert.False(helmet.m_equipped);
            World.Frames(15);
            Assert.True(helmet.m_equipped);
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void EquipMotionCancel_HideShowFollowsItsSwitch(bool master, bool hideShow, bool atOnce)
        {
            // Hide/show happens at once only when both the master switch and the hide/show switch
            // are on.
            using var m = new Setting<bool>(PPRConfig.EquipMotionCancelEnabled, master);
            using var h = new Setting<bool>(PPRConfig.EquipCancelHideShow, hideShow);
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData shield = player.LeftItem, sword = player.RightItem;

            ZInput.PressButton("Hide");
            World.Frames(2);
            Assert.Equal(atOnce, player.LeftItem == null && player.RightItem == null);
            // Another 30 frames let the motion finish in either case, so the end state is the
            // same.
            World.Frames(30);
            Assert.Null(player.LeftItem);
            Assert.Null(player.RightItem);

            ZInput.PressButton("Hide");
            World.Frames(2);
            Assert.Equal(atOnce, player.LeftItem == shield && player.RightItem == sword);
            World.Frames(30);
            Assert.Same(shield, player.LeftItem);
            Assert.Same(sword, player.RightItem);
        }

        // Holds Block + Run + Forward and measures speed, stamina spent and animator speed over 10 frames.
        private static (float speed, float stamina, float anim) GuardRun(Player player)
        {
            foreach (string b in new[] { "Block", "Run", "Forward" }) ZInput.SetButton(b, true);
            // Three frames let the guard and the run begin before measuring.
            World.Frames(3);
            float z = player.transform.position.z, stamina = player.GetStamina();
            World.Frames(10);
            Assert.True(player.IsBlocking());
            // The 10 measured frames last 0.2 s, so distance / 0.2 gives speed.
            return ((player.transform.position.z - z) / 0.2f, stamina - player.GetStamina(),
                player.GetComponent<Animator>().speed);
        }

        [Theory]
        [InlineData("GuardFeatureTowerShield", 25f)]
        [InlineData("GuardFeatureBuckler", 5f)]
        [InlineData(null, 40f)]
        public void GuardSprint_RunsAtClassSpeed_PaysStamina_SyncsLegs(string shieldName, float penalty)
        {
            using var v = new Setting<bool>(PPRConfig.VerboseLog, true);
            using var tw = new Setting<float>(PPRConfig.GuardSprintTowerPenaltyPercent, 25f);
            using var bu = new Setting<float>(PPRConfig.GuardSprintBucklerPenaltyPercent, 5f);
            using var we = new Setting<float>(PPRConfig.GuardSprintWeaponPenaltyPercent, 40f);
            using var st = new Setting<float>(PPRConfig.GuardSprintStaminaMultiplier, 2f);
            Player player = World.SpawnPlayer();
            if (shieldName != null) World.Equip(player, World.Shield(shieldName));
            else player.UnequipItem(player.LeftItem);
            // Blocking skill is set 5 above the minimum, so guard sprint is allowed.
            player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, PPRConfig.GuardSprintMinBlockingSkill.Value + 5f);

            var (speed, stamina, anim) = GuardRun(player);
            // For example, the tower row expects runSpeed × 0.75.
            float expected = player.m_runSpeed * (1f - penalty / 100f);
            Assert.Equal(expected, speed, 2);
            // Stamina spent is the drain rate × 0.2 s × the multiplier of 2.
            Assert.Equal(player.m_runStaminaDrain * 0.2f * 2f, stamina, 2);
            // The animator speed is scaled to actual speed divided by walk speed so that the legs
            // match the movement.
            Assert.Equal(expected / player.m_walkSpeed, anim, 2);
            Assert.True(Log.Has("[PPR-SPRINT]") && Log.Has("None -> Guard"));

            ZInput.SetButton("Block", false);
            World.Frames(3);
            Assert.True(Log.Has("Guard -> Plain"));
            // After the switch back to a plain run, the animator speed returns to 1.
            Assert.Equal(1f, player.GetComponent<Animator>().speed, 3);
        }

        [Theory]
        [InlineData(true, -5f)]
        [InlineData(false, 5f)]
        public void GuardSprint_BelowSkillOrOff_BlockingRefusesRunning(bool enabled, float skillOverMin)
        {
            // Row 1 has guard sprint on but skill 5 below the minimum; row 2 has it off with
            // enough skill.
            using var e = new Setting<bool>(PPRConfig.GuardSprintEnabled, enabled);
            Player player = World.SpawnPlayer();
            player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, PPRConfig.GuardSprintMinBlockingSkill.Value + skillOverMin);

            var (speed, stamina, anim) = GuardRun(player);
            // In both rows the player only walks while blocking, spends no stamina and keeps an
            // animator speed of 1.
            Assert.Equal(player.m_walkSpeed, speed, 2);
            Assert.Equal(0f, stamina);
            Assert.Equal(1f, anim);
            Assert.False(player.IsRunning());
        }
    }
}
