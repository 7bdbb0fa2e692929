using System;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // Weapon deflect.
    public class WeaponDeflectTests : GameTest
    {
        /// <summary>A swing with this hit time lands on its 15th fixed update.</summary>
        private const float HitTime = 0.29f;

        public WeaponDeflectTests(GameFixture fixture) : base(fixture) { ZInput.SetButton("Block", false); }

        /// <summary>Releases Block; a deflect made mid-swing leaves the pending slot set after the player is gone.</summary>
        public override void Dispose()
        {
            ZInput.SetButton("Block", false);
            base.Dispose();
            PPRWeaponDeflectState.ClearPendingCounterOpen();
        }

        /// <summary>
        /// The player presses Attack and the monster swings at it; the monster's hit lands
        /// <paramref name="delay"/> fixed updates after the player's. Runs until both have landed.
        /// </summary>
        private static void Exchange(Player player, Humanoid monster, int delay, float playerDuration = 0.8f)
        {
            Attack sword = player.GetCurrentWeapon().m_shared.m_attack;
            sword.m_attackHitTime = HitTime;
            sword.m_attackDuration = playerDuration;
            monster.GetCurrentWeapon().m_shared.m_attack.m_attackHitTime = HitTime + delay * 0.02f;
            ZInput.PressButton("Attack");
            World.Frames(1);
            Assert.True(player.InAttack());
            Assert.True(monster.StartAttack(player, false));
            World.Frames(15 + Math.Max(0, delay));
            Assert.True(monster.GetHealth() < monster.GetMaxHealth());
        }

        /// <summary>A melee hit of 5 slash on the player; the attacker may be null.</summary>
        private static HitData Hit(Character from, bool ranged = false, bool blockable = true)
        {
            HitData hit = World.Hit(-Vector3.forward, 5f);
            hit.m_ranged = ranged;
            hit.m_blockable = blockable;
            hit.SetAttacker(from);
            return hit;
        }

        private static bool Hurts(Player player, HitData hit)
        {
            float before = player.GetHealth();
            player.Damage(hit);
            return player.GetHealth() < before;
        }

        [Theory]
        [InlineData(true)]   // the player's swing is over: the counter window opens at once
        [InlineData(false)]  // still swinging: it opens when the swing ends
        public void MonsterHitJustAfterThePlayersHit_IsDeflected_AndOpensTheCounter(bool swingOver)
        {
            Player player = World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster();
            float health = player.GetHealth();

            Exchange(player, monster, delay: 2, playerDuration: swingOver ? HitTime : 0.8f);

            Assert.Equal(health, player.GetHealth());
            Assert.True(monster.IsStaggering());
            Assert.Equal(swingOver, PPRState.IsParryWindowActive(player));
            Assert.False(Hurts(player, Hit(monster)));   // a second hit inside the immunity
            World.Frames(25);
            Assert.False(player.InAttack());
            Assert.True(PPRState.IsParryWindowActive(player));
        }

        [Theory]
        [InlineData(0.1f, -1, false)] // the monster struck first
        [InlineData(0.1f, 5, true)]   // 0.10 s after: the window's edge
        [InlineData(0.1f, 6, false)]  // 0.12 s after: too late
        [InlineData(0.2f, 10, true)]  // a wider window set by the player
        public void DeflectWindow_Edges(float window, int delay, bool deflected)
        {
            using var _ = new Setting<float>(PPRConfig.WeaponDeflectWindow, window);
            Player player = World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster();
            float health = player.GetHealth();

            Exchange(player, monster, delay);

            Assert.Equal(deflected, player.GetHealth() == health);
            Assert.Equal(deflected, monster.IsStaggering());
        }

        [Fact]
        public void Immunity_DropsOnlyThatMonstersHits_AndEndsAfter03s()
        {
            Player player = World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster();
            Humanoid other = World.SpawnMonster(3f, "Neck");
            Exchange(player, monster, delay: 0);
            Assert.True(monster.IsStaggering());

            World.Frames(15);   // 0.30 s after the deflect
            Assert.False(Hurts(player, Hit(monster, ranged: true, blockable: false)));
            Assert.True(Hurts(player, Hit(other)));
            Assert.True(Hurts(player, Hit(null)));
            World.Frames(1);    // 0.32 s
            Assert.True(Hurts(player, Hit(monster)));
        }

        [Fact]
        public void RangedUnblockableAndBlockedHits_AreNotDeflected()
        {
            Player player = World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster();
            Attack sword = player.GetCurrentWeapon().m_shared.m_attack;
            sword.m_attackHitTime = HitTime;
            sword.m_attackDuration = HitTime;
            ZInput.PressButton("Attack");
            World.Frames(16);   // the player's hit lands and the swing ends

            Assert.True(Hurts(player, Hit(monster, ranged: true)));
            Assert.True(Hurts(player, Hit(monster, blockable: false)));
            ZInput.SetButton("Block", true);
            World.Frames(1);
            Assert.True(player.IsBlocking());
            player.Damage(Hit(monster));   // the shield takes it
            Assert.False(monster.IsStaggering());
            ZInput.SetButton("Block", false);
            World.Frames(1);    // 0.04 s after the player's hit: the window was open all along
            Assert.False(Hurts(player, Hit(monster)));
            Assert.True(monster.IsStaggering());
        }
    }
}
