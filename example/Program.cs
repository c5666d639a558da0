// The host's part: builds a small stand-in scene, loads the plug-in as the loader does (config file,
// then the plug-in component, then frames), plays the named job and prints what the plug-in produced.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SpeedrunGym.Source;
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;

// Printed to standard error by Fail whenever the arguments match no job or a number in them does
// not parse.
const string Usage = "usage: example start | toast TEXT X Y | stepjump PEAK_HEIGHT [repress] | silkwaste SILK MAX"
    + " | vault WALL_DISTANCE LEDGE_TOP | jumptiming FRAMES | pogo FRAMES | dummy Normal|EffectOnly|None | tint";

try
{
    // Each list pattern matches an exact argument count, so an extra or missing argument falls
    // through to Fail. The dummy guard compares the text with the enum's names case-sensitively,
    // so "normal" fails where "Normal" passes.
    return args switch
    {
        ["start"] => Start(),
        ["toast", var text, var x, var y] => Toast(text, Number(x), Number(y)),
        ["stepjump", var peak] => StepJump(Number(peak), false),
        ["stepjump", var peak, "repress"] => StepJump(Number(peak), true),
        ["silkwaste", var silk, var max] => SilkWaste(Whole(silk), Whole(max)),
        ["vault", var distance, var top] => Vault(Number(distance), Number(top)),
        ["jumptiming", var frames] => JumpTiming(Whole(frames)),
        ["pogo", var frames] => Pogo(Whole(frames)),
        ["dummy", var mode] when Enum.IsDefined(typeof(DummyContactDamage), mode) => Dummy(mode),
        ["tint"] => Tint(),
        _ => Fail(),
    };
}
catch (FormatException)
{
    // Number and Whole throw FormatException on text that is not a number; this turns that into
    // the usage message and exit code 2.
    return Fail();
}

static int Fail()
{
    Console.Error.WriteLine(Usage);
    // Exit code 2 marks bad arguments; every job returns 0.
    return 2;
}

// Invariant culture reads the decimal point the same way in every locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static int Whole(string text) => int.Parse(text, CultureInfo.InvariantCulture);

// Stand-in scene: the game's layer names, a camera at the origin, the game manager and the hero.
static HeroController Scene(string config = "")
{
    // Registering names at these indices lets LayerMask.NameToLayer find them: Block puts terrain
    // on 8, Tint looks up Attack, and TrainingDummy.Spawn looks up Enemies.
    LayerMask.LayerNames[8] = "Terrain";
    LayerMask.LayerNames[11] = "Enemies";
    LayerMask.LayerNames[17] = "Attack";
    // WorldToastManager.Place turns each toast's world anchor into a screen point through
    // Camera.main.
    new GameObject("Main Camera").AddComponent<Camera>();
    new GameObject("GameManager").AddComponent<GameManager>();
    var hero = new GameObject("Hero");
    // A 0.5 by 1.3 box puts the hero's feet at -0.65 and head at 0.65 around its pivot, and its
    // front 0.25 ahead, as Vault prints.
    hero.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.3f);
    hero.AddComponent<HeroAnimationController>();
    var controller = hero.AddComponent<HeroController>();
    // Facing right makes TrainingDummy.Spawn put the dummy 2 units to the right.
    controller.cState.onGround = true;
    controller.cState.facingRight = true;
    // The config must exist before the plug-in component is added, because the BaseUnityPlugin
    // constructor reads the file.
    Load(config);
    return controller;
}

// The loader's part: writes the config file, then adds the plug-in component, which binds it.
static void Load(string config)
{
    // Each process gets its own temporary folder, so parallel runs do not read each other's
    // config. The file name matches the plug-in id plus ".cfg", which the base constructor
    // combines with this path.
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "speedrungym-example-" + Environment.ProcessId);
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "speedrungym.cfg"), config);
    var plugin = new GameObject("BepInEx_Manager").AddComponent<SpeedrunGymPlugin>();
    plugin.LogSource.LogEvent += (_, e) => Console.WriteLine("log: " + e);
}

static int Start()
{
    Scene();
    Console.WriteLine("patched methods:");
    // Sorting by type name and method name keeps the listing in the same order on every run.
    foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + m.Name))
        Console.WriteLine($"  {method.DeclaringType.Name}.{method.Name}");
    Console.WriteLine("config sections:");
    // Config.Keys holds only entries already bound, grouped here by section.
    foreach (var group in SpeedrunGymPlugin.Instance.Config.Keys.GroupBy(k => k.Section))
        Console.WriteLine($"  [{group.Key}] {string.Join(", ", group.Select(k => k.Key))}");
    return 0;
}

static void PrintToasts(int from = 0)
{
    // from is the toast count before the action, so only toasts added since then are listed, or
    // "(no toast)" if there are none.
    if (WorldToastManager.Toasts.Count <= from)
        Console.WriteLine("  (no toast)");
    foreach (var toast in WorldToastManager.Toasts.Skip(from))
        Console.WriteLine($"  \"{toast.Text.text}\" {toast.Text.color} at {toast.Go.transform.position}{(toast.Clamped ? " (clamped)" : "")}");
}

static int Toast(string text, float x, float y)
{
    Scene();
    // This toast fades and rises. The loop runs 101 frames and reports at frames 0, 20, 40, 60, 80
    // and 100, so the six reports show the toast moving and fading against its 1.5 s lifetime.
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
    // fade is false this time, so Place keeps the text and backdrop alpha at 1 for the whole
    // lifetime.
    WorldToastManager.Show(text, new Vector3(x, y), new Color(1f, 0.3f, 0.4f), 10, false);
    Console.WriteLine($"shown again: {WorldToastManager.Toasts.Count} toast(s)");
    PrintToasts();
    // The count printed after this shows whether a scene change leaves toasts behind.
    GameManager.instance.BeginSceneTransition("Next Scene");
    Console.WriteLine($"after the scene transition: {WorldToastManager.Toasts.Count} toast(s)");
    return 0;
}

// Plays the same jump once per Show mode, reloading the plug-in with that mode as a restart would.
static int StepJump(float peak, bool repress)
{
    var hero = Scene();
    // Each mode gets a fresh plug-in. Destroying the old one runs its OnDestroy, which unpatches
    // and clears toasts, and Load then reads the new Show value. ClearAll after printing makes
    // sure the next mode starts with no toasts.
    foreach (var mode in new[] { "EveryJump", "OnlyStepjump", "WarnNonStepjump" })
    {
        UnityEngine.Object.Destroy(SpeedrunGymPlugin.Instance.gameObject);
        Load($"[Step Jump]\nEnabled = true\nShow = {mode}\n");
        Console.WriteLine($"Show = {mode}, jump to {peak}{(repress ? " with a repress" : "")}:");
        Jump(hero, peak, repress);
        PrintToasts();
        WorldToastManager.ClearAll();
    }
    return 0;
}

// The game's flight, played by the host: the hero rises along a parabola to the peak in 30 frames and
// falls after it; a repress lets go of jump a third of the way up and presses it again two frames later.
static void Jump(HeroController hero, float peak, bool repress)
{
    // With Rise 30, left runs from 29/30 down to 0 at frame 30. Height is peak·(1−left²): at frame
    // 15, left is 0.5, so the hero is at 0.75·peak. At frame 31, left is −1/30, so the hero has
    // just started down.
    const int Rise = 30;
    hero.rb2d.position = default;
    hero.HeroJump(true);
    for (int frame = 1; frame <= Rise + 1; frame++)
    {
        float left = 1f - (float)frame / Rise;
        hero.rb2d.position = new Vector2(0f, peak * (1f - left * left));
        // The step in height per frame is peak·2·left/Rise; dividing by deltaTime gives units per
        // second. The speed is upward while rising, zero at the peak and downward on frame 31.
        hero.rb2d.linearVelocity = new Vector2(0f, peak * 2f * left / Rise / Time.deltaTime);
        // Rise/3 is frame 10: jump is released there and pressed again on frame 12.
        if (repress && frame == Rise / 3)
            hero.cState.jumping = false;
        if (repress && frame == Rise / 3 + 2)
            hero.HeroJump(true);
        // Only frame 31 passes Rise, so that is the single falling frame before landing.
        if (frame > Rise)
            (hero.cState.jumping, hero.cState.falling) = (false, true);
        Time.Step();
    }
    (hero.cState.onGround, hero.cState.falling) = (true, false);
    hero.rb2d.position = default;
}

// Lands three hits from a spool holding SILK of MAX: two plain hits, then a later hit of a multi-hit.
static int SilkWaste(int silk, int max)
{
    var hero = Scene("[Silk Waste]\nEnabled = true\n");
    (PlayerData.instance.silk, PlayerData.instance.silkMax) = (silk, max);
    // Two plain hits, then a hit whose silk generation is FirstHitOnly, all from the SILK/MAX set
    // above.
    foreach (var (name, hit) in new[]
    {
        ("hit", new HitInstance { SilkGeneration = HitSilkGeneration.Normal }),
        ("hit", new HitInstance { SilkGeneration = HitSilkGeneration.Normal }),
        ("multi-hit's later hit", new HitInstance { SilkGeneration = HitSilkGeneration.FirstHitOnly }),
    })
    {
        // Counting before each hit lets PrintToasts list only the toasts that hit produced.
        int before = WorldToastManager.Toasts.Count;
        Console.WriteLine($"{name} on silk {PlayerData.instance.silk}/{PlayerData.instance.CurrentSilkMax}:");
        hero.SilkGain(hit);
        PrintToasts(before);
    }
    return 0;
}

// Dashes at a ledge whose face stands WALL_DISTANCE ahead of the hero's front and whose top is
// LEDGE_TOP above its pivot, in each way the sprint machine can end a dash, then vaults onto it.
static int Vault(float distance, float top)
{
    // VaultLift is how far the vault raises the hero for its one frame.
    const float VaultLift = 1f;
    var hero = Scene("[Vault]\nEnabled = true\n");
    // The Dashed state holds a HeroCheckForBumpV2 action. The other states exist so the sequence
    // can be entered by name.
    hero.sprintFSM = Machine("Sprint", new FsmState("Dashed") { Actions = [new HeroCheckForBumpV2()] },
        new FsmState("Dash To Vault"), new FsmState("Vault!"), new FsmState("Dash End"));
    // These bools go into the sprint machine's variables so each dash can set one of them.
    var bools = new[] { "Is Clamber Blocked", "On Conveyor", "High Wall" }.Select(name => new FsmBool { Name = name }).ToList();
    hero.sprintFSM.FsmVariables.BoolVariables.AddRange(bools);
    hero.mantleFSM = Machine("Mantle", new FsmState("Idle"), new FsmState("Mantle"));
    // 0.25 is half the hero's width, so WALL_DISTANCE is measured from the hero's front. For
    // example, a distance of 0.5 puts the face at 0.75.
    float face = 0.25f + distance;
    var ledge = Block(face, -3f, top);
    Console.WriteLine($"ledge face {face:0.00}, top {top:0.00}; hero feet -0.65, pivot 0, head 0.65");

    // Sets the speed and mantle state, sets only the named bool true (none when blocked is null),
    // enters Dashed and runs one machine update so its bump check runs. It then steps one frame,
    // ends the dash in Dash End and lists any toasts.
    void Dash(string what, float speed, string mantle = "Idle", string blocked = null)
    {
        int before = WorldToastManager.Toasts.Count;
        hero.rb2d.linearVelocity = new Vector2(speed, 0f);
        hero.mantleFSM.Fsm.SetState(mantle);
        bools.ForEach(b => b.Value = b.Name == blocked);
        hero.sprintFSM.Fsm.SetState("Dashed");
        hero.sprintFSM.Fsm.Update();
        Time.Step();
        hero.sprintFSM.Fsm.SetState("Dash End");
        Console.WriteLine(what + ":");
        PrintToasts(before);
    }

    Dash("dash at full speed", hero.DASH_SPEED);
    // Starting in Mantle at half dash speed covers a dash that never reached full speed.
    Dash("dash begun in a mantle, short of dash speed", hero.DASH_SPEED / 2, "Mantle");
    // Each blocking bool is tried alone at full speed.
    foreach (var name in bools.Select(b => b.Name))
        Dash($"dash with {name} set", hero.DASH_SPEED, blocked: name);

    int vaulted = WorldToastManager.Toasts.Count;
    // Walks the sprint machine through Dash To Vault into Vault! and raises the hero for one
    // frame, as the vault would. It then puts the hero back and ends the dash.
    hero.sprintFSM.Fsm.SetState("Dashed");
    hero.sprintFSM.Fsm.SetState("Dash To Vault");
    hero.sprintFSM.Fsm.SetState("Vault!");
    hero.transform.position += Vector3.up * VaultLift;
    Time.Step();
    hero.transform.position = default;
    hero.sprintFSM.Fsm.SetState("Dash End");
    Console.WriteLine($"vault lifting the hero {VaultLift}u:");
    PrintToasts(vaulted);

    UnityEngine.Object.Destroy(ledge);
    // Swaps the tall ledge for a platform only 0.3 thick under the same top. For example, with top
    // 1 the platform spans 0.7 to 1.
    Block(face, top - 0.3f, top);
    Dash("dash at the ledge as a 0.3u thick platform", hero.DASH_SPEED);
    return 0;
}

static PlayMakerFSM Machine(string name, params FsmState[] states)
{
    // States are added in the order given.
    var machine = new GameObject(name).AddComponent<PlayMakerFSM>();
    foreach (var state in states)
        machine.Fsm.AddState(state);
    return machine;
}

// Terrain box from the face rightwards 2 units, between bottom and top.
static GameObject Block(float face, float bottom, float top)
{
    // The box is centred at face+1 with width 2, so it spans face to face+2. For example, face
    // 0.75, bottom -3 and top 1 give centre (1.75, -1) and size 2 by 4.
    var block = new GameObject("Terrain") { layer = 8 };
    block.transform.position = new Vector3(face + 1f, (bottom + top) / 2f);
    block.AddComponent<BoxCollider2D>().size = new Vector2(2f, top - bottom);
    return block;
}

static int JumpTiming(int frames)
{
    var hero = Scene("[Jump Timing]\nEnabled = true\n");
    hero.ClearJumpInputState();
    Console.WriteLine($"jump input cleared on frame {Time.frameCount}");
    // Each Time.Step moves to the next frame, so FRAMES is the gap between the clear and the jump.
    // With 0, both share a frame, which JumpTimingDetector shows in green; any other gap is red.
    for (int i = 0; i < frames; i++)
        Time.Step();
    hero.OnShuttleCockJump();
    Console.WriteLine($"shuttlecock jump on frame {Time.frameCount}:");
    PrintToasts();
    return 0;
}

// A down attack in the air; the animation keeps its state for FRAMES frames, then lands.
static int Pogo(int frames)
{
    var hero = Scene("[Pogo Endlag]\nEnabled = true\n");
    var animation = hero.GetComponent<HeroAnimationController>();
    // The hero is made airborne before the down attack, and the same state is asserted each frame
    // after it. An update to the current state does not stop PogoEndlagDetector's count; only the
    // change to grounded does.
    animation.UpdateState(ActorStates.airborne);
    hero.DownAttack();
    Console.WriteLine($"down attack on frame {Time.frameCount}");
    for (int i = 0; i < frames; i++)
    {
        Time.Step();
        animation.UpdateState(ActorStates.airborne);
    }
    animation.UpdateState(ActorStates.grounded);
    Console.WriteLine($"airborne -> grounded on frame {Time.frameCount}:");
    PrintToasts();
    return 0;
}

// Spawns a dummy with the configured key, then lets the dummy and a plain enemy touch the hero.
static int Dummy(string mode)
{
    var hero = Scene($"[Training Dummy]\nContact Damage = {mode}\nSpawn = F5\n");
    // A press counts as down on the frame after SetKey, so one Step lets the plug-in's Update see
    // F5 and spawn the dummy. The key is released after that.
    UnityInput.Current.SetKey(KeyCode.F5, true);
    Time.Step();
    UnityInput.Current.SetKey(KeyCode.F5, false);
    var dummy = UnityEngine.Object.FindAnyObjectByType<TrainingDummyBehaviour>();
    var enemy = new GameObject("Enemy").AddComponent<DamageHero>();
    Console.WriteLine($"Contact Damage = {mode}; hero health {PlayerData.instance.health}");
    // The dummy comes first, then a plain enemy, so the printed health and TakeNoDamage show the
    // configured mode against normal contact damage.
    foreach (var damage in new[] { dummy.GetComponent<DamageHero>(), enemy })
    {
        DamageHero.ToggleDamaged(damage, true);
        Console.WriteLine($"{damage.name} touches the hero: health {PlayerData.instance.health}, TakeNoDamage {hero.takeNoDamage}");
    }
    return 0;
}

// Enemies in each case the tint tells apart; layer 12 is made to ignore Attack.
static int Tint()
{
    Scene("[Unhittable Tint]\nEnabled = true\n");
    // Layer 12 is made to ignore Attack, so the enemy put on layer 12 below cannot be hit.
    Physics2D.IgnoreLayerCollision(12, LayerMask.NameToLayer("Attack"));
    HealthManager Enemy(string name, bool flash = true, int layer = 11)
    {
        var go = new GameObject(name) { layer = layer };
        go.AddComponent<BoxCollider2D>();
        if (flash) go.AddComponent<SpriteFlash>();
        return go.AddComponent<HealthManager>();
    }
    Enemy("hittable");
    Enemy("invincible").IsInvincible = true;
    var shielded = Enemy("invincible from one direction");
    (shielded.IsInvincible, shielded.InvincibleFromDirection) = (true, 1);
    Enemy("on layer 12, which ignores Attack", layer: 12);
    // The SpriteFlash and HealthManager sit on the parent, while the collider and its own
    // Rigidbody2D sit on a child.
    var body = new GameObject("child collider with its own Rigidbody2D");
    body.AddComponent<SpriteFlash>();
    var part = new GameObject("part");
    part.transform.SetParent(body.transform);
    part.AddComponent<BoxCollider2D>();
    part.AddComponent<Rigidbody2D>();
    body.AddComponent<HealthManager>();
    Enemy("invincible without SpriteFlash", flash: false).IsInvincible = true;

    void Print(string when)
    {
        Console.WriteLine(when + ":");
        foreach (var hm in HealthManager.EnumerateActiveEnemies())
            Console.WriteLine(hm.TryGetComponent<SpriteFlash>(out var flash)
                ? $"  {hm.name}: {(flash.ExtraMixAmount > 0f ? $"tinted {flash.ExtraMixColor} x {flash.ExtraMixAmount}" : "not tinted")}"
                : $"  {hm.name}: no SpriteFlash");
    }

    for (int i = 0; i < 3; i++)
        Time.Step();
    Print("after 3 frames");
    // Setting the config value directly toggles the feature between frames, as editing the setting
    // would.
    UnhittableTint.Enabled.Value = false;
    Time.Step();
    Print("feature switched off, 1 frame");
    UnhittableTint.Enabled.Value = true;
    Time.Step();
    Print("switched on again, 1 frame");
    // The last print shows what UnhittableTint.Dispose, run from OnDestroy, leaves on the enemies.
    UnityEngine.Object.Destroy(SpeedrunGymPlugin.Instance.gameObject);
    Print("plug-in destroyed");
    return 0;
}
