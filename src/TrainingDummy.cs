/*
 * The training dummy: a config key spawns one beside the hero, and the contact-damage mode tells
 * Patches how the dummy's touch hurts the hero (normally, as an effect only, or not at all).
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SpeedrunGym.Source;

internal enum DummyContactDamage { Normal, EffectOnly, None }

/// <summary>Marks a training dummy; Patches looks for it above a DamageHero or a damage source.</summary>
internal class TrainingDummyBehaviour : MonoBehaviour { }

internal static class TrainingDummy
{
    private const string Section = "Training Dummy";

    private static ConfigEntry<DummyContactDamage> contactDamage = null!;
    private static ConfigEntry<KeyboardShortcut> spawnKey = null!;

    internal static DummyContactDamage ContactDamageMode => contactDamage.Value;

    internal static void BindConfig(ConfigFile config)
    {
        contactDamage = config.Bind(Section, "Contact Damage", DummyContactDamage.Normal,
            "How touching the dummy hurts: Normal, EffectOnly (no health lost) or None");
        spawnKey = config.Bind(Section, "Spawn", KeyboardShortcut.Empty,
            "Spawn a training dummy beside the hero");
    }

    internal static void Update()
    {
        var hero = HeroController.UnsafeInstance;
        if (hero && spawnKey.Value.IsDown())
            Spawn(hero);
    }

    private static GameObject Spawn(HeroController hero)
    {
        var dummy = new GameObject("Training Dummy");
        dummy.layer = System.Math.Max(0, LayerMask.NameToLayer("Enemies"));
        dummy.transform.position = hero.transform.position + Vector3.right * (hero.cState.facingRight ? 2f : -2f);
        dummy.AddComponent<BoxCollider2D>();
        dummy.AddComponent<HealthManager>();
        dummy.AddComponent<TrainingDummyBehaviour>();
        dummy.AddComponent<DamageHero>();
        Log.Info($"Training dummy spawned at {dummy.transform.position}");
        return dummy;
    }
}
