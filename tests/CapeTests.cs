/*
 * Checks how worn packs and their cape-like effects interact. Each pack's stamina modifiers and
 * damage resistances are trimmed once it is worn. Each effect reports itself off for packs of its
 * own biome, but stays on while a pack is only carried or is worn by some humanoid other than the
 * player. With the setting off, nothing changes after a restart.
 */
using AdventureBackpacks.Assets.Effects;
using UnityEngine;
using Xunit;
using Damage = HitData.DamageModPair;

public class CapeTests
{
    /// <summary>
    /// Sets distinct attack, run and block stamina modifiers of -0.1, -0.2 and -0.3, so an assert
    /// can tell which of the three a pack keeps, then adds the given resistances.
    /// </summary>
    static ItemDrop.ItemData Pack(string biome, params Damage[] damage)
    {
        var pack = Host.AdventurePack(biome);
        var shared = pack.m_shared;
        (shared.m_attackStaminaModifier, shared.m_runStaminaModifier, shared.m_blockStaminaModifier) = (-0.1f, -0.2f, -0.3f);
        shared.m_damageModifiers.AddRange(damage);
        return pack;
    }
    static readonly Damage Frost = new Damage { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant };
    static readonly Damage Fire = new Damage { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant };

    [Fact]
    public void AdventureSetsUpPacksWithoutTheDuplicateCapeBonuses()
    {
        var world = new World();
        var north = world.Give(Pack("deepnorth", Frost, Fire));
        var ash = world.Give(Pack("ashlands", Frost));
        world.Player.EquipItem(north);
        world.Player.EquipItem(ash);
        // The deep-north pack drops attack -0.1 and run -0.2 to 0 but keeps block -0.3, and loses
        // only its Frost resistance; the ashlands pack keeps run -0.2 alone and loses its Frost.
        Assert.Equal((0f, 0f, -0.3f), (north.m_shared.m_attackStaminaModifier, north.m_shared.m_runStaminaModifier, north.m_shared.m_blockStaminaModifier));
        Assert.Equal(new[] { Fire }, north.m_shared.m_damageModifiers);
        Assert.Equal((0f, -0.2f, 0f), (ash.m_shared.m_attackStaminaModifier, ash.m_shared.m_runStaminaModifier, ash.m_shared.m_blockStaminaModifier));
        Assert.Empty(ash.m_shared.m_damageModifiers);
    }

    [Fact]
    public void EachEffectIsSuppressedOnlyForItsOwnPacks()
    {
        new World();
        // FrostResistance is off for mountains packs, FeatherFall for mistlands and TrollArmor for
        // blackforest; each stays on for the other packs tried.
        Assert.False(new FrostResistance().IsEffectActive(Host.AdventurePack("mountains")));
        Assert.False(new FeatherFall().IsEffectActive(Host.AdventurePack("mistlands")));
        Assert.False(new TrollArmor().IsEffectActive(Host.AdventurePack("blackforest")));
        Assert.True(new TrollArmor().IsEffectActive(Host.AdventurePack("mountains")));
        Assert.True(new FrostResistance().IsEffectActive(Host.AdventurePack("blackforest")));
        Assert.True(new FeatherFall().IsEffectActive(Host.AdventurePack("plains")));
    }

    [Fact]
    public void AWornPackTurnsItsEffectOffForThePlayerButNotWhenOnlyCarriedOrOnAnotherHumanoid()
    {
        var world = new World();
        var mountains = world.Give(Pack("mountains"));
        var blackforest = world.Give(Pack("blackforest"));
        world.Player.EquipItem(blackforest);
        // The mountains pack is only carried here, so FrostResistance stays on, while the worn
        // blackforest pack turns TrollArmor off.
        Assert.True(new FrostResistance().IsEffectActive(world.Player));
        Assert.False(new TrollArmor().IsEffectActive(world.Player));
        world.Player.EquipItem(mountains);
        Assert.False(new FrostResistance().IsEffectActive(world.Player));

        var troll = new GameObject("Troll").AddComponent<Humanoid>();
        var worn = Pack("mountains");
        troll.GetInventory().AddItem(worn);
        troll.EquipItem(worn);
        // A humanoid that is not the player keeps the effect even while wearing the matching pack.
        Assert.True(new FrostResistance().IsEffectActive(troll));
    }

    [Fact]
    public void WithTheSettingOffTheCapeBonusesStay()
    {
        var world = new World();
        world.Config("briderex.backpackbalance.localtest", "Balance", "Prevent duplicate cape bonuses", false);
        // The change waits for World.Restart, which the log asks for first.
        Assert.Contains("Restart Valheim to apply the cape bonus setting.", world.Log);
        world = World.Restart();
        Assert.Contains("Cape bonus adjustments: disabled in configuration.", world.Log);
        var north = world.Give(Pack("deepnorth", Frost));
        world.Player.EquipItem(north);
        Assert.Equal(-0.1f, north.m_shared.m_attackStaminaModifier);
        Assert.Equal(new[] { Frost }, north.m_shared.m_damageModifiers);
        Assert.True(new FrostResistance().IsEffectActive(world.Player));
    }
}
