/*
 * Installs the Harmony patches that a running skip depends on. They keep a video that is being
 * started reported as playing, clear a pending AnimateUp before AnimateDown, stop running tweens
 * from being restarted, and forward scene-load and skippable-registration events to
 * SkipWaitFeature. SkipWaitFeature.RunSkip calls Ensure before each skip, and the applied flag
 * makes every later call return at once. The scene hooks read GameManager.LastSceneLoad or the
 * target level name after the game method has run and pass it into SkipWaitFeature's continuation
 * state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using InControl;
using TeamCherry.Cinematics;
using UnityEngine;

namespace SpeedrunGym.Source.SkipWait;

internal static class RequestPatches
{
    // Harmony permits many patches on one method and Patch() is not idempotent, so they are applied once.
    private static bool applied;

    /// <summary>
    /// Patches are applied by hand here rather than through attributes, so they are installed only
    /// once Ensure is first called.
    /// </summary>
    public static void Ensure()
    {
        if (applied)
        {
            return;
        }

        // The flag is set before any Patch call, so a lookup that throws partway through is not
        // retried on the next call.
        applied = true;
        var harmony = SpeedrunGymPlugin.Instance.Harmony;

        harmony.Patch(Method(typeof(InvAnimateUpAndDown), nameof(InvAnimateUpAndDown.AnimateDown)),
            prefix: new(typeof(RequestPatches), nameof(DropPendingAnimateUp)));

        // The video being started reports itself as playing.
        MethodInfo isPlaying = typeof(EmbeddedCinematicVideoPlayer).GetProperty(nameof(EmbeddedCinematicVideoPlayer.IsPlaying))?.GetGetMethod()
            ?? throw new MissingMethodException(nameof(EmbeddedCinematicVideoPlayer), "IsPlaying.get");
        harmony.Patch(isPlaying,
            prefix: new(typeof(RequestPatches), nameof(AssumeStartedVideo)));

        harmony.Patch(Method(typeof(HeroController), nameof(HeroController.FinishedEnteringScene)),
            postfix: new(typeof(RequestPatches), nameof(ContinueOnceEntered)));

        // A tween that is already running is not started again.
        harmony.Patch(Method(typeof(iTween), nameof(iTween.TweenStart)),
            prefix: new(typeof(RequestPatches), nameof(SkipRunningTweenStart)));

        harmony.Patch(Method(typeof(GameManager), nameof(GameManager.LoadScene)),
            postfix: new(typeof(RequestPatches), nameof(LoadedWithoutEntry)));
        harmony.Patch(Method(typeof(GameManager), nameof(GameManager.BeginSceneTransition)),
            postfix: new(typeof(RequestPatches), nameof(SceneTransitionBegun)));

        harmony.Patch(Method(typeof(HutongGames.PlayMaker.Actions.LoadSceneSingleCustom), nameof(HutongGames.PlayMaker.Actions.LoadSceneSingleCustom.OnEnter)),
            postfix: new(typeof(RequestPatches), nameof(LoadingFastTravelCutscene)));

        harmony.Patch(Method(typeof(GameManager), nameof(GameManager.RegisterSkippable)),
            postfix: new(typeof(RequestPatches), nameof(SkippableRegistered)));
    }

    /// <summary>
    /// Finds public or non-public instance methods only, and throws MissingMethodException when the
    /// method is absent, so a missing target fails while patching instead of being skipped
    /// silently.
    /// </summary>
    private static MethodInfo Method(Type type, string name)
    {
        return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, name);
    }

    private static void DropPendingAnimateUp(InvAnimateUpAndDown __instance)
    {
        // This acts only while a SkipRequest is running and an AnimateUp is being readied; the
        // flag is cleared before AnimateDown's own body runs.
        if (SkipWaitFeature.Current is { } request && __instance.readyingAnimUp)
        {
            __instance.readyingAnimUp = false;
            request.Log.Line($"{__instance.name}: dropped pending AnimateUp for AnimateDown");
        }
    }

    private static bool AssumeStartedVideo(EmbeddedCinematicVideoPlayer __instance, ref bool __result)
    {
        // For any other player the prefix returns true and the original getter runs unchanged.
        if (!ReferenceEquals(__instance, RoutineTracker.StartingVideo))
        {
            return true;
        }

        // Returning false skips the original getter, so the forced true becomes the property's
        // value.
        __result = true;
        return false;
    }

    private static void ContinueOnceEntered()
    {
        SkipWaitFeature.ContinueOnceEntered();
    }

    private static bool SkipRunningTweenStart(iTween __instance)
    {
        // When isRunning is true, returning false skips TweenStart's body entirely.
        return !__instance.isRunning;
    }

    private static void LoadedWithoutEntry(GameManager __instance)
    {
        // As a postfix, this reads LastSceneLoad after LoadScene has set it.
        SkipWaitFeature.LoadedWithoutEntry(__instance.LastSceneLoad);
    }

    private static void SkippableRegistered()
    {
        SkipWaitFeature.SkippableRegistered();
    }

    private static void SceneTransitionBegun(GameManager __instance)
    {
        SkipWaitFeature.SceneTransitionBegun(__instance.LastSceneLoad);
    }

    private static void LoadingFastTravelCutscene(HutongGames.PlayMaker.Actions.LoadSceneSingleCustom __instance)
    {
        // The FsmString's current value is the scene name that SkipRules checks.
        SkipWaitFeature.LoadingFastTravelCutscene(__instance.LevelName.Value);
    }
}
