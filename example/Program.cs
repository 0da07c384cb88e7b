// The host's part, as the game and the mod loader would do it: builds a small game world from a text file,
// loads the plugin the way BepInEx does, and plays a player's actions, printing what the crafting panel
// shows after each. Usage: Example [WORLD_FILE] [open STATION | click TAB | upgrade | craft | close | wait SECONDS | key KEY]...
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using FoodCategories;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public static readonly string DefaultWorld = Path.Combine(AppContext.BaseDirectory, "world.txt");

    // World file: one item a line, PREFAB $item_name HEALTH STAMINA EITR STATION [INGREDIENT:AMOUNT]...,
    // STATION being - for an item that no station crafts; a name alone on a line is a building piece.
    public static Plugin Start(string worldPath)
    {
        Engine.Clear();
        new GameObject("_GameMain", typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(FejdStartup));
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject Prefab(string name, params Type[] components)
        {
            GameObject prefab = new GameObject(name, components);
            prefab.transform.SetParent(prefabs.transform, false);
            return prefab;
        }
        string[][] lines = File.ReadAllLines(worldPath).Select(line => line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(words => words.Length > 0).ToArray();
        foreach (string[] words in lines)
        {
            if (words.Length == 1) { ZNetScene.instance.m_prefabs.Add(Prefab(words[0], typeof(WearNTear))); continue; }
            ItemDrop item = Prefab(words[0], typeof(ItemDrop)).GetComponent<ItemDrop>();
            item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = words[1], m_food = float.Parse(words[2], CultureInfo.InvariantCulture),
                m_foodStamina = float.Parse(words[3], CultureInfo.InvariantCulture), m_foodEitr = float.Parse(words[4], CultureInfo.InvariantCulture) };
            item.m_itemData.m_dropPrefab = item.gameObject;
            ObjectDB.instance.m_items.Add(item.gameObject);
        }
        foreach (string[] words in lines.Where(words => words.Length > 5 && words[5] != "-"))
        {
            GameObject station = ZNetScene.instance.GetPrefab(words[5]);
            if (!station)
            {
                station = Prefab(words[5], typeof(CraftingStation), typeof(WearNTear));
                station.GetComponent<CraftingStation>().m_name = "$" + words[5];
                ZNetScene.instance.m_prefabs.Add(station);
            }
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_" + words[0], m_item = ObjectDB.instance.GetItemPrefab(words[0]).GetComponent<ItemDrop>(), m_craftingStation = station.GetComponent<CraftingStation>(),
                m_resources = words.Skip(6).Select(word => word.Split(':')).Select(part => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(part[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(part[1]) }).ToArray() });
        }
        new GameObject("InventoryGui", typeof(InventoryGui));
        // One of each station stands in the world, in a row behind the start temple.
        foreach (GameObject station in ZNetScene.instance.m_prefabs.Where(prefab => prefab.GetComponent<CraftingStation>()).ToArray())
            UnityEngine.Object.Instantiate(station, new Vector3(ZNetScene.instance.m_prefabs.IndexOf(station) * 4f, 0f, -20f), Quaternion.identity);
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The player starts a game from the menu; in the manual test mode the plugin does that itself.
        if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") != "1") FejdStartup.instance.LoadMainScene();
        return plugin;
    }

    // Plays one action, then lets a frame pass.
    public static void Play(string verb, string argument = null)
    {
        InventoryGui gui = InventoryGui.instance;
        switch (verb)
        {
            case "open": UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).First(station => station.m_name == "$" + argument).Interact(Player.m_localPlayer, false, false); break;
            case "click": UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(tab => tab.name == "Food " + argument).onClick.Invoke(); break;
            case "upgrade": gui.m_tabUpgrade.onClick.Invoke(); break;
            case "craft": gui.m_tabCraft.onClick.Invoke(); break;
            case "close": gui.Hide(); break;
            case "wait": Engine.Run(float.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "key": Engine.Frame(Enum.Parse<KeyCode>(argument)); break;
            default: throw new ArgumentException("Unknown action: " + verb);
        }
        Engine.Frame();
    }

    // The food bar (its tabs, the highlighted one in brackets, and its top-left corner), then the
    // visible recipe rows top first with their y position, then the list's content height.
    public static string[] Describe()
    {
        RectTransform bar = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).FirstOrDefault(found => found.name == "Food Category Filters");
        string tabs = bar ? string.Join(" ", bar.GetComponentsInChildren<Button>().Select(tab => tab.GetComponent<Outline>()?.enabled == true ? "[" + tab.name.Substring(5) + "]" : tab.name.Substring(5))) + $" at ({bar.position.x}, {bar.position.y})" : "hidden";
        RectTransform list = InventoryGui.instance.m_recipeListRoot;
        return InventoryGui.instance.m_availableRecipes.Select(row => (RectTransform)row.InterfaceElement.transform).Where(row => row.gameObject.activeInHierarchy)
            .OrderByDescending(row => row.anchoredPosition.y).Select(row => $"{row.anchoredPosition.y,6} {row.name}")
            .Prepend("bar: " + tabs).Append("content height " + list.rect.height).ToArray();
    }

    public static void Main(string[] args)
    {
        int at = args.Length > 0 && File.Exists(args[0]) ? 1 : 0;
        Start(at == 1 ? args[0] : DefaultWorld);
        Engine.Frame();
        for (; at < args.Length; at++)
        {
            string verb = args[at], argument = verb is "open" or "click" or "wait" or "key" ? args[++at] : null;
            Console.WriteLine("> " + verb + (argument == null ? "" : " " + argument));
            Play(verb, argument);
            Console.WriteLine(string.Join(Environment.NewLine, Describe()));
        }
    }
}
