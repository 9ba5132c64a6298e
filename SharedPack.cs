/*
 * Lets backpacks from two backpack add-ons share one dedicated equipment slot, so that only one is
 * worn at a time. Awake finds the other add-ons' members by reflection and patches the slot
 * registration so the single slot accepts both families. It then hooks Humanoid.EquipItem: a
 * prefix decides whether to block or swap, and a postfix and a finalizer confirm the result or
 * roll it back. All of these share the reflected handles and pass each swap through a SwapState. A
 * right-click hook sends clicks made while a backpack panel is open into the same equip path.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

[BepInPlugin(Id, "ValbeDex Slot", "0.3.2")]
[BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("shudnal.ExtraSlotsCustomSlots", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("org.bepinex.plugins.backpacks", BepInDependency.DependencyFlags.HardDependency)]
public sealed class SharedPack : BaseUnityPlugin
{
    public const string Id = "briderex.sharedbackpack.localtest";
    const string AdventureGuid = "vapok.mods.adventurebackpacks", SmoothGuid = "org.bepinex.plugins.backpacks";
    static SharedPack instance;
    static Harmony h;
    ConfigEntry<bool> oneClickSwap;
    /// <summary>
    /// Carries one swap from the EquipItem prefix to its postfix or finalizer. Finished makes sure
    /// the swap is settled only once.
    /// </summary>
    sealed class SwapState { public Player Player; public ItemDrop.ItemData From, To; public bool Finished; }
    static MethodInfo adventure, smooth, equipped, patchType, restoreSlots, closeContainer;
    static FieldInfo predicate, activation, smoothOpenContainer, adventureOpenFlag, dragItem;
    /// <summary>
    /// Set only by WidenSlot and cleared when setup fails. Awake and RightClickSwap treat false as
    /// "shared slot not in place".
    /// </summary>
    static bool registered;
    static bool IsAdventure(ItemDrop.ItemData item) => item != null && (bool)adventure.Invoke(null, new object[] { item });
    static bool IsSmooth(ItemDrop.ItemData item) => item != null && (bool)smooth.Invoke(null, new object[] { item });
    static bool IsPack(ItemDrop.ItemData item) => item != null && (IsAdventure(item) || IsSmooth(item));
    /// <summary>
    /// Throws instead of returning null, so any member that cannot be found sends Awake into its
    /// catch, which enables nothing.
    /// </summary>
    static MethodInfo Need(Type t, string name, params Type[] args) { var x = AccessTools.Method(t, name, args); if (x == null) throw new MissingMethodException(t.FullName, name); return x; }

    void Awake()
    {
        instance = this;
        oneClickSwap = Config.Bind("Switching", "One-click backpack swapping", true,
            "Automatically unequip the current backpack when you equip the other one. Off requires manually unequipping it first. Applies immediately; the shared slot and cape protection stay active.");
        try
        {
            var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
            var custom = plugins["shudnal.ExtraSlotsCustomSlots"].Instance.GetType().Assembly;
            var extra = plugins["shudnal.ExtraSlots"].Instance.GetType().Assembly;
            var adventureAssembly = plugins[AdventureGuid].Instance.GetType().Assembly;
            var smoothAssembly = plugins[SmoothGuid].Instance.GetType().Assembly;
            var slot = custom.GetType("ExtraSlotsCustomSlots.AdventureBackpacksSlot", true);
            var hub = custom.GetType("ExtraSlotsCustomSlots.ExtraSlotsCustomSlots", true);
            var adapter = custom.GetType("ExtraSlotsCustomSlots.AdventureBackpacksCustomSlot.AdventureBackpackItem", true);
            var api = extra.GetType("ExtraSlots.API", true);
            // Setup stops unless the dedicated backpack slot is already switched on, because that
            // slot is the one being widened.
            if (!(bool)Need(slot, "get_IsActive").Invoke(null, null)) throw new InvalidOperationException("Enable the Adventure Backpacks dedicated compatibility slot first.");
            adventure = Need(adventureAssembly.GetType("AdventureBackpacks.API.ABAPI", true), "IsBackpack", typeof(ItemDrop.ItemData));
            smooth = Need(smoothAssembly.GetType("Backpacks.Backpacks", true), "validateBackpack", typeof(ItemDrop.ItemData));
            equipped = Need(typeof(Humanoid), "IsItemEquiped", typeof(ItemDrop.ItemData));
            patchType = Need(adapter, "PatchBackpackItemData", typeof(ItemDrop.ItemData));
            predicate = AccessTools.Field(slot, "itemIsValid"); activation = AccessTools.Field(slot, "isActive");
            if (predicate == null || activation == null) throw new MissingFieldException("Custom slot predicates");
            var ctor = AccessTools.Constructor(slot, Type.EmptyTypes, false);
            if (ctor == null) throw new MissingMethodException("AdventureBackpacksSlot constructor");
            var init = Need(hub, "InitSlot", typeof(string));
            // Kept in restoreSlots so the failure path can run UpdateSlots again after unpatching.
            var update = Need(hub, "UpdateSlots"); restoreSlots = update;
            var slotId = (string)Need(custom.GetType("ExtraSlotsCustomSlots.CustomSlot", true), "GetSlotID", typeof(string)).Invoke(null, new object[] { "AdventureBackpacks" });
            var find = Need(api, "FindSlot", typeof(string));
            var equipRequest = Need(typeof(Humanoid), "EquipItem", typeof(ItemDrop.ItemData), typeof(bool));
            var s = typeof(SharedPack);
            closeContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer", Type.EmptyTypes);
            smoothOpenContainer = AccessTools.Field(smoothAssembly.GetType("Backpacks.CustomContainer", true), "OpenContainer");
            adventureOpenFlag = AccessTools.Field(adventureAssembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true), "BackpackIsOpen");
            h = new Harmony(Id);
            // Both patches go in before UpdateSlots runs, so the slot rebuilt there comes from the
            // patched constructor.
            h.Patch(ctor, postfix: new HarmonyMethod(Need(s, "WidenSlot", typeof(object))));
            h.Patch(init, prefix: new HarmonyMethod(Need(s, "KeepOneSlot", typeof(string))));
            update.Invoke(null, null);
            // Requires proof of both steps: WidenSlot ran, and the slot can be found under its ID.
            // Otherwise the equip hooks are never installed.
            if (!registered || find.Invoke(null, new object[] { slotId }) == null) throw new InvalidOperationException("Shared slot was not registered; no equip changes enabled.");
            var equipGuard = new HarmonyMethod(Need(s, "EquipGuard", typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool), typeof(bool).MakeByRefType(), typeof(SwapState).MakeByRefType()));
            // With Priority.First and the before list, this prefix decides on blocking or swapping
            // before the other slot and backpack add-ons handle the equip. The postfix and
            // finalizer run at Priority.Last, so they see the final outcome.
            equipGuard.priority = Priority.First;
            equipGuard.before = new[] { "shudnal.ExtraSlots", "shudnal.ExtraSlotsCustomSlots", AdventureGuid, SmoothGuid };
            var finish = new HarmonyMethod(AccessTools.Method(s, "EquipFinished"));
            finish.priority = Priority.Last;
            var revert = new HarmonyMethod(AccessTools.Method(s, "EquipException"));
            revert.priority = Priority.Last;
            h.Patch(equipRequest, equipGuard, finish, finalizer: revert);
            // This hook is optional. If any lookup here fails, only a warning is logged and the
            // slot and equip patches stay active.
            try {
                dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
                if (dragItem == null) throw new MissingFieldException("InventoryGui.m_dragItem");
                var rightClick = Need(typeof(InventoryGui), "OnRightClickItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i));
                // A priority above Priority.First, together with the before list, runs this prefix
                // ahead of the backpack add-ons' own right-click handlers.
                var prefix = new HarmonyMethod(AccessTools.Method(s, "RightClickSwap")) { priority = 1300 };
                prefix.before = new[] { AdventureGuid, SmoothGuid, "briderex.backpackbalance.localtest.rules", "briderex.backpackbalance.localtest.actions" };
                h.Patch(rightClick, prefix);
                Logger.LogInfo("Open-panel right-click swapping enabled for both backpack families.");
            } catch (Exception panelEx) { Logger.LogWarning("Open-panel swap hook unavailable; base slot remains active: " + panelEx); }
            Logger.LogInfo("Shared Backpack slot ready; one-click swapping: " + oneClickSwap.Value);
        }
        catch (Exception e)
        {
            if (h != null)
            {
                // Removes every patch made so far. Rerunning UpdateSlots then rebuilds the slots
                // without the widening or the skipped registration.
                h.UnpatchSelf();
                if (restoreSlots != null) { try { restoreSlots.Invoke(null, null); } catch (Exception restore) { Logger.LogWarning("Could not restore the original ExtraSlots registration. Restart Valheim: " + restore); } }
            }
            registered = false;
            Logger.LogWarning("Shared backpack rule not enabled: " + e);
        }
    }
    /// <summary>
    /// Harmony skips InitSlot when a prefix returns false. The separate "Backpacks" slot is
    /// therefore never created, and every other slot name registers as usual.
    /// </summary>
    static bool KeepOneSlot(string __0) { return __0 != "Backpacks"; }
    /// <summary>
    /// Wraps the slot's item check so that it also accepts the second family, and forces the slot
    /// to report itself active. If no check is present yet, registered stays false and Awake
    /// aborts.
    /// </summary>
    static void WidenSlot(object __instance)
    {
        var old = (Func<ItemDrop.ItemData, bool>)predicate.GetValue(__instance);
        if (old == null) return;
        predicate.SetValue(__instance, (Func<ItemDrop.ItemData, bool>)delegate(ItemDrop.ItemData item) { return old(item) || IsSmooth(item); });
        activation.SetValue(__instance, (Func<bool>)delegate { return true; });
        registered = true;
    }
    static bool Worn(Player player, ItemDrop.ItemData item) { return item != null && (bool)equipped.Invoke(player, new object[] { item }); }
    /// <summary>
    /// Closes the container panel when either add-on reports an open backpack. It runs just before
    /// the worn pack is taken off.
    /// </summary>
    static void ClosePackPanel()
    {
        InventoryGui gui=InventoryGui.instance;
        if(gui==null||closeContainer==null)return;
        bool smoothOpen=smoothOpenContainer!=null&&smoothOpenContainer.GetValue(null)!=null;
        bool adventureOpen=adventureOpenFlag!=null&&(bool)adventureOpenFlag.GetValue(null);
        if(smoothOpen||adventureOpen)closeContainer.Invoke(gui,null);
    }
    /// <summary>
    /// Returning true lets the game and other prefixes handle the click. The swap runs only when
    /// all of these hold: the option is on, nothing is being dragged, the click is in the player's
    /// own grid, a backpack panel is open, the clicked item is an unworn pack, and another pack is
    /// worn.
    /// </summary>
    static bool RightClickSwap(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1)
    {
        var self=instance;
        var player=Player.m_localPlayer;
        if(self==null||!registered||!self.oneClickSwap.Value||player==null||!__0||__1==null)return true;
        try
        {
            var inventory=player.GetInventory();
            if(dragItem.GetValue(__instance)!=null||!ReferenceEquals(__0.GetInventory(),inventory)||!inventory.ContainsItem(__1))return true;
            bool smoothOpen=smoothOpenContainer!=null&&smoothOpenContainer.GetValue(null)!=null;
            bool adventureOpen=adventureOpenFlag!=null&&(bool)adventureOpenFlag.GetValue(null);
            if(!(smoothOpen||adventureOpen)||!IsPack(__1)||Worn(player,__1))return true;
            if(!inventory.GetAllItems().Any(delegate(ItemDrop.ItemData i){return !ReferenceEquals(i,__1)&&IsPack(i)&&Worn(player,i);}))return true;
        }
        catch(Exception ex){self.Logger.LogWarning("Could not check open-panel swap: "+ex.GetBaseException().Message);return true;}
        // After a swap attempt the method always returns false, even when the equip was blocked or
        // threw. The normal right-click handling is skipped either way.
        try
        {
            var ok=player.EquipItem(__1,true);
            self.Logger.LogInfo("Open-panel right-click swap "+(ok?"completed.":"was blocked safely."));
        }
        catch(Exception ex){self.Logger.LogWarning("Open-panel swap aborted: "+ex.GetBaseException().Message);}
        return false;
    }
    /// <summary>
    /// __1 is EquipItem's bool argument, and a swap is allowed only when it is true. Restore equips
    /// with false, so a rollback can never start another swap. Example: pack A is worn and pack B
    /// is equipped with true. B is not worn, so A is closed and unequipped and the original equips
    /// B.
    /// </summary>
    static bool EquipGuard(Humanoid __instance, ItemDrop.ItemData __0, bool __1, ref bool __result, ref SwapState __state)
    {
        var player = __instance as Player;
        if (player == null || __0 == null) return true;
        try
        {
            bool adventureItem = IsAdventure(__0);
            if (!adventureItem && !IsSmooth(__0)) return true;
            if (adventureItem)
            {
                // Lets the adapter rewrite the item type. A pack still typed Shoulder would fit
                // the cape slot, so it is refused.
                patchType.Invoke(null, new object[] { __0 });
                if (__0.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) { __result = false; instance.Logger.LogWarning("Adventure adapter did not move this pack off the cape item type; equip blocked."); return false; }
            }
            ItemDrop.ItemData replace = null;
            var inventory = player.GetInventory();
            foreach (var worn in inventory.GetAllItems())
                if (!ReferenceEquals(worn, __0) && IsPack(worn) && Worn(player, worn))
                {
                    // A swap needs all of these: the option is on, __1 is true, the player is the
                    // local one, the item is in the inventory, and this is the first worn pack
                    // found. A second worn pack blocks the equip.
                    bool canSwap = instance.oneClickSwap.Value && __1 &&
                        player == Player.m_localPlayer && replace == null &&
                        inventory.ContainsItem(__0);
                    if (!canSwap) { __result = false; return false; }
                    replace = worn;
                }
            if (replace != null)
            {
                if (Worn(player, __0)) { __result = false; return false; }
                ClosePackPanel();
                // The state is stored before unequipping, so the postfix and finalizer can undo
                // the swap even if a later step fails.
                __state = new SwapState { Player = player, From = replace, To = __0 };
                player.UnequipItem(replace, false);
                // If the old pack is still worn, the original is skipped. The postfix then finds
                // the new pack not worn and calls Restore, which leaves the old pack in place.
                if (Worn(player, replace)) { __result = false; return false; }
            }
            return true;
        }
        catch (Exception e) { __result = false; instance.Logger.LogWarning("Backpack equip check failed safely: " + e.GetBaseException().Message); return false; }
    }
    /// <summary>
    /// Harmony runs this postfix even when the prefix skipped the original. Success requires the
    /// new pack to be worn and the old one not. Any other result is reported as false and rolled
    /// back.
    /// </summary>
    static void EquipFinished(SwapState __state, ref bool __result)
    {
        if (__state == null) return;
        try
        {
            if (Worn(__state.Player, __state.To) && !Worn(__state.Player, __state.From)) { __result = true; __state.Finished = true; instance.Logger.LogInfo("Manual backpack swap completed."); return; }
            __result = false; Restore(__state);
        }
        catch (Exception e) { __result = false; instance.Logger.LogWarning("Backpack swap completion failed: " + e.GetBaseException().Message); Restore(__state); }
    }
    /// <summary>
    /// Returns the exception unchanged, so it still propagates after the rollback.
    /// </summary>
    static Exception EquipException(Exception __exception, SwapState __state)
    {
        if (__state != null && !__state.Finished) Restore(__state);
        return __exception;
    }
    static void Restore(SwapState state)
    {
        // Finished is set before anything else, so a second call from the postfix or finalizer
        // does nothing.
        if (state.Finished) return; state.Finished = true;
        try
        {
            if (Worn(state.Player, state.To)) state.Player.UnequipItem(state.To, false);
            // The old pack is re-equipped only if neither pack is worn and it is still in the
            // inventory. Because the flag is false, EquipGuard will not swap here.
            if (!Worn(state.Player, state.From) && !Worn(state.Player, state.To) && state.Player.GetInventory().ContainsItem(state.From)) state.Player.EquipItem(state.From, false);
        }
        catch (Exception e) { instance.Logger.LogWarning("Backpack swap rollback could not re-equip the old pack: " + e.GetBaseException().Message); }
    }
}
