/*
 * Enforces shared rules for two backpack families: the Adventure family, reached through delegates
 * bound to its API, and the Smooth family, reached by reflection on its container types. The
 * constructor binds these entry points, patches inventory, GUI, player and recipe methods with
 * Harmony, and stores itself in a static field that every callback reads. Nesting checks run in
 * GUI prefixes before a drag or swap and again in Inventory add and move prefixes. Blocked
 * attempts show a centre message and build a timed streak that can queue a warning strike for
 * Tick. Tick also reapplies weight after a balance setting changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ConditionalConfigSync;

/// <summary>
/// Every static Harmony callback reads the static self and returns without acting when it is null,
/// so clearing self turns all rules off without unpatching.
/// </summary>
internal sealed class BriderexBackpackRules{const string Version="0.3.8";
 readonly ConfigEntry<bool> baseline,allowChest;ConfigEntry<bool> thorWarning;Player pendingStrike;
 readonly Func<Inventory,bool> isAdventureInventory;readonly Func<ItemDrop.ItemData,bool> isAdventure;readonly Func<ItemDrop.ItemData,Inventory> adventureBag;
readonly Func<ItemDrop.ItemData> equippedSmooth;readonly MethodInfo smoothData,smoothGet,smoothOwner,recalcWeight;
readonly Type smoothType,smoothCustom;readonly FieldInfo smoothInventory,worldInventory,guiContainer,guiContainerGrid,guiDragItem,guiDragInventory,guiDragGo,smoothOpen;
 /// <summary>
 /// loading counts nested Inventory.Load calls and manualMoveDepth counts nested GUI click handlers
 /// on the current thread. warnedForMove limits each user-started move to one message.
 /// </summary>
 readonly Func<Container,bool> isProxy;readonly Harmony h;readonly ManualLogSource log;static BriderexBackpackRules self;[ThreadStatic]static int loading,manualMoveDepth;[ThreadStatic]static bool warnedForMove;
 /// <summary>
 /// Both helpers throw instead of returning null, so a missing member aborts the surrounding patch
 /// block rather than patching half the hooks.
 /// </summary>
 static MethodInfo M(Type t,string n,params Type[]p){MethodInfo m=AccessTools.Method(t,n,p);if(m==null)throw new MissingMethodException(t.FullName,n);return m;}
 static FieldInfo F(Type t,string n){FieldInfo f=AccessTools.Field(t,n);if(f==null)throw new MissingFieldException(t.FullName,n);return f;}
/// <summary>
/// Harmony runs a higher priority earlier, so the 1000 guards run before the Priority.First add and
/// move prefixes on the same target.
/// </summary>
static HarmonyMethod H(string n,int p){return new HarmonyMethod(AccessTools.Method(typeof(BriderexBackpackRules),n)){priority=p};}
/// <summary>
/// The weak tables only mark membership through the shared Tag value. An inventory can be collected
/// while it is a key, so these marks never keep a bag or chest alive.
/// </summary>
readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory,object> bags=new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory,object>();
readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory,object> chests=new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory,object>();int lastNestFrame=-1;volatile bool weightDirty;bool warned;
 /// <summary>
 /// nestStreak, its last time and its player are shared by every blocked attempt and drive the
 /// strike decision in WarnNesting.
 /// </summary>
 int nestStreak;float lastNestTime=float.NegativeInfinity;Player streakPlayer;
readonly ConditionalConfigSync.ConditionalConfigSync sync;ConfigEntry<KeyboardShortcut> openShortcut,dropShortcut;ConfigEntry<bool> useSharedShortcut,outwardMode;
/// <summary>
/// movementTooltipIndex is the slot of the movement label in the player's modifier tooltip array
/// and is passed to nativeMovementTotal. The null delegate is the signal to leave the total out of
/// the tooltip.
/// </summary>
Func<Player,int,float> nativeMovementTotal;int movementTooltipIndex;bool tooltipTotalFailureLogged;
internal BriderexBackpackRules(Assembly a,Assembly s,ConfigFile config,ManualLogSource log){
this.log=log;baseline=config.Bind("Balance","Use Baseline Stats",true,"Explorer contents count at 50% weight, and its movement penalty improves from 8% to 2% across seven qualities. Off restores Smoothbrain's weight setting and removes the added slowdown. The Explorer's carry bonus and recipes are separate.");
allowChest=config.Bind("Storage Rules","Allow Loaded Packs in Chests",false,"On allows loaded Adventure and Smoothbrain packs in chests. Off (default) allows only empty packs. Packing one backpack inside another is always blocked, empty or loaded.");
Type api=a.GetType("AdventureBackpacks.API.ABAPI",true);
isAdventureInventory=(Func<Inventory,bool>)Delegate.CreateDelegate(typeof(Func<Inventory,bool>),M(a.GetType("AdventureBackpacks.Extensions.InventoryExtensions",true),"IsBackPackInventory",typeof(Inventory)));
isAdventure=(Func<ItemDrop.ItemData,bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData,bool>),M(api,"IsBackpack",typeof(ItemDrop.ItemData)));
adventureBag=(Func<ItemDrop.ItemData,Inventory>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData,Inventory>),M(api,"GetBackpackInventory",typeof(ItemDrop.ItemData)));
equippedSmooth=(Func<ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData>),M(s.GetType("Backpacks.API",true),"GetEquippedBackpack"));
smoothType=s.GetType("Backpacks.ItemContainer",true);smoothCustom=s.GetType("Backpacks.CustomBackpack",true);
smoothData=M(s.GetType("ItemDataManager.ItemExtensions",true),"Data",typeof(ItemDrop.ItemData));
MethodInfo info=M(s.GetType("ItemDataManager.ItemInfo",true),"Get",typeof(string));smoothGet=info.MakeGenericMethod(smoothType);
smoothOwner=M(s.GetType("ItemDataManager.BackpacksItemData",true),"get_Item");smoothInventory=F(smoothType,"Inventory");
worldInventory=F(typeof(Container),"m_inventory");isProxy=(Func<Container,bool>)Delegate.CreateDelegate(typeof(Func<Container,bool>),M(a.GetType("AdventureBackpacks.Patches.ContainerPatches",true),"IsBackpackProxy",typeof(Container)));
guiContainer=F(typeof(InventoryGui),"m_currentContainer");guiContainerGrid=F(typeof(InventoryGui),"m_containerGrid");
guiDragItem=F(typeof(InventoryGui),"m_dragItem");guiDragInventory=F(typeof(InventoryGui),"m_dragInventory");guiDragGo=F(typeof(InventoryGui),"m_dragGo");
smoothOpen=F(s.GetType("Backpacks.CustomContainer",true),"OpenContainer");
recalcWeight=M(typeof(Inventory),"UpdateTotalWeight");
Type component=a.GetType("AdventureBackpacks.Components.BackpackComponent",true);
// self is set before patching because a patched method can run while the later hooks are still
// being installed.
h=new Harmony("briderex.backpackbalance.localtest.rules");self=this;
// Any failure from here to the end of the sync setup removes every patch made so far, clears self
// and rethrows, so the core rules are applied either completely or not at all.
try{h.Patch(M(a.GetType("AdventureBackpacks.Assets.Backpacks",true),"CheckForInception",typeof(Inventory),typeof(ItemDrop.ItemData)),H("GuardAdventureInception",1000));
h.Patch(M(smoothType,"WeightFactor"),postfix:H("Weight",Priority.Last));
h.Patch(M(smoothType,"CanBePutInContainer"),postfix:H("SmoothChest",Priority.Last));
h.Patch(AccessTools.Constructor(smoothType,Type.EmptyTypes),postfix:H("MarkSmooth",Priority.Last));
h.Patch(M(component,"GetInventory"),postfix:H("MarkAdventure",Priority.Last));h.Patch(M(component,"SetInventory",typeof(Inventory)),postfix:H("TrackAdventure",Priority.Last));
h.Patch(M(typeof(Container),"Awake"),postfix:H("MarkWorld",Priority.Last));h.Patch(M(typeof(Container),"GetInventory"),postfix:H("MarkWorldGet",Priority.Last));
h.Patch(M(typeof(Player),"GetEquipmentMovementModifier"),postfix:H("Movement",Priority.Last));
h.Patch(M(typeof(Player),"AppendEquipmentModifierTooltips",typeof(ItemDrop.ItemData),typeof(System.Text.StringBuilder)),postfix:H("Tooltip",Priority.Last));
// GuardSelected opens a manual-move scope through its __state, and the finalizer closes it even
// when the original method throws. This keeps manualMoveDepth balanced.
h.Patch(M(typeof(InventoryGui),"OnSelectedItem",typeof(InventoryGrid),typeof(ItemDrop.ItemData),typeof(Vector2i),typeof(InventoryGrid.Modifier)),prefix:H("GuardSelected",1000),finalizer:H("EndManualMove",Priority.Last));
h.Patch(M(typeof(InventoryGrid),"DropItem",typeof(Inventory),typeof(ItemDrop.ItemData),typeof(int),typeof(Vector2i)),prefix:H("GuardGridDrop",1000));
h.Patch(M(typeof(InventoryGui),"OnRightClickItem",typeof(InventoryGrid),typeof(ItemDrop.ItemData),typeof(Vector2i)),prefix:H("BeginManualMove",Priority.First),finalizer:H("EndManualMove",Priority.Last));
// Overloads are matched by where the item parameter sits. AddItem and CanAddItem with the item
// first get AllowFirst and with it second get AllowSecond. MoveItemToThis gets AllowSecond when it
// returns bool and AllowMove when it returns void. Load overloads that take a ZPackage are wrapped
// in a load scope.
foreach(MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Inventory))){ParameterInfo[] pp=m.GetParameters();
if(m.Name=="Load"&&pp.Length>0&&pp[0].ParameterType==typeof(ZPackage))h.Patch(m,prefix:H("BeginLoad",Priority.First),finalizer:H("EndLoad",Priority.Last));
else{if(m.ReturnType==typeof(bool)&&(m.Name=="AddItem"||m.Name=="CanAddItem")&&pp.Length>0&&pp[0].ParameterType==typeof(ItemDrop.ItemData))
h.Patch(m,prefix:H("AllowFirst",Priority.First));else if(m.ReturnType==typeof(bool)&&(m.Name=="AddItem"||m.Name=="CanAddItem")&&pp.Length>1&&pp[1].ParameterType==typeof(ItemDrop.ItemData))
h.Patch(m,prefix:H("AllowSecond",Priority.First));
if(m.Name=="MoveItemToThis"&&pp.Length>1&&pp[0].ParameterType==typeof(Inventory)&&pp[1].ParameterType==typeof(ItemDrop.ItemData)){
if(m.ReturnType==typeof(bool))h.Patch(m,prefix:H("AllowSecond",Priority.First));else if(m.ReturnType==typeof(void))h.Patch(m,prefix:H("AllowMove",Priority.First));}}}
// Only baseline and allowChest are synced here, and the version has to match exactly. IsLocked
// keeps these values under sync control.
sync=new ConditionalConfigSync.ConditionalConfigSync("briderex.backpackbalance.localtest.rules"){DisplayName="Briderex Backpack Rules",CurrentVersion=Version,MinimumRequiredVersion=Version,ModRequired=true};
// Changing baseline only raises weightDirty, and the next Tick recomputes the local inventory
// weight.
sync.AddConfigEntry<bool>(baseline);sync.AddConfigEntry<bool>(allowChest);sync.IsLocked=true;baseline.SettingChanged+=delegate{weightDirty=true;};
log.LogInfo("Nesting is checked before drag or swap; nesting warnings are separate from the localized chest warning.");
log.LogInfo("Shared backpack rules active: baseline="+baseline.Value+", loaded packs in chests="+allowChest.Value+"; nesting blocked for both families.");
}catch{h.UnpatchSelf();self=null;throw;}
// Carry and station hooks use their own Harmony instance, so a failure there unpatches only those
// two and logs an error while the core rules stay active.
try{Harmony progression=new Harmony("briderex.backpackbalance.localtest.explorerprogression");
try{
progression.Patch(M(typeof(Player),"GetMaxCarryWeight"),postfix:H("CarryWeight",Priority.Last));
progression.Patch(M(typeof(Recipe),"GetRequiredStationLevel",typeof(int)),postfix:H("StationCap",Priority.Last));
log.LogInfo("Explorer progression active: Q1-Q7, fixed carry bonus and Workbench level capped at 5.");
}catch{progression.UnpatchSelf();throw;}}
catch(Exception e){log.LogError("Explorer carry and station hooks inactive: "+e);}
// The movement label's position in the static tooltip array becomes the index that the native
// movement total uses. If the label is missing, the total is switched off instead of reading a
// wrong slot.
try{string[] labels=(string[])F(typeof(Player),"s_equipmentModifierTooltips").GetValue(null);
movementTooltipIndex=Array.IndexOf(labels,"$item_movement_modifier");
if(movementTooltipIndex<0)throw new InvalidOperationException("Movement tooltip label not found.");
nativeMovementTotal=(Func<Player,int,float>)Delegate.CreateDelegate(typeof(Func<Player,int,float>),M(typeof(Player),"GetEquipmentModifierPlusSE",typeof(int)));
log.LogInfo("Explorer tooltip uses the native equipment and status effect movement total.");}
catch(Exception e){nativeMovementTotal=null;log.LogWarning("Explorer tooltip will omit the movement total: "+e.Message);}
Harmony tooltips=new Harmony("briderex.backpackbalance.localtest.tooltip");
// Shortcut hints need the other backpack plugin's open key and this config's shared-controls
// entry. If either is missing, the tooltip patches are removed and the native footer stays.
try{Dictionary<string,PluginInfo> plugins=Chainloader.PluginInfos;ConfigFile adventureConfig=plugins["vapok.mods.adventurebackpacks"].Instance.Config;
 if(!adventureConfig.TryGetEntry("Local Config","Open Backpack",out openShortcut))throw new InvalidOperationException("Adventure backpack shortcut not available.");
 if(!config.TryGetEntry("Controls","Use Adventure Backpacks controls for Smoothbrain",out useSharedShortcut))throw new InvalidOperationException("Shared backpack control preference not available.");
 adventureConfig.TryGetEntry("Local Config","Quickdrop Backpack",out dropShortcut);adventureConfig.TryGetEntry("Local Config","Outward Mode",out outwardMode);
 MethodInfo itemTooltip=M(typeof(ItemDrop.ItemData),"GetTooltip",typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool));
 MethodInfo containerFooter=M(smoothType,"GetPressOpenText");
 tooltips.Patch(itemTooltip,postfix:H("AppendShortcutHints",Priority.Last));tooltips.Patch(containerFooter,postfix:H("HideExplorerShortcutFooter",Priority.Last));
 log.LogInfo("Explorer shortcut hints use the main item tooltip body.");}
catch(Exception tooltipError){tooltips.UnpatchSelf();log.LogWarning("Explorer shortcut tooltip unavailable; native hints remain enabled: "+tooltipError.Message);}
// The strike option is bound after sync has been built, then added to it. Toggling it clears any
// queued strike and resets the streak, so an old streak cannot fire under the new setting.
try{thorWarning=config.Bind("Storage Rules","Enable Thor Warning Strike",false,"Off by default. On the third quick blocked nesting attempt, play a local lightning warning and remove up to 1 HP from the player, never below 1 HP, once per streak. No gear drops or area damage.");
sync.AddConfigEntry<bool>(thorWarning);thorWarning.SettingChanged+=delegate{pendingStrike=null;nestStreak=0;lastNestTime=float.NegativeInfinity;};
log.LogInfo("Thor warning opt-in registered: "+thorWarning.Value+"; Adventure nesting punishment replaced.");}
catch(Exception e){thorWarning=null;log.LogWarning("Optional Thor strike disabled; backpack guards remain active: "+e.Message);}
}
/// <summary>
/// Only the first state-read failure is logged, so a failing reflection call made on every frame or
/// click cannot flood the log.
/// </summary>
void Warn(Exception e){if(warned)return;warned=true;log.LogWarning("Backpack safety check could not read state: "+e);}
/// <summary>
/// A queued strike is taken and cleared first, so it runs at most once even if the checks below
/// skip it. It only applies to the local player while that player is alive, not teleporting and not
/// in a cutscene.
/// </summary>
internal void Tick(){Player strike=pendingStrike;pendingStrike=null;
if(strike&&strike==Player.m_localPlayer&&thorWarning!=null&&thorWarning.Value&&!strike.IsDead()&&!strike.IsTeleporting()&&!strike.InCutscene()){try{
 // Health is lowered by at most 1 and never below 1. For example, 1.4 HP becomes 1 and 0.8 HP is
 // left as it is. God mode skips the health change.
 float before=strike.GetHealth();if(before>1f&&!strike.InGodMode())strike.SetHealth(Math.Max(1f,before-1f));
 bool visual=false;try{visual=BriderexThorEffect.Play(strike.transform.position);}catch(Exception e){log.LogWarning("Thor visual unavailable: "+e.Message);}
 log.LogInfo("Thor warning strike: HP removed="+Math.Max(0f,before-strike.GetHealth())+", Obliterator visual="+visual);
}catch(Exception e){log.LogWarning("Thor strike skipped; backpack rules remain active: "+e.Message);}}
 // The weight update runs only when a setting has changed and a local player exists. The flag is
 // cleared before the call, so a failing update is not retried every tick.
 if(!weightDirty||!Player.m_localPlayer)return;weightDirty=false;try{recalcWeight.Invoke(Player.m_localPlayer.GetInventory(),null);}catch(Exception e){Warn(e);}}
 /// <summary>
 /// The Explorer is identified only by its drop prefab name, and a null item never matches.
 /// </summary>
 static bool Explorer(ItemDrop.ItemData item){return item!=null&&item.m_dropPrefab&&item.m_dropPrefab.name=="bp_explorer";}
/// <summary>
/// Quality is clamped to 1 through 7, the length of ExplorerCarry. For example, quality 0 gives
/// tier 1 and quality 9 gives tier 7.
/// </summary>
static int Tier(ItemDrop.ItemData item){return Math.Max(1,Math.Min(ExplorerCarry.Length,item.m_quality));}
/// <summary>
/// The penalty is (9 - tier) / 100. Tier 1 gives 0.08 and tier 7 gives 0.02, which matches the
/// baseline description. The carry table is indexed by tier minus one.
/// </summary>
static float Penalty(ItemDrop.ItemData item){return (9-Tier(item))/100f;}static readonly int[] ExplorerCarry={25,50,75,100,120,145,170};
/// <summary>
/// The extra slowdown applies only with baseline on, only to the local player, and only while the
/// Smooth-family equipped pack is an Explorer that is equipped.
/// </summary>
static void Movement(Player __instance,ref float __result){BriderexBackpackRules f=self;if(f==null||!f.baseline.Value||__instance!=Player.m_localPlayer)return;
ItemDrop.ItemData pack=f.equippedSmooth();if(Explorer(pack)&&__instance.IsItemEquiped(pack))__result-=Penalty(pack);}
/// <summary>
/// The carry bonus ignores the baseline setting. For example, a tier 3 Explorer adds
/// ExplorerCarry[2], which is 75.
/// </summary>
static void CarryWeight(Player __instance,ref float __result){BriderexBackpackRules f=self;if(f==null||__instance!=Player.m_localPlayer)return;
ItemDrop.ItemData pack=f.equippedSmooth();if(Explorer(pack)&&__instance.IsItemEquiped(pack))__result+=ExplorerCarry[Tier(pack)-1];}
/// <summary>
/// Any Explorer recipe that needs a station level above 5 is lowered to 5. Lower requirements are
/// left as they are.
/// </summary>
static void StationCap(Recipe __instance,ref int __result){if(__instance.m_item&&__instance.m_item.gameObject.name=="bp_explorer")__result=Math.Min(5,__result);}
bool ShowSharedShortcutHints(){return openShortcut!=null&&useSharedShortcut!=null&&useSharedShortcut.Value;}
/// <summary>
/// While shared hints are shown, the Smooth container's press-open footer returns null for an
/// Explorer, so the key is not described twice.
/// </summary>
static void HideExplorerShortcutFooter(object __instance,ref string __result){BriderexBackpackRules f=self;if(f==null||!f.ShowSharedShortcutHints())return;
try{if(Explorer(f.smoothOwner.Invoke(__instance,null) as ItemDrop.ItemData))__result=null;}catch(Exception e){f.Warn(e);}}
static void AppendShortcutHints(ItemDrop.ItemData __0,ref string __result){BriderexBackpackRules f=self;if(f==null||!f.ShowSharedShortcutHints()||!Explorer(__0))return;
try{System.Text.StringBuilder hints=new System.Text.StringBuilder();KeyboardShortcut opening=f.openShortcut.Value;
// A shortcut with no main key adds no line. The quick-drop line is also added only when that mode
// entry exists and is on.
if(opening.MainKey!=KeyCode.None)hints.Append("\n[<color=yellow><b>").Append(opening).Append("</b></color>] $vapok_mod_open_backpack");
if(f.outwardMode!=null&&f.outwardMode.Value&&f.dropShortcut!=null){KeyboardShortcut drop=f.dropShortcut.Value;if(drop.MainKey!=KeyCode.None)hints.Append("\n[<color=yellow><b>").Append(drop).Append("</b></color>] $vapok_mod_quickdrop_backpack");}
// If neither shortcut adds a line, the tooltip is left untouched. Otherwise the text is localized
// when a Localization instance exists, so the tokens are resolved.
if(hints.Length==0)return;Localization l=Localization.instance;__result+=l==null?hints.ToString():l.Localize(hints.ToString());}
catch(Exception e){f.Warn(e);}}
/// <summary>
/// Adds an Explorer effect block to the modifier tooltip. The carry line always appears, and the
/// movement line appears only when baseline is on.
/// </summary>
static void Tooltip(ItemDrop.ItemData __0,System.Text.StringBuilder __1){
 BriderexBackpackRules f=self;if(f==null||!Explorer(__0)||__1==null)return;System.Text.StringBuilder text=new System.Text.StringBuilder();
 text.Append("\n\n<color=orange>").Append(__0.m_shared.m_name).Append(" Level ").Append(Tier(__0)).Append(" Effect</color>");
 text.Append("\n$se_max_carryweight: <color=orange>+").Append(ExplorerCarry[Tier(__0)-1]).Append("</color>");
 if(f.baseline.Value){
  text.Append("\n\n$item_movement_modifier: <color=orange>-").Append(9-Tier(__0)).Append("%</color>");
  Player player=Player.m_localPlayer;
  // The native total does not include the penalty that Movement adds, so it is subtracted here,
  // but only when an Explorer is equipped.
  if(player&&f.nativeMovementTotal!=null){try{float total=f.nativeMovementTotal(player,f.movementTooltipIndex);ItemDrop.ItemData equipped=f.equippedSmooth();
   if(Explorer(equipped)&&player.IsItemEquiped(equipped))total-=Penalty(equipped);
   // The format always shows a sign. For example, a total of -0.05 prints "-5" and a total of 0
   // prints "+0".
   text.Append(" ($item_total:<color=yellow>").Append((total*100f).ToString("+0;-0;+0")).Append("%</color>)");
  }catch(Exception totalError){if(!f.tooltipTotalFailureLogged){f.tooltipTotalFailureLogged=true;f.log.LogWarning("Explorer tooltip total unavailable: "+totalError.Message);}}}
 }Localization l=Localization.instance;__1.Append(l==null?text.ToString():l.Localize(text.ToString()));}
 /// <summary>
 /// With baseline on, an Explorer's contents weigh half. The 0.5 factor replaces whatever the
 /// Smooth family returned.
 /// </summary>
 static void Weight(object __instance,ref float __result){BriderexBackpackRules f=self;if(f!=null&&f.baseline.Value&&Explorer(f.smoothOwner.Invoke(__instance,null) as ItemDrop.ItemData))__result=.5f;}
static readonly object Tag=new object();
/// <summary>
/// Only objects whose exact type is ItemContainer or CustomBackpack are changed. Subclasses keep
/// their own result.
/// </summary>
static void SmoothChest(object __instance,ref bool __result){BriderexBackpackRules f=self;if(f==null)return;Type t=__instance.GetType();
if(t!=f.smoothType&&t!=f.smoothCustom)return;Inventory inv=f.smoothInventory.GetValue(__instance) as Inventory;
 InventoryGui gui=InventoryGui.instance;Container current=gui?f.guiContainer.GetValue(gui)as Container:null;
 // When the open container is an Adventure proxy, or loaded packs are allowed, the pack may go in.
 // Otherwise it goes in only when its inventory exists and is empty.
 if(!(current&&f.isProxy(current))&&!f.allowChest.Value)__result=inv!=null&&inv.GetAllItems().Count==0;else __result=true;}
/// <summary>
/// Each new Smooth container's inventory is marked as a bag so that IsBagDestination recognises it
/// later.
/// </summary>
static void MarkSmooth(object __instance){BriderexBackpackRules f=self;if(f==null)return;Inventory inv=f.smoothInventory.GetValue(__instance) as Inventory;
if(inv!=null)f.bags.GetValue(inv,_=>Tag);}static void MarkAdventure(Inventory __result){TrackAdventure(__result);}
 static void TrackAdventure(Inventory __0){if(self!=null&&__0!=null)self.bags.GetValue(__0,_=>Tag);}
 /// <summary>
 /// Awake reads the inventory field directly and reuses the GetInventory hook, so world containers
 /// are classified as soon as they exist.
 /// </summary>
 static void MarkWorld(Container __instance){BriderexBackpackRules f=self;if(f!=null)MarkWorldGet(__instance,f.worldInventory.GetValue(__instance)as Inventory);}
static void MarkWorldGet(Container __instance,Inventory __result){BriderexBackpackRules f=self;if(f==null||!__instance||__result==null)return;
 // An Adventure proxy container's inventory is marked as a bag. Every other container's inventory
 // is marked as a chest, and Permit uses that mark.
 if(f.isProxy(__instance))f.bags.GetValue(__result,_=>Tag);else f.chests.GetValue(__result,_=>Tag);}
/// <summary>
/// Only the outermost begin clears warnedForMove, so nested handlers inside one click share a
/// single message.
/// </summary>
static void BeginManualMove(out bool __state){__state=true;if(manualMoveDepth++==0)warnedForMove=false;}
static void EndManualMove(bool __state){if(__state)manualMoveDepth--;}
/// <summary>
/// A pack is an Explorer, an Adventure backpack, or an item that carries Smooth container data.
/// </summary>
bool IsPack(ItemDrop.ItemData item){return item!=null&&item.m_shared!=null&&(Explorer(item)||isAdventure(item)||Smooth(item)!=null);}
/// <summary>
/// A destination counts as a bag when it is marked, when the Adventure API claims it, when it is
/// the open proxy container's inventory, or when it is the inventory of the static open Smooth
/// container.
/// </summary>
bool IsBagDestination(Inventory dest){
 if(dest==null)return false;object ignored;
 if(bags.TryGetValue(dest,out ignored)||isAdventureInventory(dest))return true;
 InventoryGui gui=InventoryGui.instance;if(!gui)return false;
 Container container=guiContainer.GetValue(gui) as Container;
 if(container&&isProxy(container)&&object.ReferenceEquals(container.GetInventory(),dest))return true;
 object smooth=smoothOpen.GetValue(null);return smooth!=null&&object.ReferenceEquals(smoothInventory.GetValue(smooth),dest);
}
/// <summary>
/// Returns the open container's inventory. If no container is open but a Smooth container is, it
/// returns the container panel's inventory instead, and otherwise null.
/// </summary>
Inventory VisibleStorage(InventoryGui gui){InventoryGrid panel=guiContainerGrid.GetValue(gui) as InventoryGrid;Container c=guiContainer.GetValue(gui) as Container;
if(c)return c.GetInventory();if(smoothOpen.GetValue(null)!=null&&panel)return panel.GetInventory();return null;}
/// <summary>
/// Besides bag inventories, the container panel itself counts as a bag grid while it shows a proxy
/// or, with no container set, an open Smooth container.
/// </summary>
bool IsBagGrid(InventoryGui gui,InventoryGrid grid){
if(grid&&IsBagDestination(grid.GetInventory()))return true;
if(!gui||!grid||!object.ReferenceEquals(guiContainerGrid.GetValue(gui),grid))return false;
Container container=guiContainer.GetValue(gui) as Container;
return container?isProxy(container):smoothOpen.GetValue(null)!=null;}
/// <summary>
/// Without direct, a warning is shown only inside a manual move, and only once per move and once
/// per frame. The checks return before any streak state changes.
/// </summary>
void WarnNesting(bool direct=false){if((manualMoveDepth==0&&!direct)||(warnedForMove&&manualMoveDepth!=0)||!Player.m_localPlayer)return;int frame=Time.frameCount;if(lastNestFrame==frame)return;lastNestFrame=frame;warnedForMove=true;
// Attempts by the same player within 3 seconds extend the streak, which is capped at 4. Any longer
// gap, or a different player, restarts it at 1.
float now=Time.unscaledTime;Player player=Player.m_localPlayer;nestStreak=player==streakPlayer&&now-lastNestTime<=3f?Math.Min(nestStreak+1,4):1;
// The strike fires only when the streak reaches exactly 3. Because the cap keeps it at 4
// afterwards, there is one strike per streak.
streakPlayer=player;lastNestTime=now;bool strike=thorWarning!=null&&thorWarning.Value&&nestStreak==3&&!player.IsDead()&&!player.IsTeleporting()&&!player.InCutscene();
string prompt=strike?"You were warned. Now feel Thor's wrath.":nestStreak>=2?"$vapok_mod_no_inception2":"$vapok_mod_no_inception1";
player.Message(MessageHud.MessageType.Center,prompt);if(strike)pendingStrike=player;}
/// <summary>
/// When an Adventure bag is checked for nesting, a pack is rejected without running the original
/// method. Any other item falls through to it. A read failure also rejects the item.
/// </summary>
static bool GuardAdventureInception(Inventory __0,ItemDrop.ItemData __1,ref bool __result){BriderexBackpackRules f=self;if(f==null||__1==null||!f.isAdventureInventory(__0))return true;
 try{if(!f.IsPack(__1))return true;__result=false;if(loading==0)f.WarnNesting();}catch(Exception e){f.Warn(e);__result=false;}return false;}
/// <summary>
/// The scope begins before any early return, so the finalizer's decrement always has a matching
/// increment.
/// </summary>
static bool GuardSelected(InventoryGui __instance,InventoryGrid __0,ItemDrop.ItemData __1,InventoryGrid.Modifier __3,out bool __state){BeginManualMove(out __state);
 BriderexBackpackRules f=self;if(f==null||!__instance||!__0||loading!=0)return true;
 try{Inventory target=__0.GetInventory();
 ItemDrop.ItemData drag=f.guiDragItem.GetValue(__instance) as ItemDrop.ItemData;Inventory source=f.guiDragInventory.GetValue(__instance) as Inventory;
 GameObject dragGo=f.guiDragGo.GetValue(__instance) as GameObject;
 // While an item is being dragged, dropping a pack onto a bag grid that is a different inventory
 // is blocked before the move or swap.
 if(drag!=null&&dragGo){
 if(f.IsBagGrid(__instance,__0)&&!object.ReferenceEquals(source,target)&&f.IsPack(drag)){f.WarnNesting(true);return false;}
  return true;}
 // Move-clicking a pack in a grid other than the container panel sends it to the visible storage.
 // This is blocked when that storage is a bag.
 if(__3==InventoryGrid.Modifier.Move&&__1!=null){
  Inventory storage=f.VisibleStorage(__instance);
  InventoryGrid panel=f.guiContainerGrid.GetValue(__instance) as InventoryGrid;
  if(storage!=null&&!object.ReferenceEquals(__0,panel)&&!object.ReferenceEquals(target,storage)&&(f.IsBagGrid(__instance,panel)||f.IsBagDestination(storage))&&f.IsPack(__1)){f.WarnNesting(true);return false;}}
 }catch(Exception e){f.Warn(e);}return true;}
/// <summary>
/// Blocks a drop in two cases: a pack leaving a bag grid into another inventory, or a full-stack
/// drop into a bag that would swap back the pack already in the target cell.
/// </summary>
static bool GuardGridDrop(InventoryGrid __instance,Inventory __0,ItemDrop.ItemData __1,int __2,Vector2i __3,ref bool __result){
 BriderexBackpackRules f=self;if(f==null||!__instance||__1==null||loading!=0)return true;
 try{Inventory source=__instance.GetInventory();
 bool startsInPanel=!object.ReferenceEquals(source,__0)&&f.IsBagGrid(InventoryGui.instance,__instance)&&f.IsPack(__1);
 bool swapsPack=false;
 // A swap only occurs when the whole stack moves, so partial stacks skip the occupant check.
 if(!startsInPanel&&source!=null&&__2==__1.m_stack&&f.IsBagDestination(__0)&&!object.ReferenceEquals(source,__0)){
  ItemDrop.ItemData occupant=source.GetItemAt(__3.x,__3.y);swapsPack=f.IsPack(occupant);}
 if(startsInPanel||swapsPack){f.WarnNesting(true);__result=false;return false;}}
 catch(Exception e){f.Warn(e);}return true;}
/// <summary>
/// The chest message uses the manual-move guard but not the streak, so it never adds to the strike
/// count.
/// </summary>
static void WarnAdventureChest(){if(manualMoveDepth==0||warnedForMove||!Player.m_localPlayer)return;warnedForMove=true;Player.m_localPlayer.Message(MessageHud.MessageType.Center,"$bp_cant_put_in_chest");}
/// <summary>
/// Load is wrapped in a prefix and finalizer pair, so the count drops again even when Load throws.
/// </summary>
static void BeginLoad(){loading++;}static void EndLoad(){loading--;}
 /// <summary>
 /// The Smooth data entry is read with the key "". Only the two known container types count, so
 /// other item data returns null.
 /// </summary>
 object Smooth(ItemDrop.ItemData item){object info=smoothData.Invoke(null,new object[]{item});if(info==null)return null;object pack=smoothGet.Invoke(info,new object[]{""});
if(pack==null)return null;Type t=pack.GetType();return t==smoothType||t==smoothCustom?pack:null;}
 /// <summary>
 /// Items are always allowed while inventories are loading, so saved contents are never rejected.
 /// </summary>
 bool Permit(Inventory dest,ItemDrop.ItemData item){if(loading!=0||dest==null||item==null||item.m_shared==null)return true;object tag;
bool destIsBag=IsBagDestination(dest);
// Non-bag destinations are allowed unless they are marked chests and loaded packs are not allowed
// there.
if(!destIsBag&&(allowChest.Value||!chests.TryGetValue(dest,out tag)))return true;
 // Any pack going into a bag is rejected with a nesting warning. A loaded Adventure pack headed
 // for a chest gets the chest message instead.
 try{Inventory bag;if(isAdventure(item)){if(destIsBag){WarnNesting();return false;}
  bag=adventureBag(item);if(bag!=null&&bag.GetAllItems().Count!=0)WarnAdventureChest();
 }else{object pack=Smooth(item);if(pack==null)return true;if(destIsBag){WarnNesting();return false;}bag=smoothInventory.GetValue(pack) as Inventory;}
 // A pack goes into a chest only if it has a bag and that bag is empty. A failure blocks the item.
 return bag!=null&&bag.GetAllItems().Count==0;}catch(Exception e){Warn(e);return false;}}
 /// <summary>
 /// Setting the result to false and returning false stops the original method, so the item is
 /// refused.
 /// </summary>
 static bool AllowFirst(Inventory __instance,ItemDrop.ItemData __0,ref bool __result){if(self!=null&&!self.Permit(__instance,__0)){__result=false;return false;}return true;}
 static bool AllowSecond(Inventory __instance,ItemDrop.ItemData __1,ref bool __result){return AllowFirst(__instance,__1,ref __result);}
 /// <summary>
 /// A move that returns void cannot report a result, so a rejected item just skips the move.
 /// </summary>
 static bool AllowMove(Inventory __instance,ItemDrop.ItemData __1){return self==null||self.Permit(__instance,__1);}}
