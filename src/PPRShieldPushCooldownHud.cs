using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PPR
{
    // Cooldown indicator for the shield push ("freeze pulse"), shown as a small slot on the player's HUD.
    // By default it sits at SpecialAttack's default HUD position (50% from the left, 15% from the bottom).
    // This mod doesn't hard-depend on SpecialAttack, so we try to READ its saved position from its config
    // and mirror it. If SpecialAttack is loaded, the x goes 400px right of its hp bar so its HUD isn't covered.
    // We draw a small ICON of the shield the player is blocking with while the cooldown runs and hide the slot
    // once it's ready. The GameObject and its TMP label are built once and cached in statics.
    internal static class PPRShieldPushCooldownHud
    {
        private const string SpecialAttackGuid = "com.specialattack.plugin";
        private const float SlotSize = 42f;      // 36px icon + 3px frame on each side

        // How far to shift right of SpecialAttack's hp-bar X when its HUD is installed.
        private const float RightOffsetWhenInstalled = 400f;

        private static GameObject _root;
        private static RectTransform _rect;
        private static Image _bg;
        private static Image _icon;
        private static Image _overlay;
        private static TMP_Text _label;
        private static bool _built;
        private static bool _startupLogged;

        // SpecialAttack's saved HUD position, read reflectively (no hard dependency) — nulls until first tried;
        // when unreadable we just use the default position.
        private static bool _reflectionAttempted;
        private static FieldInfo _hudXField;
        private static FieldInfo _hudYField;

        public static void Update(Player player)
        {
            if (!PPRConfig.ShieldPushEnabled.Value) { Hide(); return; }
            PPRExceptionGuard.Run("ShieldPush.CooldownHud", () => UpdateLogic(player));
        }

        private static void UpdateLogic(Player player)
        {
            // Any call for a player other than the local one hides the tile, and so does a call
            // while the HUD root is gone.
            if (player == null || player != Player.m_localPlayer || Hud.instance == null || Hud.instance.m_rootObject == null) { Hide(); return; }

            // ZNet server time is used when available, so readyAt from PPRShieldPushState has to
            // be on that same clock. Local time is the fallback only when ZNet is absent.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            double readyAt = PPRShieldPushState.CooldownReadyAt(player);
            double remaining = readyAt - now;

            if (!_startupLogged)
            {
                _startupLogged = true;
                bool saInstalled = Chainloader.PluginInfos.ContainsKey(SpecialAttackGuid);
                PPRDebugLog.Log("PPR-PUSH", $"쿨타임 표시 준비 — 이펙트=fx_Adrenaline1(아드레날린)/현재 방패 blockEffect(원반×{PPRConfig.ShieldPushImpactDiscScale.Value:F1}), "
                              + $"SpecialAttack 감지={saInstalled}(같은 캔버스에 끼어들 공개 지점이 없어 독립 슬롯으로 옆에 배치)");
            }

            // Past this point remaining is always above zero, so the label below never reads "0".
            if (remaining <= 0) { Hide(); return; }

            EnsureBuilt();
            if (!_built) return;

            ApplyPosition();
            _root.SetActive(true);
            // The floor of 0.01 keeps a cooldown configured as zero from dividing by zero. For
            // example, a cooldown of 10 with 4.2 left gives frac 0.42 and the label "5".
            float total = Mathf.Max(0.01f, PPRConfig.ShieldPushCooldown.Value);
            float frac = Mathf.Clamp01((float)remaining / total);
            _overlay.fillAmount = frac;                       // dark part = remaining time
            // Ceiling rounds 0.3s up to "1", so the tile counts down to 1 and then hides.
            _label.text = Mathf.CeilToInt((float)remaining).ToString();
            ItemDrop.ItemData guard = PPRAccess.GetCurrentBlocker(player);   // what you're blocking with right now
            // The icon shows only when the blocker is a Shield. When blocking with anything else,
            // the sprite is cleared and the dark tile stays blank.
            Sprite icon = (guard != null && guard.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) ? guard.GetIcon() : null;
            _icon.sprite = icon;
            _icon.enabled = icon != null;
        }

        /// <summary>
        /// Checking activeSelf skips a redundant SetActive on every frame while the tile is already
        /// hidden.
        /// </summary>
        private static void Hide() { if (_root != null && _root.activeSelf) _root.SetActive(false); }

        // Builds the slot once, as a CHILD of Hud.m_rootObject.
        private static void EnsureBuilt()
        {
            // When Unity destroys the HUD, _root compares equal to null even though _built stays
            // true, so the slot is rebuilt under the new HUD.
            if (_built && _root != null) return;
            TMP_Text font = ResolveFontSource();
            // _built is not set on this path, which is why the caller checks it before touching
            // the cached components.
            if (font == null) return;   // try again next frame once the HUD's labels are alive

            _root = new GameObject("PPR_ShieldPushCooldown");
            // The slot starts inactive so it never shows at the origin before ApplyPosition places
            // it.
            _root.SetActive(false);
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            _rect = _root.AddComponent<RectTransform>();
            // Both anchors sit at the parent's bottom-left corner, so anchoredPosition is a pixel
            // offset from that corner, and the left-edge pivot makes x the slot's left edge.
            _rect.anchorMin = Vector2.zero; _rect.anchorMax = Vector2.zero; _rect.pivot = new Vector2(0f, 0.5f);   // anchored left, vertical centre
            _rect.sizeDelta = new Vector2(SlotSize, SlotSize);

            _bg = _root.AddComponent<Image>();
            _bg.color = new Color(0f, 0f, 0f, 0.48f);   // dark tile behind the icon
            _bg.raycastTarget = false;

            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(_root.transform, false);
            var iconRect = iconGo.AddComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 0.5f); iconRect.anchorMax = new Vector2(0.5f, 0.5f); iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(36f, 36f);
            _icon = iconGo.AddComponent<Image>();
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;

            // The dimming fill, stretched over the whole slot, radial from 12 o'clock so it shrinks away as the
            // cooldown elapses.
            var overlayGo = new GameObject("Overlay");
            overlayGo.transform.SetParent(_root.transform, false);
            var overlayRect = overlayGo.AddComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero; overlayRect.anchorMax = Vector2.one; overlayRect.offsetMin = overlayRect.offsetMax = Vector2.zero;
            _overlay = overlayGo.AddComponent<Image>();
            _overlay.color = new Color(0f, 0f, 0f, 0.58f);
            _overlay.type = Image.Type.Filled;
            _overlay.fillMethod = Image.FillMethod.Radial360;
            _overlay.fillOrigin = (int)Image.Origin360.Top;
            _overlay.fillClockwise = false;   // counter-clockwise fill
            _overlay.raycastTarget = false;

            // Siblings render in creation order: icon, then overlay, then this label, so the
            // number stays above the dark sweep.
            var labelGo = new GameObject("Text");
            labelGo.transform.SetParent(_root.transform, false);
            var labelRect = labelGo.AddComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one; labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            _label = labelGo.AddComponent<TextMeshProUGUI>();              // explicit TMP type — `AddComponent<TMP_Text>()` is rejected by Unity
            _label.font = font.font;                                       // the HUD's own game font
            _label.fontSharedMaterial = font.fontSharedMaterial;
            _label.alignment = TextAlignmentOptions.Center;
            _label.color = Color.white;
            _label.fontSize = 14f;
            _label.fontStyle = FontStyles.Bold;
            _label.raycastTarget = false;
            var shadow = labelGo.AddComponent<Shadow>();                   // keeps the label legible over the icon
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            _built = true;
        }

        // Places the slot at SpecialAttack's HUD position (fractions of the parent size), shifted right when
        // SpecialAttack is installed. Read live, so moving SpecialAttack's HUD never desyncs us.
        private static void ApplyPosition()
        {
            float hudX = 0.5f, hudY = 0.15f;     // SpecialAttack's position: 50% from the left, 15% from the bottom
            bool specialAttack = Chainloader.PluginInfos.ContainsKey(SpecialAttackGuid);
            if (specialAttack) TryReadSpecialAttackHudPosition(ref hudX, ref hudY);

            // With a 1920×1080 parent and the defaults, x = 960 + 400 = 1360 when SpecialAttack is
            // loaded, and y = 162.
            Vector2 parentSize = _rect.parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
            float x = parentSize.x * Mathf.Clamp01(hudX) + (specialAttack ? RightOffsetWhenInstalled : 0f);   // +400 so its HUD doesn't cover us
            float y = parentSize.y * Mathf.Clamp01(hudY);
            _rect.anchoredPosition = new Vector2(x, y);
        }

        // Reads SpecialAttack's public static config entries so we track its bar across its config reloads.
        // Anything unreadable → keep the current/default values.
        private static void TryReadSpecialAttackHudPosition(ref float hudX, ref float hudY)
        {
            // The reflective lookup runs only once. If the type or fields aren't found, they stay
            // null and the default position is used for the rest of the session.
            if (!_reflectionAttempted)
            {
                _reflectionAttempted = true;
                try
                {
                    Type t = AccessTools.TypeByName("SpecialAttackPlugin.Plugin");
                    if (t != null) { _hudXField = AccessTools.Field(t, "HudX"); _hudYField = AccessTools.Field(t, "HudY"); }
                }
                catch { _hudXField = null; _hudYField = null; }
            }

            try
            {
                // The type pattern rejects a null or non-float entry, leaving the incoming value
                // untouched.
                if (_hudXField?.GetValue(null) is ConfigEntry<float> vx) hudX = vx.Value;
                if (_hudYField?.GetValue(null) is ConfigEntry<float> vy) hudY = vy.Value;
            }
            catch { }
        }

        private static TMP_Text ResolveFontSource()
        {
            if (Hud.instance == null) return null;
            // Fonts are tried in order: hover name, then piece description, then any TMP label
            // under the HUD root, inactive ones included.
            TMP_Text primary = Hud.instance.m_hoverName;
            if (primary != null && primary.font != null) return primary;
            if (Hud.instance.m_pieceDescription != null && Hud.instance.m_pieceDescription.font != null) return Hud.instance.m_pieceDescription;
            foreach (TMP_Text t in Hud.instance.m_rootObject.GetComponentsInChildren<TMP_Text>(true)) if (t.font != null) return t;
            return null;
        }
    }
}
