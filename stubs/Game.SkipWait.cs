// Stand-in for the game's dialogue, cinematic, message, tween, tk2d and UI types that only the
// dormant skip-wait feature uses: plain declarations with minimal bodies, no game logic.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DialogueBox : MonoBehaviour
{
    public static DialogueBox _instance;
    public bool isDialogueRunning, isBoxOpen, waitingToAdvance;
    public float currentRevealSpeed;
    public IEnumerator RunDialogue() { yield break; }
    public IEnumerator PrintText() { yield break; }
    public IEnumerator LineEndedWait() { yield break; }
    public IEnumerator Close() { yield break; }
    public IEnumerator CloseAndEnd() { yield break; }
    public void ShowShared() { }
    public static void HideInstant() { }
}

public class CinematicPlayer : MonoBehaviour
{
    public enum MovieTrigger { OnStart, Trigger }
    public MovieTrigger playTrigger;
    public bool allowPlay, isWaiting, isWaitingToPlay, videoIsPlaying;
    public GlobalEnums.SkipPromptMode skipMode;
    public TeamCherry.Cinematics.CinematicVideoPlayer cinematicVideoPlayer;
    public Animator actCard;
    public IEnumerator StartVideo() { yield break; }
    public IEnumerator Skip() { yield break; }
    public IEnumerator FinishInGameVideo() { yield break; }
}

public class ScenePreloader : MonoBehaviour
{
    public IEnumerator LoadRoutine() { yield break; }
}

public class UIMsgProxy : MonoBehaviour { }
public class UIMsgBase<T> : UIMsgProxy
{
    public IEnumerator DoMsg() { yield break; }
}
public class PowerUpGetMsg { public enum PowerUps { None } }
public class ToolItemSkill { }
public class ToolCrest { }
public class ToolItem { }
public class ToolItemType { }

public class InvAnimateUpAndDown : MonoBehaviour
{
    public bool readyingAnimUp;
    public void AnimateDown() { }
}

public class iTween : MonoBehaviour
{
    public enum LoopType { none, loop, pingPong }
    public static List<Hashtable> tweens = new();
    public bool isRunning;
    public string type = "", id = "";
    public LoopType loopType;
    public float time;
    // Private timing state that the skip feature reads by reflection.
#pragma warning disable CS0169
    private float runningTime, percentage;
    private bool reverse, physics;
    private System.Action apply;
#pragma warning restore CS0169
    public void TweenStart() { isRunning = true; }
    private void TweenComplete() { isRunning = false; }
}

public static class StaticVariableList
{
    public static void SetValue(string variableName, object value, int sceneTransitionsLimit) { }
}

public static class CheatManager
{
    public static bool IsTextPrintSkipEnabled { get; set; }
}

public class SkippableSequence : MonoBehaviour { public void Skip() { } }
public class ChainSequence
{
    public SkippableSequence CurrentSequence;
    public void Next() => CurrentSequence = null;
}
public class EndingSequence : MonoBehaviour { public ChainSequence chainSequence = new(); }

public class CutsceneHelper : MonoBehaviour
{
    public bool skipped;
    public IEnumerator Skip() { yield break; }
}
public class CreditsHelper : MonoBehaviour { public CutsceneHelper cutSceneHelper; }

public class CameraController { public bool IsBloomForced; }
public class GameCameras : MonoBehaviour
{
    public static GameCameras instance;
    public CameraController cameraController = new();
}

public class UpdateList { public List<object> List = new(); }
public class UpdateBatcher : MonoBehaviour { public UpdateList updates = new(); }

public class JitterSelf : MonoBehaviour
{
    public bool isChangeQueued;
    public double queueEndTime;
    public void BatchedUpdate() { }
}

public static class HeroPerformanceRegion
{
    public static bool IsPerforming;
}

public class BellShrineGateLock : MonoBehaviour
{
    public Coroutine playRoutine;
    public PlayMakerFSM eventFsm;
    public IEnumerator PlayRoutine() { yield break; }
}

public static class ScreenFaderUtils
{
    private static Color colour;
    public static Color GetColour() => colour;
    public static void SetColour(Color value) => colour = value;
    public static void Fade(Color from, Color to, float duration) => colour = from;
}

public class tk2dSpriteAnimationFrame { public bool triggerEvent; }
public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, Once }
    public string name = "";
    public WrapMode wrapMode;
    public tk2dSpriteAnimationFrame[] frames = [];
}
public class tk2dSpriteAnimator : MonoBehaviour
{
    public bool Playing;
    public tk2dSpriteAnimationClip CurrentClip;
    public float clipTime, clipFps;
    /// <summary>
    /// This only advances clipTime, while tk2d's own animator also steps to the frame that time
    /// reaches, applies the clip's wrap mode and fires frame events.
    /// </summary>
    public void UpdateAnimation(float deltaTime) => clipTime += deltaTime * clipFps;
}

namespace TeamCherry.Cinematics
{
    public class CinematicVideoPlayer
    {
        public bool IsLoading { get; set; }
    }

    public class EmbeddedCinematicVideoPlayer : CinematicVideoPlayer
    {
        public bool IsPlaying => !IsLoading;
    }
}

namespace InControl
{
    /// <summary>Stand-in: the namespace the skip feature imports.</summary>
    public enum InputControlType { None }
}
