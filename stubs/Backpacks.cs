// Stand-in for the Smooth backpacks plug-in ("org.bepinex.plugins.backpacks") and the ItemDataManager it ships:
// the members the plug-ins use and the mod's own calls to them. A pack is an item that carries ItemContainer data
// under the key "". A pack's weight counts its contents times WeightFactor; CanBePutInContainer decides whether a
// pack may be dropped into a shown chest; showing the inventory opens the equipped pack in the container panel;
// closing the container clears OpenContainer; the item tooltip ends with the pack's press-open footer.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ItemDataManager;

namespace ItemDataManager
{
    public abstract class BackpacksItemData { public ItemDrop.ItemData Item { get; internal set; } }

    public class ItemInfo
    {
        readonly ItemDrop.ItemData item;
        readonly Dictionary<string, BackpacksItemData> data = new Dictionary<string, BackpacksItemData>();
        internal ItemInfo(ItemDrop.ItemData item) { this.item = item; }
        public T Get<T>(string key) where T : BackpacksItemData => data.TryGetValue(key, out var d) ? d as T : null;
        public T Add<T>(string key) where T : BackpacksItemData, new()
        {
            var d = new T { Item = item };
            data[key] = d;
            return d;
        }
    }

    public static class ItemExtensions
    {
        static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();
        public static ItemInfo Data(this ItemDrop.ItemData item) => infos.GetValue(item, i => new ItemInfo(i));
    }
}

namespace Backpacks
{
    [BepInPlugin("org.bepinex.plugins.backpacks", "Backpacks", "1.0.0")]
    public class Backpacks : BaseUnityPlugin
    {
        void Awake()
        {
            CustomContainer.OpenContainer = null;
            var harmony = new Harmony("org.bepinex.plugins.backpacks");
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeight"), postfix: new HarmonyMethod(typeof(Backpacks), nameof(AddContents)));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip"), postfix: new HarmonyMethod(typeof(Backpacks), nameof(AddPressOpenFooter)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Show"), postfix: new HarmonyMethod(typeof(OpenBackpackAutomatically), nameof(OpenBackpackAutomatically.Postfix)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "CloseContainer"), postfix: new HarmonyMethod(typeof(Backpacks), nameof(ClearOpenContainer)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGrid), "DropItem"), prefix: new HarmonyMethod(typeof(Backpacks), nameof(KeepOutOfChest)));
        }

        public static bool validateBackpack(ItemDrop.ItemData item) => item != null && ContainerOf(item) != null;
        internal static ItemContainer ContainerOf(ItemDrop.ItemData item) => item.Data().Get<ItemContainer>("");

        static void AddContents(ItemDrop.ItemData __instance, ref float __result)
        {
            var pack = ContainerOf(__instance);
            if (pack != null) __result += pack.Inventory.GetAllItems().Sum(i => i.GetWeight()) * pack.WeightFactor();
        }

        static void AddPressOpenFooter(ItemDrop.ItemData __0, ref string __result)
        {
            var footer = ContainerOf(__0)?.GetPressOpenText();
            if (footer != null) __result += "\n" + footer;
        }

        static void ClearOpenContainer() => CustomContainer.OpenContainer = null;

        static bool KeepOutOfChest(InventoryGrid __instance, ItemDrop.ItemData __1, ref bool __result)
        {
            var gui = InventoryGui.instance;
            var pack = ContainerOf(__1);
            if (pack == null || !gui || __instance != gui.m_containerGrid || !gui.CurrentContainer || pack.CanBePutInContainer()) return true;
            __result = false;
            return false;
        }

        public static class OpenBackpackAutomatically
        {
            public static void Postfix(InventoryGui __instance, Container container)
            {
                var pack = API.GetEquippedBackpack();
                if (!container && pack != null && CustomContainer.OpenContainer == null) CustomContainer.OpenFakeItemsContainer.Open(__instance, pack);
            }
        }
    }

    public static class API
    {
        public static ItemDrop.ItemData GetEquippedBackpack()
        {
            var player = Player.m_localPlayer;
            return player ? player.GetInventory().GetAllItems().FirstOrDefault(i => Backpacks.validateBackpack(i) && player.IsItemEquiped(i)) : null;
        }
        public static Inventory GetEquippedBackpackInventory() => GetEquippedBackpack() is ItemDrop.ItemData pack ? Backpacks.ContainerOf(pack).Inventory : null;
    }

    public class ItemContainer : BackpacksItemData
    {
        public Inventory Inventory = new Inventory("$bp_backpack", 4, 2);
        /// <summary>The contents as last saved with the item.</summary>
        public ZPackage Saved;
        public float WeightFactor() => 1f;
        public bool CanBePutInContainer() => true;
        public string GetPressOpenText() => "[<color=yellow><b>$KEY_Use</b></color>] $bp_open_backpack";
        public void Save()
        {
            Saved = new ZPackage();
            Inventory.Save(Saved);
        }
    }

    public class CustomBackpack : ItemContainer { }

    public static class CustomContainer
    {
        public static ItemContainer OpenContainer;
        public static class OpenFakeItemsContainer
        {
            /// <summary>Shows the pack's inventory in the container panel, in place of any open container.</summary>
            public static void Open(InventoryGui gui, ItemDrop.ItemData item)
            {
                var pack = Backpacks.ContainerOf(item);
                if (pack == null) return;
                gui.CloseContainer();
                OpenContainer = pack;
                gui.m_containerGrid.m_inventory = pack.Inventory;
            }
        }
    }
}
