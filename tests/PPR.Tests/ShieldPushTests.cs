/*
 * Exercises the double-tap-block dash: its stamina cost, the attack input it blocks, the guard it
 * holds, the damage it deals and the push it gives a monster. It also covers the cooldown that
 * refuses a second dash, and the HUD tile that counts that cooldown down in whole seconds. Each
 * frame step is 0.02 s, which turns the configured seconds into the frame counts below. The theory
 * checks that a refused tap costs nothing and starts no cooldown.
 */
using System;
using TMPro;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // Shield push (double-tap block dash) and its cooldown tile on the HUD.
    public class ShieldPushTests : GameTest
    {
        public ShieldPushTests(GameFixture fixture) : base(fixture) { }

        private static void DoubleTap(int framesBetween = 1)
        {
            // The two presses are framesBetween frames apart. The trailing frame lets the second
            // press be processed before the caller checks anything.
            ZInput.PressButton("Block");
            World.Frames(framesBetween);
            ZInput.PressButton("Block");
            World.Frames(1);
        }

        private static GameObject Tile()
        {
            Transform t = Hud.instance.m_rootObject.transform.Find("PPR_ShieldPushCooldown");
            return t != null ? t.gameObject : null;
        }

        [Fact]
        public void DoubleTapBlock_DashesIntoMonster_DamagesAndPushesIt_ThenCooldownRefusesAnother()
        {
            using var cd = new Setting<float>(PPRConfig.ShieldPushCooldown, 5f);
            Player player = World.SpawnPlayer();
            player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, 50f);
            Humanoid monster = World.SpawnMonster(distance: 3.5f);
            World.Frames(1);
            float stamina = player.GetStamina();

            DoubleTap();
            // The dash takes its stamina cost immediately when the second tap lands.
            Assert.Equal(stamina - PPRConfig.ShieldPushStaminaCost.Value, player.GetStamina(), 3);

            // While dashing: the attack button is swallowed and the player guards without holding block.
            ZInput.PressButton("Attack");
            World.Frames(1);
            Assert.False(player.InAttack());
            Assert.True(player.IsBlocking());
            float speed = player.GetComponent<Rigidbody>().velocity.z;
            // The velocity along z equals the configured dash speed because the monster was
            // spawned straight ahead on that axis.
            Assert.Equal(PPRConfig.ShieldPushDashSpeed.Value, speed, 1);

            World.Frames(10);
            float dashed = player.transform.position.z;
            // The dash must move the player forward without passing the monster, which starts 3.5
            // units away.
            Assert.InRange(dashed, 1.5f, 3.001f);
            // The dash hit deals 25 damage, which leaves 100 − 20 × 1.25 = 75.
            Assert.Equal(100f - 20f * 1.25f, monster.GetHealth(), 3);   // block power 20 at skill 50

            // Pushed away by about Lerp(at skill 0, at skill 100, 0.5).
            World.Frames(150);
            float expected = Mathf.Lerp(PPRConfig.ShieldPushDistanceAtSkill0.Value, PPRConfig.ShieldPushDistanceAtSkill100.Value, 0.5f);
            // The push at skill 50 is the midpoint of the two configured distances. The range
            // allows from 15 percent short to 10 percent long.
            Assert.InRange(monster.transform.position.z - 3.5f, expected * 0.85f, expected * 1.1f);
            Assert.False(player.IsBlocking());

            // A fresh double tap during the cooldown does nothing; after it, the push works again.
            Assert.Equal(dashed, player.transform.position.z, 3);
            float before = player.GetStamina();
            DoubleTap();
            World.Frames(10);
            Assert.Equal(dashed, player.transform.position.z, 3);
            // The check uses "at least" because stamina can regenerate during the 10 frames.
            Assert.True(player.GetStamina() >= before);

            // The 100 frames add 2 s, which puts the clock past the 5 s cooldown, so a third
            // double tap dashes again.
            World.Frames(100);
            DoubleTap();
            World.Frames(20);
            Assert.True(player.transform.position.z > dashed + 1f);
        }

        [Fact]
        public void CooldownTile_ShowsCeilOfRemainingSeconds_AndHidesWhenReady()
        {
            using var cd = new Setting<float>(PPRConfig.ShieldPushCooldown, 3f);
            World.SpawnPlayer();
            World.Frames(1);
            DoubleTap();

            GameObject tile = Tile();
            Assert.NotNull(tile);
            Assert.True(tile.activeInHierarchy);
            TMP_Text label = tile.GetComponentInChildren<TMP_Text>(true);
            // The label is read one frame after the tap, with 2.98 s left, whose ceiling is 3.
            Assert.Equal("3", label.text);

            World.Frames(60);                 // 1.2 s later: 1.8 s left
            Assert.Equal("2", label.text);
            World.Frames(60);                 // 0.6 s left
            Assert.Equal("1", label.text);
            Assert.True(tile.activeSelf);

            // After 151 frames in all, 3.02 s have passed, so the 3 s cooldown is over and the
            // tile is deactivated.
            World.Frames(31);                 // just past ready
            Assert.False(tile.activeSelf);
        }

        public static TheoryData<string> Refusals => new TheoryData<string> { "slow taps", "no shield", "low stamina" };

        [Theory]
        [MemberData(nameof(Refusals))]
        public void DoubleTap_IsRefused_WithoutCostOrCooldown(string why)
        {
            Player player = World.SpawnPlayer();
            if (why == "no shield") player.UnequipItem(player.LeftItem);
            // After this call, stamina equals half the dash cost, so the dash is refused for lack
            // of stamina.
            if (why == "low stamina") player.UseStamina(player.GetStamina() - PPRConfig.ShieldPushStaminaCost.Value * 0.5f);
            World.Frames(1);
            float stamina = player.GetStamina();

            // The gap is the double-press window converted to 0.02 s frames and rounded up, plus
            // two frames, so the second press lands past the window. For example, a 0.3 s window
            // gives 15 + 2 = 17 frames.
            int gap = why == "slow taps"
                ? (int)Math.Ceiling(PPRConfig.ShieldPushDoublePressWindow.Value / 0.02f) + 2
                : 1;
            DoubleTap(gap);
            World.Frames(10);

            Assert.Equal(0f, player.transform.position.z, 3);
            Assert.Equal(stamina, player.GetStamina(), 3);
            GameObject tile = Tile();
            // The tile may never have been created, or it may exist but be inactive; either counts
            // as showing no cooldown.
            Assert.True(tile == null || !tile.activeSelf);
        }
    }
}
