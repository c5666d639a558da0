/*
 * Counts the frames from the jump input being cleared to the shuttlecock jump that follows, and
 * shows the count above the hero: green on the same frame, red when it came later.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

internal static class JumpTimingDetector {
    internal static ConfigEntry<bool> enabled = null!;

    private static readonly Color GoodColor = new Color(0.4f, 1f, 0.4f);
    private static readonly Color FailColor = new Color(1f, 0.3f, 0.4f);

    /// <summary>Frame of the last jump input clear; -1 while none is pending.</summary>
    private static int clearedFrame = -1;

    internal static void BindConfig(ConfigFile config) {
        enabled = config.Bind(
            "Jump Timing",
            "Enabled",
            false,
            "Show how many frames after the jump input was cleared a shuttlecock jump came");
    }

    internal static void OnInputCleared() {
        if (!enabled.Value) return;
        clearedFrame = Time.frameCount;
    }

    internal static void OnShuttleCockJump() {
        if (!enabled.Value || clearedFrame < 0) return;
        int frames = Time.frameCount - clearedFrame;
        clearedFrame = -1;
        GlobalVariables.HeroToast($"shuttlecock +{frames}f", frames == 0 ? GoodColor : FailColor);
    }
}
