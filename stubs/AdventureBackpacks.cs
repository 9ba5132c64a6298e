// Stand-in for the Adventure backpacks plug-in ("vapok.mods.adventurebackpacks"): the members the plug-ins use and
// the mod's own calls to them. Its packs are the items named "$vapok_mod_item_backpack_<biome>"; each has a bag
// inventory, shown through a proxy container. Every frame it updates the container tabs, opens or closes the worn
// pack on its open key and quick-drops it on its drop key in outward mode. It asks CheckForInception before an item
// enters one of its bags and updates a pack's status effects when the pack is equipped.
using System.Linq;
using System.Runtime.CompilerServices;
using AdventureBackpacks.API;
using AdventureBackpacks.Components;
using AdventureBackpacks.Configuration;
using AdventureBackpacks.Extensions;
using AdventureBackpacks.Features;
using AdventureBackpacks.Patches;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.0.0")]
    public class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            const string local = "Local Config";
            ConfigRegistry.HotKeyOpen = Config.Bind(local, "Open Backpack", new KeyboardShortcut(KeyCode.I), "Opens and closes the worn backpack.");
            ConfigRegistry.HotKeyDrop = Config.Bind(local, "Quickdrop Backpack", new KeyboardShortcut(KeyCode.Y), "Drops the worn backpack in outward mode.");
            ConfigRegistry.OutwardMode = Config.Bind(local, "Outward Mode", false, "Allows dropping the worn backpack with one key.");
            Config.Bind(local, "Enable Quick Right Click Item Transfer", true, "Right-click moves an item between the open backpack and the inventory.");
            ConfigRegistry.OpenWithInventory = Config.Bind(local, "Open with Inventory", true, "Opens the worn backpack with the inventory.");
            ConfigRegistry.OpenWithCraftingStation = Config.Bind(local, "Open with Crafting Station", true, "Opens the worn backpack at a crafting station.");
            ConfigRegistry.CloseInventory = Config.Bind(local, "Close Inventory", true, "Closing the backpack also closes the inventory.");
            ConfigRegistry.EnableContainerTabs = Config.Bind(local, "Enable Container Tabs", true, "Shows tabs to switch between a chest and the backpack.");
            ConfigRegistry.ContainerTabsGamepadButton = Config.Bind(local, "Container Tabs Gamepad Button", "JoyButtonY", "Gamepad button that switches the tabs.");
            InventoryGuiPatches.BackpackIsOpen = false;
            ContainerPatches.proxy = null;
            ContainerTabs.Reset(null);
            var harmony = new Harmony("vapok.mods.adventurebackpacks");
            harmony.Patch(AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }), prefix: new HarmonyMethod(typeof(AdventureBackpacksPlugin), nameof(Inception)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), postfix: new HarmonyMethod(typeof(AdventureBackpacksPlugin), nameof(Equipped)));
        }

        void Update()
        {
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            if (!gui || !player) return;
            InventoryGuiPatches.BackpackIsOpen = ContainerPatches.IsBackpackProxy(gui.CurrentContainer);
            ContainerTabs.Update(gui, player);
            if (!ContainerTabs._cachedExternalContainer && ConfigRegistry.HotKeyOpen.Value.IsDown() && !InventoryGuiPatches.CheckForTextInput())
            {
                if (InventoryGuiPatches.BackpackIsOpen) gui.CloseContainer();
                else if (player.WornBackpack() is ItemDrop.ItemData pack) OpenBag(gui, pack);
            }
            if (ConfigRegistry.OutwardMode.Value && ConfigRegistry.HotKeyDrop.Value.IsDown()) player.QuickDropBackpack();
        }

        internal static void OpenBag(InventoryGui gui, ItemDrop.ItemData pack)
        {
            if (!ContainerPatches.proxy) ContainerPatches.proxy = new GameObject("AdventureBackpack").AddComponent<Container>();
            ContainerPatches.proxy.m_inventory = ABAPI.GetBackpackInventory(pack);
            gui.Show(ContainerPatches.proxy);
            InventoryGuiPatches.BackpackIsOpen = true;
        }

        static bool Inception(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (!__instance.IsBackPackInventory() || Assets.Backpacks.CheckForInception(__instance, __0)) return true;
            __result = false;
            return false;
        }

        static void Equipped(ItemDrop.ItemData __0, bool __result) { if (__result && ABAPI.IsBackpack(__0)) Assets.Backpacks.UpdateStatusEffects(__0); }
    }
}

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        public static bool IsBackpack(ItemDrop.ItemData item) => item?.m_shared?.m_name?.StartsWith("$vapok_mod_item_backpack_") == true;
        public static Inventory GetBackpackInventory(ItemDrop.ItemData item) => IsBackpack(item) ? BackpackComponent.Of(item).GetInventory() : null;
    }
}

namespace AdventureBackpacks.Components
{
    public class BackpackComponent
    {
        internal const string BagName = "$vapok_mod_backpack";
        static readonly ConditionalWeakTable<ItemDrop.ItemData, BackpackComponent> components = new ConditionalWeakTable<ItemDrop.ItemData, BackpackComponent>();
        Inventory inventory;
        internal static BackpackComponent Of(ItemDrop.ItemData item) => components.GetValue(item, _ => new BackpackComponent());
        public Inventory GetInventory()
        {
            if (inventory == null) SetInventory(new Inventory(BagName, 4, 2));
            return inventory;
        }
        public void SetInventory(Inventory bag) => inventory = bag;
    }
}

namespace AdventureBackpacks.Extensions
{
    public static class InventoryExtensions
    {
        public static bool IsBackPackInventory(this Inventory inventory) => inventory?.m_name == BackpackComponent.BagName;
    }

    public static class PlayerExtensions
    {
        internal static ItemDrop.ItemData WornBackpack(this Player player) => player.GetInventory().GetAllItems().FirstOrDefault(i => ABAPI.IsBackpack(i) && player.IsItemEquiped(i));
        public static void QuickDropBackpack(this Player player)
        {
            var pack = player.WornBackpack();
            if (pack != null) player.DropItem(player.GetInventory(), pack, 1);
        }
    }
}

namespace AdventureBackpacks.Patches
{
    public static class ContainerPatches
    {
        internal static Container proxy;
        public static bool IsBackpackProxy(Container container) => container && container == proxy;
    }

    public static class InventoryGuiPatches
    {
        public static bool BackpackIsOpen;
        public static bool CheckForTextInput() => TextInput.IsVisible();
    }
}

namespace AdventureBackpacks.Configuration
{
    public static class ConfigRegistry
    {
        public static ConfigEntry<bool> OpenWithInventory, OpenWithCraftingStation, CloseInventory, EnableContainerTabs, OutwardMode;
        public static ConfigEntry<KeyboardShortcut> HotKeyOpen, HotKeyDrop;
        public static ConfigEntry<string> ContainerTabsGamepadButton;
    }
}

namespace AdventureBackpacks.Assets
{
    public static class Backpacks
    {
        /// <summary>True when the item may enter the bag: a backpack may not go into a backpack.</summary>
        public static bool CheckForInception(Inventory inventory, ItemDrop.ItemData item) => !ABAPI.IsBackpack(item);
        /// <summary>The pack's stamina and damage modifiers are read from its shared data when it is worn; there are no status effects to build here.</summary>
        public static void UpdateStatusEffects(ItemDrop.ItemData item) { }
    }
}

namespace AdventureBackpacks.Assets.Effects
{
    /// <summary>An effect that the worn packs named in its list give.</summary>
    public abstract class EffectsBase
    {
        readonly string[] packs;
        protected EffectsBase(params string[] biomes) { packs = biomes.Select(b => "$vapok_mod_item_backpack_" + b).ToArray(); }
        public bool IsEffectActive(ItemDrop.ItemData item) => item != null && packs.Contains(item.m_shared.m_name);
        public bool IsEffectActive(Humanoid human) => human.GetInventory().GetAllItems().Any(i => human.IsItemEquiped(i) && packs.Contains(i.m_shared.m_name));
    }
    public class FrostResistance : EffectsBase { public FrostResistance() : base("mountains", "plains", "mistlands", "deepnorth", "ashlands", "blackforest") { } }
    public class TrollArmor : EffectsBase { public TrollArmor() : base("blackforest", "mountains") { } }
    public class FeatherFall : EffectsBase { public FeatherFall() : base("mistlands", "plains") { } }
}

namespace AdventureBackpacks.Features
{
    /// <summary>Tabs over a shown chest that switch between the chest and the worn pack. There are no tab buttons
    /// to draw and no gamepad here.</summary>
    public static class ContainerTabs
    {
        public static bool _isViewingBackpack;
        public static Container _cachedExternalContainer;
        public static void InitializeWithContainer(Container container, InventoryGui gui, Player player) { _cachedExternalContainer = container; _isViewingBackpack = false; UpdateTabVisuals(); }
        public static void Reset(InventoryGui gui) { _cachedExternalContainer = null; _isViewingBackpack = false; UpdateTabVisuals(); }
        public static void Update(InventoryGui gui, Player player)
        {
            if (!_cachedExternalContainer || !ConfigRegistry.HotKeyOpen.Value.IsDown() && !IsGamepadButtonTriggered(ConfigRegistry.ContainerTabsGamepadButton.Value)) return;
            if (_isViewingBackpack) SwitchToChest(gui, player);
            else SwitchToBackpack(gui, player);
        }
        public static void SwitchToBackpack(InventoryGui gui, Player player)
        {
            var pack = player.WornBackpack();
            if (pack == null) return;
            var chest = _cachedExternalContainer;
            AdventureBackpacksPlugin.OpenBag(gui, pack);
            _cachedExternalContainer = chest;
            _isViewingBackpack = true;
        }
        public static void SwitchToChest(InventoryGui gui, Player player)
        {
            if (_cachedExternalContainer) _cachedExternalContainer.Interact(player, false, false);
            _isViewingBackpack = false;
        }
        public static void UpdateTabVisuals() { }
        public static bool IsGamepadButtonTriggered(string button) => false;
        public static void ResetGamepadButtonStatus(string button) { }
    }
}
