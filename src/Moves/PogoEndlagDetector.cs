/*
 * Measures a pogo's recovery lag: a down attack starts counting frames, and the next animation
 * state change away from the state the attack was made in stops it and shows the count above the
 * hero.
 */
using BepInEx.Configuration;
using GlobalEnums;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

internal static class PogoEndlagDetector {
    internal static ConfigEntry<bool> enabled = null!;

    private static readonly Color Color = new Color(1f, 0.85f, 0.4f);

    /// <summary>Frame of the down attack being timed; -1 while none is.</summary>
    private static int attackFrame = -1;

    internal static void BindConfig(ConfigFile config) {
        enabled = config.Bind(
            "Pogo Endlag",
            "Enabled",
            false,
            "Show the frames from a down attack until the hero's animation state changes");
    }

    internal static void OnDownAttack(HeroController hero) {
        if (!enabled.Value) return;
        attackFrame = Time.frameCount;
    }

    /// <summary>Runs before the animation controller takes newState, so actorState is still the old one.</summary>
    internal static void OnUpdateState(HeroAnimationController animation, ActorStates newState) {
        if (!enabled.Value || attackFrame < 0 || newState == animation.actorState) return;
        int frames = Time.frameCount - attackFrame;
        attackFrame = -1;
        GlobalVariables.HeroToast($"pogo endlag {frames}f", Color);
    }
}
