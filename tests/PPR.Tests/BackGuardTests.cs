/*
 * Tests the back guard, where a shield left in the inventory with the Back role blocks hits that
 * arrive from behind the player, is drawn on the back joint and adds its movement modifier.
 * BackShield and TowerOnBack build the player and shield for each test, and FromBehind turns a yaw
 * offset and a vertical slope into a hit direction. Each test spawns a fresh player through World,
 * and GameTest.Dispose clears it afterwards. Settings change only inside Setting scopes, so they
 * return to their old values. The expected numbers follow one rule: a 30 slash against 20 block
 * power leaves 10, so health goes from 100 to 90 when guarded and to 70 when not.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // The Back shield guards hits from behind, rides on the back joint and slows walking.
    public class BackGuardTests : GameTest
    {
        public BackGuardTests(GameFixture fixture) : base(fixture) { }

        // A shield in the bag (not worn) given the Back role; 20 block power against 30 slash leaves 10.
        private static ItemDrop.ItemData BackShield(Player player, string name = "ShieldBronzeBack")
        {
            // World.Item keeps one SharedData per prefab name, so every shield made under the same
            // name shares these block values.
            ItemDrop.ItemData shield = World.Shield(name, timedBlockBonus: 1.5f, blockPower: 20f);
            player.GetInventory().AddItem(shield);
            // A single Cycle from a new shield's starting role gives Back; a later test shows a
            // second Cycle moves it on to AutoEquip.
            PPRShieldRole.Cycle(player, shield);
            return shield;
        }

        // Travelling along the player's facing (+Z) is a hit from behind.
        private static Vector3 FromBehind(float degreesOff, float dy = 0f) =>
            Quaternion.Euler(0f, degreesOff, 0f) * Vector3.forward + Vector3.up * dy;

        // A Back-role tower shield (-0.2 movement), the back joint and the player's ZDO.
        private static ItemDrop.ItemData TowerOnBack(out Player player, out Transform joint, out ZDO zdo)
        {
            player = World.SpawnPlayer();
            ItemDrop.ItemData back = BackShield(player, "ShieldIronTowerBack");
            // This writes to the shared data for the tower prefab name, so every item of that name
            // gets the -0.2 modifier, including those made in later tests.
            back.m_shared.m_movementModifier = -0.2f;
            // World.Spawn creates this joint, and the tests count its children to see whether the
            // shield model is drawn on the back.
            joint = player.GetComponent<VisEquipment>().m_backShield;
            zdo = player.GetComponent<ZNetView>().GetZDO();
            return back;
        }

        [Fact]
        public void MonsterSwingFromBehind_IsGuardedByBackShield_AndIsNoParry()
        {
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData back = BackShield(player);
            // A negative distance puts the monster at -1.5 on Z, behind a player who faces +Z.
            Humanoid monster = World.SpawnMonster(-1.5f);
            // SpawnMonster turns the monster 180° to face -Z; the identity rotation makes it face
            // +Z, so its swing travels into the player's back.
            monster.transform.rotation = Quaternion.identity;

            Assert.True(monster.StartAttack(player, false));
            // 20 frames of 0.02 s give 0.4 s, which is past the 0.3 s point where the swing lands.
            World.Frames(20);

            Assert.Equal(90f, player.GetHealth(), 3);          // 30 slash - 20 block power
            // Starting from 100, the durability cost of 1 × 30 / 20 = 1.5 leaves 98.5.
            Assert.Equal(98.5f, back.m_durability, 3);         // drain 1 × 30 / 20
            Assert.Equal(100f, player.LeftItem.m_durability);  // the shield in hand took no part
            Assert.Equal(90f, player.GetStamina(), 3);
            // IsBlocking is false, so the guard lasted only for this one hit.
            Assert.False(player.IsBlocking());                 // the one-hit guard is gone again
            Assert.False(Log.Has("[PPR-DIAG]"));               // the parry postfix never judged it
        }

        [Fact]
        public void BackGuardHit_DuringTimedBlock_OpensNoCounter_ButTheNextFrontHitDoes()
        {
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData back = BackShield(player);
            // ZInput is static, so the finally clause must release Block or later tests would
            // start with it held.
            ZInput.SetButton("Block", true);
            try
            {
                World.Frames(2); // block timer 0: inside the parry window
                // A hit from behind goes to the back shield. It takes the same 10 damage and 1.5
                // durability as before, and it does not open the parry window even though the
                // block is timed.
                player.Damage(World.Hit(FromBehind(0f)));
                Assert.Equal(90f, player.GetHealth(), 3);
                Assert.Equal(98.5f, back.m_durability, 3);
                Assert.False(PPRState.IsParryWindowActive(player));

                // -Z travels into the player's face, so the shield in hand blocks this hit inside
                // the window. The back shield's durability does not change.
                player.Damage(World.Hit(-Vector3.forward));
                Assert.True(PPRState.IsParryWindowActive(player));
                Assert.Equal(98.5f, back.m_durability, 3);
            }
            finally { ZInput.SetButton("Block", false); }
        }

        /// <summary>
        /// Row 1 is 80° off inside a 60° half-angle cone, so it is unguarded: health 70 and
        /// durability 100. Row 2 widens the cone to 90°, so the same hit is guarded. Row 3 drops 2
        /// units for each unit forward, and it is still guarded because only the horizontal
        /// direction counts.
        /// </summary>
        [Theory]
        [InlineData(80f, 0f, 60f, false)]
        [InlineData(80f, 0f, 90f, true)]   // the half-angle setting widens the cone
        [InlineData(0f, -2f, 60f, true)]   // a steep downward hit from behind is judged flat
        public void RearCone_DecidesWhichHitsTheBackShieldGuards(float degreesOff, float dy, float halfAngle, bool guarded)
        {
            // The discard variable keeps the setting in place until the method returns.
            using var _ = new Setting<float>(PPRConfig.BackGuardHalfAngle, halfAngle);
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData back = BackShield(player);

            player.Damage(World.Hit(FromBehind(degreesOff, dy)));

            Assert.Equal(guarded ? 90f : 70f, player.GetHealth(), 3);
            Assert.Equal(guarded ? 98.5f : 100f, back.m_durability, 3);
        }

        [Theory]
        [InlineData("unblockable")]
        [InlineData("broken")]
        [InlineData("inHand")]
        [InlineData("staggering")]
        [InlineData("featureOff")]
        public void BackShield_DoesNotGuard_WhenItCannot(string why)
        {
            // `using` accepts null, so only the featureOff case has anything to restore.
            using var off = why == "featureOff" ? new Setting<bool>(PPRConfig.BackGuardEnabled, false) : null;
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData back = BackShield(player);
            HitData hit = World.Hit(FromBehind(0f));
            if (why == "unblockable") hit.m_blockable = false;
            if (why == "broken") back.m_durability = 0f;
            // Equipping moves the shield into the hand, so it no longer guards from the back. The
            // player is not blocking, so the hit lands in full.
            if (why == "inHand") player.EquipItem(back);
            if (why == "staggering") player.Stagger(Vector3.forward);
            // The durability is read after each case has been set up, so the broken case compares
            // 0 with 0.
            float durability = back.m_durability;

            player.Damage(hit);

            Assert.Equal(70f, player.GetHealth(), 3);
            Assert.Equal(durability, back.m_durability);
        }

        [Fact]
        public void BackShield_RidesOnBackJoint_FollowsOffsetsLive_AndSlowsWalking()
        {
            TowerOnBack(out Player player, out Transform joint, out ZDO zdo);
            // One frame lets the plug-in draw the model on the joint.
            World.Frames(1);

            // The drawn model is a clone of the "attach" child that World.Item puts under each
            // item prefab.
            Assert.Equal("attach(Clone)", Assert.Single(Children(joint)).name);
            // The player's ZDO stores the stable hash of the shield's prefab name under the
            // PPR_BackShieldHash key.
            Assert.Equal("ShieldIronTowerBack".GetStableHashCode(), zdo.GetInt("PPR_BackShieldHash".GetStableHashCode()));
            // Changing the offsets while the shield is worn takes effect on the next frame without
            // drawing it again.
            using (new Setting<float>(PPRConfig.BackGuardOffsetY, 0.5f))
            using (new Setting<float>(PPRConfig.BackGuardRotationY, 90f))
            {
                World.Frames(1);
                Transform model = Assert.Single(Children(joint));
                Assert.Equal(0.5f, model.localPosition.y, 4);
                Assert.Equal(Quaternion.Euler(0f, 90f, 0f), model.localRotation);
            }

            // worn adds up the hand items' modifiers, and the back shield adds its -0.2 on top.
            float worn = player.LeftItem.m_shared.m_movementModifier + player.RightItem.m_shared.m_movementModifier;
            Assert.Equal(worn - 0.2f, player.GetEquipmentMovementModifier(), 4);
            ZInput.SetButton("Forward", true);
            try { World.Frames(2); }
            finally { ZInput.SetButton("Forward", false); }
            // Walking speed is walkSpeed × (1 + modifier); if worn is 0, that is walkSpeed × 0.8.
            Assert.Equal(player.m_walkSpeed * (1f + worn - 0.2f), player.GetComponent<Rigidbody>().velocity.z, 3);
        }

        [Fact]
        public void BackShield_LeavesTheBack_WhenHeldOrHidden_FeatureOff_OrRoleMovesOn()
        {
            ItemDrop.ItemData back = TowerOnBack(out Player player, out Transform joint, out ZDO zdo);
            int zdoKey = "PPR_BackShieldHash".GetStableHashCode();
            // When the tower shield is equipped it replaces the original hand shield, so from then
            // on only the sword and the tower count.
            float sword = player.RightItem.m_shared.m_movementModifier;
            World.Frames(1);
            Assert.Equal(1, joint.childCount);

            player.EquipItem(back); // in hand now: drawn there, and its modifier counted once
            World.Frames(1);
            Assert.Equal(0, joint.childCount);
            // When the shield is not drawn on the back, the ZDO key goes back to 0.
            Assert.Equal(0, zdo.GetInt(zdoKey));
            Assert.Equal(sword - 0.2f, player.GetEquipmentMovementModifier(), 4);

            player.HideHandItems(); // kept as the hidden left item, not drawn on the back
            World.Frames(1);
            Assert.Equal(0, joint.childCount);
            player.ShowHandItems();
            // Once unequipped, the shield is back in the bag with the Back role still set, so it
            // is drawn again on the next frame.
            player.UnequipItem(back);
            World.Frames(1);
            Assert.Equal(1, joint.childCount);

            using (new Setting<bool>(PPRConfig.BackGuardEnabled, false))
            {
                World.Frames(1);
                Assert.Equal(0, joint.childCount);
                Assert.Equal(0, zdo.GetInt(zdoKey));
            }
            // After the setting is restored, the next frame draws the shield again.
            World.Frames(1);
            Assert.Equal(1, joint.childCount);

            PPRShieldRole.Cycle(player, back); // Back -> AutoEquip
            World.Frames(1);
            Assert.Equal(0, joint.childCount);
            // The left hand is empty and the shield no longer has the Back role, so only the
            // sword's modifier remains.
            Assert.Equal(sword, player.GetEquipmentMovementModifier(), 4);
        }

        /// <summary>
        /// Makes a snapshot of a transform's direct children in index order.
        /// </summary>
        private static Transform[] Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();
    }
}
