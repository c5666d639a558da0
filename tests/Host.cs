// Loads the plug-in as the loader does, on a small stand-in scene, and takes it down again after
// each test. The features hold static state, so the tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using SpeedrunGym.Source;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedrunGym.Tests;

public sealed class Host : IDisposable
{
    private readonly List<GameObject> objects = new();
    public readonly HeroController Hero;
    public readonly SpeedrunGymPlugin Plugin;

    public Host(string config = "")
    {
        LayerMask.LayerNames[17] = "Attack";
        Add("Main Camera").AddComponent<Camera>();
        Add("GameManager").AddComponent<GameManager>();
        var hero = Add("Hero");
        hero.AddComponent<BoxCollider2D>();
        Hero = hero.AddComponent<HeroController>();
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "speedrungym-tests-" + Guid.NewGuid());
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "speedrungym.cfg"), config);
        Plugin = Add("BepInEx_Manager").AddComponent<SpeedrunGymPlugin>();
    }

    public GameObject Add(string name)
    {
        var go = new GameObject(name);
        objects.Add(go);
        return go;
    }

    public void Dispose()
    {
        foreach (var go in objects) UnityEngine.Object.Destroy(go);
        Directory.Delete(Paths.ConfigPath, true);
    }
}
