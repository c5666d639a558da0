// Stand-in for the game's own types that the plug-in reads and patches: hero, animation, health,
// damage, player data and the game manager. Patched methods do only the plain part of their name.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;

public class HeroControllerStates
{
    public bool jumping, onGround, falling, facingRight, attacking;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance => UnsafeInstance ? UnsafeInstance : null;
    public static HeroController UnsafeInstance { get; private set; }

    public float DASH_SPEED = 20f;
    public float JUMP_SPEED = 16f;
    public int ledgeBufferSteps;
    public bool acceptingInput = true;
    public bool takeNoDamage;
    public Rigidbody2D rb2d;
    public HeroControllerStates cState = new();
    public PlayMakerFSM sprintFSM, mantleFSM;
    public bool isSilkRegenBlocked, hasSilkSpoolAppeared;
    public float silkRegenDelayLeft, silkRegenDurationLeft;

    public Bounds Bounds => GetComponent<Collider2D>() is { } box ? box.bounds : new Bounds(transform.position, default);

    private void Awake()
    {
        UnsafeInstance = this;
        rb2d = GetComponent<Rigidbody2D>() ?? gameObject.AddComponent<Rigidbody2D>();
    }

    public bool IsInputBlocked() => !acceptingInput;

    public void SetTakeNoDamage() => takeNoDamage = true;
    public void EndTakeNoDamage() => takeNoDamage = false;

    /// <summary>Plain part: the hero loses health unless TakeNoDamage is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(GameObject go, int damageAmount)
    {
        if (takeNoDamage) return;
        PlayerData.instance.health -= damageAmount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HeroJump(bool setFlags)
    {
        cState.jumping = true;
        cState.onGround = false;
        cState.falling = false;
        rb2d.linearVelocity = new Vector2(rb2d.linearVelocity.x, JUMP_SPEED);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SilkGain(HitInstance hitInstance)
    {
        var pd = PlayerData.instance;
        pd.silk = System.Math.Min(pd.silk + 1, pd.CurrentSilkMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DownAttack() => cState.attacking = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearJumpInputState() => cState.jumping = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShuttleCockJump() => HeroJump(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishedEnteringScene() => acceptingInput = true;

    public void StopRoarLock() { }
    public void StartSilkRegen() { }
    public void DoSilkRegen() { }
}

public class HeroAnimationController : MonoBehaviour
{
    public ActorStates actorState;

    /// <summary>Plain part: the animation state becomes the new state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(ActorStates newState) => actorState = newState;
}

public class PlayerData
{
    public static PlayerData instance = new();
    public int health = 5;
    public int silk;
    public int silkMax = 9;
    public int CurrentSilkMax => silkMax;
}

public enum HitSilkGeneration { Normal, FirstHitOnly, None }

public struct HitInstance
{
    public HitSilkGeneration SilkGeneration;
    public bool IsFirstHit;
}

public class HealthManager : MonoBehaviour
{
    private static readonly List<HealthManager> active = new();
    public bool isDead;
    public bool IsInvincible;
    public int InvincibleFromDirection;

    private void Awake() => active.Add(this);
    private void OnDestroy() => active.Remove(this);

    public static IEnumerable<HealthManager> EnumerateActiveEnemies() =>
        active.Where(hm => hm && hm.gameObject.activeInHierarchy).ToList();
}

public class SpriteFlash : MonoBehaviour
{
    public Color ExtraMixColor = new(1, 1, 1, 1);
    public float ExtraMixAmount;
}

public class DamageHero : MonoBehaviour
{
    public int damageDealt = 1;

    /// <summary>Plain part: an enabled contact lands its damage on the hero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleDamaged(DamageHero damageHero, bool enabled)
    {
        if (enabled) HeroController.instance.TakeDamage(damageHero.gameObject, damageHero.damageDealt);
    }
}

public class SceneLoad
{
    public string TargetSceneName;
}

public class InputHandler
{
    public SkipPromptMode SkipMode;
    public bool skippingCutscene;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance { get; private set; }
    public GameState GameState = GameState.PLAYING;
    public InputHandler inputHandler = new();
    public List<MonoBehaviour> skippables = new();
    public SceneLoad LastSceneLoad;
    public bool IsInSceneTransition;

    private void Awake() => instance = this;

    /// <summary>Plain part: a transition starts a load of the target scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(string sceneName)
    {
        IsInSceneTransition = true;
        LoadScene(sceneName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadScene(string sceneName)
    {
        LastSceneLoad = new SceneLoad { TargetSceneName = sceneName };
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        IsInSceneTransition = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterSkippable(MonoBehaviour skippable) => skippables.Add(skippable);

    public void SkipCutscene() => inputHandler.skippingCutscene = false;
}

namespace GlobalEnums
{
    public enum ActorStates { grounded, idle, running, airborne, wall_sliding, hard_landing, dash_landing, no_input, previous }
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }
    public enum SkipPromptMode { SKIP_PROMPT, SKIP_INSTANT, NOT_SKIPPABLE, NOT_SKIPPABLE_DUE_TO_LOADING }
}
