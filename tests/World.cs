// A fresh host for each test: earlier patches removed, the frame loop and plug-in list emptied, the log captured,
// and a configuration folder of its own unless the game is restarted.
using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class World
{
    readonly StringWriter log = new StringWriter();
    public readonly Player Player;
    public InventoryGui Gui => InventoryGui.instance;
    public Inventory Bag => Player.GetInventory();
    public string Log => log.ToString();

    public World(params Type[] plugins) : this(true, plugins) { }
    /// <summary>Starts the game again with every plug-in, reading the settings that the last start saved.</summary>
    public static World Restart() => new World(false);

    World(bool newConfig, params Type[] plugins)
    {
        if (newConfig) BepInEx.Paths.ConfigPath = Guid.NewGuid().ToString();
        new Harmony("tests").UnpatchAll();
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        Console.SetOut(log);
        Player = Host.Start(plugins.Length == 0 ? Host.Plugins : plugins);
    }

    public ItemDrop.ItemData Give(ItemDrop.ItemData item) { Assert.True(Bag.AddItem(item)); return item; }
    public void Press(KeyCode key) { Input.Press(key); Engine.RunFrame(); }
    public void Config<T>(string guid, string section, string key, T value)
    {
        Assert.True(Chainloader.PluginInfos[guid].Instance.Config.TryGetEntry<T>(section, key, out var entry));
        entry.Value = value;
    }
    /// <summary>Clicks a cell of a grid as the player does, in a frame of its own.</summary>
    public void Click(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select)
    {
        Engine.RunFrame();
        Gui.OnSelectedItem(grid, item, item.m_gridPos, mod);
    }
    public int Count(string text) => Log.Split(text).Length - 1;
}
