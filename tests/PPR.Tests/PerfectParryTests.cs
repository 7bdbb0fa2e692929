/*
 * Drives a spawned player and monster frame by frame to pin down the timing rules of a perfect
 * parry. Small helpers hold the guard, land a frontal hit and read private block state. The timing
 * window decides between a normal block, which spawns the shield's own blocked effect, and a
 * perfect parry, which holds that effect back and attaches a coloured copy to the player's head.
 * The parry also opens a counter window that a secondary attack consumes for a sped-up animation,
 * or that closes on its own. Inside the window, incoming damage is cut by the configured percent.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // Perfect parry, counter, damage reduction; then the rules they rest on.
    public class PerfectParryTests : GameTest
    {
        public PerfectParryTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// Releases the guard so that a Block button left held by a failed assertion cannot carry
        /// into the next test.
        /// </summary>
        public override void Dispose()
        {
            ZInput.SetButton("Block", false);
            base.Dispose();
        }

        /// <summary>
        /// The head effect is itself a clone of the blocked effect, so this count covers both
        /// kinds. A parry therefore shows up as no change on the hit frame and one more clone a
        /// frame later.
        /// </summary>
        private static GameObject[] BlockedClones() => Copies.Named("vfx_blocked(Clone)");

        private static GameObject HeadVfx(Player p) =>
            BlockedClones().SingleOrDefault(g => g.transform.parent == p.transform);

        /// <summary>
        /// The block timer is private to Humanoid, so it is read through reflection. The edge-case
        /// theory needs its exact value.
        /// </summary>
        private static float BlockTimer(Player p) =>
            (float)typeof(Humanoid).GetField("m_blockTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);

        private static float AnimSpeed(Player p) => p.GetComponent<Animator>().speed;

        private static HitData FrontHit(float slash) =>
            World.Hit(-Vector3.forward, slash);

        // Raises the guard, lets one hit land 0.02 s into it, lowers the guard.
        private static void ParryHit(Player p)
        {
            ZInput.SetButton("Block", true);
            World.Frames(3);
            p.Damage(FrontHit(10f));
            ZInput.SetButton("Block", false);
        }

        // Steps until the monster's swing has been judged by the plug-in.
        private static void UntilJudged()
        {
            // Polls for up to 40 frames, 0.8 s at the 0.02 s step used throughout. The diagnostic
            // line only appears once the plug-in has ruled on the swing, and the final assert
            // fails the test if it never does.
            for (int i = 0; i < 40 && !Log.Has("[PPR-DIAG]"); i++) World.Frames(1);
            Assert.True(Log.Has("[PPR-DIAG]"));
        }

        [Fact]
        public void MonsterSwing_InsideWindow_OpensCounterWindow_AndSpawnsColouredHeadEffect_OutsideIsNormalBlock()
        {
            // Worked colour: FF, 80 and 00 give 1, 128/255 and 0 for red, green and blue. These
            // are the values the particle start colour, the gradient's first key and the material
            // must all carry.
            using var _ = new Setting<string>(PPRConfig.VFXColorHex, "#FF8000");
            Player player = World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster();

            // Guard raised 0.16 s before the hit: a normal block with the shield's own effect.
            int before = BlockedClones().Length;
            monster.StartAttack(player, false);
            World.Frames(5);
            ZInput.SetButton("Block", true);
            UntilJudged();
            Assert.False(PPRState.IsParryWindowActive(player));
            Assert.Equal(before + 1, BlockedClones().Length);
            Assert.Null(HeadVfx(player));

            ZInput.SetButton("Block", false);
            World.Frames(60);
            // Clearing the log is required: without it, the diagnostic line from the first swing
            // would let UntilJudged return at once for the second swing.
            Log.Clear();

            // Guard raised just before the hit: a perfect parry.
            before = BlockedClones().Length;
            monster.StartAttack(player, false);
            World.Frames(10);
            ZInput.SetButton("Block", true);
            UntilJudged();
            Assert.True(PPRState.IsParryWindowActive(player));
            Assert.Equal(before, BlockedClones().Length); // block effect held back, head effect not yet

            // The head effect appears one frame after the parry, so it is looked up only after
            // that frame has run.
            World.Frames(1);
            GameObject vfx = HeadVfx(player);
            Assert.NotNull(vfx);
            Assert.Equal(before + 1, BlockedClones().Length);
            Assert.True(vfx.activeInHierarchy);
            // Having no ZNetView means the head effect is a plain local object and not a networked
            // instance.
            Assert.Null(vfx.GetComponent<ZNetView>());
            Assert.Equal(new Vector3(0f, PPRConfig.VFXOffsetY.Value, 0f), vfx.transform.localPosition);
            Color want = new Color(1f, 128f / 255f, 0f, 1f);
            Color ps = vfx.GetComponent<ParticleSystem>().main.startColor.color;
            Assert.Equal((want.r, want.g, want.b), (ps.r, ps.g, ps.b));
            Color fade = vfx.GetComponent<ParticleSystem>().colorOverLifetime.color.gradient.colorKeys[0].color;
            Assert.Equal((want.r, want.g, want.b), (fade.r, fade.g, fade.b));
            Color mat = vfx.GetComponent<Renderer>().materials[0].color;
            Assert.Equal((want.r, want.g, want.b), (mat.r, mat.g, mat.b));
        }

        [Fact]
        public void SecondaryAttack_InWindow_ConsumesIt_AndSpeedsTheAttackUntilItEnds_WindowAlsoEndsByTime()
        {
            using var mul = new Setting<float>(PPRConfig.CounterSpeedMultiplier, 4f);
            using var win = new Setting<float>(PPRConfig.CounterWindow, 0.2f);
            Player player = World.SpawnPlayer();

            ParryHit(player);
            World.Frames(1);
            Assert.NotNull(HeadVfx(player));
            ZInput.PressButton("SecondaryAttack");
            World.Frames(1);
            Assert.True(player.InAttack());
            Assert.False(PPRState.IsParryWindowActive(player));
            Assert.Null(HeadVfx(player));
            // The count starts at 1 for the frame already stepped, and each loop frame while the
            // attack lasts must run at the 4x multiplier. At 0.02 s per frame, a 0.8 s attack at
            // 4x takes about 10 frames.
            int frames = 1;
            for (; player.InAttack() && frames < 60; frames++)
            {
                World.Frames(1);
                if (player.InAttack()) Assert.Equal(4f, AnimSpeed(player));
            }
            // The 60-frame cap stops the loop from spinning forever if the attack never ends. The
            // lower bound of the range is 10 and the upper bound is 13, which leaves room for the
            // frames spent on entering and leaving the attack.
            Assert.InRange(frames, 10, 13); // 0.8 s at 4x, not the 40 frames of a plain attack
            Assert.False(PPRState.IsCounterSpeedActive(player));
            World.Frames(1);
            Assert.Equal(1f, AnimSpeed(player));

            // Left alone, the window closes after CounterWindow and takes the head effect with it.
            ParryHit(player);
            // With CounterWindow at 0.2 s, or 10 frames, the window is still open 8 frames after
            // the parry frame and closed 4 frames later. A secondary attack made after that runs
            // at normal speed.
            World.Frames(8);
            Assert.True(PPRState.IsParryWindowActive(player));
            Assert.NotNull(HeadVfx(player));
            World.Frames(4);
            Assert.False(PPRState.IsParryWindowActive(player));
            Assert.Null(HeadVfx(player));
            ZInput.PressButton("SecondaryAttack");
            World.Frames(3);
            Assert.True(player.InAttack());
            Assert.Equal(1f, AnimSpeed(player));
        }

        [Fact]
        public void DamageInsideWindow_IsCutBySetPercent()
        {
            using var _ = new Setting<float>(PPRConfig.DamageReductionPercent, 75f);
            Player player = World.SpawnPlayer();

            float h = player.GetHealth();
            player.Damage(FrontHit(20f));
            // Without a raised guard, the first hit lands in full: 20 damage.
            Assert.Equal(20f, h - player.GetHealth(), 3);

            ParryHit(player);
            World.Frames(1);
            h = player.GetHealth();
            player.Damage(FrontHit(20f));
            // Inside the window, 75 percent of 20 is cut, which leaves 20 × 0.25 = 5.
            Assert.Equal(5f, h - player.GetHealth(), 3);
        }

        // Timer exactly at ParryWindow (half-open), or a shield without a timed-block bonus:
        // a normal block with the shield's own effect and no window.
        [Theory]
        [InlineData("edge")]
        [InlineData("bonus1")]
        public void NoPerfectParry_AtWindowEdge_OrWithoutTimedBlockBonus(string kind)
        {
            Player player = World.SpawnPlayer();
            if (kind == "bonus1") World.Equip(player, World.Shield("ShieldPlain", timedBlockBonus: 1f));
            ZInput.SetButton("Block", true);
            World.Frames(4);
            // The hit below comes on the same frame, so the timer read here is the one the hit is
            // judged against. The window setting is made only after this read because the edge
            // case needs the timer's exact value.
            float timer = BlockTimer(player);
            Assert.InRange(timer, 0.01f, 0.09f);
            // For "edge", the window equals the timer, so the hit sits exactly on the boundary.
            // For "bonus1", the window is 0.1, above any timer in the checked range, so only the
            // shield's bonus of 1 can rule out a parry.
            using var _ = new Setting<float>(PPRConfig.ParryWindow, kind == "edge" ? timer : 0.1f);

            int before = BlockedClones().Length;
            player.Damage(FrontHit(10f));
            Assert.False(PPRState.IsParryWindowActive(player));
            Assert.Equal(before + 1, BlockedClones().Length);
            World.Frames(1);
            Assert.Null(HeadVfx(player));
        }

        [Fact]
        public void WeaponWithoutSecondaryAttack_PerfectBlockOpensNoWindow_AndSecondaryInWindowOnlyConsumesIt()
        {
            Player player = World.SpawnPlayer();
            ItemDrop.ItemData club = World.Weapon("Club", secondary: false);
            World.Equip(player, club);
            ParryHit(player);
            // The log line reports that the counter window is disabled for this weapon, because it
            // has no secondary attack.
            Assert.True(Log.Has("카운터윈도우=비활성"));
            Assert.False(PPRState.IsParryWindowActive(player));
            World.Frames(1);
            Assert.Null(HeadVfx(player));

            World.Equip(player, World.Weapon());
            World.Frames(1);
            ParryHit(player);
            World.Frames(1);
            Assert.True(PPRState.IsParryWindowActive(player));
            // The club is swapped in while the window is still open. The secondary press must then
            // close the window without starting an attack or the speed boost.
            player.EquipItem(club);
            ZInput.PressButton("SecondaryAttack");
            World.Frames(1);
            Assert.False(PPRState.IsParryWindowActive(player));
            Assert.False(PPRState.IsCounterSpeedActive(player));
            Assert.False(player.InAttack());
            Assert.Null(HeadVfx(player));
        }
    }
}
