/*
 * Draws a small corner badge on inventory-grid and hotkey-bar slots that hold a shield with an
 * assigned role, and adds a colored role line to shield tooltips. Three Harmony postfixes run
 * after the game's own refresh or tooltip build, each inside PPRExceptionGuard, and pass control
 * to UpdateGridBadges, UpdateHotkeyBadges or AppendTooltip. Both slot paths read the role through
 * PPRShieldRole.GetRole and hand it to ApplyBadge. ApplyBadge builds a slot's badge once through
 * CreateBadge, caches it as a PPRShieldBadge component on the slot, and on later refreshes only
 * shows, hides and recolors its parts. Label fonts are copied from text already in the slot, or
 * else from the HUD hover name.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace PPR
{

    [HarmonyPatch]
    public static class PPRShieldIconOverlayPatch
    {
        /// <summary>
        /// Fill for a Back-only badge, and for the left half of a Both badge.
        /// </summary>
        private static readonly Color ColorBack = new Color(0.95f, 0.55f, 0.10f, 0.9f);

        /// <summary>
        /// Fill for an AutoEquip-only badge, and for the right half of a Both badge.
        /// </summary>
        private static readonly Color ColorAutoEquip = new Color(0.10f, 0.80f, 0.75f, 0.9f);

        /// <summary>
        /// Lives on the slot object itself, so ApplyBadge finds an existing badge with one
        /// GetComponent call instead of searching children. Background and Label form the
        /// single-role look, and the two halves with their labels form the Both look.
        /// </summary>
        private sealed class PPRShieldBadge : MonoBehaviour
        {
            public RectTransform Root;
            public Image Background;
            public TextMeshProUGUI Label;
            public Image LeftHalf;
            public TextMeshProUGUI LeftLabel;
            public Image RightHalf;
            public TextMeshProUGUI RightLabel;
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        public static void UpdateGui_Postfix(InventoryGrid __instance)
        {
            PPRExceptionGuard.Run("ShieldIcon.Grid", () => UpdateGridBadges(__instance));
        }

        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyPostfix]
        public static void UpdateIcons_Postfix(HotkeyBar __instance, Player __0)
        {
            PPRExceptionGuard.Run("ShieldIcon.HotkeyBar", () => UpdateHotkeyBadges(__instance, __0));
        }

        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        [HarmonyPostfix]
        public static void CreateItemTooltip_Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            PPRExceptionGuard.Run("ShieldIcon.Tooltip", () => AppendTooltip(item, tooltip));
        }

        private static void UpdateGridBadges(InventoryGrid grid)
        {
            if (grid.m_gridRoot == null) return;
            Inventory inventory = grid.GetInventory();
            if (inventory == null) return;

            // Passing true includes inactive elements, so slots hidden right now still have their
            // badge hidden or updated.
            InventoryElement[] elements = grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true);
            for (int i = 0; i < elements.Length; i++)
            {
                InventoryElement element = elements[i];
                ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
                // Non-shields and empty cells get None, which hides any badge left over from a
                // shield that used to sit in that cell.
                PPRShieldRoleKind role = (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    ? PPRShieldRole.GetRole(item)
                    : PPRShieldRoleKind.None;
                ApplyBadge(element.GetElementRectTransform(), role);
            }
        }

        private static void UpdateHotkeyBadges(HotkeyBar bar, Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return;

            // Child i of the bar is paired with the inventory cell (i, 0). For example, the third
            // child shows the item at (2, 0).
            int slotCount = bar.transform.childCount;
            for (int i = 0; i < slotCount; i++)
            {
                Transform slot = bar.transform.GetChild(i);
                ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
                PPRShieldRoleKind role = (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    ? PPRShieldRole.GetRole(item)
                    : PPRShieldRoleKind.None;
                ApplyBadge(slot, role);
            }
        }

        private static void AppendTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item == null || tooltip == null) return;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;

            PPRShieldRoleKind role = PPRShieldRole.GetRole(item);
            string textBack = PPRLocalizationManager.Desc("Tooltip.AssignedBack");
            string textAutoEquip = PPRLocalizationManager.Desc("Tooltip.AssignedAutoEquip");
            string textBoth = PPRLocalizationManager.Desc("Tooltip.AutoEquipShieldLabel");

            // A Both role shows the Back text and then the text for the AutoEquip part. The hex
            // colors match the badge fills: 1A, CC, BF are 0.10, 0.80, 0.75 of 255.
            string line = role switch
            {
                PPRShieldRoleKind.Back => "\n<color=#F2902A>" + textBack + "</color>",
                PPRShieldRoleKind.AutoEquip => "\n<color=#1ACCBF>" + textAutoEquip + "</color>",
                PPRShieldRoleKind.Both => "\n<color=#F2902A>" + textBack + "</color> + <color=#1ACCBF>" + textBoth + "</color>",
                _ => null,
            };
            if (line == null) return;
            // Runs as a postfix, so the line goes after the text the game has already built.
            tooltip.m_text += line;
        }

        private static void ApplyBadge(Transform slot, PPRShieldRoleKind holdRole)
        {
            if (slot == null) return;

            PPRShieldBadge badge = slot.GetComponent<PPRShieldBadge>();
            // When the config is off or there is no role, an existing badge is only deactivated,
            // never destroyed. No badge is ever created for a slot that does not need one.
            if (!PPRConfig.ShieldAssignIconsEnabled.Value || holdRole == PPRShieldRoleKind.None)
            {
                if (badge != null) badge.Root.gameObject.SetActive(false);
                return;
            }

            if (badge == null) badge = CreateBadge(slot);
            // A label can still have no font if neither a slot label nor the HUD hover name had
            // one at creation. Each refresh retries until a font is found.
            if (badge.Label.font == null) ApplyFont(slot, badge.Root, badge.Label);
            if (badge.LeftLabel.font == null) ApplyFont(slot, badge.Root, badge.LeftLabel);
            if (badge.RightLabel.font == null) ApplyFont(slot, badge.Root, badge.RightLabel);
            badge.Root.gameObject.SetActive(true);

            // Both splits the badge into two colored halves, B on the left and A on the right, and
            // hides the full-width background. The single-role branch does the reverse.
            if (holdRole == PPRShieldRoleKind.Both)
            {
                badge.Background.gameObject.SetActive(false);
                badge.Label.gameObject.SetActive(false);
                badge.LeftHalf.gameObject.SetActive(true);
                badge.LeftHalf.color = ColorBack;
                badge.LeftLabel.gameObject.SetActive(true);
                badge.LeftLabel.text = "B";
                badge.RightHalf.gameObject.SetActive(true);
                badge.RightHalf.color = ColorAutoEquip;
                badge.RightLabel.gameObject.SetActive(true);
                badge.RightLabel.text = "A";
            }
            else
            {
                badge.LeftHalf.gameObject.SetActive(false);
                badge.LeftLabel.gameObject.SetActive(false);
                badge.RightHalf.gameObject.SetActive(false);
                badge.RightLabel.gameObject.SetActive(false);
                badge.Background.gameObject.SetActive(true);
                badge.Label.gameObject.SetActive(true);
                if (holdRole == PPRShieldRoleKind.Back)
                {
                    badge.Background.color = ColorBack;
                    badge.Label.text = "B";
                }
                else
                {
                    badge.Background.color = ColorAutoEquip;
                    badge.Label.text = "A";
                }
            }
        }

        private static PPRShieldBadge CreateBadge(Transform slot)
        {
            // The marker component goes on the slot, while the visible parts are child objects
            // under a new root. The root stays inactive while it is built and is switched on at
            // the end.
            PPRShieldBadge badge = slot.gameObject.AddComponent<PPRShieldBadge>();

            GameObject rootGo = new GameObject("PPRShieldBadge", typeof(RectTransform));
            rootGo.SetActive(false);
            RectTransform root = (RectTransform)rootGo.transform;
            root.SetParent(slot, false);

            // The pivot and anchors at (1,1) pin an 18×18 square to the slot's top-right corner
            // with no offset.
            root.anchorMin = new Vector2(1f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(1f, 1f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(18f, 18f);
            badge.Root = root;

            RectTransform bgRt;
            // The background spans the full width (0 to 1), and the halves span 0 to 0.5 and 0.5
            // to 1. Full labels auto-size between 6 and 14, and half labels between 4 and 10.
            badge.Background = CreateHalf(root, "PPR_BadgeBg", 0f, 1f, out bgRt);
            badge.Label = CreateLabel(bgRt, "PPR_BadgeLabel", 6f, 14f);

            RectTransform leftRt;
            badge.LeftHalf = CreateHalf(root, "PPR_BadgeLeft", 0f, 0.5f, out leftRt);
            badge.LeftLabel = CreateLabel(leftRt, "PPR_BadgeLeftLabel", 4f, 10f);

            RectTransform rightRt;
            badge.RightHalf = CreateHalf(root, "PPR_BadgeRight", 0.5f, 1f, out rightRt);
            badge.RightLabel = CreateLabel(rightRt, "PPR_BadgeRightLabel", 4f, 10f);

            // The fonts are applied once the badge exists. FindSiblingLabel skips everything under
            // badge.Root, so the new labels cannot pick themselves as the source.
            ApplyFont(slot, badge.Root, badge.Label);
            ApplyFont(slot, badge.Root, badge.LeftLabel);
            ApplyFont(slot, badge.Root, badge.RightLabel);

            rootGo.SetActive(true);
            return badge;
        }

        /// <summary>
        /// The image stretches across the xMin to xMax fraction of the parent's width and its full
        /// height, with zero offsets. raycastTarget is off so the badge does not catch clicks meant
        /// for the slot.
        /// </summary>
        private static Image CreateHalf(RectTransform parent, string name, float xMin, float xMax, out RectTransform rt)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(xMin, 0f);
            rt.anchorMax = new Vector2(xMax, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The text fills its parent, is centered and white, and auto-sizes between fontMin and
        /// fontMax. raycastTarget is off for the same reason as the images.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(RectTransform parent, string name, float fontMin, float fontMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true;
            text.fontSizeMin = fontMin;
            text.fontSizeMax = fontMax;
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// The first non-badge text in the slot is preferred, so the badge matches the slot's own
        /// text. If there is none, the HUD hover name is used. If neither has a font, the label is
        /// left unchanged.
        /// </summary>
        private static void ApplyFont(Transform slot, Transform badgeRoot, TMP_Text label)
        {
            TMP_Text sibling = FindSiblingLabel(slot, badgeRoot);
            if (sibling != null && sibling.font != null)
            {
                label.font = sibling.font;
                label.fontSharedMaterial = sibling.fontSharedMaterial;
                return;
            }
            TextMeshProUGUI hover = Hud.instance != null ? Hud.instance.m_hoverName : null;
            if (hover != null && hover.font != null)
            {
                label.font = hover.font;
                label.fontSharedMaterial = hover.fontSharedMaterial;
            }
        }

        private static TMP_Text FindSiblingLabel(Transform slot, Transform badgeRoot)
        {
            // Inactive texts are included. IsChildOf is also true for badgeRoot itself, so all of
            // the badge's own labels are excluded.
            TMP_Text[] all = slot.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < all.Length; i++)
            {
                TMP_Text text = all[i];
                if (!text.transform.IsChildOf(badgeRoot))
                {
                    return text;
                }
            }
            return null;
        }
    }
}
