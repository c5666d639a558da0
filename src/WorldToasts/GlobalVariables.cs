/*
 * Shared helpers for the detectors: HeroToast shows a toast just above the hero.
 */
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;

namespace SpeedrunGym.Source;

internal static class GlobalVariables
{
    internal static void HeroToast(string text, Color color)
    {
        var hero = HeroController.UnsafeInstance;
        if (!hero)
            return;
        WorldToastManager.Show(text, hero.transform.position + Vector3.up * 1.5f, color, 10, true);
    }
}
