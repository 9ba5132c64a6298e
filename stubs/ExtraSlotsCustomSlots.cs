// Stand-in for the ExtraSlotsCustomSlots plug-in ("shudnal.ExtraSlotsCustomSlots"): it registers the custom
// slots "AdventureBackpacks" (Adventure packs, while its "Enabled" setting is on) and "Backpacks" (Smooth packs)
// with ExtraSlots, and moves Adventure packs off the cape item type while their slot is active.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ExtraSlotsCustomSlots
{
    [BepInPlugin("shudnal.ExtraSlotsCustomSlots", "ExtraSlotsCustomSlots", "1.0.0")]
    public class ExtraSlotsCustomSlots : BaseUnityPlugin
    {
        static readonly string[] slotNames = { "AdventureBackpacks", "Backpacks" };
        internal static ConfigEntry<bool> adventureBackpacksSlotEnabled;

        void Awake()
        {
            adventureBackpacksSlotEnabled = Config.Bind("Adventure Backpacks", "Enabled", true, "Adds a slot for Adventure backpacks.");
            UpdateSlots();
        }

        /// <summary>Registers every custom slot anew.</summary>
        public static void UpdateSlots()
        {
            foreach (var name in slotNames) ExtraSlots.API.RemoveSlot(CustomSlot.GetSlotID(name));
            foreach (var name in slotNames) InitSlot(name);
        }

        public static void InitSlot(string slotName)
        {
            CustomSlot slot = slotName == "AdventureBackpacks" ? new AdventureBackpacksSlot() : slotName == "Backpacks" ? new BackpacksSlot() : null;
            if (slot != null) ExtraSlots.API.AddSlot(CustomSlot.GetSlotID(slotName), item => slot.itemIsValid(item), () => slot.isActive());
        }
    }

    public abstract class CustomSlot
    {
        public Func<ItemDrop.ItemData, bool> itemIsValid;
        public Func<bool> isActive;
        public static string GetSlotID(string slotName) => "CustomSlot." + slotName;
    }

    public class AdventureBackpacksSlot : CustomSlot
    {
        public static bool IsActive => ExtraSlotsCustomSlots.adventureBackpacksSlotEnabled.Value;
        public AdventureBackpacksSlot() { itemIsValid = AdventureBackpacks.API.ABAPI.IsBackpack; isActive = () => IsActive; }
    }

    public class BackpacksSlot : CustomSlot
    {
        public BackpacksSlot() { itemIsValid = global::Backpacks.Backpacks.validateBackpack; isActive = () => true; }
    }
}

namespace ExtraSlotsCustomSlots.AdventureBackpacksCustomSlot
{
    public static class AdventureBackpackItem
    {
        public static void PatchBackpackItemData(ItemDrop.ItemData item)
        {
            if (AdventureBackpacksSlot.IsActive && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && AdventureBackpacks.API.ABAPI.IsBackpack(item))
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        }
    }
}
