/*
 * Measures how much higher than a fixed reference height a jump rises and reports the result as a
 * toast. A jump postfix calls OnHeroJumped, which records the start height and enters Measuring.
 * LateUpdate then tracks the peak, switches to AwaitingRepress when jump is released while still
 * rising, and reports once the hero is committed to falling. A jump made during AwaitingRepress
 * continues the same measurement, keeping the first start height and flagging a repress.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

internal static class StepJumpDetector {
    internal static ConfigEntry<bool> enabled = null!;
    private static ConfigEntry<ToastMode> toastMode = null!;

    private const string Section = "Step Jump";

    internal static void BindConfig(ConfigFile config) {
        enabled = config.Bind(
            Section,
            "Enabled",
            false,
            "Show step jump height popups");
        toastMode = config.Bind(
            Section,
            "Show",
            ToastMode.OnlyStepjump,
            "Show the popup on every jump, only on step jumps, or a warning on jumps that aren't step jumps");
    }

    private enum StepjumpPhase { Idle, Measuring, AwaitingRepress }

    private enum ToastMode { EveryJump, OnlyStepjump, WarnNonStepjump }

    private static readonly Color GoodColor = new Color(0.4f, 1f, 0.4f);
    private static readonly Color FailColor = new Color(1f, 0.3f, 0.4f);

    private static StepjumpPhase phase = StepjumpPhase.Idle;
    private static bool repressed;
    private static float startHeight;
    private static float peakHeight;

    /// <summary>
    /// Drops any measurement in progress without reporting it, so the next jump starts fresh.
    /// </summary>
    internal static void Reset() => phase = StepjumpPhase.Idle;

    internal static void OnHeroJumped() {
        if (!enabled.Value) return;

        // A re-press keeps the earlier start height and peak, so the reported gain covers the
        // whole combined ascent.
        if (phase == StepjumpPhase.AwaitingRepress) {
            phase = StepjumpPhase.Measuring;
            repressed = true;
            return;
        }
        startHeight = HeroController.instance.rb2d.position.y;
        // Negative infinity makes the first LateUpdate sample become the peak.
        peakHeight = float.NegativeInfinity;
        repressed = false;
        phase = StepjumpPhase.Measuring;
    }

    private static void Report() {
        // Rounding to thousandths sets the step jump cutoff: an extra of 0.0004 rounds to 0 and
        // fails, while 0.0006 rounds to 1 and passes.
        float extra = peakHeight - startHeight - 5.483998f;
        bool hittingThreshold = Mathf.Round(extra * 1000f) > 0f;
        string text = $"extra height={extra:F3}" + (repressed ? " repress" : "");
        switch (toastMode.Value) {
            case ToastMode.EveryJump:
                GlobalVariables.HeroToast(text, GoodColor);
                return;
            case ToastMode.OnlyStepjump:
                if (!hittingThreshold) return;
                GlobalVariables.HeroToast(text, GoodColor);
                return;
            case ToastMode.WarnNonStepjump:
                if (hittingThreshold) return;
                GlobalVariables.HeroToast("no stepjump", FailColor);
                return;
            default:
                throw new System.ArgumentOutOfRangeException(nameof(toastMode), toastMode.Value, null);
        }
    }

    internal static void LateUpdate() {
        if (!enabled.Value) return;
        HeroController hc = HeroController.UnsafeInstance;
        // Unity's bool conversion treats a missing or destroyed controller as false.
        if (!hc || phase == StepjumpPhase.Idle) return;

        // The peak updates before the settle check, so the frame that reports still contributes
        // its height.
        peakHeight = Mathf.Max(peakHeight, hc.rb2d.position.y);

        // Jump released while still rising in mid-air: arm the next re-press
        // window.
        if (phase == StepjumpPhase.Measuring
            && !hc.cState.jumping
            && !hc.cState.onGround
            && hc.rb2d.linearVelocity.y > 0f) {
            phase = StepjumpPhase.AwaitingRepress;
        }

        // Only settle once the player is genuinely committed to falling.
        // Otherwise we'd report the value on the last pre-apex frame instead
        // of measuring the actual peak.
        if (hc.cState.falling && !hc.cState.jumping && hc.ledgeBufferSteps <= 0) {
            Report();
            phase = StepjumpPhase.Idle;
        }
    }
}
