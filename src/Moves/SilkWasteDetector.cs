/*
 * Shows a floating popup when a hit is about to grant silk while the spool already holds its
 * current maximum. The patch calls OnSilkGain as a prefix, so the meter read here is the value
 * before this hit adds anything. BindConfig must run first, or enabled is still null.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

internal static class SilkWasteDetector {
    internal static ConfigEntry<bool> enabled = null!;

    internal static void BindConfig(ConfigFile config) {
        enabled = config.Bind(
            "Silk Waste",
            "Enabled",
            false,
            "Show a popup when a hit would generate silk while the silk spool is already full.");
    }

    internal static void OnSilkGain(HeroController hero, HitInstance hitInstance) {
        if (!enabled.Value) return;

        // Normal hits always count, FirstHitOnly hits count only on their first hit, and any other
        // setting grants no silk.
        bool isSilkGeneratingHit = hitInstance.SilkGeneration switch {
            HitSilkGeneration.Normal => true,
            HitSilkGeneration.FirstHitOnly => hitInstance.IsFirstHit,
            _ => false,
        };
        if (!isSilkGeneratingHit) return;

        PlayerData pd = PlayerData.instance;
        if (pd.silk < pd.CurrentSilkMax) return;

        // The popup sits 1.2 units above the hero and one unit behind the facing direction, for
        // example to the left when facing right.
        Vector3 pos = hero.transform.position + Vector3.up * 1.2f + Vector3.right * (hero.cState.facingRight ? -1f : 1f);
        WorldToasts.WorldToastManager.Show("silk wasted", pos, Color, 10, true);
    }

    private static readonly Color Color = new Color(1f, 0.4f, 0.4f);
}
