// Stand-in for the game that src/Plugin.cs patches: its classes in the global namespace, as plain data
// and methods, with only the members that the plugin calls. The world is flat, with the start temple at
// its centre; the host (example/) fills the object database and the prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public class SharedData { public string m_name; public float m_food, m_foodStamina, m_foodEitr; }
    }
}

public class Piece
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class WearNTear : MonoBehaviour { public bool m_noSupportWear; }
public class Container : MonoBehaviour { }
public class Valkyrie : MonoBehaviour { }

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    /// <summary>
    /// This stub keeps every item and always returns true, while the game's inventory refuses an
    /// item it has no room for and returns false.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) { items.Add(item); return true; }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxCarryWeight = 300f;
    public bool m_noPlacementCost;
    private readonly Inventory inventory = new Inventory();
    private readonly HashSet<string> knownRecipes = new HashSet<string>(), knownItems = new HashSet<string>();
    private CraftingStation station;
    private bool intro = true;

    private void Awake() => m_localPlayer = this;
    public CraftingStation GetCurrentCraftingStation() => station;
    public void SetCraftingStation(CraftingStation craftingStation) => station = craftingStation;
    public void AddKnownRecipe(Recipe recipe) => knownRecipes.Add(recipe.name);
    public void AddKnownItem(ItemDrop.ItemData item) => knownItems.Add(item.m_shared.m_name);
    public Inventory GetInventory() => inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public void SetIntro(bool intro) => this.intro = intro;
    // The stand-in player never sits or rides, so there is nothing to get off.
    public void AttachStop() { }
    // Under a roof piece that spans the player's head.
    public bool IsUnderRoof() => FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Any(piece => piece.name.Contains("roof") &&
        piece.transform.position.y > transform.position.y && Vector3.Distance(new Vector3(piece.transform.position.x, 0f, piece.transform.position.z), new Vector3(transform.position.x, 0f, transform.position.z)) < 2f);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null, 1);
        return true;
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActive(bool active) => IsActive = active;
}

// The inventory window with its crafting panel, on a 1920x1080 overlay canvas, in bottom-left coordinates.
public class InventoryGui : MonoBehaviour
{
    public record RecipeRow(Recipe Recipe, ItemDrop.ItemData ItemData, GameObject InterfaceElement);
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_crafting, m_recipeListRoot;
    public UIGroupHandler m_inventoryGroup;
    public TMP_Text m_craftingStationName;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace = 32f;
    public Button m_tabCraft, m_tabUpgrade, m_repairButton;
    public List<RecipeRow> m_availableRecipes = new List<RecipeRow>();
    private bool craftTab = true;

    private void Awake()
    {
        instance = this;
        RectTransform canvas = Panel("GUI", null, 0f, 0f, 1920f, Screen.height, typeof(Canvas));
        transform.SetParent(canvas, false);
        m_inventoryRoot = Panel("Inventory", transform, 0f, 0f, 1920f, Screen.height, typeof(UIGroupHandler), typeof(CanvasGroup));
        m_inventoryRoot.gameObject.SetActive(false);
        m_inventoryGroup = m_inventoryRoot.GetComponent<UIGroupHandler>();
        Panel("FoodBar", m_inventoryRoot, 40f, 40f, 32f, 32f, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = "food_icon" };
        m_crafting = Panel("Crafting", m_inventoryRoot, 200f, 380f, 600f, 550f, typeof(Image));
        m_craftingStationName = Panel("StationName", m_crafting, 20f, 500f, 300f, 30f, typeof(TMP_Text)).GetComponent<TMP_Text>();
        Sprite tab = new Sprite { name = "crafting_tab" };
        m_tabCraft = Tab("TabCraft", "Craft", 20f, tab, new Color(1f, 0.6f, 0.2f), OnTabCraftPressed);
        m_tabUpgrade = Tab("TabUpgrade", "Upgrade", 130f, tab, new Color(0.6f, 0.45f, 0.3f), OnTabUpgradePressed);
        m_repairButton = Panel("RepairButton", m_crafting, -50f, 480f, 40f, 40f, typeof(Image), typeof(Button)).GetComponent<Button>();
        RectTransform list = Panel("RecipeList", m_crafting, 20f, 60f, 300f, 420f);
        m_recipeListRoot = Panel("Content", list, 0f, 0f, 0f, 0f);
        m_recipeListRoot.anchorMin = m_recipeListRoot.pivot = new Vector2(0f, 1f); m_recipeListRoot.anchorMax = new Vector2(1f, 1f);
        m_recipeListScroll = Panel("Scrollbar", m_crafting, 325f, 60f, 10f, 420f, typeof(Scrollbar)).GetComponent<Scrollbar>();
    }

    private static RectTransform Panel(string name, Transform parent, float x, float y, float width, float height, params Type[] components)
    {
        RectTransform panel = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        panel.SetParent(parent, false);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 0f);
        panel.anchoredPosition = new Vector2(x, y); panel.sizeDelta = new Vector2(width, height);
        return panel;
    }

    private Button Tab(string name, string label, float x, Sprite sprite, Color color, Action pressed)
    {
        RectTransform tab = Panel(name, m_crafting, x, 550f, 100f, 30f, typeof(Image), typeof(Button));
        Image image = tab.GetComponent<Image>(); image.sprite = sprite; image.color = color;
        Panel("Text", tab, 0f, 0f, 100f, 30f, typeof(TMP_Text)).GetComponent<TMP_Text>().text = label;
        Button button = tab.GetComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(pressed);
        return button;
    }

    public bool InCraftTab() => craftTab;
    public void Show(Container container, int activeGroup)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        m_inventoryGroup.SetActive(true);
        OnTabCraftPressed();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_inventoryRoot.gameObject.SetActive(false);
    public void OnTabCraftPressed() { craftTab = true; UpdateCraftingPanel(true); }
    public void OnTabUpgradePressed() { craftTab = false; UpdateCraftingPanel(true); }

    // The Craft tab lists the recipes made at the player's station; the Upgrade tab lists the items
    // that can be upgraded there, of which the stand-in player has none.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        m_craftingStationName.text = station ? station.m_name : "";
        UpdateRecipeList(ObjectDB.instance.m_recipes.Where(recipe => craftTab && station && recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name).ToList());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeRow row in m_availableRecipes) Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            RectTransform element = Panel(recipe.m_item.name, m_recipeListRoot, 0f, -m_availableRecipes.Count * m_recipeListSpace, 300f, 30f, typeof(Image));
            element.anchorMin = element.anchorMax = element.pivot = new Vector2(0f, 1f);
            m_availableRecipes.Add(new RecipeRow(recipe, recipe.m_item.m_itemData, element.gameObject));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, recipes.Count * m_recipeListSpace);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

// The start menu, the session and the world: what the manual test mode calls to start a game.
public static class FileHelpers { public enum FileSource { Local } }
public class World
{
    public string m_name;
    public static World GetCreateWorld(string name, FileHelpers.FileSource source) => new World { m_name = name };
}
public class Game : MonoBehaviour
{
    public static string m_profileName;
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => m_profileName = filename;
}
public class ZNet : MonoBehaviour
{
    public static World m_world;
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) => m_world = world;
}
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake() => instance = this;
    // The main scene brings the local player, who arrives carried by a Valkyrie, with the intro text shown.
    public void LoadMainScene()
    {
        new GameObject("Player", typeof(Player), typeof(Rigidbody));
        new GameObject("Valkyrie", typeof(Valkyrie));
        new GameObject("TextViewer", typeof(TextViewer));
    }
}
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private void Awake() => instance = this;
    public void HideIntro() => gameObject.SetActive(false);
}
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    public bool GetLocationIcon(string name, out Vector3 position) { position = Vector3.zero; return name == "StartTemple"; }
    public float GetGroundHeight(Vector3 position) => 0f;
}
public class Localization
{
    public static Localization instance = new Localization();
    // No language file is loaded, so a text keeps its $tokens.
    public string Localize(string text) => text;
}
