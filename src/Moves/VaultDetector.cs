/*
 * Tracks the hero's sprint state machine through a dash and explains the outcome in a toast above
 * the hero. Entering Dashed starts tracking. While dashing, each bump poll from the Harmony
 * postfix stores a raycast analysis in uncheckedBump, and LateUpdate turns that into lastMiss,
 * checking the sprint machine's bools when a wall was hit. Leaving the dash for another state may
 * show lastMiss. Entering Dash To Vault instead records the ledge face, so the next LateUpdate can
 * report clearance. All tracking state is static and is cleared by Reset when a dash starts or
 * ends.
 */
using System;
using BepInEx.Configuration;
using DebugMod;
using HutongGames.PlayMaker;
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

/// <summary>
/// Explains why a dash didn't turn into a vault, or how much clearance a vault had.
/// Runs only after a dash.
/// </summary>
internal static class VaultDetector
{
    /// <summary>
    /// Off by default. Each entry point returns at once while it is false.
    /// </summary>
    internal static ConfigEntry<bool> enabled = null!;

    private const string Section = "Vault";
    private const string DashedState = "Dashed";
    private const string DashToVaultState = "Dash To Vault";
    private const string VaultState = "Vault!";
    private const string MantleIdleState = "Idle";

    private static readonly Color GoodColor = new(0.4f, 1f, 0.4f);
    private static readonly Color FailColor = new(1f, 0.3f, 0.4f);

    /// <summary>
    /// Layer mask shared by every wall, face and ledge-top raycast in this class.
    /// </summary>
    private const int WallLayerMask = 256 | 8192;
    private const float HighWallRayLength = 1f;
    /// <summary>
    /// Extra ray length beyond reach, so walls a little out of reach are still found and measured.
    /// </summary>
    private const float LookAhead = 3f;
    private const float ProfileStep = 0.05f;
    /// <summary>
    /// Keeps profile probes off the bounds edges and treats hit distances within it as equal.
    /// </summary>
    private const float Epsilon = 0.01f;

    /// <summary>
    /// True from entering Dashed until the dash leaves for another state; bump polls are ignored
    /// while it is false.
    /// </summary>
    private static bool dashing;
    /// <summary>
    /// The miss from the latest consumed bump poll of this dash; null means there is nothing to
    /// report.
    /// </summary>
    private static Miss? lastMiss;
    /// <summary>
    /// Written by OnBumpCheck and consumed by the next LateUpdate that still sees Dashed; a later
    /// poll in the same frame overwrites it.
    /// </summary>
    private static (bool hitWall, Miss miss)? uncheckedBump;
    /// <summary>
    /// Set on entering Dash To Vault and consumed by the next LateUpdate, whether or not the vault
    /// state was reached.
    /// </summary>
    private static (Vector2 face, float eyeOffset)? pendingVault;
    /// <summary>
    /// Reused hit buffer for LedgeTop; hits beyond 16 are dropped by the non-allocating raycast.
    /// </summary>
    private static readonly RaycastHit2D[] topHits = new RaycastHit2D[16];

    internal static void BindConfig(ConfigFile config)
    {
        enabled = config.Bind(Section, "Enabled", false, "Show dash vault popups");
    }

    internal static void Reset()
    {
        dashing = false;
        lastMiss = null;
        uncheckedBump = null;
        pendingVault = null;
    }

    /// <summary>Called from the HeroCheckForBump patch.</summary>
    internal static void OnBumpCheck(HeroController hero, bool hitWall)
    {
        if (!enabled.Value || !dashing)
            return;

        uncheckedBump = (hitWall, Analyze(hero, hitWall));
    }

    internal static void OnEnterState(Fsm fsm, FsmState state)
    {
        if (!enabled.Value)
            return;

        HeroController? hero = HeroController.UnsafeInstance;
        // State entries from any other FSM are ignored.
        if (!hero || hero.sprintFSM.Fsm != fsm)
            return;

        // Captured before Reset below clears it.
        bool wasDashing = dashing;

        // Re-entering Dashed discards a previous dash's miss without showing it.
        if (state.Name == DashedState)
        {
            Reset();
            dashing = true;
            return;
        }

        if (wasDashing && state.Name == DashToVaultState)
        {
            Reset();
            // The eye offset is the pivot height above the bounds bottom at vault start, so the
            // pivot minus it later gives the feet height.
            pendingVault = (FindLedgeFace(hero), hero.transform.position.y - hero.Bounds.min.y);
            return;
        }

        if (!wasDashing)
            return;

        // While a mantle is active, a pre-dash out-of-reach miss becomes a timing note. Any other
        // non-null, non-wall miss shows its Describe text.
        if (hero.mantleFSM.ActiveStateName != MantleIdleState
            && lastMiss is Miss.OutOfReach { PreDash: true } outOfReach)
            HeroToast(hero, $"dash timing ({outOfReach.Distance:0.00}u)", FailColor);
        // Hit a wall: a navigation failure, not vault practice — say nothing.
        else if (lastMiss is Miss and not Miss.Wall)
            HeroToast(hero, Describe(lastMiss!), FailColor);

        Reset();
    }

    /// <summary>Reports a pending vault's clearance, or records why the last bump check didn't vault.</summary>
    internal static void LateUpdate()
    {
        if (!enabled.Value)
            return;

        HeroController? hero = HeroController.UnsafeInstance;
        if (!hero)
            return;
        if (pendingVault is (var face, var eyeOffset))
        {
            pendingVault = null;
            // If the vault state has not begun by this LateUpdate, the pending vault is dropped
            // without a toast.
            if (hero.sprintFSM.ActiveStateName != VaultState)
                return;

            // Clearance is the current feet height minus the ledge top. For example, pivot 10.5,
            // offset 0.8 and top 9.6 give "Vault +0.10u". Throws if no top is found above the
            // face.
            float clearance = hero.transform.position.y - eyeOffset - (LedgeTop(face, hero.cState.facingRight)
                ?? throw new InvalidOperationException($"No ledge top above the vaulted face at {face}"));
            if (clearance >= 0f)
                HeroToast(hero, $"Vault +{clearance:0.00}u", GoodColor);
            else
                HeroToast(hero, $"Vault {-clearance:0.00}u too low", FailColor);
            return;
        }

        // Only act when we're still dashing and a bump was just checked.
        if (hero.sprintFSM.ActiveStateName != DashedState || uncheckedBump is not var (hitWall, miss))
            return;

        // Cleared so each poll is classified once.
        uncheckedBump = null;

        FsmVariables vars = hero.sprintFSM.FsmVariables;

        // No wall hit: the analysis alone explains the miss.
        if (!hitWall)
        {
            lastMiss = miss;
            return;
        }

        // With a wall hit, the sprint machine's bools are checked in this order, and if none is
        // set lastMiss keeps its previous value. For High Wall, the analysis result wins; it can
        // only be a Wall, a non-overhang TooLow or null here.
        if (Bool(vars, "Is Clamber Blocked"))
            lastMiss = new Miss.Blocked("vaulting blocked here");
        else if (Bool(vars, "On Conveyor"))
            lastMiss = new Miss.Blocked("on a conveyor");
        else if (Bool(vars, "High Wall"))
            lastMiss = miss ?? new Miss.Blocked("something ahead at center height");
    }

    /// <summary>
    /// Finds the nearest face ahead, then its ledge top, and classifies the miss by where that top
    /// sits against head, pivot and feet. Returns null when nothing is ahead, or when a wall was
    /// hit and the top is no higher than the pivot.
    /// </summary>
    private static Miss Analyze(HeroController hero, bool hitWall)
    {
        bool facingRight = hero.cState.facingRight;
        Vector2 dir = facingRight ? Vector2.right : Vector2.left;
        Bounds bounds = hero.Bounds;
        // Rays start 0.1 inside the leading edge of the bounds.
        float chestX = facingRight ? bounds.max.x - 0.1f : bounds.min.x + 0.1f;
        // Reach grows with this frame's horizontal travel.
        float range = 0.13f + Mathf.Abs(hero.rb2d.linearVelocity.x * Time.deltaTime);
        float feetY = bounds.min.y + 0.2f;
        float heroY = hero.transform.position.y;

        // Nearest face across the hero's height; ties keep the lowest probe. Triggers are ignored.
        (float dist, float probeY)? wall = null;
        // Probes run every 0.05 from 0.01 above the bottom to 0.01 below the top.
        for (float y = bounds.min.y + Epsilon; y <= bounds.max.y - Epsilon; y += ProfileStep)
            if (Helper.IsRayHittingNoTriggers(new Vector2(chestX, y), dir, range + LookAhead, WallLayerMask, out RaycastHit2D at)
                && (wall is not var (alreadyDist, _) || at.distance < alreadyDist - Epsilon))
                wall = (at.distance, y);

        if (wall is not var (wallDist, eyeY))
            return null!;

        // Its ledge top, where the hero would have to land.
        float? topY = LedgeTop(new Vector2(chestX + dir.x * wallDist, eyeY), facingRight);
        // Without an upward-facing top, or with one above the head, no vault height helps.
        if (topY is null || topY.Value > bounds.max.y)
            return new Miss.Wall();

        // Rise is how far the top sits above the pivot.
        if (topY.Value > heroY)
            return new Miss.TooLow(topY.Value - heroY, overhang: false);

        // When a wall was hit and the top is within pivot height, LateUpdate explains the miss
        // from the FSM bools.
        if (hitWall)
            return null!;

        // Drop is how far the top lies below a point 0.2 above the bounds bottom.
        if (topY.Value < feetY)
            return new Miss.TooHigh(feetY - topY.Value);

        // Nothing at the feet as near as the face: an overhang; find where it starts.
        if (!Helper.IsRayHittingNoTriggers(new Vector2(chestX, feetY), dir, range + LookAhead, WallLayerMask, out RaycastHit2D feetAt)
            || feetAt.distance > wallDist + Epsilon)
        {
            // Falls back to the face height; otherwise it is the first probe climbing from the
            // feet that reaches the face.
            float overhangY = eyeY;
            for (float y = feetY; y < eyeY; y += ProfileStep)
                if (Helper.IsRayHittingNoTriggers(new Vector2(chestX, y), dir, range + LookAhead, WallLayerMask, out RaycastHit2D probeAt)
                    && probeAt.distance <= wallDist + Epsilon)
                {
                    overhangY = y;
                    break;
                }

            return new Miss.TooLow(overhangY - feetY, overhang: true);
        }

        // PreDash means horizontal speed is still short of dash speed.
        bool preDash = Mathf.Abs(hero.rb2d.linearVelocity.x) < hero.DASH_SPEED - Epsilon;
        // For example, a feet hit at 1.0 with range 0.53 reports 0.47u too far.
        return new Miss.OutOfReach(feetAt.distance - range, preDash);
    }

    /// <summary>
    /// The overhang arm must come before the plain TooLow arm so its when clause is tested first.
    /// </summary>
    private static string Describe(Miss miss) => miss switch
    {
        Miss.OutOfReach r => $"{r.Distance:0.00}u too far",
        Miss.TooLow r when r.Overhang => $"{r.Rise:0.00}u too low (overhang)",
        Miss.TooLow r => $"{r.Rise:0.00}u too low",
        Miss.TooHigh r => $"{r.Drop:0.00}u too high",
        Miss.Wall => "wall",
        Miss.Blocked r => r.Reason,
        _ => throw new ArgumentOutOfRangeException(nameof(miss), miss, null),
    };

    /// <summary>The face being vaulted onto: the nearest hit forward from just above the feet.</summary>
    private static Vector2 FindLedgeFace(HeroController hero)
    {
        bool facingRight = hero.cState.facingRight;
        Bounds bounds = hero.Bounds;
        // Same origin as Analyze's feet probe. The throw means a vault start with no face ahead
        // surfaces as an exception from OnEnterState.
        Vector2 origin = new(facingRight ? bounds.max.x - 0.1f : bounds.min.x + 0.1f, bounds.min.y + 0.2f);

        if (!Helper.IsRayHittingNoTriggers(origin, facingRight ? Vector2.right : Vector2.left,
                LookAhead, WallLayerMask, out RaycastHit2D face))
            throw new InvalidOperationException($"VAULT fired, but no ledge face within {LookAhead}u of {origin}");

        return face.point;
    }

    /// <summary>The ledge top above a face: the lowest upward-facing surface hit by a ray cast down
    /// from six units above, just past the face.</summary>
    private static float? LedgeTop(Vector2 facePoint, bool facingRight)
    {
        // Starts 0.05 past the face and 6 units up; the 6.01 length reaches 0.01 below the face
        // point.
        Vector2 probe = new(facePoint.x + (facingRight ? ProfileStep : -ProfileStep),
            facePoint.y + 6f);
        ContactFilter2D filter = new()
        {
            useTriggers = false, useLayerMask = true, layerMask = WallLayerMask,
        };

        int count = UnityEngine.Physics2D.Raycast(probe, Vector2.down, filter, topHits, 6.01f);

        float? top = null;
        for (int i = 0; i < count; i++)
        {
            RaycastHit2D hit = topHits[i];
            // Skips hits at distance zero (a ray starting inside a collider), surfaces not facing
            // mostly upward, and hits below the face.
            if (hit.distance <= 0f || hit.normal.y <= 0.5f || hit.point.y < facePoint.y - Epsilon)
                continue;

            // The lowest surviving hit is the top.
            if (top is null || hit.point.y < top.Value)
                top = hit.point.y;
        }

        return top;
    }

    private static bool Bool(FsmVariables vars, string name)
    {
        // Throws if the sprint machine lacks the named bool.
        return (vars.FindFsmBool(name)
            ?? throw new InvalidOperationException("Sprint FSM has no bool '" + name + "'")).Value;
    }

    private static void HeroToast(HeroController hero, string message, Color color)
    {
        WorldToastManager.Show(
            message,
            hero.transform.position + (Vector3.up * 1.5f) + (Vector3.right * (hero.cState.facingRight ? -1 : 1)),
            color,
            10,
            true,
            false
        );
    }

    /// <summary>
    /// Why the last dash couldn't vault. Each case carries the measurements the message needs.
    /// </summary>
    private abstract class Miss
    {
        /// <summary>The message shown for this miss.</summary>
        public override string ToString() => Describe(this);

        /// <summary>
        /// The wall is past reach. PreDash: horizontal speed was still below dash speed.
        /// </summary>
        public sealed class OutOfReach : Miss
        {
            public readonly float Distance;
            public readonly bool PreDash;
            public OutOfReach(float distance, bool preDash) { Distance = distance; PreDash = preDash; }
        }

        /// <summary>The hero was too low for the ledge by Rise.</summary>
        public sealed class TooLow : Miss
        {
            public readonly float Rise;
            /// <summary>
            /// Nothing at the feet was as near as the face; Rise then measures up to where the overhang begins.
            /// </summary>
            public readonly bool Overhang;
            public TooLow(float rise, bool overhang) { Rise = rise; Overhang = overhang; }
        }

        /// <summary>The ledge top is below the hero's feet by Drop.</summary>
        public sealed class TooHigh : Miss
        {
            public readonly float Drop;
            public TooHigh(float drop) { Drop = drop; }
        }

        /// <summary>No ledge top was found, or it is above the hero's head.</summary>
        public sealed class Wall : Miss
        {
        }

        /// <summary>
        /// The Sprint FSM refused the vault here; Reason says why.
        /// </summary>
        public sealed class Blocked : Miss
        {
            public readonly string Reason;
            public Blocked(string reason) { Reason = reason; }
        }
    }
}
