using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // Stagger reduction by Blocking skill, optionally for unblocked hits.
    // The stand-in's stagger threshold is half the 100 health, so 50 stagger damage staggers.
    public class StaggerReductionTests : GameTest
    {
        public StaggerReductionTests(GameFixture fixture) : base(fixture) { }

        private static Player Player(float blockingSkill)
        {
            Player player = World.SpawnPlayer();
            player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, blockingSkill);
            return player;
        }

        // Holds block past the timed-block window, so hits meet a plain guard.
        private static void HoldBlock()
        {
            ZInput.SetButton("Block", true);
            World.Frames(16);
        }

        public override void Dispose()
        {
            ZInput.SetButton("Block", false);
            base.Dispose();
        }

        [Fact]
        public void BlockedMonsterSwing_StaggersLess_WithFullBlockingSkill()
        {
            Player player = Player(100f);
            Humanoid monster = World.SpawnMonster();
            monster.RightItem.m_shared.m_damages.m_slash = 80f;
            HoldBlock();

            Assert.True(monster.StartAttack(player, false));
            World.Frames(20);

            // 80 slash - 30 block power = 50 stagger (a full bar), cut by 50 % × skill 1.0 to 25.
            Assert.False(player.IsStaggering());
            Assert.InRange(player.GetStaggerPercentage(), 0.48f, 0.5f);
        }

        [Theory]
        [InlineData("blocked", 50f, 0.525f)]           // 60 - 25 block power = 35, cut by 50 % × 0.5
        [InlineData("unblocked", 100f, 0.4f)]          // 20 in full
        [InlineData("unblockedApplied", 100f, 0.2f)]   // 20 cut by 50 %
        [InlineData("featureOff", 100f, 0.6f)]         // 60 - 30 block power, in full
        [InlineData("fromBehind", 100f, 0.4f)]         // held guard, but the hit got past it
        public void StaggerGauge_AfterOneHit(string kind, float skill, float expected)
        {
            using var off = kind == "featureOff" ? new Setting<bool>(PPRConfig.StaggerReductionEnabled, false) : null;
            using var apply = kind == "unblockedApplied" ? new Setting<bool>(PPRConfig.StaggerReductionApplyToUnblockedHits, true) : null;
            Player player = Player(skill);
            bool blocked = kind == "blocked" || kind == "featureOff";
            if (blocked || kind == "fromBehind") HoldBlock();

            player.Damage(World.Hit(kind == "fromBehind" ? Vector3.forward : -Vector3.forward, blocked ? 60f : 20f));

            Assert.Equal(expected, player.GetStaggerPercentage(), 3);
        }

        [Fact]
        public void BlockedMark_LastsOneHit_AndCoversBackGuardHits()
        {
            Player player = Player(100f);
            ItemDrop.ItemData back = World.Shield("ShieldBronzeBack", blockPower: 20f);
            player.GetInventory().AddItem(back);
            PPRShieldRole.Cycle(player, back);

            player.Damage(World.Hit(Vector3.forward, 50f)); // back guard: 50 - 30 = 20, cut to 10
            Assert.Equal(0.2f, player.GetStaggerPercentage(), 3);
            player.Damage(World.Hit(-Vector3.forward, 10f));    // unblocked, in full
            Assert.Equal(0.4f, player.GetStaggerPercentage(), 3);
        }
    }
}
