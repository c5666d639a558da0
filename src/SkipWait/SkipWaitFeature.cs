/*
 * Drives the skip-wait feature from a configured keyboard shortcut. Update starts a skip on
 * key-down, repeats skips while the key stays held past a short delay, and resumes a skip that a
 * scene load interrupted. Each skip runs a SkipRequest that is exposed as Current only while
 * RunSkip runs, and the patch hooks check it so they act only during a skip. Two shared fields
 * follow scene loads: pendingContinuation resumes once the hero has entered that same load, and
 * loadContinuation steps through stages until the new scene registers a skippable. Report sends
 * outcome text to the debug console and drops repeats.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SpeedrunGym.Source.SkipWait;

internal static class SkipWaitFeature
{
    /// <summary>
    /// None means nothing is pending, NextLoad waits for the next transition or load, Registration
    /// waits for the scene to register a skippable, and Update runs the skip on the following
    /// Update.
    /// </summary>
    private enum LoadContinuation
    {
        None,
        NextLoad,
        Registration,
        Update,
    }

    // The skip feature is kept in the source but left dormant.
    internal static readonly bool Enabled = false;

    private static ConfigEntry<KeyboardShortcut> shortcut;

    internal static SkipRequest Current { get; private set; }

    /// <summary>
    /// This must run before Update, because IsShortcut reads shortcut.Value. The Empty default has
    /// no main key, so the shortcut never fires until it is configured.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        shortcut = config.Bind("Skip Wait", "Skip wait", KeyboardShortcut.Empty,
            "Skip cutscenes, dialogue and any wait time.");
    }

    private const float HoldRepeatAfter = 0.1f;
    /// <summary>
    /// A value of -1 means no hold is in progress; otherwise it holds the Time.time of the last
    /// manual request.
    /// </summary>
    private static float holdSince = -1f;

    internal static void Update()
    {
        if (IsShortcut(UnityInput.Current.GetKeyDown))
        {
            // Holding waits out HoldRepeatAfter so a short tap advances one line at a time.
            RequestSkip();
        }

        UpdateHold();
        ContinueAfterSkippableRegistered();
    }

    /// <summary>
    /// A request that arrives while a SkipRequest is already running is only logged.
    /// </summary>
    internal static void RequestSkip()
    {
        SkipLog log = new();
        log.Line($"Skip requested (frame {Time.frameCount})");
        if (Current is not null)
        {
            log.Line("Still skipping");
            return;
        }

        // Example: a press at t=5.00 runs one skip. UpdateHold, in the same frame and in later
        // frames before t=5.10, does nothing; from t=5.10 on, each frame with the key held runs
        // another skip.
        holdSince = Time.time;
        holdStoppedAtRoar = false;
        Report(RunSkip(log));
    }

    private static void UpdateHold()
    {
        if (holdSince < 0f)
        {
            return;
        }

        // Releasing the key also clears lastOutcome, so the next press reports its outcome even if
        // the text is unchanged.
        if (!IsShortcut(UnityInput.Current.GetKey))
        {
            holdSince = -1f;
            holdStoppedAtRoar = false;
            lastOutcome = null;
            return;
        }

        // Once a skip reports StoppedAtRoar, holding stops repeating until the key is released.
        if (!holdStoppedAtRoar && Time.time - holdSince >= HoldRepeatAfter)
        {
            Report(RunSkip());
        }
    }

    /// <summary>
    /// The caller chooses GetKeyDown or GetKey for the main key, while the modifiers are always
    /// checked as held.
    /// </summary>
    private static bool IsShortcut(Func<KeyCode, bool> mainKey)
    {
        return shortcut.Value.MainKey != KeyCode.None
            && mainKey(shortcut.Value.MainKey)
            && shortcut.Value.Modifiers.All(UnityInput.Current.GetKey);
    }

    // Automatic paths would echo the same line every frame while nothing can change.
    private static string lastOutcome;

    private static void Report(string outcome)
    {
        if (outcome == lastOutcome)
        {
            return;
        }

        // lastOutcome is updated even when the debug mod is absent, so repeats stay suppressed
        // either way.
        lastOutcome = outcome;
        if (DebugModInterop.Installed)
        {
            DebugModInterop.LogConsole(outcome);
        }
    }

    internal static string RunSkip(SkipLog log = null)
    {
        // Current is cleared in finally even if Run throws, so the hooks see a request only during
        // this synchronous run.
        RequestPatches.Ensure();
        log ??= new();
        SkipRequest request = new(log);
        Current = request;
        try
        {
            string outcome = request.Run();
            if (request.StoppedAtRoar)
            {
                holdStoppedAtRoar = true;
            }

            return outcome;
        }
        finally
        {
            Current = null;
        }
    }

    private static SceneLoad pendingContinuation;

    internal static void ContinueAfterSceneLoad(SceneLoad load)
    {
        Log($"waiting for the load of {load.TargetSceneName} to continue");
        // A later call replaces any load that is still pending.
        pendingContinuation = load;
    }

    private static LoadContinuation loadContinuation;
    private static bool holdStoppedAtRoar;

    internal static void ContinueWithNextLoad()
    {
        loadContinuation = LoadContinuation.NextLoad;
    }

    internal static void SceneTransitionBegun(SceneLoad load)
    {
        // Only a NextLoad stage is consumed here; the stage is reset before the load is handed on.
        if (loadContinuation != LoadContinuation.NextLoad)
        {
            return;
        }

        loadContinuation = LoadContinuation.None;
        ContinueAfterSceneLoad(load);
    }

    internal static void LoadingFastTravelCutscene(string scene)
    {
        if (Current is null || !SkipRules.IsFastTravelCutscene(scene))
        {
            return;
        }

        Log($"{scene} skips its video");
        // This sets the game's static SkipCutscene variable, then arms NextLoad so the skip
        // continues after the transition.
        StaticVariableList.SetValue("SkipCutscene", true, 0);
        ContinueWithNextLoad();
    }

    internal static void LoadedWithoutEntry(SceneLoad load)
    {
        // This acts during a skip or when NextLoad is armed, and it overwrites a NextLoad stage
        // with Registration.
        if (Current is null && loadContinuation != LoadContinuation.NextLoad)
        {
            return;
        }

        Log($"waiting for {load.TargetSceneName} to register its skippable to continue");
        loadContinuation = LoadContinuation.Registration;
    }

    // The skip continues on the next Update after the registration.
    internal static void SkippableRegistered()
    {
        // Registrations that arrive at any other stage are ignored.
        if (loadContinuation == LoadContinuation.Registration)
        {
            loadContinuation = LoadContinuation.Update;
        }
    }

    private static void ContinueAfterSkippableRegistered()
    {
        if (loadContinuation != LoadContinuation.Update)
        {
            return;
        }

        // The stage is reset before RunSkip, so a skip that starts another load can arm a new
        // stage.
        loadContinuation = LoadContinuation.None;
        Log("continuing after the scene registered its skippable");
        Report(RunSkip());
    }

    internal static void ContinueOnceEntered()
    {
        if (pendingContinuation is not { } load)
        {
            return;
        }

        // The pending load is cleared first, so each stored load resumes at most once.
        pendingContinuation = null;
        // This compares by reference, so a newer SceneLoad object, even for the same scene,
        // cancels the continuation.
        if (!ReferenceEquals(GameManager.instance.LastSceneLoad, load))
        {
            Log($"not continuing, another scene load replaced the one of {load.TargetSceneName}");
            return;
        }

        Log($"continuing after entering {load.TargetSceneName}");
        if (Current is null)
        {
            Report(RunSkip());
        }
    }

    /// <summary>
    /// During a skip this writes to the request's log; otherwise it writes to a new SkipLog.
    /// </summary>
    private static void Log(string message)
    {
        (Current?.Log ?? new()).Line(message);
    }
}

/// <summary>
/// A named wait. TimedWait adds a remaining float and an Advance callback that takes a float, and
/// EventWait adds a Resolve function that returns a SkipResult.
/// </summary>
internal abstract class StateWait
{
    public readonly string Name;

    protected StateWait(string name)
    {
        Name = name;
    }
}

internal sealed class TimedWait : StateWait
{
    public readonly float Remaining;
    public readonly Action<float> Advance;

    public TimedWait(string name, float remaining, Action<float> advance) : base(name)
    {
        Remaining = remaining;
        Advance = advance;
    }
}

internal sealed class EventWait : StateWait
{
    public readonly Func<SkipResult> Resolve;

    public EventWait(string name, Func<SkipResult> resolve) : base(name)
    {
        Resolve = resolve;
    }
}
