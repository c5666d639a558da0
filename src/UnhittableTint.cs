/*
 * Tints enemies that can't currently be hit through each enemy's SpriteFlash extra mix colour.
 * BindConfig must run before LateUpdate or Dispose, since it caches the Attack layer and creates
 * the config entries both of them read. Each LateUpdate walks the active enemies and asks
 * IsHittable about every live one. It then applies or clears the tint, and Dispose clears it on
 * all enemies. An enemy without a SpriteFlash is warned about once, until OnSceneLoaded empties
 * that set.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace SpeedrunGym.Source;

// A per-frame scan tints enemies that can't currently be hit and clears the tint
// once they can be hit again.
internal static class UnhittableTint
{
    internal static ConfigEntry<bool> Enabled = null;

    private static ConfigEntry<Color> color = null;

    private static int attackLayer;

    private static readonly HashSet<HealthManager> warnedNoFlash = new();

    /// <summary>
    /// Shared scratch list, so IsHittable doesn't allocate each frame; GetComponentsInChildren
    /// refills it on every call.
    /// </summary>
    private static readonly List<Collider2D> colliderBuffer = new();

    internal static void BindConfig(ConfigFile config)
    {
        attackLayer = LayerMask.NameToLayer("Attack");
        Enabled = config.Bind("Unhittable Tint", nameof(Enabled), false,
            "Tint enemies while they can't be hit");
        color = config.Bind("Unhittable Tint", "Color", new Color(0.3f, 0.3f, 1f, 0.5f),
            "Tint color");
    }

    internal static void OnSceneLoaded() => warnedNoFlash.Clear();

    internal static void LateUpdate()
    {
        var tint = color.Value;
        foreach (var hm in HealthManager.EnumerateActiveEnemies())
        {
            // A false result also covers the feature being off, so turning Enabled off removes
            // existing tints on the next frame.
            var tinted = Enabled.Value && !hm.isDead && !IsHittable(hm);
            if (!hm.TryGetComponent<SpriteFlash>(out var flash))
            {
                if (tinted && warnedNoFlash.Add(hm)) Log.Warning($"Unhittable Tint: no SpriteFlash on {hm.name}");
                continue;
            }
            if (tinted) Apply(flash, tint);
            else Clear(flash, tint);
        }
    }

    internal static void Dispose()
    {
        var tint = color.Value;
        foreach (var hm in HealthManager.EnumerateActiveEnemies())
            if (hm.TryGetComponent<SpriteFlash>(out var flash)) Clear(flash, tint);
    }

    private static bool IsHittable(HealthManager hm)
    {
        // Invincibility limited to a direction still leaves the enemy hittable.
        if (hm.IsInvincible && hm.InvincibleFromDirection == 0) return false;

        hm.GetComponentsInChildren(colliderBuffer);
        foreach (var collider in colliderBuffer)
        {
            if (!collider.enabled) continue;
            var layer = collider.gameObject.layer;
            // Colliders on layers that ignore Attack can't be hit.
            if (Physics2D.GetIgnoreLayerCollision(layer, attackLayer)) continue;

            // Child colliders carrying their own Rigidbody2D don't count.
            var onEnemyObject = collider.gameObject == hm.gameObject;
            if (!onEnemyObject && collider.TryGetComponent<Rigidbody2D>(out _)) continue;
            // The first enabled collider that passes both checks makes the enemy hittable; if none
            // passes, the enemy counts as unhittable.
            return true;
        }
        return false;
    }

    private static void Apply(SpriteFlash flash, Color tint)
    {
        // Mix with the opaque tint color; the tint's alpha drives the amount.
        var mix = tint with { a = 1f };
        // Returning early on a match avoids rewriting the same values every frame.
        if (flash.ExtraMixColor == mix && Mathf.Approximately(flash.ExtraMixAmount, tint.a)) return;
        flash.ExtraMixColor = mix;
        // With the default colour (0.3, 0.3, 1, 0.5), the mix colour becomes (0.3, 0.3, 1, 1) at
        // amount 0.5.
        flash.ExtraMixAmount = tint.a;
    }

    // Only touch what we own, so any other tint survives.
    private static void Clear(SpriteFlash flash, Color tint)
    {
        var mix = tint with { a = 1f };
        // The alpha is forced to 1 to match what Apply wrote, so the comparison only recognises
        // this class's own tint.
        if (flash.ExtraMixColor != mix || flash.ExtraMixAmount == 0f) return;
        flash.ExtraMixAmount = 0f;
    }
}
