// The host's part and no more: starts the stand-in game, loads the stand-in mods and both plug-ins through the
// stand-in chainloader, plays a few moves through the game's own calls, runs frames and prints the log.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

var player = Host.Start(Host.Plugins);
var inventory = player.GetInventory();
var gui = InventoryGui.instance;
var adventure = Host.AdventurePack("deepnorth");
var explorer = Host.SmoothPack("bp_explorer", 3);
var stone = Host.Item("$item_stone", ItemDrop.ItemData.ItemType.Material, 2f);
foreach (var item in new[] { adventure, explorer, stone }) inventory.AddItem(item);
player.EquipItem(explorer);
gui.Show(null, 1);
Engine.RunFrame();
Console.WriteLine("Explorer view open: " + (gui.m_containerGrid.GetInventory() != null));
gui.OnSelectedItem(gui.m_playerGrid, stone, stone.m_gridPos, InventoryGrid.Modifier.Move);
gui.OnSelectedItem(gui.m_playerGrid, adventure, adventure.m_gridPos, InventoryGrid.Modifier.Move);
Engine.RunFrame();
Console.WriteLine("Carry " + player.GetMaxCarryWeight() + ", movement " + player.GetEquipmentMovementModifier() + ", weight " + inventory.GetTotalWeight());
player.EquipItem(adventure);
Console.WriteLine("Adventure pack worn: " + player.IsItemEquiped(adventure) + ", Explorer worn: " + player.IsItemEquiped(explorer));
Engine.RunFrame();

public static class Host
{
    public static readonly Type[] Plugins =
    {
        typeof(ConditionalConfigSync.ConditionalConfigSyncPlugin), typeof(AdventureBackpacks.AdventureBackpacksPlugin), typeof(Backpacks.Backpacks),
        typeof(ExtraSlots.ExtraSlotsPlugin), typeof(ExtraSlotsCustomSlots.ExtraSlotsCustomSlots), typeof(FenraFen), typeof(SharedPack),
    };

    /// <summary>Makes the game's scene, GUI, input and local player, then loads the plug-ins.</summary>
    public static Player Start(params Type[] plugins)
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        ZInput.instance = new ZInput();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Chainloader.Load(plugins);
        return Player.m_localPlayer;
    }

    public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float weight = 1f) =>
        new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_weight = weight } };

    /// <summary>An Adventure pack, as that mod's prefab makes it: a cape-typed item named after its biome.</summary>
    public static ItemDrop.ItemData AdventurePack(string biome) => Item("$vapok_mod_item_backpack_" + biome, ItemDrop.ItemData.ItemType.Shoulder, 4f);

    /// <summary>A Smooth pack, as that mod's prefab makes it: an item with container data.</summary>
    public static ItemDrop.ItemData SmoothPack(string prefab, int quality = 1)
    {
        var item = Item("$item_" + prefab, ItemDrop.ItemData.ItemType.Misc, 4f);
        item.m_dropPrefab = new GameObject(prefab);
        item.m_quality = quality;
        ItemDataManager.ItemExtensions.Data(item).Add<Backpacks.ItemContainer>("");
        return item;
    }

    public static Container Chest(Vector3 at)
    {
        var chest = new GameObject("piece_chest");
        chest.transform.position = at;
        chest.AddComponent<ZNetView>();
        return chest.AddComponent<Container>();
    }
}
