/*
 * Tests that the adventure pack's slot also holds smooth packs, so wearing one kind of pack makes
 * equipping the other swap them. Each test gets a fresh World from the field initializer, and the
 * constructor puts one pack of each kind into the player's bag. The tests also check what happens
 * when the rule is off: with the adventure slot disabled, both packs are worn at once. They also
 * cover refused swaps, both when swapping is switched off and when the new pack's equip is forced
 * to fail. Log messages are counted to confirm each swap.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class SharedPackTests
{
    readonly World world = new World();
    readonly ItemDrop.ItemData adventure, smooth;
    /// <summary>
    /// Static because the Harmony prefix Refuse is static and can only reach static state; it is
    /// set only in the rollback test.
    /// </summary>
    static ItemDrop.ItemData blocked;

    public SharedPackTests()
    {
        adventure = world.Give(Host.AdventurePack("meadows"));
        smooth = world.Give(Host.SmoothPack("bp_traveler"));
    }

    bool Worn(ItemDrop.ItemData item) => world.Player.IsItemEquiped(item);
    /// <summary>
    /// Harmony prefix on Humanoid.EquipItem, where __0 is the item argument: for the blocked item
    /// it sets the result to false and returns false, so the original method is skipped; any other
    /// item returns true and equips normally.
    /// </summary>
    static bool Refuse(ItemDrop.ItemData __0, ref bool __result) { if (__0 != blocked) return true; __result = false; return false; }

    [Fact]
    public void TheAdventureSlotAlsoTakesSmoothPacks()
    {
        Assert.Contains("Shared Backpack slot ready", world.Log);
        // While the shared slot is active, no separate custom backpack slot is registered.
        Assert.Null(ExtraSlots.API.FindSlot("CustomSlot.Backpacks"));
        Assert.True(world.Player.EquipItem(smooth) && Worn(smooth));
    }

    [Fact]
    public void WithTheAdventureSlotDisabledNothingIsPatched()
    {
        world.Config("shudnal.ExtraSlotsCustomSlots", "Adventure Backpacks", "Enabled", false);
        // Restart keeps the same configuration folder, so the new start reads Enabled = false.
        var restarted = World.Restart();
        Assert.Contains("Shared backpack rule not enabled", restarted.Log);
        Assert.NotNull(ExtraSlots.API.FindSlot("CustomSlot.Backpacks"));
        var first = restarted.Give(Host.AdventurePack("meadows"));
        var second = restarted.Give(Host.SmoothPack("bp_traveler"));
        Assert.True(restarted.Player.EquipItem(first) && restarted.Player.EquipItem(second));
        // Both equips return true, but the shoulder item is still the first pack, so the smooth
        // pack did not take its place.
        Assert.True(restarted.Player.IsItemEquiped(first) && restarted.Player.m_shoulderItem == first);
    }

    [Fact]
    public void EquippingOnePackWhileTheOtherIsWornSwapsThem()
    {
        world.Player.EquipItem(adventure);
        world.Press(KeyCode.I);
        Assert.True(world.Gui.IsContainerOpen());
        Assert.True(world.Player.EquipItem(smooth));
        Assert.True(Worn(smooth) && !Worn(adventure));
        Assert.False(world.Gui.IsContainerOpen());
        Assert.True(world.Player.EquipItem(adventure));
        Assert.True(Worn(adventure) && !Worn(smooth));
        // One log line for each of the two swaps above.
        Assert.Equal(2, world.Count("Manual backpack swap completed."));
    }

    [Fact]
    public void ASwapIsRefusedWhenSwitchedOffOrForACapeTypedPackAndRolledBackWhenTheNewPackFails()
    {
        world.Player.EquipItem(adventure);
        world.Config(SharedPack.Id, "Switching", "One-click backpack swapping", false);
        // With swapping off, equipping the second pack is refused outright, and the worn pack
        // stays on.
        Assert.False(world.Player.EquipItem(smooth));
        Assert.True(Worn(adventure) && !Worn(smooth));

        world.Config(SharedPack.Id, "Switching", "One-click backpack swapping", true);
        blocked = smooth;
        // High priority runs Refuse ahead of lower-priority prefixes, so the new pack's equip
        // fails inside the swap.
        new Harmony("tests.block").Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(typeof(SharedPackTests), nameof(Refuse)) { priority = Priority.High });
        Assert.False(world.Player.EquipItem(smooth));
        // The failed equip rolls the swap back, and the adventure pack is worn again.
        Assert.True(Worn(adventure) && !Worn(smooth));

        world.Player.UnequipItem(adventure);
        world.Config("shudnal.ExtraSlotsCustomSlots", "Adventure Backpacks", "Enabled", false);
        var cape = world.Give(Host.AdventurePack("plains"));
        // With the adventure slot disabled, a new adventure pack keeps the cape item type and is
        // refused; the log says why.
        Assert.False(world.Player.EquipItem(cape));
        Assert.Contains("did not move this pack off the cape item type", world.Log);
    }

    [Fact]
    public void RightClickingTheOtherPackWithAPanelOpenSwapsThem()
    {
        world.Player.EquipItem(smooth);
        world.Press(KeyCode.I);
        Assert.NotNull(Backpacks.CustomContainer.OpenContainer);
        // A right-click on the unworn pack in the player grid, with the panel open, swaps the
        // packs and closes the panel.
        world.Gui.OnRightClickItem(world.Gui.m_playerGrid, adventure, adventure.m_gridPos);
        Assert.True(Worn(adventure) && !Worn(smooth));
        Assert.Null(Backpacks.CustomContainer.OpenContainer);
        Assert.Contains("Open-panel right-click swap completed.", world.Log);
    }
}
