/*
 * Covers the shield roles the assign key sets in the inventory: None, Back, AutoEquip and Both. It
 * also covers the badges and tooltip lines that show those roles, and the automatic equipping of
 * the AutoEquip shield. Key presses are aimed by turning a slot's RectTransform into a screen
 * pointer position, walking up the parent chain. Each role is held by at most one shield: taking a
 * role moves it away from the previous holder, and releasing it hands it back. Auto-equip must
 * fire when a one-handed weapon is equipped in play, but not when the left hand is busy, on load,
 * or on the hide/show toggle.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Kind = PPR.PPRShieldRoleKind;

namespace PPR.Tests
{
    // Shield roles set with the assign key, their badges, and auto-equip.
    public class ShieldRoleTests : GameTest
    {
        public ShieldRoleTests(GameFixture fixture) : base(fixture) { }

        public override void Dispose()
        {
            // The pointer is reset so that a position aimed at a slot cannot carry into the next
            // test.
            ZInput.pointerPosition = Vector2.zero;
            base.Dispose();
        }

        // The player's own shield at (0,0) and sword at (1,0), plus a second shield at (2,0).
        private static Player Armed(out ItemDrop.ItemData a, out ItemDrop.ItemData b)
        {
            Player player = World.SpawnPlayer();
            a = player.GetInventory().GetItemAt(0, 0);
            b = World.Shield("ShieldBronzeBuckler");
            player.GetInventory().AddItem(b);
            return player;
        }

        private static Kind Role(ItemDrop.ItemData item) => PPRShieldRole.GetRole(item);

        private static void OpenInventory()
        {
            InventoryGui.instance.Show();
            World.Frames(1);
        }

        // Screen position of a RectTransform's pivot, from its anchors against its parents (overlay canvas).
        private static Vector2 PivotOnScreen(RectTransform rt)
        {
            // The recursion stops at a RectTransform with no RectTransform parent. That root is
            // treated as filling the screen, so its pivot lands at pivot × screen size.
            if (!(rt.parent is RectTransform p)) return Vector2.Scale(rt.pivot, new Vector2(Screen.width, Screen.height));
            Rect pr = p.rect;
            Vector2 lo = pr.min + Vector2.Scale(rt.anchorMin, pr.size);
            Vector2 hi = pr.min + Vector2.Scale(rt.anchorMax, pr.size);
            // The anchor box in the parent's space runs from lo to hi. The child's pivot sits at
            // lo + (hi − lo) × pivot, offset by anchoredPosition, and is then added to the
            // parent's own pivot on screen. Scale and rotation play no part.
            return PivotOnScreen(p) + lo + Vector2.Scale(hi - lo, rt.pivot) + rt.anchoredPosition;
        }

        private static void PointAt(int x, int y)
        {
            RectTransform rt = World.Element(x, y).GetElementRectTransform();
            // The pivot plus rect.min gives the lower-left corner, and half the size on top of
            // that gives the slot's centre.
            ZInput.pointerPosition = PivotOnScreen(rt) + rt.rect.min + Vector2.Scale(rt.rect.size, new Vector2(0.5f, 0.5f));
        }

        private static void PressOver(ItemDrop.ItemData item, KeyCode? key = null)
        {
            PointAt(item.m_gridPos.x, item.m_gridPos.y);
            // The key defaults to the configured assign key; the caller passes another key to
            // check that it is ignored.
            Input.PressKey(key ?? PPRConfig.ShieldAssignKey.Value);
            World.Frames(1);
        }

        [Fact]
        public void AssignKey_CyclesRoles_HandsRoleOver_AndGivesItBackOnRelease()
        {
            Armed(out var a, out var b);
            OpenInventory();
            PressOver(a);
            Assert.Equal(Kind.Back, Role(a));

            // b goes None -> Back -> AutoEquip -> Both -> None; a loses Back to it and gets it back.
            var expected = new[] { (Kind.None, Kind.Back), (Kind.Back, Kind.AutoEquip), (Kind.None, Kind.Both), (Kind.Back, Kind.None) };
            foreach (var step in expected)
            {
                PressOver(b);
                Assert.Equal(step, (Role(a), Role(b)));
            }
        }

        // Rule: of two shields that both hold both roles (the second one carried in with a newer
        // role time), the newer keeps both and the older loses both.
        [Fact]
        public void DuplicateHolders_NewestKeepsEachRole()
        {
            Player player = Armed(out var a, out var b);
            // Three cycles take a from None through Back and AutoEquip to Both, and record a role
            // time on a.
            for (int i = 0; i < 3; i++) PPRShieldRole.Cycle(player, a);
            b.m_customData["PPR_ShieldRole"] = "Both";
            // Both is written straight into b's custom data, with a role time one greater than
            // a's, so that two shields hold both roles and b is the newer.
            b.m_customData["PPR_ShieldRoleTime"] = (long.Parse(a.m_customData["PPR_ShieldRoleTime"]) + 1).ToString();

            Assert.True(PPRShieldRole.IsOnBack(player, out var back));
            Assert.Same(b, back);
            Assert.Same(b, PPRShieldRole.TryGetAutoEquipShield(player));
            // Shield a is checked only after the two lookups, which have resolved the duplicate in
            // b's favour.
            Assert.Equal((Kind.None, Kind.Both), (Role(a), Role(b)));
        }

        [Fact]
        public void AssignKey_IgnoredWithInventoryClosed_OverNonShield_OrOtherKey()
        {
            Player player = Armed(out var a, out _);
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(1, 0);
            OpenInventory();
            // The pointer is aimed while the inventory is open. The inventory is then hidden, so
            // the key press lands with the inventory closed.
            PointAt(0, 0);
            InventoryGui.instance.Hide();
            Input.PressKey(PPRConfig.ShieldAssignKey.Value);
            World.Frames(1);
            Assert.Equal(Kind.None, Role(a));

            OpenInventory();
            PressOver(sword);
            // Pressing over a non-shield must not even create the role key in the sword's custom
            // data.
            Assert.False(sword.m_customData.ContainsKey("PPR_ShieldRole"));
            // Mouse0 is not the assign key, so pressing it over the shield leaves the role
            // unchanged.
            PressOver(a, KeyCode.Mouse0);
            Assert.Equal(Kind.None, Role(a));

            // Once the assign key is rebound to G, G assigns a role.
            using var key = new Setting<KeyCode>(PPRConfig.ShieldAssignKey, KeyCode.G);
            PressOver(a, KeyCode.G);
            Assert.Equal(Kind.Back, Role(a));
        }

        private static Transform Badge(Transform slot)
        {
            Transform badge = slot.Find("PPRShieldBadge");
            // A badge counts only when it exists and is active, which covers both "never created"
            // and "hidden".
            return badge != null && badge.gameObject.activeSelf ? badge : null;
        }

        /// <summary>
        /// Returns null when the label's object is inactive, so a single-role badge and a split
        /// badge can be told apart.
        /// </summary>
        private static string Text(Transform badge, string path) =>
            badge.Find(path).gameObject.activeSelf ? badge.Find(path).GetComponent<TMPro.TextMeshProUGUI>().text : null;

        [Fact]
        public void Badges_ShowRoleOnGridAndHotbar_TooltipNamesIt_HiddenForNoneOrSettingOff()
        {
            Player player = Armed(out var a, out var b);
            PPRShieldRole.Cycle(player, a);
            PPRShieldRole.Cycle(player, b);
            PPRShieldRole.Cycle(player, b); // a: Back, b: AutoEquip
            OpenInventory();
            Transform bar = World.HotkeyBar.transform;
            // Hotbar children line up with the grid's first row by x, so child 0 is a's slot and
            // child 2 is b's slot.
            foreach (Transform slot in new[] { World.Element(0, 0).transform, bar.GetChild(0) })
                Assert.Equal("B", Text(Badge(slot), "PPR_BadgeBg/PPR_BadgeLabel"));
            foreach (Transform slot in new[] { World.Element(2, 0).transform, bar.GetChild(2) })
                Assert.Equal("A", Text(Badge(slot), "PPR_BadgeBg/PPR_BadgeLabel"));
            Assert.Null(Badge(World.Element(1, 0).transform));
            Assert.EndsWith(PPRLocalizationManager.Desc("Tooltip.AssignedBack") + "</color>", World.Element(0, 0).m_tooltip.m_text);
            Assert.EndsWith(PPRLocalizationManager.Desc("Tooltip.AssignedAutoEquip") + "</color>", World.Element(2, 0).m_tooltip.m_text);

            PPRShieldRole.Cycle(player, b); // b: Both, a: None
            World.Frames(1);
            foreach (Transform slot in new[] { World.Element(2, 0).transform, bar.GetChild(2) })
            {
                Transform badge = Badge(slot);
                Assert.Null(Text(badge, "PPR_BadgeBg/PPR_BadgeLabel"));
                // With both roles, the single label is hidden and the badge splits into a left
                // label reading B and a right label reading A.
                Assert.Equal(("B", "A"), (Text(badge, "PPR_BadgeLeft/PPR_BadgeLeftLabel"), Text(badge, "PPR_BadgeRight/PPR_BadgeRightLabel")));
            }
            string both = World.Element(2, 0).m_tooltip.m_text;
            Assert.Contains(PPRLocalizationManager.Desc("Tooltip.AssignedBack"), both);
            Assert.EndsWith(PPRLocalizationManager.Desc("Tooltip.AutoEquipShieldLabel") + "</color>", both);
            Assert.Null(Badge(World.Element(0, 0).transform));
            Assert.Null(Badge(bar.GetChild(0)));
            // With no role left, a's tooltip goes back to the bare item description, with no role
            // line appended.
            Assert.Equal(a.m_shared.m_description, World.Element(0, 0).m_tooltip.m_text);

            using var icons = new Setting<bool>(PPRConfig.ShieldAssignIconsEnabled, false);
            // One frame lets the badges refresh after the icons setting is turned off.
            World.Frames(1);
            Assert.Null(Badge(World.Element(2, 0).transform));
            Assert.Null(Badge(bar.GetChild(2)));
        }

        // "play": equip a one-handed weapon from the inventory; "held": the left hand already holds a
        // shield; "load": the game restores the worn sword on load; "show": hiding then showing hand items.
        [Theory]
        [InlineData("play")]
        [InlineData("held")]
        [InlineData("load")]
        [InlineData("show")]
        public void AutoEquip_WithOneHandedWeapon_NotWhenLeftHandBusy_OrOnLoadOrShowHandItems(string how)
        {
            Player player = World.SpawnPlayer(armed: false);
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData sword = World.Weapon(), other = World.Shield(), auto = World.Shield("ShieldBronzeBuckler");
            inventory.AddItem(sword);
            inventory.AddItem(other);
            inventory.AddItem(auto);
            // In the "show" case the sword is worn before the role is set, so the hide/show toggle
            // has a weapon to put away and bring back.
            if (how == "show") player.EquipItem(sword);
            PPRShieldRole.Cycle(player, auto);
            PPRShieldRole.Cycle(player, auto);
            Assert.Equal(Kind.AutoEquip, Role(auto));

            switch (how)
            {
                case "play":
                    player.UseItem(inventory, sword, true);
                    World.Frames(60);
                    break;
                case "held":
                    player.EquipItem(other);
                    player.UseItem(inventory, sword, true);
                    World.Frames(60);
                    break;
                case "load":
                    // The sword is marked as equipped before Load, so the load path restores it as
                    // worn; the auto-equip shield must stay unequipped.
                    sword.m_equipped = true;
                    player.Load(new List<ItemDrop.ItemData>(inventory.GetAllItems()));
                    break;
                case "show":
                    // The first press hides the hand items, which empties the right hand. The
                    // second press brings them back after 30 frames.
                    ZInput.PressButton("Hide");
                    World.Frames(30);
                    Assert.Null(player.RightItem);
                    ZInput.PressButton("Hide");
                    World.Frames(30);
                    break;
            }
            Assert.Same(sword, player.RightItem);
            // Only the "play" case auto-equips the shield. In "held" the shield already in hand
            // stays, and on load and show the left hand stays empty.
            Assert.Same(how == "play" ? auto : how == "held" ? other : null, player.LeftItem);

            // The suppression used on load and show is over: equipping the weapon in play works again.
            player.UnequipItem(player.LeftItem);
            player.UnequipItem(sword);
            player.UseItem(inventory, sword, true);
            World.Frames(60);
            Assert.Same(auto, player.LeftItem);
        }
    }
}
