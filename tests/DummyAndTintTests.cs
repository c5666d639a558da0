/*
 * Drives the training dummy and unhittable-tint features through a Host scene and frame steps,
 * checking health and hero i-frames after simulated contact, and the SpriteFlash mix amount and
 * colour on enemies. Each tint test gets a fresh Host from its field initialiser, and Dispose
 * takes it down and restores the layer pair that one test sets to ignore.
 */
using System.Collections.Generic;
using BepInEx;
using SpeedrunGym.Source;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SpeedrunGym.Tests;

public class TrainingDummyTests
{
    [Theory]
    [InlineData("Normal", 4)]
    [InlineData("EffectOnly", 5)]
    [InlineData("None", 5)]
    public void DummyContactFollowsTheModeAndOtherHitsAreUnchanged(string mode, int healthAfterDummy)
    {
        // The config takes the contact mode from the case and binds spawning to F5; holding F5 for
        // a single frame spawns one dummy.
        using var host = new Host($"[Training Dummy]\nContact Damage = {mode}\nSpawn = F5\n");
        PlayerData.instance.health = 5;
        UnityInput.Current.SetKey(KeyCode.F5, true);
        Time.Step();
        UnityInput.Current.SetKey(KeyCode.F5, false);
        var dummy = Object.FindAnyObjectByType<TrainingDummyBehaviour>();
        // Beside the hero, on the side it faces (left here).
        Assert.Equal(new Vector3(-2f, 0f), dummy.transform.position);

        DamageHero.ToggleDamaged(dummy.GetComponent<DamageHero>(), true);
        // From 5 health only Normal costs a point, EffectOnly and None leave 5, and no mode leaves
        // the hero invincible afterwards.
        Assert.Equal(healthAfterDummy, PlayerData.instance.health);
        Assert.False(host.Hero.takeNoDamage);

        // A plain enemy always hurts, and an i-frame window the game set stays in place.
        DamageHero.ToggleDamaged(host.Add("Enemy").AddComponent<DamageHero>(), true);
        Assert.Equal(healthAfterDummy - 1, PlayerData.instance.health);
        host.Hero.SetTakeNoDamage();
        DamageHero.ToggleDamaged(host.Add("Enemy").AddComponent<DamageHero>(), true);
        Assert.True(host.Hero.takeNoDamage);
        Object.Destroy(dummy.gameObject);
    }
}

public sealed class UnhittableTintTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance, and so a new Host, for every test in this class.
    /// </summary>
    private readonly Host host = new("[Unhittable Tint]\nEnabled = true\n");

    private HealthManager Enemy(bool flash = true, int layer = 11)
    {
        var go = host.Add("Enemy");
        go.layer = layer;
        go.AddComponent<BoxCollider2D>();
        if (flash) go.AddComponent<SpriteFlash>();
        return go.AddComponent<HealthManager>();
    }

    /// <summary>
    /// An enemy counts as tinted when its SpriteFlash extra mix amount is above zero.
    /// </summary>
    private static bool Tinted(HealthManager hm) => hm.GetComponent<SpriteFlash>().ExtraMixAmount > 0f;

    public void Dispose()
    {
        Physics2D.IgnoreLayerCollision(12, 17, false);
        host.Dispose();
    }

    [Fact]
    public void InvincibleEnemyIsTintedUntilThePluginGoes()
    {
        var hittable = Enemy();
        var invincible = Enemy();
        invincible.IsInvincible = true;
        Time.Step();
        Assert.False(Tinted(hittable));
        Assert.True(Tinted(invincible));
        Assert.Equal(new Color(0.3f, 0.3f, 1f, 1f), invincible.GetComponent<SpriteFlash>().ExtraMixColor);

        Object.Destroy(host.Plugin.gameObject);
        Assert.False(Tinted(invincible));
    }

    [Fact]
    public void DirectionLimitedInvincibilityStaysHittable()
    {
        var shielded = Enemy();
        (shielded.IsInvincible, shielded.InvincibleFromDirection) = (true, 2);
        // Invincible but with a direction set, the enemy stays untinted.
        Time.Step();
        Assert.False(Tinted(shielded));
    }

    [Fact]
    public void CollidersThatCannotTakeAnAttackDoNotCount()
    {
        // Layer 12 stops colliding with layer 17, which Host names Attack. None of these enemies
        // is invincible: one on layer 12, one with its collider off, and one whose only live
        // collider sits on a child with its own Rigidbody2D are all tinted, while a layer-12 enemy
        // with a plain child collider is not.
        Physics2D.IgnoreLayerCollision(12, 17);
        var ignored = Enemy(layer: 12);
        var disabled = Enemy();
        disabled.GetComponent<BoxCollider2D>().enabled = false;
        var ownBody = Enemy();
        ownBody.GetComponent<BoxCollider2D>().enabled = false;
        var part = host.Add("Part");
        part.transform.SetParent(ownBody.transform);
        part.AddComponent<BoxCollider2D>();
        part.AddComponent<Rigidbody2D>();
        var plainChild = Enemy(layer: 12);
        var limb = host.Add("Limb");
        limb.transform.SetParent(plainChild.transform);
        limb.AddComponent<BoxCollider2D>();
        Time.Step();
        Assert.True(Tinted(ignored));
        Assert.True(Tinted(disabled));
        Assert.True(Tinted(ownBody));
        Assert.False(Tinted(plainChild));
    }

    [Fact]
    public void MissingSpriteFlashIsWarnedOncePerScene()
    {
        var warnings = new List<object>();
        host.Plugin.LogSource.LogEvent += (_, e) => { if (e.Level == BepInEx.Logging.LogLevel.Warning) warnings.Add(e.Data); };
        Enemy(flash: false).IsInvincible = true;
        Enemy(flash: false);
        // Two frames with two flashless enemies give a single warning; loading a scene lets it
        // warn again.
        Time.Step();
        Time.Step();
        Assert.Single(warnings);
        SceneManager.LoadScene("Next");
        Time.Step();
        Assert.Equal(2, warnings.Count);
    }

    [Fact]
    public void SwitchingOffClearsOnlyTheFeaturesOwnTint()
    {
        var invincible = Enemy();
        invincible.IsInvincible = true;
        var otherTint = Enemy();
        otherTint.IsInvincible = true;
        Time.Step();
        // Once this tint's colour is changed to red, switching the feature off leaves it in place.
        otherTint.GetComponent<SpriteFlash>().ExtraMixColor = new Color(1f, 0f, 0f, 1f);
        UnhittableTint.Enabled.Value = false;
        Time.Step();
        Assert.False(Tinted(invincible));
        Assert.True(Tinted(otherTint));
    }
}
