/*
 * Lets the player cycle a role on the shield under the mouse pointer while the inventory is open.
 * A Player.Update postfix filters to the local player, an open inventory and a fresh press of the
 * configured key. Only then does it resolve the item under the pointer and call
 * PPRShieldRole.Cycle. The role is logged before and after. Each early exit writes a debug line
 * naming the stage that stopped it, plus a UI raycast summary where the grid or item was missing.
 * A separate InventoryGrid.OnEnable postfix logs the player grid's size and cell child layout once
 * per session.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PPR
{
    [HarmonyLib.HarmonyPatch]
    public static class PPRShieldAssignPatch
    {
        /// <summary>
        /// Set only after a successful structure dump, so grids that are skipped or empty do not
        /// use up the single log.
        /// </summary>
        private static bool _loggedGridStructureThisSession;

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        [HarmonyLib.HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            if (!InventoryGui.IsVisible())
                return;

            // GetKeyDown is true only on the frame the key goes down, so holding it cycles once.
            if (!Input.GetKeyDown(PPRConfig.ShieldAssignKey.Value))
                return;

            PPRExceptionGuard.Run("ShieldAssign.Input", () => InputLogic(__instance));
        }

        private static void InputLogic(Player player)
        {
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;

            if (grid == null)
            {
                LogRaycastSummary();
                PPRDebugLog.Log("방패 지정 입력 무시 — 단계: 플레이어 그리드 없음(InventoryGui.instance.m_playerGrid가 null)");
                return;
            }

            Vector2i pointerPos = new Vector2i(ZInput.pointerPosition);

            ItemDrop.ItemData item = grid.GetItem(pointerPos);

            if (item == null)
            {
                LogRaycastSummary();
                PPRDebugLog.Log("방패 지정 입력 무시 — 단계: 마우스 아래 아이템 없음");
                return;
            }

            // Non-shield items are logged and left unchanged.
            bool isShield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

            if (!isShield)
            {
                PPRDebugLog.Log($"방패 지정 — 아이템={item.m_shared?.m_name}, 위치=({item.m_gridPos.x},{item.m_gridPos.y}), 방패아님=예(무시)");
                return;
            }

            // Reading the role on both sides of Cycle lets the log show the actual transition.
            PPRShieldRoleKind before = PPRShieldRole.GetRole(item);
            PPRShieldRole.Cycle(player, item);
            PPRShieldRoleKind after = PPRShieldRole.GetRole(item);

            PPRDebugLog.Log($"방패 지정 — 아이템={item.m_shared?.m_name}, 위치=({item.m_gridPos.x},{item.m_gridPos.y}), 방패아님=아니오, 역할 {before} -> {after}");
        }

        /// <summary>
        /// A diagnostic only. It lists how many UI elements the mouse is over and names the first
        /// result, which the log labels topmost. This helps explain why no item was found.
        /// </summary>
        private static void LogRaycastSummary()
        {
            if (EventSystem.current == null)
            {
                PPRDebugLog.Log("레이캐스트 진단 — EventSystem.current가 null");
                return;
            }

            PointerEventData data = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };

            // The buffer is shared and reused, so it must be cleared before each RaycastAll fills
            // it.
            _raycastBuffer.Clear();
            EventSystem.current.RaycastAll(data, _raycastBuffer);

            if (_raycastBuffer.Count == 0)
            {
                PPRDebugLog.Log("레이캐스트 진단 — 잡힌 UI 없음");
                return;
            }

            PPRDebugLog.Log($"레이캐스트 진단 — 총 {_raycastBuffer.Count}개 잡힘, 최상단={_raycastBuffer[0].gameObject.name}");
        }

        /// <summary>
        /// Kept as a static field to avoid allocating a new list on every diagnostic call.
        /// </summary>
        private static readonly List<RaycastResult> _raycastBuffer = new List<RaycastResult>();

        [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), "OnEnable")]
        [HarmonyLib.HarmonyPostfix]
        public static void OnEnable_Postfix(InventoryGrid __instance)
        {
            if (_loggedGridStructureThisSession)
                return;

            PPRExceptionGuard.Run("ShieldAssign.GridStructureLog", () => LogGridStructureOnce(__instance));
        }

        private static void LogGridStructureOnce(InventoryGrid grid)
        {
            // Every InventoryGrid passes through OnEnable. Only the player's own grid is logged.
            if (InventoryGui.instance == null || grid != InventoryGui.instance.m_playerGrid)
                return;

            if (grid.m_gridRoot == null)
                return;

            InventoryElement[] elements = grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true);

            if (elements.Length == 0)
                return;

            _loggedGridStructureThisSession = true;

            // Positions are zero-based, so the size is the maximum plus one. Cells reaching x 7
            // and y 3 are reported as 8x4.
            int maxX = 0, maxY = 0;
            foreach (InventoryElement el in elements)
            {
                if (el.Position.x > maxX) maxX = el.Position.x;
                if (el.Position.y > maxY) maxY = el.Position.y;
            }

            PPRDebugLog.Log($"플레이어 인벤토리 그리드 열림 — 크기 {maxX + 1}x{maxY + 1}, 칸 수={elements.Length}");

            // Only the first cell's direct children are listed, on the assumption that every cell
            // shares that layout.
            Transform first = elements[0].GetElementRectTransform();
            var children = new List<string>();
            for (int i = 0; i < first.childCount; i++)
                children.Add(first.GetChild(i).name);

            PPRDebugLog.Log("칸 하위 구조(첫 칸 기준) — 자식: " + string.Join(", ", children));
        }
    }
}
