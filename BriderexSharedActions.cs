/*
 * Links the equipped pack from Backpacks.API to the AdventureBackpacks settings, hotkeys and
 * container tabs through reflection and Harmony patches. The constructor resolves every type,
 * member and setting first and fails before patching if any is missing. Static patch methods reach
 * the instance through active and pass through to the original code when it is null. The fields
 * chest and showingSmoothTab hold the tab state shared by ShowPostfix, Tick, the tab prefixes and
 * Toggle, and lastInputFrame lets only one toggle happen per frame. Failures in hooks are logged
 * once through Note, and the affected action stops.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// Briderex's layer over public Backpacks and Adventure Backpacks contracts.
internal sealed class BriderexSharedActions
{
  /// <summary>
  /// Checked first in ActivePack, so when it returns false every hook falls back to the original
  /// behaviour.
  /// </summary>
  private readonly Func<bool> enabled;
  private readonly ManualLogSource log;

  // Existing Adventure preferences, deliberately linked rather than forked.
  private readonly ConfigEntry<bool> openInventory, openCrafting, closeInventory, useTabs, outward;
  private readonly ConfigFile adventureConfig;
  private readonly ConfigEntry<KeyboardShortcut> openKey, dropKey;
  private readonly ConfigEntry<string> gamepad;
  private readonly MethodInfo currentPack, currentPackInventory, isSmooth, isAdventure, openPack, textInput, dataFor, getContainer, saveContainer;
  private readonly MethodInfo tabInit, tabReset, gamepadTrigger, gamepadReset, onSelected, closeContainer;
  private readonly FieldInfo viewPack, external, openState, nativeContainer, dragItem, splitDialog, closeRange, nview;
  private readonly FieldInfo helmet, body, legs, shoulder, utility, right, left;
  /// <summary>
  /// Harmony calls the static patch methods, so they find the instance here, and null makes each
  /// prefix return true.
  /// </summary>
  private static BriderexSharedActions active;
  /// <summary>
  /// The container whose tabs are attached, and a non-null Unity value means tab mode is on.
  /// TabUpdatePrefix uses ReferenceEquals so that a destroyed container still gets into the method
  /// and is reset.
  /// </summary>
  private Container chest;
  /// <summary>
  /// reenteringShow stops ShowPostfix from opening the pack during Tick's own Show call. reported
  /// limits the warning to one per session.
  /// </summary>
  private bool showingSmoothTab, reenteringShow, reported;
  private readonly Harmony hooks;

  /// <summary>
  /// With no types given, the method is looked up by name alone, and a missing member throws so
  /// that linking fails early.
  /// </summary>
  private static MethodInfo M(Type t, string n, params Type[] types) =>
    AccessTools.Method(t, n, types.Length == 0 ? null : types) ?? throw new MissingMethodException(t.FullName, n);
  private static FieldInfo F(Type t, string n) =>
    AccessTools.Field(t, n) ?? throw new MissingFieldException(t.FullName, n);
  private static T Entry<T>(Type t, string n) where T : class =>
    F(t, n).GetValue(null) as T ?? throw new InvalidOperationException("Adventure setting not initialized: " + n);
  /// <summary>
  /// In Harmony a higher priority runs earlier, so the Priority.First prefixes run before normal
  /// ones and the Priority.Last postfixes run last.
  /// </summary>
  private static HarmonyMethod Patch(string n, int p) =>
    new(AccessTools.Method(typeof(BriderexSharedActions), n)) { priority = p };

  /// <summary>
  /// Shared by Tick and TabUpdatePrefix so that one keypress toggles only once per frame.
  /// </summary>
  private int lastInputFrame = -1;

  /// <summary>
  /// Setting active before patching lets the hooks find the instance. If any patch fails, all
  /// patches are removed, active is cleared and the exception is rethrown.
  /// </summary>
  internal BriderexSharedActions(Assembly a, Assembly s, ConfigFile config, Func<bool> e, ManualLogSource l)
  {
    enabled = e; log = l; adventureConfig = config;

    var cfg = a.GetType("AdventureBackpacks.Configuration.ConfigRegistry", true)!;
    openInventory = Entry<ConfigEntry<bool>>(cfg, "OpenWithInventory");
    openCrafting = Entry<ConfigEntry<bool>>(cfg, "OpenWithCraftingStation");
    closeInventory = Entry<ConfigEntry<bool>>(cfg, "CloseInventory");
    useTabs = Entry<ConfigEntry<bool>>(cfg, "EnableContainerTabs");
    outward = Entry<ConfigEntry<bool>>(cfg, "OutwardMode");
    openKey = Entry<ConfigEntry<KeyboardShortcut>>(cfg, "HotKeyOpen");
    dropKey = Entry<ConfigEntry<KeyboardShortcut>>(cfg, "HotKeyDrop");
    gamepad = Entry<ConfigEntry<string>>(cfg, "ContainerTabsGamepadButton");

    var smooth = s.GetType("Backpacks.API", true)!;
    currentPack = M(smooth, "GetEquippedBackpack");
    currentPackInventory = M(smooth, "GetEquippedBackpackInventory");
    isSmooth = M(s.GetType("Backpacks.Backpacks", true)!, "validateBackpack", typeof(ItemDrop.ItemData));

    var api = a.GetType("AdventureBackpacks.API.ABAPI", true)!;
    isAdventure = M(api, "IsBackpack", typeof(ItemDrop.ItemData));

    var gui = typeof(InventoryGui);
    var adventureGui = a.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true)!;
    textInput = M(adventureGui, "CheckForTextInput");
    openState = F(s.GetType("Backpacks.CustomContainer", true)!, "OpenContainer");
    var itemContainer = s.GetType("Backpacks.ItemContainer", true)!;
    dataFor = M(s.GetType("ItemDataManager.ItemExtensions", true)!, "Data", typeof(ItemDrop.ItemData));
    var genericGet = M(s.GetType("ItemDataManager.ItemInfo", true)!, "Get", typeof(string));
    // This closes the generic Get over the container type so it can be invoked without type
    // arguments.
    getContainer = genericGet.MakeGenericMethod(itemContainer);
    saveContainer = M(itemContainer, "Save");

    openPack = M(s.GetType("Backpacks.CustomContainer+OpenFakeItemsContainer", true)!, "Open", gui, typeof(ItemDrop.ItemData));
    nativeContainer = F(gui, "m_currentContainer");
    dragItem = F(gui, "m_dragItem");
    splitDialog = F(gui, "m_splitDialog");
    closeRange = F(gui, "m_autoCloseDistance");
    nview = F(typeof(Container), "m_nview");
    closeContainer = M(gui, "CloseContainer");
    var humanoid = typeof(Humanoid);
    helmet = F(humanoid, "m_helmetItem"); body = F(humanoid, "m_chestItem"); legs = F(humanoid, "m_legItem");
    shoulder = F(humanoid, "m_shoulderItem"); utility = F(humanoid, "m_utilityItem");
    right = F(humanoid, "m_rightItem"); left = F(humanoid, "m_leftItem");
    onSelected = M(gui, "OnSelectedItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier));

    var tabs = a.GetType("AdventureBackpacks.Features.ContainerTabs", true)!;
    tabInit = M(tabs, "InitializeWithContainer", typeof(Container), gui, typeof(Player));
    tabReset = M(tabs, "Reset", gui);
    gamepadTrigger = M(tabs, "IsGamepadButtonTriggered", typeof(string));
    gamepadReset = M(tabs, "ResetGamepadButtonStatus", typeof(string));
    viewPack = F(tabs, "_isViewingBackpack");
    external = F(tabs, "_cachedExternalContainer");

    var playerExt = a.GetType("AdventureBackpacks.Extensions.PlayerExtensions", true)!;
    var drop = M(playerExt, "QuickDropBackpack", typeof(Player));
    var stockAutoOpen = M(s.GetType("Backpacks.Backpacks+OpenBackpackAutomatically", true)!, "Postfix", gui, typeof(Container));

    hooks = new Harmony("briderex.backpackbalance.localtest.actions");
    active = this;
    try
    {
      hooks.Patch(M(gui, "Show", typeof(Container), typeof(int)), postfix: Patch("ShowPostfix", Priority.Last));
      hooks.Patch(M(gui, "OnRightClickItem", typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i)), prefix: Patch("TransferPrefix", Priority.First));
      // Skips the stock automatic open while an equipped pack exists, so ShowPostfix alone
      // decides.
      hooks.Patch(stockAutoOpen, prefix: Patch("SkipStockAutoOpen", Priority.First));
      hooks.Patch(drop, prefix: Patch("DropPrefix", Priority.First));
      hooks.Patch(M(tabs, "Update", gui, typeof(Player)), prefix: Patch("TabUpdatePrefix", Priority.First));
      hooks.Patch(M(tabs, "SwitchToBackpack", gui, typeof(Player)), prefix: Patch("ToPackPrefix", Priority.First));
      hooks.Patch(M(tabs, "SwitchToChest", gui, typeof(Player)), prefix: Patch("ToChestPrefix", Priority.First));
      hooks.Patch(M(gui, "Hide"), postfix: Patch("HidePostfix", Priority.Last));
    }
    catch { hooks.UnpatchSelf(); active = null; throw; }
    log.LogInfo("Smoothbrain actions linked to existing Adventure settings: inventory, crafting station, close behavior, tabs, right-click transfer, and quick-drop.");
  }

  /// <summary>
  /// Returns the pack only for the living local player, and only while it is in that player's
  /// inventory and equipped.
  /// </summary>
  private ItemDrop.ItemData ActivePack(Player p)
  {
    if (!enabled() || !p || p != Player.m_localPlayer || p.IsDead() || ZInput.instance == null) return null;
    var item = currentPack.Invoke(null, null) as ItemDrop.ItemData;
    return item != null && p.GetInventory().ContainsItem(item) && p.IsItemEquiped(item) ? item : null;
  }
  /// <summary>
  /// True while a menu, text field, dragged item, split dialog or text input check is active, so no
  /// toggle fights with typing or dragging.
  /// </summary>
  private bool Busy(InventoryGui gui)
  {
    if (!gui || Menu.IsVisible() || TextInput.IsVisible() || dragItem.GetValue(gui) != null || (bool)textInput.Invoke(null, null)) return true;
    return splitDialog.GetValue(gui) is Component split && split && split.gameObject.activeInHierarchy;
  }
  /// <summary>
  /// The static OpenContainer field is non-null exactly while the pack view is open.
  /// </summary>
  private bool FakeOpen() => openState.GetValue(null) != null;
  private bool Open(InventoryGui gui, ItemDrop.ItemData item)
  {
    // Reports success by checking the open state again, because Open may decline without throwing.
    openPack.Invoke(null, new object[] { gui, item }); return FakeOpen();
  }
  /// <summary>
  /// A container counts as reopenable only while its net view is valid and it is within the GUI's
  /// auto-close distance. For example, with a range of 4, a distance of 3.5 passes and 4.2 does
  /// not.
  /// </summary>
  private bool Reopenable(Container c, Player p, InventoryGui gui)
  {
    if (!c || !p || !gui) return false;
    var view = nview.GetValue(c) as ZNetView;
    return view != null && view.IsValid() && Vector3.Distance(c.transform.position, p.transform.position) <= (float)closeRange.GetValue(gui);
  }
  private void Note(Exception e) { if (!reported) { reported = true; log.LogWarning("Shared backpack actions stopped the affected action: " + e.GetBaseException().Message); } }
  private void ResetTabs(InventoryGui gui)
  {
    chest = null; showingSmoothTab = false;
    if (gui) tabReset.Invoke(null, new object[] { gui });
  }
  /// <summary>
  /// The tabs are initialised with the container, then the viewing flag is forced and the visuals
  /// are refreshed so the highlighted tab matches the view.
  /// </summary>
  private void AttachTabs(Container source, InventoryGui gui, Player p, bool viewing)
  {
    chest = source; showingSmoothTab = viewing;
    tabInit.Invoke(null, new object[] { source, gui, p }); viewPack.SetValue(null, viewing);
    M(viewPack.DeclaringType!, "UpdateTabVisuals").Invoke(null, null);
  }

  private static bool SkipStockAutoOpen()
  {
    var a = active; if (a == null) return true;
    // An exception lets the stock behaviour run.
    try { return a.ActivePack(Player.m_localPlayer) == null; } catch (Exception e) { a.Note(e); return true; }
  }

  /// <summary>
  /// __1 of 1 opens the pack only with the inventory setting. __1 of 3 opens it only with a current
  /// crafting station and the crafting setting.
  /// </summary>
  private static void ShowPostfix(InventoryGui __instance, Container __0, int __1)
  {
    var a = active; if (a == null || a.reenteringShow) return;
    try
    {
      var p = Player.m_localPlayer; var pack = a.ActivePack(p); if (pack == null) return;
      if (__0)
      {
        // Tabs attach only when the shown container really became the GUI's current one.
        if (a.useTabs.Value && a.Reopenable(__0, p, __instance) && ReferenceEquals(a.nativeContainer.GetValue(__instance), __0))
          a.AttachTabs(__0, __instance, p, false);
        return;
      }
      // Showing without a container ends any earlier tab session.
      if (a.chest) a.ResetTabs(__instance);
      bool station = __1 == 3 && p.GetCurrentCraftingStation();
      if (((station && a.openCrafting.Value) || (__1 == 1 && a.openInventory.Value)) && !a.Busy(__instance) && !a.FakeOpen() && !__instance.IsContainerOpen())
        a.Open(__instance, pack);
    }
    catch (Exception e) { a.Note(e); }
  }

  private static void HidePostfix(InventoryGui __instance)
  {
    var a = active; if (a != null && a.chest) { try { a.ResetTabs(__instance); } catch (Exception e) { a.Note(e); } }
  }
  private bool WantsOpen()
  { var k = openKey.Value; return k.MainKey != KeyCode.None && (k.IsDown() || ZInput.GetKeyDown(k.MainKey, true)); }
  private bool WantsController()
  { return ZInput.IsGamepadActive() && !string.IsNullOrEmpty(gamepad.Value) && (bool)gamepadTrigger.Invoke(null, new object[] { gamepad.Value }); }
  /// <summary>
  /// Each call handles at most one open or close request for the equipped pack, and does nothing
  /// while tabs are attached because TabUpdatePrefix owns input then.
  /// </summary>
  internal void Tick()
  {
    try
    {
      var p = Player.m_localPlayer; var gui = InventoryGui.instance; var pack = ActivePack(p);
      if (!gui || pack == null || Busy(gui) || lastInputFrame == Time.frameCount) return;
      if (chest) return;
      if (!WantsOpen() && !WantsController()) return;
      // In outward mode with the same main key for drop and open, the press belongs to quick-drop.
      if (outward.Value && dropKey.Value.MainKey == openKey.Value.MainKey) return;
      lastInputFrame = Time.frameCount;
      // A second press closes the pack, and also hides the inventory when the close setting is on.
      if (FakeOpen()) { closeContainer.Invoke(gui, null); if (closeInventory.Value) gui.Hide(); return; }
      if (gui.IsContainerOpen()) return;
      // The inventory is shown first with the flag set, so ShowPostfix does not open the pack a
      // second time.
      if (!InventoryGui.IsVisible()) { reenteringShow = true; try { gui.Show(null, 1); } finally { reenteringShow = false; } }
      Open(gui, pack);
    }
    catch (Exception e) { Note(e); }
  }

  /// <summary>
  /// Returning true after a reset lets the original tab update run. Otherwise the original is
  /// suppressed while this code handles input.
  /// </summary>
  private static bool TabUpdatePrefix(InventoryGui __0, Player __1)
  {
    var a = active; if (a == null || ReferenceEquals(a.chest, null)) return true;
    try
    {
      var p = __1; var gui = __0; var pack = a.ActivePack(p);
      if (!a.chest || !a.Reopenable(a.chest, p, gui) || !InventoryGui.IsVisible() || pack == null || !a.useTabs.Value)
      { a.ResetTabs(gui); return true; }
      // Stale state: the pack tab is claimed but the pack view is closed, or the chest tab is
      // claimed but the GUI shows a different container.
      if (a.showingSmoothTab && !a.FakeOpen() || !a.showingSmoothTab && !ReferenceEquals(a.nativeContainer.GetValue(gui), a.chest))
      { a.ResetTabs(gui); return true; }
      if (a.Busy(gui) || a.lastInputFrame == Time.frameCount) return false;
      bool controller = a.WantsController();
      if (!controller && !a.WantsOpen()) return false;
      a.lastInputFrame = Time.frameCount;
      // Clears the button state so the same gamepad press is not read again.
      if (controller) a.gamepadReset.Invoke(null, new object[] { a.gamepad.Value });
      a.Toggle(gui, p, pack, !a.showingSmoothTab);
    }
    catch (Exception e) { a.Note(e); }
    return false;
  }
  private static bool ToPackPrefix(InventoryGui __0, Player __1) => TabButton(__0, __1, true);
  private static bool ToChestPrefix(InventoryGui __0, Player __1) => TabButton(__0, __1, false);
  /// <summary>
  /// Always suppresses the original tab switch while a chest is attached, even when the toggle is
  /// declined.
  /// </summary>
  private static bool TabButton(InventoryGui gui, Player p, bool packView)
  {
    var a = active; if (a == null || !a.chest) return true;
    try {
      var pack = a.ActivePack(p);
      if (pack != null && a.useTabs.Value && !a.Busy(gui)) a.Toggle(gui, p, pack, packView);
    } catch (Exception e) { a.Note(e); }
    return false;
  }
  /// <summary>
  /// Going to the pack needs the chest to be the current container, and if opening fails the chest
  /// is reopened. Going back closes the pack view and reopens the chest through Interact.
  /// </summary>
  private void Toggle(InventoryGui gui, Player p, ItemDrop.ItemData item, bool packView)
  {
    var c = chest;
    if (!Reopenable(c, p, gui) || showingSmoothTab == packView) return;
    if (packView)
    {
      if (!ReferenceEquals(nativeContainer.GetValue(gui), c)) return;
      if (Open(gui, item)) AttachTabs(c, gui, p, true);
      else { ResetTabs(gui); c.Interact(p, false, false); }
    }
    else if (FakeOpen())
    {
      closeContainer.Invoke(gui, null); ResetTabs(gui); c.Interact(p, false, false);
    }
  }

  /// <summary>
  /// True when a right-click would equip the item into an empty slot, so transfer leaves that click
  /// to the game. For example, a helmet with no worn helmet returns true.
  /// </summary>
  private bool WouldEquip(Player p, ItemDrop.ItemData item)
  {
    if (!item.IsEquipable() || item.m_shared == null) return false;
    FieldInfo target = item.m_shared.m_itemType.ToString() switch {
      "Helmet" => helmet, "Chest" => body, "Legs" => legs, "Shoulder" => shoulder,
      "Utility" => utility, "Shield" or "Bow" or "TwoHandedWeaponLeft" => left,
      "OneHandedWeapon" or "TwoHandedWeapon" or "Tool" => right,
      _ => null
    };
    return target != null && target.GetValue(p) == null;
  }

  private bool QuickTransferEnabled()
  {
    // A missing entry counts as disabled.
    return adventureConfig.TryGetEntry("Local Config", "Enable Quick Right Click Item Transfer", out ConfigEntry<bool> e) && e.Value;
  }

  /// <summary>
  /// Moves a right-clicked item between the open pack and the player inventory with the Move
  /// modifier. It runs only while this pack's view is open, no native container is shown and the
  /// quick-transfer plugin is absent.
  /// </summary>
  private static bool TransferPrefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2)
  {
    var a = active; if (a == null) return true;
    try
    {
      var p = Player.m_localPlayer; var pack = a.ActivePack(p);
      if (pack == null || !a.QuickTransferEnabled() || !a.FakeOpen() || a.Busy(__instance) || !__0 || __1 == null
        || a.nativeContainer.GetValue(__instance) is Container || Chainloader.PluginInfos.ContainsKey("blumaye.quicktransfer")) return true;
      var smooth = a.openState.GetValue(null);
      // The open view must belong to the equipped pack, not to some other item.
      if (smooth == null || !ReferenceEquals(M(smooth.GetType(), "get_Item").Invoke(smooth, null), pack)) return true;
      var packInventory = a.currentPackInventory.Invoke(null, null) as Inventory;
      var source = __0.GetInventory(); var playerInventory = p.GetInventory();
      // Equipped items and backpacks of either kind are never moved this way.
      if (packInventory == null || source == null || !source.ContainsItem(__1) || p.IsItemEquiped(__1)
        || (bool)a.isAdventure.Invoke(null, new object[] { __1 }) || (bool)a.isSmooth.Invoke(null, new object[] { __1 })) return true;
      if (!ReferenceEquals(source, packInventory) && !ReferenceEquals(source, playerInventory)) return true;
      if (ReferenceEquals(source, playerInventory) && a.WouldEquip(p, __1)) return true;
      a.onSelected.Invoke(__instance, new object[] { __0, __1, __2, InventoryGrid.Modifier.Move });
      return false;
    } catch (Exception e) { a.Note(e); return false; }
  }

  /// <summary>
  /// In outward mode with a drop key bound, this replaces the quick-drop: it closes the views,
  /// saves the pack's container state and then drops the pack. A stack other than 1 or missing
  /// state stops the drop.
  /// </summary>
  private static bool DropPrefix(Player __0)
  {
    var a = active; if (a == null) return true;
    var p = __0; try {
      var pack = a.ActivePack(p);
      if (pack == null || !a.outward.Value || a.dropKey.Value.MainKey == KeyCode.None) return true;
      var gui = InventoryGui.instance; if (a.Busy(gui) || pack.m_stack != 1) return false;
      if (a.FakeOpen()) a.closeContainer.Invoke(gui, null);
      if (a.chest) a.ResetTabs(gui);
      var data = a.dataFor.Invoke(null, new object[] { pack });
      var state = data == null ? null : a.getContainer.Invoke(data, new object[] { "" });
      if (state == null) return false;
      // Saving before DropItem keeps the stored contents with the dropped item.
      a.saveContainer.Invoke(state, null);
      var inv = p.GetInventory();
      if (inv.ContainsItem(pack) && p.IsItemEquiped(pack) && p.DropItem(inv, pack, 1))
        a.log.LogInfo("Smoothbrain quick-drop completed via Adventure’s binding.");
    } catch (Exception e) { a.Note(e); }
    // Once past the first gate the original quick-drop never runs.
    return false;
  }
}
