// The host's part: builds a small stand-in scene, loads the plug-in as the loader does (config file,
// then the plug-in component, then frames), plays the named job and prints what the plug-in produced.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SpeedrunGym.Source;
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;

const string Usage = "usage: example start | toast TEXT X Y";

try
{
    return args switch
    {
        ["start"] => Start(),
        ["toast", var text, var x, var y] => Toast(text, Number(x), Number(y)),
        _ => Fail(),
    };
}
catch (FormatException)
{
    return Fail();
}

static int Fail()
{
    Console.Error.WriteLine(Usage);
    return 2;
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Stand-in scene: the game's layer names, a camera at the origin, the game manager and the hero.
static HeroController Scene(string config = "")
{
    LayerMask.LayerNames[8] = "Terrain";
    LayerMask.LayerNames[11] = "Enemies";
    LayerMask.LayerNames[17] = "Attack";
    new GameObject("Main Camera").AddComponent<Camera>();
    new GameObject("GameManager").AddComponent<GameManager>();
    var hero = new GameObject("Hero");
    hero.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.3f);
    hero.AddComponent<HeroAnimationController>();
    var controller = hero.AddComponent<HeroController>();
    controller.cState.onGround = true;
    controller.cState.facingRight = true;

    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "speedrungym-example-" + Environment.ProcessId);
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "speedrungym.cfg"), config);
    var plugin = new GameObject("BepInEx_Manager").AddComponent<SpeedrunGymPlugin>();
    plugin.LogSource.LogEvent += (_, e) => Console.WriteLine("log: " + e);
    return controller;
}

static int Start()
{
    Scene();
    Console.WriteLine("patched methods:");
    foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + m.Name))
        Console.WriteLine($"  {method.DeclaringType.Name}.{method.Name}");
    Console.WriteLine("config sections:");
    foreach (var group in SpeedrunGymPlugin.Instance.Config.Keys.GroupBy(k => k.Section))
        Console.WriteLine($"  [{group.Key}] {string.Join(", ", group.Select(k => k.Key))}");
    return 0;
}

static void PrintToasts()
{
    foreach (var toast in WorldToastManager.Toasts)
        Console.WriteLine($"  \"{toast.Text.text}\" {toast.Text.color} at {toast.Go.transform.position}{(toast.Clamped ? " (clamped)" : "")}");
}

static int Toast(string text, float x, float y)
{
    Scene();
    WorldToastManager.Show(text, new Vector3(x, y), new Color(0.4f, 1f, 0.4f), 10, true);
    for (int frame = 0; frame <= 100; frame++)
    {
        if (frame % 20 == 0)
        {
            Console.WriteLine($"t={Time.time:0.00}s, {WorldToastManager.Toasts.Count} toast(s)");
            PrintToasts();
        }
        Time.Step();
    }
    WorldToastManager.Show(text, new Vector3(x, y), new Color(1f, 0.3f, 0.4f), 10, false);
    Console.WriteLine($"shown again: {WorldToastManager.Toasts.Count} toast(s)");
    PrintToasts();
    GameManager.instance.BeginSceneTransition("Next Scene");
    Console.WriteLine($"after the scene transition: {WorldToastManager.Toasts.Count} toast(s)");
    return 0;
}
