// One test a job, each through the example's host: the world of example/world.txt, the plugin loaded as
// the mod loader does, and the player's actions, reading what the crafting panel shows.
using System;
using System.IO;
using System.Linq;
using FoodCategories;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test drives the same static Host, swaps Console.Out or sets an environment variable, so
/// the assembly disables test parallelization to keep one test's world, log or mode from leaking
/// into another.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Drops the bar row and the closing content-height row, then takes each row's second
    /// space-separated field; for example "   -32 MinceMeatSauce" splits into "-32" and
    /// "MinceMeatSauce", giving "MinceMeatSauce".
    /// </summary>
    private static string[] Names() => Host.Describe().Skip(1).SkipLast(1).Select(row => row.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]).ToArray();
    private static string Bar() => Host.Describe()[0];
    /// <summary>
    /// Counts only patched methods whose Harmony owners include the plugin's id, so patches from
    /// other owners never change the count.
    /// </summary>
    private static int PluginPatches() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));

    /// <summary>
    /// Captures everything written to the console while run executes.
    /// </summary>
    private static string Logged(Action run)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        // The finally block restores the real writer even when run throws, so later tests are not
        // silently captured.
        try { run(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    [Fact]
    public void LoadingPatchesTheGameAndLogsAndDestroyingUnpatches()
    {
        // Initialized to null because the lambda assigns it, and C# needs a definite value before
        // the variable is read after the call.
        Plugin plugin = null;
        string log = Logged(() => plugin = Host.Start(Host.DefaultWorld));
        Assert.Contains("[Info   :Food Categories] Food Categories: crafting food filters enabled.", log);
        Assert.Equal(4, PluginPatches());
        // Fully qualified to avoid a clash with System.Object; once the plugin's object is
        // destroyed, the test expects all four of its patches to be gone.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Equal(0, PluginPatches());
    }

    [Fact]
    public void CauldronShowsFourTabsBesideThePanelAndItsFoodFirst()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        Assert.Equal("bar: Health Stamina Eitr Balanced at (140, 852)", Bar());
        Assert.Equal(new[] { "SerpentStew", "QueensJam", "WolfJerky", "DeerStew", "MinceMeatSauce", "MisthareSupreme", "EitrBroth", "SeekerAspic",
            "YggdrasilPorridge", "FishRaw", "FishingBait", "MeadBaseTasty" }, Names());
    }

    [Fact]
    public void PreparationTableRebuildsTheBarWithFeastAndShowsItsOwnFood()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        Host.Play("open", "piece_preptable");
        Assert.Equal("bar: Health Stamina Eitr Balanced Feast at (140, 852)", Bar());
        Assert.Equal(new[] { "FeastMeadows", "Feaster", "LoxPie_uncooked", "RoastedCrustPie_uncooked" }, Names());
    }

    [Fact]
    public void ATabFiltersSortsPacksAndScrollsTheListAndClickingItAgainShowsAll()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        // Resetting the scroll to 0 first lets the later check prove that clicking a tab moved it
        // back to 1.
        InventoryGui.instance.m_recipeListScroll.value = 0f;
        Host.Play("click", "Health");
        // Kept rows are packed 32 units apart from 0, so three rows give offsets 0, -32 and -64
        // and a content height of 3 × 32 = 96.
        Assert.Equal(new[] { "bar: [Health] Stamina Eitr Balanced at (140, 852)", "     0 SerpentStew", "   -32 MinceMeatSauce", "   -64 MisthareSupreme", "content height 96" }, Host.Describe());
        Assert.Equal(1f, InventoryGui.instance.m_recipeListScroll.value);
        // Clicking the selected tab a second time clears the filter and shows all twelve rows
        // again.
        Host.Play("click", "Health");
        Assert.Equal("bar: Health Stamina Eitr Balanced at (140, 852)", Bar());
        Assert.Equal(12, Names().Length);
    }

    [Fact]
    public void ClassificationRulesDecideEachTabsRows()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        // Misthare by name; 50/39 is past the 20% rule; raw fish and bait only under All.
        Host.Play("click", "Health");
        Assert.Equal(new[] { "SerpentStew", "MinceMeatSauce", "MisthareSupreme" }, Names());
        // The mead base carries stamina but is never food.
        Host.Play("click", "Stamina");
        Assert.Equal(new[] { "QueensJam" }, Names());
        // Pure eitr, and mixed eitr that is not balanced.
        Host.Play("click", "Eitr");
        Assert.Equal(new[] { "SeekerAspic", "EitrBroth" }, Names());
        // 50/40 is just within 20%; balanced with eitr stays Balanced; sorted by health plus stamina.
        Host.Play("click", "Balanced");
        Assert.Equal(new[] { "DeerStew", "WolfJerky", "YggdrasilPorridge" }, Names());
        Host.Play("open", "piece_preptable");
        // The Feaster is not a feast; the crust pie is Stamina by name.
        Host.Play("click", "Health");
        Assert.Equal(new[] { "LoxPie_uncooked", "Feaster" }, Names());
        Host.Play("click", "Stamina");
        Assert.Equal(new[] { "RoastedCrustPie_uncooked" }, Names());
        Host.Play("click", "Feast");
        Assert.Equal(new[] { "FeastMeadows" }, Names());
    }

    [Fact]
    public void OtherStationsHaveNoBarAndHideFoodRows()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        Host.Play("open", "piece_workbench");
        Assert.Equal("bar: hidden", Bar());
        Assert.Equal(new[] { "Club" }, Names());
    }

    [Fact]
    public void ClosingLosingTheGroupOrTheUpgradeTabHidesTheBar()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        InventoryGui.instance.Hide();
        Assert.Equal("bar: hidden", Bar());
        Host.Play("open", "piece_cauldron");
        // Deactivates the inventory group directly rather than through Hide, to check that the bar
        // follows the group's own state.
        InventoryGui.instance.m_inventoryGroup.SetActive(false);
        Assert.Equal("bar: hidden", Bar());
        Host.Play("open", "piece_cauldron");
        // Switching to the upgrade tab hides the bar, and returning to craft shows it again at the
        // same place.
        Host.Play("upgrade");
        Assert.Equal("bar: hidden", Bar());
        Host.Play("craft");
        Assert.Equal("bar: Health Stamina Eitr Balanced at (140, 852)", Bar());
    }

    [Fact]
    public void RowsListedAnewTakeTheFilterAtMostEveryFifthOfASecond()
    {
        Host.Start(Host.DefaultWorld);
        Host.Play("open", "piece_cauldron");
        Host.Play("click", "Health");
        // Reactivating every row mimics the game listing its recipes again, which undoes the rows
        // the filter had hidden.
        void ListAnew() { foreach (InventoryGui.RecipeRow row in InventoryGui.instance.m_availableRecipes) row.InterfaceElement.SetActive(true); }
        ListAnew();
        int frames = 0;
        // Steps frames until the list is back to three rows, stopping at 100 so a filter that
        // never returns fails the range check instead of looping forever.
        for (; Names().Length > 3 && frames < 100; frames++) Engine.Frame();
        Assert.InRange(frames, 1, 11);
        ListAnew();
        // A single frame right after the relisting is too soon for the filter to run again, so all
        // twelve rows still show; after 0.2 seconds the Health filter applies once more.
        Engine.Frame();
        Assert.Equal(12, Names().Length);
        Engine.Run(0.2f);
        Assert.Equal(new[] { "SerpentStew", "MinceMeatSauce", "MisthareSupreme" }, Names());
    }

    [Fact]
    public void ManualTestModeOpensTheMeadCauldronAndHoldsItUntilEscape()
    {
        // Setting this variable switches the plugin into its manual test mode; the finally block
        // clears it so later tests start in normal mode.
        Environment.SetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST", "1");
        try
        {
            string log = Logged(() => { Host.Start(Host.DefaultWorld); Host.Play("wait", "20"); });
            Assert.Contains("TEST ready: Mead Cauldron menu requested (visible=True, recipes=1)", log);
            Assert.Equal("$piece_meadcauldron", Player.m_localPlayer.GetCurrentCraftingStation().m_name);
            Assert.Equal(new[] { "bar: hidden", "     0 MeadHealthMinor", "content height 32" }, Host.Describe());
            Assert.Equal(100000f, Player.m_localPlayer.GetMaxCarryWeight());
            // The first close leaves the inventory open because the mode holds the menu; only
            // after Escape does close hide it.
            Host.Play("close");
            Assert.True(InventoryGui.instance.m_inventoryRoot.gameObject.activeSelf);
            Host.Play("key", "Escape");
            Host.Play("close");
            Assert.False(InventoryGui.instance.m_inventoryRoot.gameObject.activeSelf);
        }
        finally { Environment.SetEnvironmentVariable("FOOD_CATEGORIES_MANUAL_TEST", null); }
    }
}
