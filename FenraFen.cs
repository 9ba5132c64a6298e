/*
 * Reads two backpack plugins' assemblies at startup, then installs three independent features:
 * storage rules, cape bonus adjustments and shared controls. Each feature runs through RunFeature,
 * so a failure only logs a warning and the others still install. The cape hooks trim stamina and
 * frost stats before adventureAssembly updates an item's effects, and turn selected IsEffectActive
 * results to false for overlapping backpacks. LateUpdate ticks the rules and actions objects each
 * frame once they exist.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

[BepInPlugin(Id, "FenraFen and Controls", "0.3.13")]
[BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("org.bepinex.plugins.backpacks", BepInDependency.DependencyFlags.HardDependency)]
public sealed class FenraFen : BaseUnityPlugin {
    private const string Id = "briderex.backpackbalance.localtest";
    private const string North = "$vapok_mod_item_backpack_deepnorth";
    private const string Ash = "$vapok_mod_item_backpack_ashlands";
    private const string Mountain = "$vapok_mod_item_backpack_mountains";
    private const string Plains = "$vapok_mod_item_backpack_plains";
    private const string Mist = "$vapok_mod_item_backpack_mistlands";
    private const string Troll = "$vapok_mod_item_backpack_blackforest";
    /// <summary>
    /// Backpack names whose frost resistance is removed, matched by exact ordinal comparison; Troll
    /// is not included, so only its armour effect is affected.
    /// </summary>
    private static readonly HashSet<string> OverlapFrost = new HashSet<string>(StringComparer.Ordinal) { North, Ash, Mountain, Plains, Mist };
    private BriderexSharedActions actions;
    private BriderexBackpackRules rules;
    private ConfigEntry<bool> preventCapeBonuses;
    private ConfigEntry<bool> useAdventureControls;
    /// <summary>
    /// Returns an empty string for a null item or null shared data, so name checks simply match
    /// nothing.
    /// </summary>
    private static string NameOf(ItemDrop.ItemData item) { return item != null && item.m_shared != null ? item.m_shared.m_name : ""; }
    /// <summary>
    /// Passing true makes GetType throw if the type is absent, which aborts InstallCapeHooks.
    /// </summary>
    private static Type Require(Assembly a, string name) { return a.GetType(name, true); }
    /// <summary>
    /// Throws rather than returning null, so the catch in InstallCapeHooks can undo any patches
    /// already applied.
    /// </summary>
    private static MethodInfo Require(Type t, string n, params Type[] p) { return AccessTools.Method(t, n, p) ?? throw new MissingMethodException(t.FullName, n); }
    /// <summary>
    /// Priority.Last runs these patches after other patches on the same method, so the postfixes
    /// see and adjust the result last.
    /// </summary>
    private static HarmonyMethod Hook(string n) { return new HarmonyMethod(AccessTools.Method(typeof(FenraFen), n)) { priority = Priority.Last }; }

    private void Awake() {
        preventCapeBonuses = Config.Bind("Balance", "Prevent duplicate cape bonuses", true, "Start with overlapping Adventure backpack bonuses removed; vanilla capes stay unchanged. Restart Valheim after changing this setting.");
        useAdventureControls = Config.Bind("Controls", "Use Adventure Backpacks controls for Smoothbrain", true, "For an equipped Smoothbrain backpack, use Adventure Backpacks settings for opening, closing, inventory and crafting auto-open, chest tabs, right-click transfer, and quick-drop. Applies immediately.");
        // The value is read only once in Awake, so a change takes effect only after a restart and
        // is just logged here.
        preventCapeBonuses.SettingChanged += (_, __) => Logger.LogInfo("Restart Valheim to apply the cape bonus setting.");
        var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
        BaseUnityPlugin adventure;
        Assembly adventureAssembly, smoothbrainAssembly;
        // A missing plug-in or instance throws, and then every feature is skipped.
        try {
            adventure = plugins["vapok.mods.adventurebackpacks"].Instance;
            adventureAssembly = adventure.GetType().Assembly;
            smoothbrainAssembly = plugins["org.bepinex.plugins.backpacks"].Instance.GetType().Assembly;
        } catch (Exception e) { Logger.LogWarning("Storage rules, cape bonus adjustments and shared controls are inactive: " + e); return; }
        RunFeature("Storage rules", () => rules = new BriderexBackpackRules(adventureAssembly, smoothbrainAssembly, Config, Logger));
        if (preventCapeBonuses.Value) RunFeature("Cape bonus adjustments", () => InstallCapeHooks(adventureAssembly));
        else Logger.LogInfo("Cape bonus adjustments: disabled in configuration.");
        // Passes a lambda rather than the value, so the controls setting is reread on each use and
        // applies immediately.
        RunFeature("Shared controls hooks", () => actions = new BriderexSharedActions(adventureAssembly, smoothbrainAssembly, adventure.Config, () => useAdventureControls.Value, Logger));
    }

    private void RunFeature(string name, Action install) {
        try { install(); Logger.LogInfo(name + ": initialized."); }
        catch (Exception e) { Logger.LogWarning(name + ": inactive. " + e); }
    }

    private static void InstallCapeHooks(Assembly a) {
        // UnpatchSelf removes every patch made under this Id.
        var harmony = new Harmony(Id);
        try {
            var clean = Require(Require(a, "AdventureBackpacks.Assets.Backpacks"), "UpdateStatusEffects", typeof(ItemDrop.ItemData));
            var effectsBase = Require(a, "AdventureBackpacks.Assets.Effects.EffectsBase");
            var itemCheck = Require(effectsBase, "IsEffectActive", typeof(ItemDrop.ItemData));
            var wornCheck = Require(effectsBase, "IsEffectActive", typeof(Humanoid));
            var itemEffects = new List<MethodInfo>();
            string[] names = { "FrostResistance", "TrollArmor", "FeatherFall" };
            foreach (var n in names) {
                var t = Require(a, "AdventureBackpacks.Assets.Effects." + n);
                // DeclaredOnly keeps only overrides declared on each effect class, because the
                // base EffectsBase methods are patched separately below.
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    var ps = m.GetParameters();
                    if (m.Name == "IsEffectActive" && m.ReturnType == typeof(bool) && ps.Length == 1 && (ps[0].ParameterType == typeof(Humanoid) || ps[0].ParameterType == typeof(ItemDrop.ItemData))) itemEffects.Add(m);
                }
            }
            harmony.Patch(clean, prefix: Hook(nameof(CleanStats)));
            harmony.Patch(itemCheck, postfix: Hook(nameof(FilterItemEffect)));
            harmony.Patch(wornCheck, postfix: Hook(nameof(FilterWornEffect)));
            foreach (var m in itemEffects) harmony.Patch(m, postfix: Hook(m.GetParameters()[0].ParameterType == typeof(Humanoid) ? nameof(FilterWornEffect) : nameof(FilterItemEffect)));
        } catch {
            // Rolls back partial patching before rethrowing, so RunFeature reports the feature as
            // inactive and no half-applied set remains.
            harmony.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, each effect is paired with its own items, so
    /// ("FeatherFall", Mist) gives true while ("TrollArmor", North) gives false.
    /// </summary>
    private static bool Suppress(string effect, string item) { return effect == "FrostResistance" && OverlapFrost.Contains(item) || effect == "FeatherFall" && item == Mist || effect == "TrollArmor" && item == Troll; }
    /// <summary>
    /// A prefix on UpdateStatusEffects: North loses attack and run stamina modifiers and Ash loses
    /// attack and block ones, and a Frost/Resistant pair is removed from a copied list that
    /// replaces the original only if something was removed.
    /// </summary>
    private static void CleanStats(ItemDrop.ItemData __0) { var item = NameOf(__0); if (item == North) { __0.m_shared.m_attackStaminaModifier = 0f; __0.m_shared.m_runStaminaModifier = 0f; } if (item == Ash) { __0.m_shared.m_attackStaminaModifier = 0f; __0.m_shared.m_blockStaminaModifier = 0f; } if (OverlapFrost.Contains(item) && __0.m_shared.m_damageModifiers != null) { var list = new List<HitData.DamageModPair>(__0.m_shared.m_damageModifiers); if (list.RemoveAll(d => d.m_type == HitData.DamageType.Frost && d.m_modifier == HitData.DamageModifier.Resistant) > 0) __0.m_shared.m_damageModifiers = list; } }
    /// <summary>
    /// The instance's class name is the effect name, and the result is only ever changed from true
    /// to false.
    /// </summary>
    private static void FilterItemEffect(object __instance, ItemDrop.ItemData __0, ref bool __result) { if (__result && Suppress(__instance.GetType().Name, NameOf(__0))) __result = false; }
    private static void FilterWornEffect(object __instance, Humanoid __0, ref bool __result) {
        // Non-player humanoids keep the original result.
        if (!__result || !(__0 is Player)) return;
        string effect = __instance.GetType().Name;
        if (effect != "FrostResistance" && effect != "FeatherFall" && effect != "TrollArmor") return;
        // Only an equipped backpack suppresses the effect; one that is carried but not equipped
        // leaves the result true.
        foreach (var item in __0.GetInventory().GetAllItems()) if (Suppress(effect, NameOf(item)) && __0.IsItemEquiped(item)) { __result = false; return; }
    }
    /// <summary>
    /// Either field stays null when its feature failed to initialize, so that part is skipped.
    /// </summary>
    private void LateUpdate() { if (actions != null) actions.Tick(); if (rules != null) rules.Tick(); }
}
