// Stand-in for Unity's UI layer: uGUI (UnityEngine.UI), the event system (UnityEngine.EventSystems) and TextMesh Pro (TMPro).
// Written from the plug-in's callers and the documented behaviour of these public APIs only.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        /// <summary>Pointer position in screen pixels (origin bottom-left).</summary>
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    /// <summary>`current` is the last enabled EventSystem; RaycastAll lists the raycast-target Graphics under the point, topmost first.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_enabled = new List<EventSystem>();

        /// <summary>
        /// Unity's EventSystem.current returns the first EventSystem in its enabled list, and its
        /// setter moves one to the front. This getter returns the most recently enabled one, so
        /// with two enabled systems the answers differ.
        /// </summary>
        public static EventSystem current
        {
            get { return s_enabled.Count > 0 ? s_enabled[s_enabled.Count - 1] : null; }
        }

        protected virtual void OnEnable()
        {
            s_enabled.Remove(this);
            s_enabled.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_enabled.Remove(this);
        }

        /// <summary>
        /// Every active raycast-target Graphic under any root is tested here in reverse hierarchy
        /// order, with no Canvas or GraphicRaycaster needed. Unity hits only graphics drawn by a
        /// Canvas that has a raycaster, sorted by that raycaster and by graphic depth.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Vector2 point = eventData.position;
            var inOrder = new List<Graphic>();
            foreach (Transform root in Transform.s_roots.ToArray()) CollectGraphics(root, inOrder);
            for (int i = inOrder.Count - 1; i >= 0; i--)
            {
                Graphic g = inOrder[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                RectTransform rt = g.rectTransform;
                if (rt is null || !RectTransformUtility.RectangleContainsScreenPoint(rt, point)) continue;
                raycastResults.Add(new RaycastResult { gameObject = g.m_gameObject });
            }
        }

        static void CollectGraphics(Transform t, List<Graphic> into)
        {
            GameObject go = t.m_gameObject;
            if (go.m_destroyed || !go.m_activeSelf) return;
            foreach (Component c in go.m_components)
                if (!c.m_destroyed && c is Graphic g) into.Add(g);
            foreach (Transform child in t.m_children) CollectGraphics(child, into);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    /// <summary>A UI element that draws something; it lives on a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Top = 2 }

        Sprite m_Sprite;
        Type m_Type = Type.Simple;
        float m_FillAmount = 1f;
        FillMethod m_FillMethod = FillMethod.Radial360;
        int m_FillOrigin;
        bool m_FillClockwise = true;
        bool m_PreserveAspect;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Type type { get { return m_Type; } set { m_Type = value; } }
        /// <summary>How much of a Filled image shows, kept within 0..1.</summary>
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public FillMethod fillMethod { get { return m_FillMethod; } set { m_FillMethod = value; } }
        public int fillOrigin { get { return m_FillOrigin; } set { m_FillOrigin = value; } }
        public bool fillClockwise { get { return m_FillClockwise; } set { m_FillClockwise = value; } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { m_PreserveAspect = value; } }
    }

    /// <summary>Draws a copy of the graphic offset by effectDistance in effectColor.</summary>
    public class Shadow : UIBehaviour
    {
        /// <summary>
        /// Only the two settings are stored and nothing is drawn, unlike Unity's Shadow, which is a
        /// mesh effect that adds the offset copy.
        /// </summary>
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }
        public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; } }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextAlignmentOptions
    {
        TopLeft, Center = 4,
    }

    /// <summary>A font asset; its material is the default material of text using it.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    /// <summary>Text of TextMesh Pro. Abstract, so only a concrete kind (TextMeshProUGUI) can be added.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        float m_fontSize = 36f;
        float m_fontSizeMin = 18f;
        float m_fontSizeMax = 72f;
        bool m_enableAutoSizing;
        FontStyles m_fontStyle = FontStyles.Normal;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; } }

        /// <summary>The material text is drawn with; the font's material unless one was set.</summary>
        public virtual Material fontSharedMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null); }
            set { m_sharedMaterial = value; }
        }

        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
