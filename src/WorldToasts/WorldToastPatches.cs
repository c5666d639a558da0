/*
 * Before a scene transition starts, clears every world toast; any exception is logged instead of
 * propagating into the game's transition.
 */
using System;
using HarmonyLib;

namespace SpeedrunGym.Source.WorldToasts;

[HarmonyPatch]
internal static class WorldToastPatches
{
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.BeginSceneTransition))]
    [HarmonyPrefix]
    private static void BeginSceneTransition()
    {
        try
        {
            WorldToastManager.ClearAll();
        }
        catch (Exception exception)
        {
            Log.Error(exception);
        }
    }
}
