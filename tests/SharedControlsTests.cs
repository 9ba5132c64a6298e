/*
 * Checks that the worn traveler pack follows the AdventureBackpacks control settings. These cover
 * opening with the inventory or a crafting station, the open key, quick drop, right-click transfer
 * and chest/pack tabs. Each test gets a new World whose player wears the pack, writes settings
 * through Setting, drives InventoryGui, key presses and frames, then checks where items and the
 * open container end up. The last test turns the bridge off and expects the original behaviour
 * from every hook.
 */
using AdventureBackpacks.Features;
using BepInEx.Configuration;
using ItemDataManager;
using UnityEngine;
using Xunit;

public class SharedControlsTests
{
    const string Adventure = "vapok.mods.adventurebackpacks", Local = "Local Config";
    readonly World world = new World();
    readonly ItemDrop.ItemData pack;
    /// <summary>
    /// The inventory kept in the worn pack's item data, the one its open container shows.
    /// </summary>
    Inventory PackBag => pack.Data().Get<Backpacks.ItemContainer>("").Inventory;
    bool PackOpen => Backpacks.CustomContainer.OpenContainer != null;

    public SharedControlsTests()
    {
        // Every test starts from its own World, with the pack given to the player and worn.
        pack = world.Give(Host.SmoothPack("bp_traveler"));
        world.Player.EquipItem(pack);
    }

    void Setting<T>(string key, T value) => world.Config(Adventure, Local, key, value);

    [Fact]
    public void ShowingTheInventoryOrAStationOpensTheWornPackPerAdventureSettings()
    {
        // Group 1 opens the pack with the GUI while Open with Inventory is on; once it is off,
        // neither group 1 nor group 3 opens it.
        world.Gui.Show(null, 1);
        Assert.True(PackOpen);
        world.Gui.Hide();
        Setting("Open with Inventory", false);
        world.Gui.Show(null, 1);
        Assert.False(PackOpen);
        world.Gui.Show(null, 3);
        Assert.False(PackOpen);
        // With the setting still off, group 3 opens the pack once the player has a crafting
        // station, putting its bag in the container grid.
        world.Player.m_currentStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        world.Gui.Show(null, 3);
        Assert.Same(PackBag, world.Gui.m_containerGrid.GetInventory());
    }

    [Fact]
    public void TheOpenKeyOpensAndClosesTheWornPack()
    {
        world.Press(KeyCode.I);
        Assert.True(InventoryGui.IsVisible() && PackOpen);
        world.Press(KeyCode.I);
        Assert.False(InventoryGui.IsVisible() || PackOpen);
    }

    [Fact]
    public void ABusyGuiOrAKeySharedWithQuickDropLeavesThePackShut()
    {
        var stone = world.Give(Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material));
        world.Gui.Show(null, 1);
        world.Gui.CloseContainer();
        world.Click(world.Gui.m_playerGrid, stone);
        world.Press(KeyCode.I);
        Assert.False(PackOpen);
        world.Click(world.Gui.m_playerGrid, stone);
        Setting("Outward Mode", true);
        Setting("Quickdrop Backpack", new KeyboardShortcut(KeyCode.I));
        world.Press(KeyCode.I);
        Assert.False(PackOpen);
        Assert.False(world.Bag.ContainsItem(pack));
    }

    [Fact]
    public void ChestTabsSwitchBetweenTheChestAndThePackUntilHiddenOrOutOfRange()
    {
        var chest = Host.Chest(new Vector3(1f, 0f, 0f));
        chest.Interact(world.Player, false, false);
        Assert.Same(chest, ContainerTabs._cachedExternalContainer);
        world.Press(KeyCode.I);
        Assert.True(PackOpen && !world.Gui.IsContainerOpen() && ContainerTabs._isViewingBackpack);
        world.Press(KeyCode.I);
        Assert.Same(chest.GetInventory(), world.Gui.m_containerGrid.GetInventory());
        ContainerTabs.SwitchToBackpack(world.Gui, world.Player);
        Assert.Same(PackBag, world.Gui.m_containerGrid.GetInventory());
        ContainerTabs.SwitchToChest(world.Gui, world.Player);
        Assert.True(world.Gui.IsContainerOpen() && !PackOpen);
        world.Gui.Hide();
        Assert.Null(ContainerTabs._cachedExternalContainer);

        chest.Interact(world.Player, false, false);
        Assert.Same(chest, ContainerTabs._cachedExternalContainer);
        world.Player.transform.position = new Vector3(10f, 0f, 0f);
        Engine.RunFrame();
        Assert.Null(ContainerTabs._cachedExternalContainer);
        world.Press(KeyCode.I);
        Assert.False(PackOpen);
    }

    [Fact]
    public void RightClickMovesItemsBetweenTheOpenPackAndTheInventory()
    {
        var stone = world.Give(Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material));
        var helmet = world.Give(Host.Item("$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet));
        world.Gui.Show(null, 1);
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, stone, stone.m_gridPos);
        Assert.True(PackBag.ContainsItem(stone));
        world.Gui.OnRightClickItem(world.Gui.m_containerGrid, stone, stone.m_gridPos);
        Assert.True(world.Bag.ContainsItem(stone));
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, helmet, helmet.m_gridPos);
        Assert.True(world.Player.IsItemEquiped(helmet) && world.Bag.ContainsItem(helmet));
        var shield = world.Give(Host.Item("$item_shield_wood", ItemDrop.ItemData.ItemType.Shield));
        var bow = world.Give(Host.Item("$item_bow", ItemDrop.ItemData.ItemType.Bow));
        // A shield is in the left hand, and the bow would take that hand, so it goes into the pack
        // instead and the shield stays worn.
        world.Player.EquipItem(shield);
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, bow, bow.m_gridPos);
        Assert.True(PackBag.ContainsItem(bow) && world.Player.IsItemEquiped(shield));
        Setting("Enable Quick Right Click Item Transfer", false);
        // With transfer off, InventoryGui's own right-click runs and EquipItem refuses a Material,
        // so the stone stays in the bag.
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, stone, stone.m_gridPos);
        Assert.True(world.Bag.ContainsItem(stone));
    }

    [Fact]
    public void QuickDropDropsTheWornPackWithItsContentsSaved()
    {
        var stone = Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material);
        PackBag.AddItem(stone);
        Setting("Outward Mode", true);
        world.Press(KeyCode.Y);
        Assert.False(world.Bag.ContainsItem(pack));
        Assert.Contains("Smoothbrain quick-drop completed", world.Log);
        // Load puts each saved item back at its saved cell, so this 4×2 inventory must cover the
        // stone's cell.
        var saved = new Inventory("saved", 4, 2);
        saved.Load(pack.Data().Get<Backpacks.ItemContainer>("").Saved);
        Assert.True(saved.ContainsItem(stone));
    }

    [Fact]
    public void WithTheControlsSettingOffEveryHookLeavesTheOriginalBehaviour()
    {
        var stone = world.Give(Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material));
        world.Config("briderex.backpackbalance.localtest", "Controls", "Use Adventure Backpacks controls for Smoothbrain", false);
        Setting("Open with Inventory", false);
        Setting("Outward Mode", true);
        world.Gui.Show(null, 1);
        Assert.True(PackOpen);
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, stone, stone.m_gridPos);
        Assert.True(world.Bag.ContainsItem(stone));
        world.Gui.Hide();
        world.Press(KeyCode.I);
        Assert.False(InventoryGui.IsVisible());
        world.Press(KeyCode.Y);
        Assert.True(world.Bag.ContainsItem(pack));
    }
}
