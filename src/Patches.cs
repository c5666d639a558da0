/*
 * Lets the training dummy's contact-damage mode change how the game's damage code behaves. With
 * mode None, the DamageHero.ToggleDamaged prefix skips the original method for any DamageHero
 * under a TrainingDummyBehaviour. With EffectOnly, a prefix and postfix on
 * HeroController.TakeDamage share Harmony's __state flag. The prefix turns TakeNoDamage on only
 * for dummy hits, and the postfix turns it off only when that flag was set.
 */
using HarmonyLib;
using UnityEngine;

namespace SpeedrunGym.Source;

[HarmonyPatch]
public class Patches
{
    // Prevent DamageHero ticks from landing when the dummy's contact damage is off.
    [HarmonyPatch(typeof(DamageHero), nameof(DamageHero.ToggleDamaged))]
    [HarmonyPrefix]
    private static bool PreventDamageHeroInDummy(DamageHero damageHero, bool enabled)
    {
        // Unity's bool conversion treats a destroyed component as false. GetComponentInParent also
        // checks the object itself, so a DamageHero on the dummy root counts.
        if (damageHero && damageHero.GetComponentInParent<TrainingDummyBehaviour>())
        {
            if (TrainingDummy.ContactDamageMode == DummyContactDamage.None) return false; // suppress this emission entirely
            return true;
        }
        return true; // run original
    }

    // Ensure dummy contact does not cause knockback/stagger in effect-only mode.
    // We snap state for just this call by toggling TakeNoDamage ON around TakeDamage.
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeDamage))]
    [HarmonyPrefix]
    private static void PreventTakeDamage(HeroController __instance, GameObject go, ref bool __state)
    {
        if (TrainingDummy.ContactDamageMode != DummyContactDamage.EffectOnly) return;
        if (!go || !go.GetComponentInParent<TrainingDummyBehaviour>()) return;

        // Harmony starts __state as false on every call, so hits from anything else leave the
        // hero's TakeNoDamage state untouched.
        __state = true;
        __instance.SetTakeNoDamage();
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeDamage))]
    [HarmonyPostfix]
    private static void RestoreTakeNoDamage(HeroController __instance, bool __state)
    {
        if (__state) __instance.EndTakeNoDamage();
    }
}
