/*
 * Forwards two game routines to the pogo recovery-lag detector as Harmony prefixes, so each
 * detector call runs before the game's own code: the hero's down attack, and the animation
 * controller's state change along with the new state.
 */
using HarmonyLib;

namespace SpeedrunGym.Source.Moves;

[HarmonyPatch]
internal static class PogoEndlagPatches {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.DownAttack))]
    private static void DownAttack(HeroController __instance) {
        try {
            PogoEndlagDetector.OnDownAttack(__instance);
        } catch (System.Exception e) {
            Log.Error(e);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(HeroAnimationController), nameof(HeroAnimationController.UpdateState))]
    private static void UpdateState(HeroAnimationController __instance, GlobalEnums.ActorStates newState) {
        try {
            PogoEndlagDetector.OnUpdateState(__instance, newState);
        } catch (System.Exception e) {
            Log.Error(e);
        }
    }
}
