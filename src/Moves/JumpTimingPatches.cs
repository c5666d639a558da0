/*
 * Harmony postfixes on two HeroController methods forward jump-input events to JumpTimingDetector,
 * one after ClearJumpInputState and one after OnShuttleCockJump.
 */
using System;
using HarmonyLib;

namespace SpeedrunGym.Source.Moves;

[HarmonyPatch]
internal static class JumpTimingPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(HeroController), nameof(HeroController.ClearJumpInputState))]
    private static void ClearJumpInputState()
    {
        // Errors are caught and logged, so a failure in the detector does not propagate out of the
        // patched game method.
        try
        {
            JumpTimingDetector.OnInputCleared();
        }
        catch (Exception error)
        {
            Log.Error(error);
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(HeroController), nameof(HeroController.OnShuttleCockJump))]
    private static void OnShuttleCockJump()
    {
        try
        {
            JumpTimingDetector.OnShuttleCockJump();
        }
        catch (Exception error)
        {
            Log.Error(error);
        }
    }
}
