/*
 * Tests the storage rules, the Explorer balance and the rule settings. Packs are refused by bags
 * and chests, whether moved by shift-click, picked up and dropped, or swapped in the grid.
 * Contents restored through Inventory.Load are never refused. Repeated quick refusals bring a
 * health strike on the next frame. The Explorer's weight, movement, carry limit and crafting level
 * follow its quality, and its tooltip is checked. Most tests begin from OpenExplorer, which leaves
 * the Explorer's bag open in the container grid.
 */
using System.Linq;
using AdventureBackpacks.API;
using ItemDataManager;
using UnityEngine;
using Xunit;
using Move = InventoryGrid.Modifier;

public class StorageRulesTests
{
    const string Rules = "briderex.backpackbalance.localtest";
    /// <summary>
    /// Reads the bag inventory that a smooth pack keeps in its item data as a
    /// Backpacks.ItemContainer.
    /// </summary>
    static Inventory Contents(ItemDrop.ItemData smoothPack) => smoothPack.Data().Get<Backpacks.ItemContainer>("").Inventory;
    /// <summary>
    /// Each stone weighs 2, which the weight checks below depend on.
    /// </summary>
    static ItemDrop.ItemData Stone() => Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material, 2f);

    /// <summary>Wears an Explorer and shows the inventory, which opens the Explorer's bag in the container panel.</summary>
    static (World, ItemDrop.ItemData explorer, ItemDrop.ItemData adventure) OpenExplorer()
    {
        var world = new World();
        var explorer = world.Give(Host.SmoothPack("bp_explorer"));
        var adventure = world.Give(Host.AdventurePack("meadows"));
        world.Player.EquipItem(explorer);
        world.Gui.Show(null, 1);
        // The container grid must show the Explorer's own inventory, or the drops below would
        // target something else.
        Assert.Same(Contents(explorer), world.Gui.m_containerGrid.GetInventory());
        return (world, explorer, adventure);
    }

    [Fact]
    public void APackIsRefusedByABagWithTheInceptionMessage()
    {
        var (world, explorer, adventure) = OpenExplorer();
        // A shift-move logs the first refusal message.
        world.Click(world.Gui.m_playerGrid, adventure, Move.Move);
        Assert.Contains("$vapok_mod_no_inception1", world.Log);
        world.Click(world.Gui.m_playerGrid, adventure);
        // The pick-up and the drop must fall in separate frames, as a player's clicks would.
        Engine.RunFrame();
        // Dropping the held pack on an empty bag cell logs the second message.
        world.Gui.OnSelectedItem(world.Gui.m_containerGrid, null, new Vector2i(0, 0), Move.Select);
        Assert.Contains("$vapok_mod_no_inception2", world.Log);
        // Direct AddItem and the inception check both refuse too, so the bag stays empty.
        Assert.False(Contents(explorer).AddItem(adventure));
        Assert.False(AdventureBackpacks.Assets.Backpacks.CheckForInception(ABAPI.GetBackpackInventory(adventure), explorer));
        Assert.Empty(Contents(explorer).GetAllItems());
        Assert.True(world.Bag.ContainsItem(adventure));
    }

    [Fact]
    public void AGridDropThatWouldSwapAPackIntoABagIsRefused()
    {
        var (world, explorer, adventure) = OpenExplorer();
        var stone = Stone();
        Assert.True(Contents(explorer).AddItem(stone));
        world.Click(world.Gui.m_containerGrid, stone);
        // Clicking the pack while holding the stone would swap the pack into the bag; instead it
        // is refused, and neither item moves.
        world.Click(world.Gui.m_playerGrid, adventure);
        Assert.Contains("$vapok_mod_no_inception1", world.Log);
        Assert.True(Contents(explorer).ContainsItem(stone));
        Assert.True(world.Bag.ContainsItem(adventure));
    }

    [Fact]
    public void ContentsLoadingIntoAChestOrBagAreNeverRefused()
    {
        var world = new World();
        var chest = Host.Chest(Vector3.zero).GetInventory();
        var loaded = Host.AdventurePack("plains");
        ABAPI.GetBackpackInventory(loaded).AddItem(Stone());
        // The same chest refuses a loaded pack through AddItem, yet the Load paths below accept
        // it.
        Assert.False(chest.AddItem(loaded));
        var saved = new ZPackage();
        var scratch = new Inventory("scratch", 2, 1);
        Assert.True(scratch.AddItem(loaded));
        scratch.Save(saved);
        // Load restores saved contents, so neither the chest nor the bag refuses here, and no
        // inception message is logged.
        chest.Load(saved);
        var bag = Contents(world.Give(Host.SmoothPack("bp_traveler")));
        bag.Load(saved);
        Assert.True(chest.ContainsItem(loaded) && bag.ContainsItem(loaded));
        Assert.DoesNotContain("inception", world.Log);
    }

    [Fact]
    public void ALoadedPackIsRefusedByAChestUnlessTheSettingAllowsIt()
    {
        var world = new World();
        var chest = Host.Chest(Vector3.zero);
        var loaded = world.Give(Host.AdventurePack("plains"));
        ABAPI.GetBackpackInventory(loaded).AddItem(Stone());
        var empty = world.Give(Host.AdventurePack("mountains"));
        var smooth = world.Give(Host.SmoothPack("bp_traveler"));
        Contents(smooth).AddItem(Stone());
        chest.Interact(world.Player, false, false);
        world.Click(world.Gui.m_playerGrid, loaded, Move.Move);
        // A pack with contents is refused by the chest, with the chest message.
        Assert.Contains("$bp_cant_put_in_chest", world.Log);
        world.Click(world.Gui.m_playerGrid, empty, Move.Move);
        world.Click(world.Gui.m_playerGrid, smooth);
        world.Click(world.Gui.m_containerGrid, empty);
        world.Click(world.Gui.m_playerGrid, smooth);
        // The empty adventure pack moves in. Dropping the loaded smooth pack onto it is refused,
        // so the chest still holds only the empty pack.
        Assert.Equal(new[] { empty }, chest.GetInventory().GetAllItems());
        // The smooth pack's own container check also refuses while it holds the stone.
        Assert.False(smooth.Data().Get<Backpacks.ItemContainer>("").CanBePutInContainer());

        // With loaded packs allowed, the check turns true at once, and the loaded pack moves in.
        world.Config(Rules, "Storage Rules", "Allow Loaded Packs in Chests", true);
        Assert.True(smooth.Data().Get<Backpacks.ItemContainer>("").CanBePutInContainer());
        world.Click(world.Gui.m_playerGrid, loaded, Move.Move);
        Assert.True(chest.GetInventory().ContainsItem(loaded));
    }

    [Fact]
    public void TheThirdQuickBlockedAttemptBringsTheThorStrikeOnTheNextFrame()
    {
        var (world, _, adventure) = OpenExplorer();
        world.Config(Rules, "Storage Rules", "Enable Thor Warning Strike", true);
        world.Player.SetHealth(10f);
        // Click runs a frame before each click, so the three refusals fall within a few frames.
        for (int i = 0; i < 3; i++) world.Click(world.Gui.m_playerGrid, adventure, Move.Move);
        Assert.Contains("You were warned. Now feel Thor's wrath.", world.Log);
        // The message comes at once, but health drops only on the following frame.
        Assert.Equal(10f, world.Player.GetHealth());
        Engine.RunFrame();
        Assert.Equal(9f, world.Player.GetHealth());
        // The strike takes 1 HP: 10 becomes 9.
        Assert.Contains("HP removed=1, Obliterator visual=True", world.Log);
    }

    [Fact]
    public void TheStrikeNeedsAStreakWithinThreeSecondsAndLeavesAtLeastOneHitPoint()
    {
        var (world, _, adventure) = OpenExplorer();
        world.Config(Rules, "Storage Rules", "Enable Thor Warning Strike", true);
        world.Player.SetHealth(1.4f);
        // Waiting 3.5 s before each click breaks the streak, so each of the three attempts is only
        // refused.
        for (int i = 0; i < 3; i++) { Engine.RunFrame(3.5f); world.Click(world.Gui.m_playerGrid, adventure, Move.Move); }
        Assert.Equal(3, world.Count("$vapok_mod_no_inception1"));
        for (int i = 0; i < 4; i++) world.Click(world.Gui.m_playerGrid, adventure, Move.Move);
        Engine.RunFrame();
        // Four quick attempts still bring just one strike.
        Assert.Equal(1, world.Count("Thor's wrath"));
        // From 1.4 HP the strike takes only 0.4, leaving 1.
        Assert.Equal(1f, world.Player.GetHealth());
    }

    [Fact]
    public void AnExplorerWeighsMovesCarriesAndCraftsByQuality()
    {
        var world = new World();
        var explorer = Host.SmoothPack("bp_explorer", 3);
        Contents(explorer).AddItem(Stone());
        world.Give(explorer);
        world.Player.EquipItem(explorer);
        var recipe = new Recipe { m_item = new GameObject("bp_explorer").AddComponent<ItemDrop>(), m_minStationLevel = 4 };
        // Quality 3 with one stone inside: the bag totals 5, movement is -6% and the carry limit
        // is 375.
        Assert.Equal(5f, world.Bag.GetTotalWeight());
        Assert.Equal(-0.06f, world.Player.GetEquipmentMovementModifier(), 4);
        Assert.Equal(375f, world.Player.GetMaxCarryWeight());
        // With a minimum station level of 4, quality 1 needs level 4 and quality 3 needs level 5.
        Assert.Equal(5, recipe.GetRequiredStationLevel(3));
        Assert.Equal(4, recipe.GetRequiredStationLevel(1));

        world.Config(Rules, "Balance", "Use Baseline Stats", false);
        Assert.Equal(6f, explorer.GetWeight());
        // The pack's weight changes to 6 at once, but the bag total updates only after the next
        // frame.
        Assert.Equal(5f, world.Bag.GetTotalWeight());
        Engine.RunFrame();
        Assert.Equal(6f, world.Bag.GetTotalWeight());
        // Without baseline stats the movement penalty is gone, but the carry limit stays at 375.
        Assert.Equal(0f, world.Player.GetEquipmentMovementModifier());
        Assert.Equal(375f, world.Player.GetMaxCarryWeight());
    }

    [Fact]
    public void ExplorerQualityIsClampedToItsSevenTiers()
    {
        var world = new World();
        var explorer = world.Give(Host.SmoothPack("bp_explorer", 9));
        world.Player.EquipItem(explorer);
        // Quality 9 is clamped: the limit is 470 and movement is -2%; quality 0 gives 325.
        Assert.Equal(470f, world.Player.GetMaxCarryWeight());
        Assert.Equal(-0.02f, world.Player.GetEquipmentMovementModifier(), 4);
        explorer.m_quality = 0;
        Assert.Equal(325f, world.Player.GetMaxCarryWeight());
    }

    [Fact]
    public void TheExplorerTooltipShowsItsEffectAndAdventureKeysInPlaceOfTheFooter()
    {
        var world = new World();
        var explorer = world.Give(Host.SmoothPack("bp_explorer", 2));
        var traveler = world.Give(Host.SmoothPack("bp_traveler"));
        world.Player.EquipItem(explorer);
        world.Config("vapok.mods.adventurebackpacks", "Local Config", "Outward Mode", true);
        // At quality 2 the tooltip shows +50 carry and -7% movement, which is also the total since
        // this pack is the only one worn.
        var tip = ItemDrop.ItemData.GetTooltip(explorer, 2, false, 0f, -1, false);
        Assert.Contains("$item_bp_explorer Level 2 Effect", tip);
        Assert.Contains("$se_max_carryweight: <color=orange>+50", tip);
        Assert.Contains("$item_movement_modifier: <color=orange>-7%</color> ($item_total:<color=yellow>-7%</color>)", tip);
        Assert.Contains("[<color=yellow><b>I</b></color>] $vapok_mod_open_backpack", tip);
        Assert.Contains("[<color=yellow><b>Y</b></color>] $vapok_mod_quickdrop_backpack", tip);
        Assert.DoesNotContain("$bp_open_backpack", tip);
        tip = ItemDrop.ItemData.GetTooltip(traveler, 1, false, 0f, -1, false);
        // A Traveler pack keeps its own footer and gets none of the adventure keys.
        Assert.Contains("$bp_open_backpack", tip);
        Assert.DoesNotContain("$vapok_mod", tip);
    }

    [Fact]
    public void TheRuleSettingsAreSyncedLockedAndNeedTheSameVersion()
    {
        var world = new World();
        var fenra = (FenraFen)BepInEx.Bootstrap.Chainloader.PluginInfos[Rules].Instance;
        // Reads the private rules field, then its private sync field, to inspect the synced
        // entries.
        var rules = typeof(FenraFen).GetField("rules", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(fenra);
        var sync = (ConditionalConfigSync.ConditionalConfigSync)rules.GetType().GetField("sync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(rules);
        Assert.Equal(new[] { "Use Baseline Stats", "Allow Loaded Packs in Chests", "Enable Thor Warning Strike" }, sync.Entries.Select(e => e.Key));
        // The three settings are synced in this order and locked. Clients must run the mod, with
        // the minimum version equal to the current one.
        Assert.True(sync.IsLocked && sync.ModRequired);
        Assert.Equal(("0.3.8", "0.3.8"), (sync.CurrentVersion, sync.MinimumRequiredVersion));
    }
}
