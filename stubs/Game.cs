// Stand-in for the game's own classes, which can't be had here. Each does the game's part of the
// plug-in's jobs and no more: the inventory panel with its crafting tree, recipe rows and tabs;
// containers, inventories that stack for real; and the network view, access, ownership, in-use and
// revision state that the base search reads. Methods that the plug-in patches keep their names and
// parameter names and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, Crossbows = 14 }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Skills.SkillType m_skillType;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A grid of slots; stacks of the same item fill up to the item's max stack size.</summary>
public class Inventory
{
    /// <summary>
    /// Items have no grid positions here and only their number is held against the w*h slots,
    /// unlike the game's inventory, which places each stack at a grid position.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_slots = w * h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel >= worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    private IEnumerable<ItemDrop.ItemData> StacksFor(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = StacksFor(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) +
                   (m_slots - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    /// <summary>Adds the whole stack or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in StacksFor(item).ToList())
        {
            int n = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            RemoveItem(item, n);
            amount -= n;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".Aggregate(17, (h, c) => h * 31 + c);
}

/// <summary>A networked object's shared data: ints, its owner peer, and a data revision.</summary>
public class ZDO
{
    public static long LocalSession = 1;
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    public uint DataRevision { get; set; }
    public long Owner = LocalSession;

    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => _ints[hash] = value;
    public bool IsOwner() => Owner == LocalSession;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class TombStone : MonoBehaviour { }

/// <summary>A guard stone: inside its radius only its owner has access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public long m_ownerID;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a.m_ownerID != me &&
            (a.transform.position - point).sqrMagnitude <= (a.m_radius + radius) * (a.m_radius + radius));
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 4;
    public bool m_checkGuardStone = true;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;
    private ZNetView m_nview;
    private uint m_lastRevision;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview?.GetZDO() != null) m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_creator == playerID;

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Opens the chest in the inventory panel, unless it is locked or someone has it open.</summary>
    public bool Interact(Player character, bool hold, bool alt)
    {
        if (hold || !CheckAccess(character.GetPlayerID())) return false;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    // The owner saves a change to the network data, which moves its revision on.
    private void OnContainerChanged()
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.DataRevision++;
        m_lastRevision = zdo.DataRevision;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public readonly List<Recipe> m_knownRecipes = new List<Recipe>();

    private void Awake() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public void GetAvailableRecipes(ref List<Recipe> available) => available.AddRange(m_knownRecipes);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $word that has a translation.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public class UIGamePad : MonoBehaviour { }
public class ButtonTextColor : MonoBehaviour { }

/// <summary>Effects are visual only; nothing is spawned here.</summary>
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        new GameObject[0];
}

/// <summary>
/// The inventory panel. Awake builds the crafting panel tree with sizes: the tab strip, the recipe
/// list in a scroll rect with its scrollbar beside it, and the recipe details. The craft tab is
/// selected while its button is not interactable, and likewise the upgrade tab.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public TMP_Text m_recipeName;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    public RectTransform m_craftingStationLevelRoot;
    public EffectList m_moveItemEffects = new EffectList();

    private Container m_currentContainer;
    private float m_recipeListBaseSize;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Awake()
    {
        instance = this;
        Sprite blank = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        RectTransform root = (RectTransform)transform;
        root.sizeDelta = new Vector2(1920f, 1080f);

        m_crafting = Node("Crafting", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-680f, -320f), new Vector2(-120f, 320f));
        Node("Bkg", m_crafting, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>().sprite = blank;

        RectTransform tabs = Node("TabsButtons", m_crafting, new Vector2(0f, 1f), Vector2.one, new Vector2(10f, -46f), new Vector2(-10f, -10f));
        m_tabCraft = Tab(tabs, "Craft", 0f, blank);
        m_tabUpgrade = Tab(tabs, "Upgrade", 126f, blank);
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);

        RectTransform list = Node("RecipeList", m_crafting, Vector2.zero, new Vector2(0.45f, 1f), new Vector2(10f, 10f), new Vector2(0f, -56f));
        RectTransform scroll = Node("Recipes", list, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-16f, 0f));
        scroll.gameObject.AddComponent<Image>().sprite = blank;
        scroll.gameObject.AddComponent<ScrollRect>();
        m_recipeListRoot = Node("ListRoot", scroll, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -400f), Vector2.zero, 0.5f, 1f);
        m_recipeListScroll = Node("RecipeScroll", list, new Vector2(1f, 0f), Vector2.one, new Vector2(-12f, 0f), Vector2.zero).gameObject.AddComponent<Scrollbar>();
        m_recipeListBaseSize = m_recipeListRoot.rect.height;

        RectTransform details = Node("Decription", m_crafting, new Vector2(0.45f, 0f), Vector2.one, new Vector2(6f, 10f), new Vector2(-10f, -56f));
        m_recipeName = Text("Name", details, "");
        m_craftButton = Node("CraftButton", details, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-60f, 10f), new Vector2(60f, 40f)).gameObject.AddComponent<Button>();
        Image craftImage = m_craftButton.gameObject.AddComponent<Image>();
        craftImage.sprite = blank;
        m_craftButton.targetGraphic = craftImage;
        m_craftingStationName = Text("StationName", details, "");
        m_craftingStationIcon = Node("StationIcon", details, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
        m_craftingStationLevelRoot = Node("LevelRoot", details, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);

        m_recipeElementPrefab = new GameObject("RecipeElement", typeof(RectTransform));
        m_recipeElementPrefab.SetActive(false);
        ((RectTransform)m_recipeElementPrefab.transform).sizeDelta = new Vector2(200f, 28f);
        Node("bkg", m_recipeElementPrefab.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>().sprite = blank;
        Text("name", m_recipeElementPrefab.transform, "");
    }

    private static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, float pivotX = 0.5f, float pivotY = 0.5f)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(pivotX, pivotY);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
        return rt;
    }

    private static TMP_Text Text(string name, Transform parent, string value)
    {
        TMP_Text text = Node(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset();
        text.text = value;
        return text;
    }

    private static Button Tab(RectTransform strip, string label, float left, Sprite sprite)
    {
        RectTransform rt = Node(label, strip, Vector2.zero, new Vector2(0f, 1f), new Vector2(left, 0f), new Vector2(left + 120f, 0f), 0f);
        Image image = rt.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        Button button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        rt.gameObject.AddComponent<UIGamePad>();
        rt.gameObject.AddComponent<ButtonTextColor>();
        Text("Text", rt, label);
        Node("gamepad_hint", rt, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        return button;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        container?.SetInUse(true);
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
    }

    // Escape or the inventory key closes the panel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible) return;
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab))
        {
            Hide();
            return;
        }
        UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    public bool InCraftTab() => !m_tabCraft.interactable;
    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    // The upgrade tab lists the recipes of items that the player carries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView1 = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        if (InUpradeTab()) recipes.RemoveAll(r => FindCarried(player, r) == null);
        UpdateRecipeList(recipes);
    }

    private static ItemDrop.ItemData FindCarried(Player player, Recipe recipe) =>
        player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared == recipe.m_item.m_itemData.m_shared);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            bool canCraft = recipe.m_resources.All(r => player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
            GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
            TMP_Text label = element.transform.Find("name").GetComponent<TMP_Text>();
            label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            label.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
            m_availableRecipes.Add(new RecipeDataPair(recipe, InUpradeTab() ? FindCarried(player, recipe) : null, element, canCraft));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        // Only the station name, icon and level root are set here; the game's UpdateRecipe also
        // fills in the selected recipe's details and craft button.
        m_craftingStationName.text = "Crafting";
        m_craftingStationIcon.gameObject.SetActive(true);
        m_craftingStationLevelRoot.gameObject.SetActive(true);
    }
}
