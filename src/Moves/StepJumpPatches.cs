/*
 * A Harmony postfix on the hero's jump routine tells the step jump detector after each jump, and
 * logs any exception it throws.
 */
using HarmonyLib;

namespace SpeedrunGym.Source.Moves;

[HarmonyPatch]
internal static class StepJumpPatches {
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.HeroJump), [typeof(bool)])]
    private static void HeroControllerJump() {
        try {
            StepJumpDetector.OnHeroJumped();
        } catch (System.Exception e) {
            Log.Error(e);
        }
    }
}
