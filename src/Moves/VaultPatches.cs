/*
 * Forwards each bump poll that the hero's sprint machine runs in its Dashed state to
 * VaultDetector.OnBumpCheck, with whether the poll stored a wall hit.
 */
using System;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace SpeedrunGym.Source.Moves;

/// <summary>Patches the Sprint FSM's dash bump poll — see <see cref="VaultDetector"/>.</summary>
[HarmonyPatch]
internal static class VaultPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HeroCheckForBumpV2), "DoAction")]
    private static void HeroCheckForBump(HeroCheckForBumpV2 __instance)
    {
        // Errors are logged and swallowed so they do not escape into the FSM action.
        try
        {
            HeroController? hero = HeroController.UnsafeInstance;
            if (!hero || __instance.Fsm != hero.sprintFSM.Fsm || __instance.State.Name != "Dashed")
                return;

            VaultDetector.OnBumpCheck(hero, __instance.StoreHitWall.Value);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    /// <summary>Every state a PlayMaker machine enters goes to the detector, which keeps the sprint machine's.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fsm), "EnterState")]
    private static void EnterState(Fsm __instance, FsmState state)
    {
        try
        {
            VaultDetector.OnEnterState(__instance, state);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }
}
