/*
 * Attribute-driven Harmony patches that report game coroutines to RoutineTracker. A postfix hands
 * the IEnumerator returned by dialogue, cinematic, preloader and UI message methods to
 * RoutineTracker.Track, and a prefix on DialogueBox.ShowShared drops that box's tracked routines.
 * Prepare returns SkipWaitFeature.Enabled, so while that is false Harmony applies none of these
 * patches.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TeamCherry.Cinematics;
using UnityEngine;

namespace SpeedrunGym.Source.SkipWait;

[HarmonyPatch]
internal static class SkipWaitPatches
{
    private static bool Prepare()
    {
        return SkipWaitFeature.Enabled;
    }

    // Each coroutine these start is handed to RoutineTracker; the one from StartVideo is marked as the starting video.
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.RunDialogue))]
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.PrintText))]
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.LineEndedWait))]
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.Close))]
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.CloseAndEnd))]
    [HarmonyPatch(typeof(CinematicPlayer), nameof(CinematicPlayer.StartVideo))]
    [HarmonyPatch(typeof(CinematicPlayer), nameof(CinematicPlayer.Skip))]
    [HarmonyPatch(typeof(CinematicPlayer), nameof(CinematicPlayer.FinishInGameVideo))]
    [HarmonyPatch(typeof(ScenePreloader), nameof(ScenePreloader.LoadRoutine))]
    // The generic instantiations are distinct methods.
    [HarmonyPatch(typeof(UIMsgBase<PowerUpGetMsg.PowerUps>), nameof(UIMsgBase<PowerUpGetMsg.PowerUps>.DoMsg))]
    [HarmonyPatch(typeof(UIMsgBase<ToolItemSkill>), nameof(UIMsgBase<ToolItemSkill>.DoMsg))]
    [HarmonyPatch(typeof(UIMsgBase<ToolCrest>), nameof(UIMsgBase<ToolCrest>.DoMsg))]
    [HarmonyPatch(typeof(UIMsgBase<ToolItem>), nameof(UIMsgBase<ToolItem>.DoMsg))]
    [HarmonyPatch(typeof(UIMsgBase<ToolItemType>), nameof(UIMsgBase<ToolItemType>.DoMsg))]
    [HarmonyPostfix]
    private static void TrackRoutine(MonoBehaviour __instance, MethodBase __originalMethod, ref IEnumerator __result)
    {
        // Only the routine from a method named StartVideo is flagged. __result is passed on but
        // not replaced, so the game still runs the same enumerator.
        RoutineTracker.Track(__instance, __result, __originalMethod.Name == nameof(CinematicPlayer.StartVideo));
    }

    // Runs before the body that starts the next dialogue, so the tracks of the last one are gone by then.
    [HarmonyPatch(typeof(DialogueBox), nameof(DialogueBox.ShowShared))]
    [HarmonyPrefix]
    private static void DropDialogueRoutines(DialogueBox __instance)
    {
        // Every routine tracked for this DialogueBox instance is dropped, whichever patched method
        // started it.
        RoutineTracker.DropOwner(__instance);
    }
}
