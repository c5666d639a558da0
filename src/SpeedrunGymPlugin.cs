/*
 * The plug-in the loader starts. Awake binds every feature's config, applies the Harmony patches
 * and hooks scene loads; Update and LateUpdate drive the features each frame, and OnDestroy clears
 * what they left and removes the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SpeedrunGym.Source.Moves;
using SpeedrunGym.Source.SkipWait;
using SpeedrunGym.Source.WorldToasts;
using UnityEngine.SceneManagement;

namespace SpeedrunGym.Source;

/// <summary>
/// The base constructor uses the GUID given here to name the config file, which becomes
/// speedrungym.cfg.
/// </summary>
[BepInPlugin(Id, "SpeedrunGym", "1.0.0")]
public class SpeedrunGymPlugin : BaseUnityPlugin
{
    internal const string Id = "speedrungym";

    internal static SpeedrunGymPlugin Instance { get; private set; }

    internal Harmony Harmony { get; } = new(Id);

    internal ManualLogSource LogSource => Logger;

    private void Awake()
    {
        // Instance is set first because Log and other static helpers reach the plug-in through it.
        Instance = this;
        UnhittableTint.BindConfig(Config);
        StepJumpDetector.BindConfig(Config);
        SilkWasteDetector.BindConfig(Config);
        VaultDetector.BindConfig(Config);
        JumpTimingDetector.BindConfig(Config);
        PogoEndlagDetector.BindConfig(Config);
        TrainingDummy.BindConfig(Config);
        // SkipWaitFeature binds its config and runs its Update only when its Enabled flag is set,
        // so its section is otherwise absent from the config.
        if (SkipWaitFeature.Enabled)
            SkipWaitFeature.BindConfig(Config);

        // PatchAll applies every Harmony patch class in this assembly, all under this plug-in's
        // id.
        Harmony.PatchAll(typeof(SpeedrunGymPlugin).Assembly);
        SceneManager.sceneLoaded += OnSceneLoaded;
        Log.Info("SpeedrunGym loaded");
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        UnhittableTint.OnSceneLoaded();
        // The per-scene state of these detectors is reset on each scene load.
        StepJumpDetector.Reset();
        VaultDetector.Reset();
    }

    private void Update()
    {
        TrainingDummy.Update();
        if (SkipWaitFeature.Enabled)
            SkipWaitFeature.Update();
    }

    private void LateUpdate()
    {
        UnhittableTint.LateUpdate();
        StepJumpDetector.LateUpdate();
        VaultDetector.LateUpdate();
        // The toast manager runs after the detectors, so any toast they show this frame is placed
        // in the same LateUpdate.
        WorldToastManager.LateUpdate();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UnhittableTint.Dispose();
        WorldToastManager.ClearAll();
        // Only patches made under this id are removed.
        Harmony.UnpatchAll(Id);
    }
}
