// Stand-in for the PlayMaker actions the plug-in names. HeroCheckForBumpV2 does the plain part of
// its poll (a forward ray from the hero); all others are plain declarations that only the dormant
// skip-wait feature reads.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Playables;

namespace HutongGames.PlayMaker.Actions
{
    public class HeroCheckForBumpV2 : FsmStateAction
    {
        public FsmBool StoreHitWall = new();
        public float Reach = 0.2f;

        public override void OnUpdate() => DoAction();

        /// <summary>Plain part: a ray forward at the hero's centre stores whether a wall is within reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoAction()
        {
            var hero = HeroController.instance;
            var bounds = hero.Bounds;
            var dir = hero.cState.facingRight ? Vector2.right : Vector2.left;
            var edge = new Vector2(hero.cState.facingRight ? bounds.max.x - 0.1f : bounds.min.x + 0.1f, bounds.center.y);
            StoreHitWall.Value = Physics2D.Raycast(edge, dir, Reach + 0.1f, 256 | 8192);
        }
    }

    public class LoadSceneSingleCustom : FsmStateAction
    {
        public FsmString LevelName = new();
        public override void OnEnter() { }
    }

    public class Wait : FsmStateAction { public FsmFloat time = new(); public float timer, startTime; public bool realTime; }
    public class WaitRandom : FsmStateAction { public float time, timer, startTime; public bool realTime; }
    public class WaitBool : FsmStateAction { public FsmFloat time = new(); public float timer, startTime; public bool realTime; }
    public class SendEventToRegisterDelay : FsmStateAction { public FsmString EventName = new(); public float timer; }
    public class SendEventToRegister : FsmStateAction { public FsmString eventName = new(); }
    public class ActivateGameObjectDelay : FsmStateAction { public float timer; }
    public class TimeLimitCheckV2 : FsmStateAction { public FsmFloat StoredValue = new(); }
    public class FloatTestToBool : FsmStateAction { public bool everyFrame; public FsmFloat float1 = new(), float2 = new(); }
    public class FloatAddV2 : FsmStateAction { public bool everyFrame, perSecond; public FsmFloat floatVariable = new(), add = new(); }
    public class AudioPlayerOneShot : FsmStateAction { public FsmFloat delay = new(); public float timer; }
    public class AudioPlayerOneShotSingle : FsmStateAction { public FsmFloat delay = new(); public float timer; }
    public class StartRoarEmitter : FsmStateAction { public FsmFloat delay = new(); public float timer; public FsmBool stunHero = new(); }
    public class StartRoarEmitterV2 : FsmStateAction { public FsmFloat delay = new(); public float timer; public FsmBool stunHero = new(); }
    public class CameraBlurPlaneFade : FsmStateAction { public FsmFloat Duration = new(); }
    public class PlayTimeline : FsmStateAction { public PlayableDirector timeline; }
    public class ListenForPromptContinue : FsmStateAction { public FsmEvent ContinuePressed; }
    public class NextFrameEvent : FsmStateAction { public FsmEvent sendEvent; }
    public class RunFSMAction : FsmStateAction { public Fsm runFsm; }
    public class FsmTemplate : Object { }
    public class FsmTemplateControl { public FsmTemplate fsmTemplate; }
    public class RunFSM : RunFSMAction { public FsmTemplateControl fsmTemplateControl = new(); }
    public class ListenForMenuActions : FsmStateAction { public FsmEvent cancelPressed; }
    public class CheckHeroPerformanceRegionBase : FsmStateAction
    {
        public float delay;
        public int affectedState;
        public void SendEvents(int state) { }
    }
    public class SpawnSkillGetMsg : FsmStateAction { }
    public class SpawnPowerUpGetMsg : FsmStateAction { }
    public class ListenForAnimationEvent : FsmStateAction { public FsmOwnerDefault Target; }
    public class ListenForCast : FsmStateAction { public FsmEvent wasPressed; }
    public class ListenForJump : FsmStateAction { public FsmEvent wasPressed; }
    public class ListenForAttack : FsmStateAction { public FsmEvent wasPressed; }
    public class Tk2dWatchAnimationEvents : FsmStateAction { public FsmOwnerDefault gameObject; public FsmEvent animationTriggerEvent, animationCompleteEvent; }
    public class Tk2dWatchAnimationEventsV3 : FsmStateAction { public FsmOwnerDefault gameObject; public FsmEvent animationTriggerEvent, animationCompleteEvent; }
    public class Tk2dPlayAnimationWithEvents : FsmStateAction { public FsmOwnerDefault gameObject; public FsmEvent animationTriggerEvent, animationCompleteEvent; }
    public class Tk2dPlayAnimationWithEventsV3 : FsmStateAction { public FsmOwnerDefault gameObject; public FsmEvent animationTriggerEvent, animationCompleteEvent; }
    public class Tk2dPlayAnimationWait : FsmStateAction { public FsmOwnerDefault Target; }
    public class EaseFsmAction : FsmStateAction
    {
        public bool realTime, start, isRunning, finishAction;
        public FsmFloat speed = new(), time = new();
        public float delayTime, runningTime;
    }
    public class AnimatePositionBy : EaseFsmAction { }
    public class iTweenMoveTo : FsmStateAction { public FsmOwnerDefault gameObject; }
    public class iTweenScaleTo : FsmStateAction { public FsmOwnerDefault gameObject; }
    public class FadeAudio : FsmStateAction
    {
        public AudioSource audio;
        public FsmFloat startVolume = new(), endVolume = new(), time = new();
        public float GetVolume() => audio.volume;
        public void SetVolume(float volume) => audio.volume = volume;
    }
    public class DoCameraShakeV4 : FsmStateAction { public float delayLeft; public void DoShake() { } }
    public class AnimatorPlayStateWait : FsmStateAction { public double? resumeTime; public Animator animator; }
    public class CheckYPosition : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public Space space;
        public FsmBool activeBool = new();
        public FsmFloat compareTo = new(), compareToOffset = new(), tolerance = new();
        public FsmEvent lessThan, greaterThan;
    }
    public class DecelerateXY : FsmStateAction { public Rigidbody2D rb2d; public FsmFloat decelerationX = new(), decelerationY = new(); }
    public class AccelerateToY : FsmStateAction { public Rigidbody2D rb2d; public FsmFloat targetSpeed = new(), accelerationFactor = new(); }
    public class SetScale : FsmStateAction { public bool everyFrame; }
    public class SetRotation : FsmStateAction { public bool everyFrame; }
    public class SetVelocity2d : FsmStateAction { public bool everyFrame; }
    public class Tk2dSpriteSetColor : FsmStateAction { public bool everyframe; }
    public class SetFloatValueV2 : FsmStateAction { public bool everyFrame; }
    public class BlockNeedolinTextInState : FsmStateAction { }
    public class ShowCustomNeedolinMsgFromTemplate : FsmStateAction { }
    public class AudioPlayInState : FsmStateAction { }
    public class ObjectJitter : FsmStateAction { }
    public class SetStaticVariableV2 : FsmStateAction { public FsmBool everyFrame = new(); }
    public class GetPosition2D : FsmStateAction { }
    public class Vector2Add : FsmStateAction { }
    public class Vector2Subtract : FsmStateAction { }
    public class SetVector2Value : FsmStateAction { }
    public class FollowTargetPositionV2 : FsmStateAction { }
    public class BoolFlipEveryFrame : FsmStateAction { public bool everyFrame; }
    public class CheckAlertRangeByName : FsmStateAction { }
    public class CheckTrackTriggerCount : FsmStateAction { public bool everyFrame; }
    public class GetHeroCState : FsmStateAction { public bool EveryFrame; }
    public class BoolAllTrue : FsmStateAction { public bool everyFrame; }
    public class ScreenFader : FsmStateAction { public FsmFloat duration = new(); public FsmColor endColour = new(); }
    public class ScreenFaderAlpha : FsmStateAction { public FsmFloat EndAlpha = new(), Duration = new(); }
    public class RunDialogueBase : FsmStateAction { }
    public class SendEventByName : FsmStateAction { public FsmEventTarget eventTarget; public FsmString sendEvent = new(); }
    public class SendEventByNameV2 : FsmStateAction { public FsmEventTarget eventTarget; public FsmString sendEvent = new(); }
    public class CallMethodProper : FsmStateAction { public FsmOwnerDefault gameObject; public FsmString behaviour = new(), methodName = new(); }
}

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
        public double duration, time;
        /// <summary>
        /// Evaluate does nothing here, unlike Unity, where it applies the timeline at its current
        /// time.
        /// </summary>
        public void Evaluate() { }
    }
}
