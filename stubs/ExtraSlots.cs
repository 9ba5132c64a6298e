// Stand-in for the ExtraSlots plug-in ("shudnal.ExtraSlots"): extra equipment slots that other mods register by
// id. Equipping an item that no vanilla slot takes puts it in the first active slot whose check accepts it,
// taking off what was worn there; with no such slot the item is not equipped.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.0.0")]
    public class ExtraSlotsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            API.slots.Clear();
            new Harmony("shudnal.ExtraSlots").Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(typeof(ExtraSlotsPlugin), nameof(EquipInSlot)));
        }

        static bool EquipInSlot(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (__0 == null || __0.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Misc || !__instance.GetInventory().ContainsItem(__0)) return true;
            var slot = API.slots.FirstOrDefault(s => s.isActive() && s.itemIsValid(__0));
            __result = slot != null;
            if (slot == null) return false;
            if (slot.item != __0 && __instance.IsItemEquiped(slot.item)) __instance.UnequipItem(slot.item, false);
            slot.item = __0;
            __0.m_equipped = true;
            return false;
        }
    }

    public class Slot
    {
        public readonly string ID;
        internal readonly Func<ItemDrop.ItemData, bool> itemIsValid;
        internal readonly Func<bool> isActive;
        internal ItemDrop.ItemData item;
        internal Slot(string id, Func<ItemDrop.ItemData, bool> itemIsValid, Func<bool> isActive) { ID = id; this.itemIsValid = itemIsValid; this.isActive = isActive; }
    }

    public static class API
    {
        internal static readonly List<Slot> slots = new List<Slot>();
        public static Slot FindSlot(string slotID) => slots.FirstOrDefault(s => s.ID == slotID);
        public static bool AddSlot(string slotID, Func<ItemDrop.ItemData, bool> itemIsValid, Func<bool> isActive)
        {
            if (FindSlot(slotID) != null) return false;
            slots.Add(new Slot(slotID, itemIsValid, isActive));
            return true;
        }
        public static bool RemoveSlot(string slotID) => slots.RemoveAll(s => s.ID == slotID) > 0;
    }
}
