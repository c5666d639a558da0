/*
 * A Harmony prefix on the hero's hit-based silk gain passes the hero and the hit to the waste
 * detector, and logs any exception it throws.
 */
using HarmonyLib;

namespace SpeedrunGym.Source.Moves;

[HarmonyPatch]
internal static class SilkWastePatches {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.SilkGain), [typeof(HitInstance)])]
    private static void SilkGain(HeroController __instance, HitInstance hitInstance) {
        try {
            SilkWasteDetector.OnSilkGain(__instance, hitInstance);
        } catch (System.Exception e) {
            Log.Error(e);
        }
    }
}
