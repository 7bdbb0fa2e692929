// Stand-in for the game's UI (Hud, InventoryGui, InventoryGrid, InventoryElement, UITooltip, HotkeyBar, DamageText):
// plain RectTransform hierarchies built in Awake, as the game's prefabs would hold them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class UIBuild
{
    public static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        return rt;
    }

    public static RectTransform Stretch(string name, Transform parent)
    {
        RectTransform rt = Rect(name, parent);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, TMP_FontAsset font)
    {
        TextMeshProUGUI text = Stretch(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        return text;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public TextMeshProUGUI m_pieceDescription;

    private void Awake()
    {
        instance = this;
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "HudFont";
        m_rootObject = UIBuild.Stretch("hudroot", transform).gameObject;
        m_hoverName = UIBuild.Label("HoverName", m_rootObject.transform, font);
        m_pieceDescription = UIBuild.Label("PieceDescription", m_rootObject.transform, font);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Blocked }

    public static DamageText instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The stand-in draws no text.
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";

    /// <summary>
    /// Only the text is kept and the topic argument is ignored in this stub, unlike the game's
    /// UITooltip, which also stores the topic.
    /// </summary>
    public void Set(string topic, string text)
    {
        m_text = text;
    }
}

// One slot of an inventory grid.
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public UITooltip m_tooltip;

    public RectTransform GetElementRectTransform() => (RectTransform)transform;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;

    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    // The grid fills itself with the local player's inventory when it is shown.
    private void OnEnable()
    {
        if (Player.m_localPlayer != null) UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per slot under m_gridRoot, laid out from its top-left corner.
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int count = m_inventory.GetWidth() * m_inventory.GetHeight();
        if (m_elements.Count != count)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            TMP_FontAsset font = Hud.instance != null ? Hud.instance.m_hoverName.font : null;
            for (int y = 0; y < m_inventory.GetHeight(); y++)
            {
                for (int x = 0; x < m_inventory.GetWidth(); x++)
                {
                    RectTransform rt = UIBuild.Rect("Element", m_gridRoot);
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    rt.sizeDelta = new Vector2(64f, 64f);
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement element = rt.gameObject.AddComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    element.m_icon = UIBuild.Stretch("icon", rt).gameObject.AddComponent<Image>();
                    // The amount label is created but never filled in this stub, while the game's
                    // grid writes the stack size of stackable items there.
                    UIBuild.Label("amount", rt, font);
                    element.m_tooltip = rt.gameObject.AddComponent<UITooltip>();
                    m_elements.Add(element);
                }
            }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.sprite = item?.GetIcon();
            element.m_icon.enabled = item != null;
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "");
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);
    }

    // The item in the slot under the screen point.
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        Vector2 point = new Vector2(cursorPosition.x, cursorPosition.y);
        foreach (InventoryElement element in m_elements)
            if (RectTransformUtility.RectangleContainsScreenPoint(element.GetElementRectTransform(), point))
                return m_inventory.GetItemAt(element.Position.x, element.Position.y);
        return null;
    }

}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = UIBuild.Stretch("root", transform);
        m_inventoryRoot.gameObject.SetActive(false);
        RectTransform gridRt = UIBuild.Rect("PlayerGrid", m_inventoryRoot);
        gridRt.anchorMin = gridRt.anchorMax = new Vector2(0.5f, 0.5f);
        gridRt.sizeDelta = new Vector2(560f, 280f);
        m_playerGrid = gridRt.gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_gridRoot = UIBuild.Stretch("Root", gridRt);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeInHierarchy;

    public void Show() => m_inventoryRoot.gameObject.SetActive(true);

    public void Hide() => m_inventoryRoot.gameObject.SetActive(false);

    private void Update()
    {
        if (IsVisible() && Player.m_localPlayer != null)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }
}

// One child per hotbar slot, showing row 0 of the local player's inventory.
public class HotkeyBar : MonoBehaviour
{
    public int m_slotCount = 8;

    private void Awake()
    {
        TMP_FontAsset font = Hud.instance != null ? Hud.instance.m_hoverName.font : null;
        for (int i = 0; i < m_slotCount; i++)
        {
            RectTransform slot = UIBuild.Rect("slot" + i, transform);
            slot.sizeDelta = new Vector2(64f, 64f);
            slot.anchoredPosition = new Vector2(i * 70f, 0f);
            UIBuild.Stretch("icon", slot).gameObject.AddComponent<Image>();
            UIBuild.Label("binding", slot, font).text = (i + 1).ToString();
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    private void UpdateIcons(Player player)
    {
        Inventory inventory = player.GetInventory();
        for (int i = 0; i < transform.childCount; i++)
        {
            Image icon = transform.GetChild(i).Find("icon").GetComponent<Image>();
            ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
            icon.sprite = item?.GetIcon();
            icon.enabled = item != null;
        }
    }
}
