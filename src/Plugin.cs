/*
 * Adds a column of food-category filter buttons (health, stamina, eitr, balanced and, on a
 * preparation table, feast) beside the game's crafting window while a cooking station's craft tab
 * is open, and hides and reorders food recipe rows to match the chosen filter. Harmony postfixes
 * on InventoryGui.UpdateRecipeList and InventoryGui.Update call Apply, which reads the window's
 * private recipe list by reflection, decides whether the station is a cauldron or a preparation
 * table, reuses or builds a FilterBar kept per window in Bars, and lays out the rows again from
 * remembered baselines. Postfixes on InventoryGui.Hide and UIGroupHandler.SetActive hide the bar.
 * When the FOOD_CATEGORIES_MANUAL_TEST environment variable is "1", Awake also starts a coroutine
 * that hosts a local world, spawns cooking stations, unlocks recipes, logs classification audits
 * and keeps the craft menu open. All shared state lives in static dictionaries keyed by window or
 * by row RectTransform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FoodCategories
{
    /// <summary>
    /// The Id constant serves as the BepInEx plugin identifier and also names the Harmony instance,
    /// so patches and unpatching are tied to the same string.
    /// </summary>
    [BepInPlugin(Id, "Food Categories", "0.1.35")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Because the Harmony instance is created with this id, OnDestroy's UnpatchAll(Id) removes
        /// only patches registered under it.
        /// </summary>
        public const string Id = "selbedor.foodcategories";
        /// <summary>
        /// All means no filtering and has no button: it is the state a bar starts in and the state
        /// it returns to when the active button is pressed again. The other values are the
        /// categories Classify returns.
        /// </summary>
        private enum FoodFilter { All, Health, Stamina, Eitr, Balanced, Feast }
        /// <summary>
        /// Per-window filter state. PreparationStation records which station kind the bar was built
        /// for, and GetOrCreateBar rebuilds the bar when that changes. The two tab templates supply
        /// the sprite and colour copied onto the background and the buttons.
        /// </summary>
        private sealed class FilterBar
        {
            public FoodFilter Current;
            public RectTransform Root;
            public bool PreparationStation;
            public Sprite TabSprite;
            public Image CraftTabTemplate;
            public Image UpgradeTabTemplate;
            /// <summary>
            /// Holds one button per offered filter: four on a cauldron, five with Feast on a
            /// preparation table. SetButtonColors walks this map on every Apply.
            /// </summary>
            public readonly Dictionary<FoodFilter, Button> Buttons = new Dictionary<FoodFilter, Button>();
        }
    private static readonly Harmony Harmony = new Harmony(Id);
    /// <summary>
    /// One bar per InventoryGui. A button's click handler also searches this map backwards to find
    /// the window its bar belongs to.
    /// </summary>
    private static readonly Dictionary<InventoryGui, FilterBar> Bars = new Dictionary<InventoryGui, FilterBar>();
    /// <summary>
    /// Earliest unscaled time at which the Update postfix may run Apply again for a window. This
    /// limits the refresh to about five times a second.
    /// </summary>
    private static readonly Dictionary<InventoryGui, float> NextCategoryRefresh = new Dictionary<InventoryGui, float>();
    /// <summary>
    /// Assigned in Awake. Static code logs through it with ?. so that nothing is logged before it
    /// is set.
    /// </summary>
    private static ManualLogSource TestLog;
    /// <summary>
    /// Item names already logged by Entries in test mode. The comparison ignores case, so each item
    /// is logged once per session whatever its casing.
    /// </summary>
    private static readonly HashSet<string> AuditedRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The anchoredPosition a row had when Apply first saw it. Apply keeps its x and replaces only
    /// y, so repeated filtering never builds on positions it set earlier.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2> OriginalRowPositions = new Dictionary<RectTransform, Vector2>();
    /// <summary>
    /// The sizeDelta a row had when first seen, written back on every layout pass so rows keep
    /// their native width.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2> OriginalRowSizes = new Dictionary<RectTransform, Vector2>();
    /// <summary>
    /// Set by the test coroutine once the station menu has been requested. While it is true in test
    /// mode, the Update postfix forces the craft window visible until Escape is pressed.
    /// </summary>
    private static bool KeepManualCraftMenuOpen;

    /// <summary>
    /// The logger is captured before patching so the static patch code can log. The test-only
    /// carry-weight patch is added on top of the attribute patches only when the environment
    /// variable is set.
    /// </summary>
    private void Awake()
    {
        TestLog = Logger;
        // Keeps the game loop running while the window is unfocused, which the unattended test
        // setup needs.
        if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1") Application.runInBackground = true;
        // PatchAll scans this assembly for [HarmonyPatch] classes, here the four nested patch
        // classes below.
        Harmony.PatchAll();
        // Temporary isolated manual-test adapter; normal ready-state runs do not install it.
        if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1" &&
            AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight)) is MethodInfo weight)
            Harmony.Patch(weight, postfix: new HarmonyMethod(typeof(Plugin), nameof(TestCarryWeightPostfix)));
        Logger.LogInfo("Food Categories: crafting food filters enabled.");
        // The coroutine runs on this MonoBehaviour, so it stops if the plugin object is destroyed.
        if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1")
            StartCoroutine(PrepareManualTest());
    }
    /// <summary>
    /// Removing the patches on destroy stops the postfixes from running against a plugin whose
    /// state is gone.
    /// </summary>
    private void OnDestroy() => Harmony.UnpatchAll(Id);
    /// <summary>
    /// Postfix on Player.GetMaxCarryWeight that replaces the result with 100000, so the large
    /// ingredient stacks given in test mode never exceed the limit.
    /// </summary>
    private static void TestCarryWeightPostfix(ref float __result)
    {
        if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1") __result = 100000f;
    }
    /// <summary>
    /// Builds a test scene step by step: a new local profile and world, the player at the start
    /// location, known recipes and ingredient stacks, a cauldron kitchen, a mead cauldron and a
    /// roofed preparation table, then audit logs, and finally opens the nearest station's crafting
    /// menu. Each step relies on the one before it.
    /// </summary>
    private IEnumerator PrepareManualTest()
    {
        // Realtime waits ignore Time.timeScale, so pausing or slowing the game does not stretch
        // these delays.
        yield return new WaitForSecondsRealtime(10f);
        // Appending the current tick count gives every run its own profile name.
        Game.SetProfile("FoodCategories_Manual_" + DateTime.UtcNow.Ticks, FileHelpers.FileSource.Local);
        // Hosts a local server on a world fetched or created under a fixed name, ready for the
        // main scene to load.
        ZNet.SetServer(true, false, false, "Food Categories test", "", World.GetCreateWorld("FoodCategories_Test", FileHelpers.FileSource.Local));
        // LoadMainScene is called by reflection and skipped if it cannot be found.
        AccessTools.Method(typeof(FejdStartup), "LoadMainScene")?.Invoke(FejdStartup.instance, null);
        // Polls once a second for up to 180 real seconds for the local player to exist. If the
        // player or any required singleton is still missing afterwards, the coroutine ends
        // silently.
        float deadline = Time.realtimeSinceStartup + 180f;
        while (!Player.m_localPlayer && Time.realtimeSinceStartup < deadline) yield return new WaitForSecondsRealtime(1f);
        if (!Player.m_localPlayer || !ObjectDB.instance || !ZNetScene.instance) yield break;
        yield return new WaitForSecondsRealtime(4f);

        // Intro Valkyrie objects are removed through ZNetScene, and the intro state is cleared
        // below, so the player is free to move.
        foreach (Valkyrie valkyrie in FindObjectsByType<Valkyrie>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(valkyrie.gameObject);
        Player player = Player.m_localPlayer;
        player.SetIntro(false); player.AttachStop();
        if (TextViewer.instance) TextViewer.instance.HideIntro();
        // Reads the StartTemple location icon position and lifts the spawn to 0.2 above the ground
        // there.
        ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 spawn);
        spawn.y = ZoneSystem.instance.GetGroundHeight(spawn) + 0.2f;
        // Both the transform and the Rigidbody are moved, and velocity is zeroed, so physics does
        // not pull the player back or carry momentum into the new spot.
        player.transform.position = spawn; player.GetComponent<Rigidbody>().position = spawn;
        player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // Placement cost is switched off by reflection while the pieces below are spawned and
        // switched back on after them.
        AccessTools.Field(typeof(Player), "m_noPlacementCost")?.SetValue(player, true);
        Logger.LogInfo("Native food labels: " + Localization.instance.Localize("$item_food_health") + " | " + Localization.instance.Localize("$item_food_stamina") + " | " + Localization.instance.Localize("$item_food_eitr"));
        Logger.LogInfo("TEST station interaction APIs: " + string.Join(" | ", typeof(CraftingStation).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(method => method.Name.IndexOf("interact", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("craft", StringComparison.OrdinalIgnoreCase) >= 0).Select(method => method.Name + "(" + string.Join(",", method.GetParameters().Select(parameter => parameter.ParameterType.Name)) + ")")));
        Logger.LogInfo("Native UI sprite candidates: " + string.Join(", ", Resources.FindObjectsOfTypeAll<Sprite>().Where(sprite => sprite.name.IndexOf("food", StringComparison.OrdinalIgnoreCase) >= 0 || sprite.name.IndexOf("health", StringComparison.OrdinalIgnoreCase) >= 0 || sprite.name.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) >= 0 || sprite.name.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0 || sprite.name.IndexOf("fork", StringComparison.OrdinalIgnoreCase) >= 0).Select(sprite => sprite.name).Distinct().Take(80)));
        // Collects recipes for food, feasts and meads. IsFood rejects meads, so IsMead has to be
        // checked separately for them.
        var recipes = ObjectDB.instance.m_recipes.Where(recipe => recipe?.m_item && (IsFood(recipe.m_item.m_itemData) || IsFeast(recipe.m_item.m_itemData) || IsMead(recipe.m_item.m_itemData))).ToList();
        foreach (Recipe recipe in recipes)
        {
            // AddKnownRecipe is found by its Recipe parameter and called by reflection. Each
            // ingredient item is also marked known so recipes show as craftable.
            AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) })?.Invoke(player, new object[] { recipe });
            player.AddKnownItem(recipe.m_item.m_itemData);
            foreach (Piece.Requirement requirement in recipe.m_resources)
                if (requirement?.m_resItem) player.AddKnownItem(requirement.m_resItem.m_itemData);
        }

        // Fixed starter stock by prefab name. Names without an ItemDrop prefab are skipped.
        foreach ((string prefabName, int amount) ingredient in new[] { ("Hammer", 1), ("Wood", 100), ("Stone", 100), ("Tin", 40), ("RawMeat", 20),
            ("DeerMeat", 20), ("WolfMeat", 20), ("LoxMeat", 20), ("Raspberry", 20), ("Blueberries", 20), ("Cloudberry", 20),
            ("Mushroom", 20), ("Honey", 20), ("Barley", 20), ("BarleyFlour", 20), ("FishRaw", 20), ("Thistle", 20),
            ("Dandelion", 20), ("GreydwarfEye", 20), ("Bloodbag", 20), ("FreezeGland", 20), ("Ooze", 20), ("Entrails", 20) })
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(ingredient.prefabName);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            // The prefab's item data is cloned, given its drop prefab and the listed stack size,
            // and then added to the inventory.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab; data.m_stack = ingredient.amount;
            player.GetInventory().AddItem(data);
        }
        // Adds each distinct mead ingredient once. Requirements are grouped by resource name,
        // ignoring case, and the first of each group is kept. The stack is at least 20: a
        // requirement of 10 gives 20 and one of 30 gives 30.
        foreach (Piece.Requirement requirement in recipes.Where(recipe => IsMead(recipe.m_item.m_itemData))
            .SelectMany(recipe => recipe.m_resources).Where(requirement => requirement?.m_resItem).GroupBy(requirement => requirement.m_resItem.name, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
        {
            GameObject prefab = requirement.m_resItem.gameObject; ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (!drop) continue;
            ItemDrop.ItemData data = drop.m_itemData.Clone(); data.m_dropPrefab = prefab; data.m_stack = Math.Max(20, requirement.m_amount);
            player.GetInventory().AddItem(data);
        }

        // The cauldron kitchen is 6 m ahead of the player on the ground. The cauldron sits 1.15
        // above a fire pit and extensions are spread around it.
        Vector3 kitchen = spawn + player.transform.forward * 6f;
        kitchen.y = ZoneSystem.instance.GetGroundHeight(kitchen);
        SpawnTestPiece("fire_pit", kitchen);
        SpawnTestPiece("piece_cauldron", kitchen + Vector3.up * 1.15f, 180f);
        SpawnTestPiece("piece_cauldron_ext1_spice", kitchen + new Vector3(-2.3f, 0f, 1.4f), 35f);
        SpawnTestPiece("piece_cauldron_ext3_butchertable", kitchen + new Vector3(2.3f, 0f, 1.4f), -35f);
        SpawnTestPiece("piece_cauldron_ext4_pans", kitchen + new Vector3(-2.3f, 0f, -1.4f), 145f);
        SpawnTestPiece("piece_cauldron_ext5_mortarandpestle", kitchen + new Vector3(2.3f, 0f, -1.4f), -145f);
        SpawnTestPiece("piece_cauldron_ext6_rollingpins", kitchen + new Vector3(0f, 0f, 2.8f));
        SpawnTestPiece("piece_cauldron_ext7_smoker", kitchen + new Vector3(0f, 0f, -2.8f), 180f);
        // The mead cauldron setup is 6 m to the player's right of the kitchen, again over its own
        // fire pit.
        Vector3 meadKitchen = kitchen + player.transform.right * 6f;
        meadKitchen.y = ZoneSystem.instance.GetGroundHeight(meadKitchen);
        GameObject meadFire = SpawnTestPiece("fire_pit", meadKitchen);
        GameObject meadCauldron = SpawnTestPiece("piece_meadcauldron", meadKitchen + Vector3.up * 1.15f, 180f);
        // The log shows "prefab not found" in place of any piece that SpawnTestPiece could not
        // create.
        Logger.LogInfo("Food Categories manual Mead setup: Mead Cauldron=" + (meadCauldron ? meadCauldron.name : "prefab not found") + ", fire pit beneath=" + (meadFire ? meadFire.name : "prefab not found"));
        // The preparation table is 12 m right of the kitchen and enclosed by three walls, two roof
        // pieces and a floor above.
        Vector3 table = kitchen + player.transform.right * 12f; table.y = ZoneSystem.instance.GetGroundHeight(table) + 0.05f;
        SpawnTestPiece("piece_preptable", table, 90f);
        SpawnTestPiece("wood_wall", table + new Vector3(-2f, 1.3f, 0f), 90f);
        SpawnTestPiece("wood_wall", table + new Vector3(2f, 1.3f, 0f), -90f);
        SpawnTestPiece("wood_wall", table + new Vector3(0f, 1.3f, 2f), 180f);
        SpawnTestPiece("wood_roof_45", table + new Vector3(-1f, 1.75f, 0f), 90f);
        SpawnTestPiece("wood_roof_45", table + new Vector3(1f, 1.75f, 0f), -90f);
        SpawnTestPiece("wood_floor_2x2", table + new Vector3(0f, 1.9f, 0f), 0f);
        // Restores placement cost now that building is done and sets the stored max carry weight
        // field by reflection.
        AccessTools.Field(typeof(Player), "m_noPlacementCost")?.SetValue(player, false);
        AccessTools.Field(typeof(Player), "m_maxCarryWeight")?.SetValue(player, 100000f);
        // Puts the player 0.45 m from the table on +z, facing it.
        Vector3 place = table + new Vector3(0f, 0f, 0.45f); place.y = ZoneSystem.instance.GetGroundHeight(place) + 0.2f;
        player.transform.position = place; player.transform.rotation = Quaternion.LookRotation((table - place).normalized, Vector3.up);
        player.GetComponent<Rigidbody>().position = place; player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // Waits a second before the roof check so the player settles at the new position.
        // IsUnderRoof is called by reflection and logged as "unavailable" if it is missing.
        yield return new WaitForSecondsRealtime(1f);
        object shelter = AccessTools.Method(typeof(Player), "IsUnderRoof")?.Invoke(player, null);
        Logger.LogInfo("Food Categories test shelter check: player under roof=" + (shelter ?? "unavailable") + ", table distance=" + Vector3.Distance(player.transform.position, table));
        // Counts food recipes per Classify category, giving text such as "Health=12, Stamina=9",
        // ordered by enum value.
        var recipeAudit = ObjectDB.instance.m_recipes.Select(recipe => recipe?.m_item?.m_itemData).Where(item => item != null).Where(IsFood).GroupBy(Classify).OrderBy(group => group.Key).Select(group => group.Key + "=" + group.Count());
        Logger.LogInfo("Food Categories recipe audit: " + string.Join(", ", recipeAudit));
        // Logs every food item in ObjectDB with its category and its three stat values.
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (item != null && IsFood(item)) Logger.LogInfo("Food Categories catalog: " + item.m_shared.m_name + "=" + Classify(item) + " (HP=" + item.m_shared.m_food + ", stamina=" + item.m_shared.m_foodStamina + ", eitr=" + item.m_shared.m_foodEitr + ")");
        }
        // Finds one item by its exact localization key. The log falls back to "not-found" and to
        // blank stats when it is absent.
        ItemDrop.ItemData unbaked = ObjectDB.instance.m_items.Select(prefab => prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null).FirstOrDefault(item => item != null && item.m_shared.m_name.Equals("$item_bakedpoteitr_uncooked", StringComparison.OrdinalIgnoreCase));
        string unbakedFilter = unbaked != null ? Classify(unbaked).ToString() : "not-found";
        Logger.LogInfo("Food Categories check: Unbaked Poteitr=" + unbakedFilter + " (HP=" + unbaked?.m_shared.m_food + ", stamina=" + unbaked?.m_shared.m_foodStamina + ", eitr=" + unbaked?.m_shared.m_foodEitr + "), Feast recipes=" + ObjectDB.instance.m_recipes.Count(recipe => recipe?.m_item && IsFeast(recipe.m_item.m_itemData)));
        // Counts food recipes tied to each station kind with the same BelongsToStation test that
        // Apply uses.
        Logger.LogInfo("Food Categories station audit: Cauldron=" + ObjectDB.instance.m_recipes.Count(recipe => recipe?.m_item && IsFood(recipe.m_item.m_itemData) && BelongsToStation(recipe, false)) + ", Preparation=" + ObjectDB.instance.m_recipes.Count(recipe => recipe?.m_item && IsFood(recipe.m_item.m_itemData) && BelongsToStation(recipe, true)));
        // Logs every recipe whose item name contains "pancake".
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(recipe => recipe?.m_item && recipe.m_item.m_itemData.m_shared.m_name.IndexOf("pancake", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            ItemDrop.ItemData row = recipe.m_item.m_itemData;
            Logger.LogInfo("Food Categories pancake check: " + row.m_shared.m_name + "=" + Classify(row) + " (HP=" + row.m_shared.m_food + ", stamina=" + row.m_shared.m_foodStamina + ", eitr=" + row.m_shared.m_foodEitr + ")");
        }
        // Logs every recipe whose item name contains "crust" or "sweetbread".
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(recipe => recipe?.m_item && (recipe.m_item.m_itemData.m_shared.m_name.IndexOf("crust", StringComparison.OrdinalIgnoreCase) >= 0 || recipe.m_item.m_itemData.m_shared.m_name.IndexOf("sweetbread", StringComparison.OrdinalIgnoreCase) >= 0)))
        {
            ItemDrop.ItemData row = recipe.m_item.m_itemData;
            Logger.LogInfo("Food Categories row audit: " + row.m_shared.m_name + "=" + Classify(row) + " (HP=" + row.m_shared.m_food + ", stamina=" + row.m_shared.m_foodStamina + ", eitr=" + row.m_shared.m_foodEitr + ")");
        }
        // Logs every food recipe that belongs to a preparation station.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(recipe => recipe?.m_item && IsFood(recipe.m_item.m_itemData) && BelongsToStation(recipe, true)))
        {
            ItemDrop.ItemData row = recipe.m_item.m_itemData;
            Logger.LogInfo("Food Categories preparation audit: " + row.m_shared.m_name + "=" + Classify(row) + " (HP=" + row.m_shared.m_food + ", stamina=" + row.m_shared.m_foodStamina + ", eitr=" + row.m_shared.m_foodEitr + ")");
        }
        Logger.LogInfo("Food Categories manual test ready: fully upgraded cauldron and Food Preparation Table placed.");
        Logger.LogInfo("Food Categories manual test Mead recipes unlocked: " + string.Join(", ", recipes.Where(recipe => IsMead(recipe.m_item.m_itemData)).Select(recipe => recipe.m_item.name)));
        // The station name comes from RecipeStationName, and the minimum level is read by
        // reflection, printing blank if the field is missing.
        Logger.LogInfo("Food Categories manual test Mead station requirements: " + string.Join(" | ", recipes.Where(recipe => IsMead(recipe.m_item.m_itemData)).Select(recipe => recipe.m_item.name + " station=" + RecipeStationName(recipe) + " level=" + AccessTools.Field(typeof(Recipe), "m_minStationLevel")?.GetValue(recipe))));
        // Picks the mead cauldron nearest the mead kitchen and the plain cauldron nearest the
        // kitchen. Names containing "meadcauldron" are excluded from the second search. The mead
        // cauldron is preferred when both exist.
        CraftingStation[] stations = FindObjectsByType<CraftingStation>(FindObjectsSortMode.None);
        CraftingStation meadStation = stations.Where(candidate => candidate && candidate.gameObject.name.IndexOf("meadcauldron", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(candidate => Vector3.Distance(candidate.transform.position, meadKitchen)).FirstOrDefault();
        CraftingStation cauldron = stations.Where(candidate => candidate && candidate.gameObject.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0 && candidate.gameObject.name.IndexOf("meadcauldron", StringComparison.OrdinalIgnoreCase) < 0).OrderBy(candidate => Vector3.Distance(candidate.transform.position, kitchen)).FirstOrDefault();
        CraftingStation activeStation = meadStation ? meadStation : cauldron;
        if (activeStation)
        {
            // Stands the player 1.4 m against the station's forward direction, 0.2 above ground.
            Vector3 next = activeStation.transform.position - activeStation.transform.forward * 1.4f;
            next.y = ZoneSystem.instance.GetGroundHeight(next) + 0.2f;
            player.transform.position = next; player.GetComponent<Rigidbody>().position = next; player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            // Aims from head height (1.5 up) at a point 0.35 above the station, then drops the
            // vertical part so the player only turns horizontally.
            Vector3 toStation = (activeStation.transform.position + Vector3.up * 0.35f - (next + Vector3.up * 1.5f)).normalized;
            player.transform.rotation = Quaternion.LookRotation(new Vector3(toStation.x, 0f, toStation.z), Vector3.up);
            // The crafting station is set before Interact is called, so the window knows which
            // station it serves.
            player.SetCraftingStation(activeStation);
            MethodInfo interaction = AccessTools.Method(typeof(CraftingStation), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            // Interact(Humanoid, bool, bool) is called by reflection. A missing method or a null
            // result counts as not opened.
            bool interactionOpened = interaction != null && (bool)(interaction.Invoke(activeStation, new object[] { player, false, false }) ?? false);
            InventoryGui gui = InventoryGui.instance;
            // The flag is set before any fallback, so the Update postfix keeps the window forced
            // open from the next frame on.
            KeepManualCraftMenuOpen = true;
            // If interaction failed, the inventory is opened directly, its root and group are
            // forced active, the craft tab is selected and the crafting panel is rebuilt.
            if (!interactionOpened)
            {
                AccessTools.Method(typeof(InventoryGui), "Show", new[] { typeof(Container), typeof(int) })?.Invoke(gui, new object[] { null, 0 });
                if (gui.m_inventoryRoot && !gui.m_inventoryRoot.gameObject.activeSelf) gui.m_inventoryRoot.gameObject.SetActive(true);
                if (gui.m_inventoryGroup && !gui.m_inventoryGroup.IsActive) gui.m_inventoryGroup.SetActive(true);
                AccessTools.Method(typeof(InventoryGui), "OnTabCraftPressed")?.Invoke(gui, null);
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) })?.Invoke(gui, new object[] { true });
            }
            // Lists mead rows currently in the window by drop prefab name, or by item name when
            // there is no prefab.
            List<string> meadRows = Entries(gui).Where(entry => IsMead(entry.Item)).Select(entry => entry.Item.m_dropPrefab ? entry.Item.m_dropPrefab.name : entry.Item.m_shared.m_name).ToList();
            TestLog?.LogInfo("TEST visible Mead rows=" + meadRows.Count + ": " + string.Join(", ", meadRows));
            TestLog?.LogInfo("TEST ready: " + (meadStation ? "Mead Cauldron" : "Cauldron fallback") + " menu requested (visible=" + (gui.m_inventoryRoot && gui.m_inventoryRoot.gameObject.activeInHierarchy) + ", recipes=" + Entries(gui).Count() + "); player is " + Vector3.Distance(player.transform.position, activeStation.transform.position) + "m from station; fire pit beneath Mead Cauldron and Food Preparation Table under a roof nearby.");
        }
        else Logger.LogWarning("TEST could not find a Cauldron or Mead Cauldron.");
    }
    /// <summary>
    /// Returns null when the prefab name is unknown. Otherwise it instantiates the prefab at the
    /// position, rotated about the vertical axis by yaw degrees, and sets the WearNTear no-support
    /// flag by reflection before returning the clone.
    /// </summary>
    private static GameObject SpawnTestPiece(string prefabName, Vector3 position, float yaw = 0f)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (!prefab) return null;
        GameObject clone = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f));
        // This is an isolated disposable UI sample. Avoid the native no-support gameplay instability.
        WearNTear wear = clone.GetComponent<WearNTear>();
        AccessTools.Field(typeof(WearNTear), "m_noSupportWear")?.SetValue(wear, true);
        return clone;
    }

    /// <summary>
    /// Runs after every native recipe list rebuild and resets scrolling to the top. Exceptions are
    /// logged as warnings so the native update is not interrupted.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    private static class RecipeListPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try { Apply(__instance, true); }
            catch (Exception error) { Debug.LogWarning("Food Categories: " + error.Message); }
        }
    }
    /// <summary>
    /// Each frame, in test mode, it keeps the craft window open. Outside the craft tab it hides the
    /// bar, and otherwise it reapplies filtering at most every 0.2 s to catch list changes that did
    /// not trigger a rebuild.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class CraftWindowRefreshPatch
    {
        /// <summary>
        /// The test-mode block comes before the visibility check, so a window forced open here is
        /// treated as visible in the same frame.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1" && KeepManualCraftMenuOpen)
            {
                // Escape clears the flag and skips forcing for that frame, which hands control
                // back to the native window.
                if (Input.GetKeyDown(KeyCode.Escape)) KeepManualCraftMenuOpen = false;
                else
                {
                    if (__instance.m_inventoryRoot && !__instance.m_inventoryRoot.gameObject.activeSelf) __instance.m_inventoryRoot.gameObject.SetActive(true);
                    if (__instance.m_inventoryGroup && !__instance.m_inventoryGroup.IsActive) __instance.m_inventoryGroup.SetActive(true);
                    if (__instance.m_crafting && !__instance.m_crafting.gameObject.activeSelf) __instance.m_crafting.gameObject.SetActive(true);
                    if (__instance.m_recipeListRoot && !__instance.m_recipeListRoot.gameObject.activeSelf) __instance.m_recipeListRoot.gameObject.SetActive(true);
                    // Every CanvasGroup above and below the inventory root, each taken once, is
                    // set fully opaque, interactive and raycast-blocking, so a fading group cannot
                    // hide or disable the forced window.
                    if (__instance.m_inventoryRoot) foreach (CanvasGroup group in __instance.m_inventoryRoot.GetComponentsInParent<CanvasGroup>(true).Concat(__instance.m_inventoryRoot.GetComponentsInChildren<CanvasGroup>(true)).Distinct())
                    {
                        group.alpha = 1f; group.interactable = true; group.blocksRaycasts = true;
                    }
                    if (!__instance.InCraftTab()) AccessTools.Method(typeof(InventoryGui), "OnTabCraftPressed")?.Invoke(__instance, null);
                }
            }
            // Unity null check, which is also false for a destroyed window.
            if (!__instance) return;
            Transform root = __instance.m_inventoryRoot;
            // The bar is shown only while the inventory root is active in the hierarchy, its UI
            // group is active and the craft tab is selected.
            if (!root || !root.gameObject.activeInHierarchy || !__instance.m_inventoryGroup || !__instance.m_inventoryGroup.IsActive || !__instance.InCraftTab()) { HideBar(__instance); return; }
            float now = Time.unscaledTime;
            // With a refresh at now = 10.0, allowed becomes 10.2, and calls before 10.2 return
            // here without work.
            if (NextCategoryRefresh.TryGetValue(__instance, out float allowed) && now < allowed) return;
            NextCategoryRefresh[__instance] = now + 0.2f;
            try { Apply(__instance); }
            catch (Exception error) { Debug.LogWarning("Food Categories refresh: " + error.Message); }
        }
    }
    /// <summary>
    /// Hides the bar whenever the native window is hidden. The bar object and its selected filter
    /// are kept for reuse.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class HideCraftMenuPatch { private static void Postfix(InventoryGui __instance) => HideBar(__instance); }

    // Compatibility fallback for active inventory groups that can disable the panel without this exact object's Hide call.
    [HarmonyPatch(typeof(UIGroupHandler), nameof(UIGroupHandler.SetActive))]
    private static class InventoryGroupVisibilityPatch
    {
        /// <summary>
        /// Reacts only to deactivation, and hides the bar of each tracked window whose inventory
        /// group is this handler.
        /// </summary>
        private static void Postfix(UIGroupHandler __instance, bool active)
        {
            if (active) return;
            foreach (InventoryGui gui in Bars.Keys.ToArray())
                if (gui && gui.m_inventoryGroup == __instance) HideBar(gui);
        }
    }

    /// <summary>
    /// Filters and lays out the craft list for the window. It gathers the rows once, leaves when
    /// the tab or station is not a food one, gets the bar, picks visible rows, toggles each row,
    /// repositions them in order, resizes the list content and restyles the buttons. resetScroll is
    /// true after native rebuilds and button clicks.
    /// </summary>
    private static void Apply(InventoryGui gui, bool resetScroll = false)
    {
        if (!gui) return;
        List<Entry> entries = Entries(gui).ToList();
        // Outside the craft tab, food rows are hidden as well as the bar.
        if (!gui.InCraftTab()) { HideFoodEntries(entries); HideBar(gui); return; }
        RectTransform list = gui.m_recipeListRoot;
        if (!list) return;
        // At a non-food station, rows that count as food are hidden along with the bar.
        if (!IsFoodStation(gui, entries, out bool preparationStation)) { HideFoodEntries(entries); HideBar(gui); return; }
        // Only food whose recipe names this kind of station counts. If none do, the bar is hidden
        // and the native list is left unchanged.
        List<Entry> foodRows = entries.Where(entry => IsFood(entry.Item) && BelongsToStation(entry.Recipe, preparationStation)).ToList();
        if (foodRows.Count == 0) { HideBar(gui); return; }
        FilterBar bar = GetOrCreateBar(gui, list, preparationStation, entries);
        if (entries.Count == 0) return;
        // Under All, every food row and then every non-food row is shown, and because all scores
        // are 0 the stable sort keeps native order. Under a category, matching rows other than raw
        // fish and bait are shown, highest score first: with Health, a row with 50 health comes
        // before one with 30.
        List<Entry> visible = foodRows
            .Where(entry => bar.Current == FoodFilter.All || (!IsUnfilteredOnly(entry.Item) && Matches(entry.Item, bar.Current)))
            .OrderByDescending(entry => Score(entry.Item, bar.Current)).Concat(entries.Where(entry => bar.Current == FoodFilter.All && !IsFood(entry.Item))).ToList();
        // Visibility is tested with Contains on Entry objects, which compare by reference. This
        // works because the visible list was built from this same entries list.
        foreach (Entry entry in entries) entry.Element.SetActive(visible.Contains(entry));
        // Rows destroyed by a native list rebuild lose their baselines.
        foreach (RectTransform gone in OriginalRowPositions.Keys.Where(key => !key).ToList()) { OriginalRowPositions.Remove(gone); OriginalRowSizes.Remove(gone); }
        // Rows are stacked from the top by index: with a spacing of 32, the third visible row
        // lands at y = -64.
        for (int i = 0; i < visible.Count; i++)
        {
            RectTransform row = visible[i].Element.GetComponent<RectTransform>();
            // Restoring one pristine position/size baseline avoids drift from earlier filter presses.
            if (!OriginalRowPositions.ContainsKey(row)) OriginalRowPositions[row] = row.anchoredPosition;
            if (!OriginalRowSizes.ContainsKey(row)) OriginalRowSizes[row] = row.sizeDelta;
            Vector2 baseline = OriginalRowPositions[row];
            Vector2 sizeBaseline = OriginalRowSizes[row];
            row.anchoredPosition = new Vector2(baseline.x, -i * gui.m_recipeListSpace);
            // Keep the native row width.
            row.sizeDelta = sizeBaseline;
        }
        // Content height is row count times spacing, with 30 as the minimum: 5 rows at 32 give
        // 160, and no rows give 30.
        list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(visible.Count * gui.m_recipeListSpace, 30f));
        // A vertical scroll value of 1 shows the top of the list.
        if (resetScroll) gui.m_recipeListScroll.value = 1f;
        SetButtonColors(bar);
        PositionBar(gui, bar, list);
    }

    /// <summary>
    /// Hides only rows that IsFood accepts. Meads and other items stay as the native list set them.
    /// </summary>
    private static void HideFoodEntries(IEnumerable<Entry> entries)
    {
        foreach (Entry entry in entries) if (IsFood(entry.Item)) entry.Element.SetActive(false);
    }

    /// <summary>
    /// Returns the existing bar, reactivated, when its root is still alive and it was built for the
    /// same station kind. Otherwise it destroys any old root and builds a new panel. That panel is
    /// styled after the native tabs, parented to the root canvas, filled with one button per
    /// filter, registered in Bars and positioned.
    /// </summary>
    private static FilterBar GetOrCreateBar(InventoryGui gui, RectTransform list, bool preparationStation, IReadOnlyCollection<Entry> entries)
    {
        if (Bars.TryGetValue(gui, out FilterBar existing) && existing.Root && existing.PreparationStation == preparationStation) { existing.Root.gameObject.SetActive(true); return existing; }
        if (existing?.Root) UnityEngine.Object.Destroy(existing.Root.gameObject);

        FilterBar bar = new FilterBar { PreparationStation = preparationStation };
        GameObject host = new GameObject("Food Category Filters", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        bar.Root = host.GetComponent<RectTransform>();
        // Tab images are first read from named window fields. If either is missing, buttons are
        // searched by their text. The sprite then falls back to the craft tab, the upgrade tab and
        // finally a sprite found by name.
        bar.CraftTabTemplate = FindNativeTabImage(gui, "m_tabCraft");
        bar.UpgradeTabTemplate = FindNativeTabImage(gui, "m_tabUpgrade");
        if (!bar.CraftTabTemplate || !bar.UpgradeTabTemplate) FindNativeTabTemplates(gui, out bar.CraftTabTemplate, out bar.UpgradeTabTemplate);
        bar.TabSprite = bar.CraftTabTemplate?.sprite ?? bar.UpgradeTabTemplate?.sprite ?? FindNativeTabSprite(gui);
        // Anchors and pivot sit at the top-left, so position and size are measured from the bar's
        // top-left corner.
        bar.Root.anchorMin = new Vector2(0f, 1f);
        bar.Root.anchorMax = new Vector2(0f, 1f);
        bar.Root.pivot = new Vector2(0f, 1f);
        List<FoodFilter> filters = new List<FoodFilter> { FoodFilter.Health, FoodFilter.Stamina, FoodFilter.Eitr, FoodFilter.Balanced };
        if (preparationStation) filters.Add(FoodFilter.Feast);
        // Height is 4 plus 24 per button plus 1 per gap. Four filters give 4 + 96 + 3 = 103, and
        // five give 4 + 120 + 4 = 128.
        bar.Root.sizeDelta = new Vector2(58f, 4f + filters.Count * 24f + (filters.Count - 1) * 1f);

        // Parent it to the active canvas root.
        Canvas canvas = gui.GetComponentInParent<Canvas>();
        // Parented to the root canvas when one is found, otherwise to the recipe list's parent.
        // The bar is then not clipped by the list's masks.
        RectTransform guiCanvasRoot = canvas && canvas.rootCanvas ? canvas.rootCanvas.transform as RectTransform : null;
        host.transform.SetParent(guiCanvasRoot ? guiCanvasRoot : list.parent, false);
        Image background = host.GetComponent<Image>();
        Image shapeTemplate = bar.UpgradeTabTemplate ?? bar.CraftTabTemplate;
        CopyTabStyle(shapeTemplate, background);
        // A sprite with borders is drawn sliced so its edges stay crisp when stretched. One
        // without borders is drawn simple.
        background.sprite ??= bar.TabSprite; background.type = background.sprite && background.sprite.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
        // Without a tab template, a fixed brown colour is used.
        if (!shapeTemplate) background.color = new Color(0.5f, 0.36f, 0.22f, 1f);
        // The background ignores raycasts, so only the buttons take clicks.
        background.raycastTarget = false;
        // The layout group stacks the buttons with 3 px padding and 1 px spacing, and controls
        // their sizes from each LayoutElement.
        VerticalLayoutGroup layout = host.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(3, 3, 3, 3);
        layout.spacing = 1f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        Outline outline = host.AddComponent<Outline>();
        outline.effectColor = new Color(0.76f, 0.4f, 0.1f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);

        // The bar is registered in Bars before PositionBar runs, so click handlers can always find
        // its window.
        foreach (FoodFilter filter in filters) bar.Buttons[filter] = CreateButton(bar, filter);
        Bars[gui] = bar;
        PositionBar(gui, bar, list);
        gui.m_recipeListScroll.value = 1f;
        // Converts the bar's world position to screen space only for the log line.
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(canvas ? canvas.worldCamera : null, bar.Root.position);
        TestLog?.LogInfo("Food Categories: created " + bar.Buttons.Count + " filters for " + (preparationStation ? "Food Preparation Station" : "Cauldron") + "; available rows=" + Entries(gui).Count() + "; parent=" + bar.Root.transform.parent?.name + "; screen position=" + screen + ".");
        return bar;
    }

    /// <summary>
    /// Places the bar's top-left just left of the crafting panel. Its top sits 58 px below the top
    /// of the recipe area, or 8 px below the repair button's bottom when that button is found. It
    /// works in screen pixels through the root canvas camera and returns early when no root canvas
    /// exists.
    /// </summary>
    private static void PositionBar(InventoryGui gui, FilterBar bar, RectTransform list)
    {
        Canvas canvas = gui.GetComponentInParent<Canvas>();
        Canvas guiCanvasRoot = canvas ? canvas.rootCanvas : null;
        RectTransform parent = guiCanvasRoot ? guiCanvasRoot.transform as RectTransform : null;
        if (!parent) return;
        Camera cameraUsed = guiCanvasRoot ? guiCanvasRoot.worldCamera : null;
        // The list's parent is used when it is a RectTransform, because the list itself scrolls.
        // GetWorldCorners index 1 is the top-left corner and index 0 the bottom-left.
        RectTransform recipeList = list.parent as RectTransform ?? list;
        Vector3[] listCorners = new Vector3[4]; recipeList.GetWorldCorners(listCorners);
        Vector2 listScreen = RectTransformUtility.WorldToScreenPoint(cameraUsed, listCorners[1]);
        RectTransform craftingPanel = gui.m_crafting ? gui.m_crafting : list;
        Vector3[] panelCorners = new Vector3[4]; craftingPanel.GetWorldCorners(panelCorners);
        Vector2 panelScreen = RectTransformUtility.WorldToScreenPoint(cameraUsed, panelCorners[1]);
        // Canvas units are turned into pixels with the root canvas scale: 58 units at a scale of
        // 1.5 make 87 px.
        float barScreenWidth = bar.Root.rect.width * guiCanvasRoot.scaleFactor;
        Vector2 screen = new Vector2(panelScreen.x - barScreenWidth - 2f, listScreen.y - 58f);
        RectTransform repair = FindRepairRect(gui);
        if (repair)
        {
            Vector3[] repairCorners = new Vector3[4]; repair.GetWorldCorners(repairCorners);
            screen.y = RectTransformUtility.WorldToScreenPoint(cameraUsed, repairCorners[0]).y - 8f;
        }
        // Keeps the top edge between bar height + 4 and 6 px below the screen top. The bar cannot
        // fall off the bottom or top.
        screen.y = Mathf.Clamp(screen.y, bar.Root.rect.height + 4f, Screen.height - 6f);
        // The position is changed only when the screen point maps onto the parent plane.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, cameraUsed, out Vector3 world)) bar.Root.position = world;
    }

    /// <summary>
    /// Reads a window field by name and turns its value into an Image. An Image is returned
    /// directly, a Button gives its target graphic or own Image, and a Component or GameObject
    /// gives its first child Button's graphic or first child Image. Any other object has its own
    /// fields tried the same way, and the first hit wins. It returns null when nothing fits.
    /// </summary>
    private static Image FindNativeTabImage(InventoryGui gui, string fieldName)
    {
        object value = AccessTools.Field(typeof(InventoryGui), fieldName)?.GetValue(gui);
        if (value == null) return null;
        if (value is Image direct) return direct;
        if (value is Button directButton) return directButton.targetGraphic as Image ?? directButton.GetComponent<Image>();
        if (value is Component component)
        {
            Button button = component.GetComponentInChildren<Button>(true);
            if (button && button.targetGraphic is Image graphic) return graphic;
            return component.GetComponentInChildren<Image>(true);
        }
        if (value is GameObject prefab)
        {
            Button button = prefab.GetComponentInChildren<Button>(true);
            if (button && button.targetGraphic is Image graphic) return graphic;
            return prefab.GetComponentInChildren<Image>(true);
        }

        foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            object candidate = field.GetValue(value);
            if (candidate is Image candidateImage) return candidateImage;
            if (candidate is Button candidateButton && candidateButton.targetGraphic is Image candidateGraphic) return candidateGraphic;
            if (candidate is Component candidateComponent)
            {
                Button button = candidateComponent.GetComponentInChildren<Button>(true);
                if (button && button.targetGraphic is Image buttonGraphic) return buttonGraphic;
                Image image = candidateComponent.GetComponentInChildren<Image>(true);
                if (image) return image;
            }
            if (candidate is GameObject candidateObject)
            {
                Button button = candidateObject.GetComponentInChildren<Button>(true);
                if (button && button.targetGraphic is Image buttonGraphic) return buttonGraphic;
                Image image = candidateObject.GetComponentInChildren<Image>(true);
                if (image) return image;
            }
        }
        return null;
    }

    /// <summary>
    /// Looks first at the window's m_repairButton field, whatever its type. Failing that, it
    /// returns the first active child RectTransform whose name contains "repair", ignoring case, or
    /// null.
    /// </summary>
    private static RectTransform FindRepairRect(InventoryGui gui)
    {
        // Prefer native references/object names rather than generated hierarchy paths.
        object repairButton = AccessTools.Field(typeof(InventoryGui), "m_repairButton")?.GetValue(gui);
        if (repairButton is RectTransform repairRect) return repairRect;
        if (repairButton is Component repairComponent && repairComponent.transform is RectTransform componentRect) return componentRect;
        if (repairButton is GameObject repairObject && repairObject.transform is RectTransform objectRect) return objectRect;
        return gui.GetComponentsInChildren<RectTransform>(true)
            .FirstOrDefault(candidate => candidate.gameObject.activeInHierarchy && candidate.name.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Scans every Button under the window, including inactive ones. A button qualifies only with a
    /// TMP text child and its own Image with a sprite. The first one whose text contains "Craft"
    /// and the first containing "Upgrade" are taken, and the scan stops once both are found.
    /// </summary>
    private static void FindNativeTabTemplates(InventoryGui gui, out Image craft, out Image upgrade)
    {
        craft = null; upgrade = null;
        foreach (Button button in gui.GetComponentsInChildren<Button>(true))
        {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            Image image = button.GetComponent<Image>();
            if (!text || !image || !image.sprite) continue;
            if (text.text.IndexOf("Craft", StringComparison.OrdinalIgnoreCase) >= 0 && !craft) craft = image;
            if (text.text.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0 && !upgrade) upgrade = image;
            if (craft && upgrade) break;
        }
    }

    /// <summary>
    /// Searches every loaded sprite whose name contains "tab" or "woodpanel". The stable sort puts
    /// "tab" names first, so a "woodpanel" sprite is used only when no "tab" sprite exists.
    /// </summary>
    private static Sprite FindNativeTabSprite(InventoryGui gui)
    {
        return Resources.FindObjectsOfTypeAll<Sprite>().Where(sprite => sprite && (sprite.name.IndexOf("tab", StringComparison.OrdinalIgnoreCase) >= 0 || sprite.name.IndexOf("woodpanel", StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(sprite => sprite.name.IndexOf("tab", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0).FirstOrDefault();
    }

    /// <summary>
    /// A null template leaves the target unchanged, so callers can apply their own fallbacks
    /// afterwards.
    /// </summary>
    private static void CopyTabStyle(Image template, Image target)
    {
        if (!template) return;
        target.sprite = template.sprite; target.type = template.type; target.color = template.color;
        target.material = template.material; target.preserveAspect = template.preserveAspect; target.fillCenter = template.fillCenter;
    }

    /// <summary>
    /// Each button is fixed at 50 x 24, matching the bar's height formula, and carries a tinted
    /// food icon. A click toggles the filter: pressing the active filter returns to All. The click
    /// then reapplies with a scroll reset to the window found by searching Bars for this bar.
    /// </summary>
    private static Button CreateButton(FilterBar bar, FoodFilter filter)
    {
        GameObject go = new GameObject("Food " + filter, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(bar.Root, false);
        LayoutElement element = go.GetComponent<LayoutElement>();
        element.minWidth = 50f; element.preferredWidth = 50f; element.minHeight = 24f; element.preferredHeight = 24f; element.flexibleHeight = 0f;
        Image background = go.GetComponent<Image>();
        CopyTabStyle(bar.UpgradeTabTemplate ?? bar.CraftTabTemplate, background);
        background.sprite ??= bar.TabSprite;
        if (!bar.UpgradeTabTemplate && !bar.CraftTabTemplate) background.color = new Color(0.5f, 0.36f, 0.22f, 1f);
        Button button = go.GetComponent<Button>();
        // The button's tint colours are multiplied with the copied background colour: full white
        // normally, slightly transparent on hover and darker when pressed.
        ColorBlock colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(1f, 1f, 1f, 0.9f); colors.pressedColor = new Color(0.72f, 0.72f, 0.72f, 1f); button.colors = colors;
        CreateNativeFoodIcon(go.transform, filter);
        button.onClick.AddListener(() =>
        {
            bar.Current = bar.Current == filter ? FoodFilter.All : filter;
            Apply(Bars.First(pair => pair.Value == bar).Key, true);
        });
        return button;
    }

    /// <summary>
    /// Uses the loaded sprite named "food_icon", compared without case, and leaves the image
    /// without a sprite if there is none. The icon is 17 x 17 and centred in the button, tinted by
    /// FilterColor. It ignores raycasts so clicks reach the button.
    /// </summary>
    private static void CreateNativeFoodIcon(Transform parent, FoodFilter filter)
    {
        // Use Valheim's own generic food ("fork and knife") bitmap asset and color it by category.
        Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        Sprite source = sprites.FirstOrDefault(candidate => candidate.name.Equals("food_icon", StringComparison.OrdinalIgnoreCase)) ??
            sprites.FirstOrDefault(candidate => candidate.name.Equals("food_icon", StringComparison.OrdinalIgnoreCase));
        GameObject iconObject = new GameObject("Valheim Food Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        iconObject.transform.SetParent(parent, false);
        RectTransform icon = iconObject.GetComponent<RectTransform>();
        icon.anchorMin = new Vector2(0.5f, 0.5f); icon.anchorMax = new Vector2(0.5f, 0.5f); icon.sizeDelta = new Vector2(17f, 17f);
        Image image = iconObject.GetComponent<Image>();
        image.sprite = source; image.color = FilterColor(filter); image.preserveAspect = true; image.raycastTarget = false;
    }

    /// <summary>
    /// The selected button copies the craft tab look, and the others copy the upgrade tab look.
    /// When a template is missing, fixed orange or brown colours stand in. Each button gets an
    /// Outline added on first use, enabled only on the selected one, and the selected icon grows
    /// from 17 to 21.
    /// </summary>
    private static void SetButtonColors(FilterBar bar)
    {
        foreach (KeyValuePair<FoodFilter, Button> pair in bar.Buttons)
        {
            Image background = pair.Value.GetComponent<Image>();
            bool selected = pair.Key == bar.Current;
            CopyTabStyle(selected ? bar.CraftTabTemplate : bar.UpgradeTabTemplate, background);
            if (!background.sprite) background.sprite = bar.TabSprite;
            // Use the native CraftTab/UpgradeTab styling: active is orange, inactive is brown.
            if (selected && !bar.CraftTabTemplate) background.color = new Color(1f, 0.58f, 0.12f, 1f);
            if (!selected && !bar.UpgradeTabTemplate && !bar.CraftTabTemplate) background.color = new Color(0.5f, 0.36f, 0.22f, 1f);

            Outline outline = pair.Value.GetComponent<Outline>() ?? pair.Value.gameObject.AddComponent<Outline>();
            outline.enabled = selected;
            outline.effectColor = new Color(1f, 0.42f, 0.06f, 1f);
            outline.effectDistance = new Vector2(3f, -3f);

            Image icon = pair.Value.transform.Find("Valheim Food Icon")?.GetComponent<Image>();
            if (icon) icon.rectTransform.sizeDelta = selected ? new Vector2(21f, 21f) : new Vector2(17f, 17f);
        }
    }

    /// <summary>
    /// Lazily reads the window's private m_availableRecipes collection. From each element it takes
    /// the Recipe, ItemData and InterfaceElement properties by reflection, falling back to the
    /// recipe's item when ItemData is missing. Elements lacking any of the three are skipped, and
    /// each enumeration reads the collection afresh, which is why Apply calls ToList once.
    /// </summary>
    private static IEnumerable<Entry> Entries(InventoryGui gui)
    {
        if (AccessTools.Field(typeof(InventoryGui), "m_availableRecipes")?.GetValue(gui) is not IEnumerable values) yield break;
        foreach (object value in values)
        {
            if (value == null) continue;
            Type type = value.GetType();
            Recipe recipe = AccessTools.Property(type, "Recipe")?.GetValue(value) as Recipe;
            ItemDrop.ItemData item = AccessTools.Property(type, "ItemData")?.GetValue(value) as ItemDrop.ItemData ?? recipe?.m_item?.m_itemData;
            GameObject element = AccessTools.Property(type, "InterfaceElement")?.GetValue(value) as GameObject;
            if (recipe != null && item != null && element != null)
            {
                ItemDrop.ItemData original = recipe.m_item?.m_itemData;
                // In test mode, each food row's displayed stats are logged once per name next to
                // its recipe's stats.
                if (Environment.GetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST") == "1" && original != null && IsFood(item))
                {
                    string key = item.m_shared.m_name;
                    if (!string.IsNullOrEmpty(key) && AuditedRows.Add(key)) Debug.Log("Food Categories actual row: " + key + "=" + Classify(item) + " HP=" + item.m_shared.m_food + " stamina=" + item.m_shared.m_foodStamina + " eitr=" + item.m_shared.m_foodEitr + "; recipe data=" + original.m_shared.m_food + "/" + original.m_shared.m_foodStamina + "/" + original.m_shared.m_foodEitr);
                }
                yield return new Entry { Recipe = recipe, Item = item, Element = element };
            }
        }
    }

    /// <summary>
    /// Matches on the lowercase station name: "preparation" or "preptable" for a preparation table,
    /// otherwise any name containing "cauldron", a mead cauldron's included. An empty name matches
    /// neither.
    /// </summary>
    private static bool BelongsToStation(Recipe recipe, bool preparationStation)
    {
        string station = RecipeStationName(recipe);
        return preparationStation ? station.Contains("preparation") || station.Contains("preptable") : station.Contains("cauldron");
    }

    /// <summary>
    /// Reads m_craftingStation by reflection and lowercases its ToString text, which for a Unity
    /// object includes the object name. A missing field or null station gives an empty string.
    /// </summary>
    private static string RecipeStationName(Recipe recipe)
    {
        return AccessTools.Field(typeof(Recipe), "m_craftingStation")?.GetValue(recipe)?.ToString()?.ToLowerInvariant() ?? string.Empty;
    }

    /// <summary>
    /// Meads are excluded first. Feasts count even without stats, and any other item counts when
    /// health, stamina or eitr is above zero. An item with 0/0/0 that is not a feast is not food.
    /// </summary>
    private static bool IsFood(ItemDrop.ItemData item)
    {
        if (IsMead(item)) return false;
        return IsFeast(item) || item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
    }

    /// <summary>
    /// A mead is an item whose name starts with "$item_mead" or whose drop prefab name starts with
    /// "Mead", ignoring case.
    /// </summary>
    private static bool IsMead(ItemDrop.ItemData item)
    {
        return item.m_shared.m_name.StartsWith("$item_mead", StringComparison.OrdinalIgnoreCase) || (item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("Mead", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Raw fish and anything with "bait" in its name or prefab name stay food but appear only under
    /// All.
    /// </summary>
    private static bool IsUnfilteredOnly(ItemDrop.ItemData item) { return item.m_shared.m_name.Equals("$item_fish_raw", StringComparison.OrdinalIgnoreCase) || item.m_shared.m_name.IndexOf("bait", StringComparison.OrdinalIgnoreCase) >= 0 || (item.m_dropPrefab && item.m_dropPrefab.name.IndexOf("bait", StringComparison.OrdinalIgnoreCase) >= 0); }
    /// <summary>
    /// "Feaster" is excluded by exact name before the substring test, although it contains "feast".
    /// Anything else with "feast" in its name or prefab name is a feast.
    /// </summary>
    private static bool IsFeast(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_name.Equals("$item_feaster", StringComparison.OrdinalIgnoreCase) || (item.m_dropPrefab && item.m_dropPrefab.name.Equals("Feaster", StringComparison.OrdinalIgnoreCase))) return false;
        return item.m_shared.m_name.IndexOf("feast", StringComparison.OrdinalIgnoreCase) >= 0 || (item.m_dropPrefab && item.m_dropPrefab.name.IndexOf("feast", StringComparison.OrdinalIgnoreCase) >= 0);
    }
    /// <summary>
    /// Feasts come first, then fixed name overrides, then stats. Eitr-only food is Eitr. Health and
    /// stamina within 20% of the larger are Balanced: 30/27 differ by 3 ≤ 6. Any other eitr food is
    /// Eitr, so 25/10/5 is Eitr. The rest go to the larger of health and stamina: 40/20 is Health,
    /// and a tie falls to Stamina.
    /// </summary>
    private static FoodFilter Classify(ItemDrop.ItemData item)
    {
        if (IsFeast(item)) return FoodFilter.Feast;
        string text = (item.m_shared.m_name + " " + (item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty)).ToLowerInvariant();
        if (text.Contains("misthare")) return FoodFilter.Health;
        if (text.Contains("sweetbread") || text.Contains("vikingcupcake")) return FoodFilter.Balanced;
        if (text.Contains("bakedpoteitr_uncooked")) return FoodFilter.Health;
        if (text.Contains("ovenpancake_uncooked") || text.Contains("ovenpancakebatter")) return FoodFilter.Health;
        if (text.Contains("roastedcrustpie_uncooked")) return FoodFilter.Stamina;
        if (text.Contains("kalechips_uncooked")) return FoodFilter.Health;
        float health = item.m_shared.m_food, stamina = item.m_shared.m_foodStamina, eitr = item.m_shared.m_foodEitr;
        if (health <= 0f && stamina <= 0f && eitr > 0f) return FoodFilter.Eitr;
        if (health > 0f && stamina > 0f && Mathf.Abs(health - stamina) <= Mathf.Max(health, stamina) * 0.2f) return FoodFilter.Balanced;
        if (eitr > 0f) return FoodFilter.Eitr;
        return health > stamina ? FoodFilter.Health : FoodFilter.Stamina;
    }
    /// <summary>
    /// Because Classify returns exactly one category, each item matches only one non-All filter.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData item, FoodFilter filter) => filter == FoodFilter.All || Classify(item) == filter;
    /// <summary>
    /// The sort key is the stat for that filter. Balanced adds health and stamina, so 30 + 27
    /// scores 57. Feast scores 1 and All scores 0, so the stable order keeps the native order
    /// there.
    /// </summary>
    private static float Score(ItemDrop.ItemData item, FoodFilter filter) => filter == FoodFilter.Health ? item.m_shared.m_food : filter == FoodFilter.Stamina ? item.m_shared.m_foodStamina : filter == FoodFilter.Eitr ? item.m_shared.m_foodEitr : filter == FoodFilter.Balanced ? item.m_shared.m_food + item.m_shared.m_foodStamina : filter == FoodFilter.Feast ? 1f : 0f;
    /// <summary>
    /// Icon tint per filter. Balanced, like All, falls to the final grey.
    /// </summary>
    private static Color FilterColor(FoodFilter filter) => filter == FoodFilter.Health ? new Color(0.82f, 0.16f, 0.12f) : filter == FoodFilter.Stamina ? new Color(0.95f, 0.72f, 0.12f) : filter == FoodFilter.Eitr ? new Color(0.18f, 0.53f, 0.95f) : filter == FoodFilter.Feast ? new Color(0.55f, 0.28f, 0.82f) : new Color(0.58f, 0.58f, 0.58f);

    /// <summary>
    /// Joins the window's station label with the active station's object name and display name,
    /// then lowercases them. "preparation" or "preptable" means a preparation table, and "cauldron"
    /// or "cooking" means a cauldron. Any other non-empty name, or any active station, means not a
    /// food station. Only when every name is blank are the listed food recipes used: a preparation
    /// table if only preparation food appears, a cauldron if any cauldron food appears.
    /// </summary>
    private static bool IsFoodStation(InventoryGui gui, IReadOnlyCollection<Entry> entries, out bool preparationStation)
    {
        preparationStation = false;
        List<string> names = new List<string>();
        if (gui.m_craftingStationName) names.Add(gui.m_craftingStationName.text);
        CraftingStation active = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (active) { names.Add(active.gameObject.name); names.Add(active.m_name); }
        string text = string.Join(" ", names).ToLowerInvariant();
        if (text.Contains("preparation") || text.Contains("preptable")) preparationStation = true;
        else if (!text.Contains("cauldron") && !text.Contains("cooking"))
        {
            if (active || names.Any(candidate => !string.IsNullOrWhiteSpace(candidate))) return false;
            // Some native UI paths do not expose the station name; infer it from the listed food recipes.
            bool preparationFood = entries.Any(entry => IsFood(entry.Item) && BelongsToStation(entry.Recipe, true));
            bool cauldronFood = entries.Any(entry => IsFood(entry.Item) && BelongsToStation(entry.Recipe, false));
            if (preparationFood || cauldronFood) { preparationStation = preparationFood && !cauldronFood; return true; }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Deactivates but keeps the bar, so its object and the selected filter survive until the
    /// window shows the craft tab again.
    /// </summary>
    private static void HideBar(InventoryGui gui) { if (Bars.TryGetValue(gui, out FilterBar bar) && bar.Root) bar.Root.gameObject.SetActive(false); }

    /// <summary>
    /// One craft-list row: its recipe, the item data shown and the row's UI object. It has no
    /// Equals override, so Apply's Contains compares entries by reference.
    /// </summary>
    private sealed class Entry { public Recipe Recipe; public ItemDrop.ItemData Item; public GameObject Element; }
    }
}
