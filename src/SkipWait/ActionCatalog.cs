/*
 * Turns a PlayMaker state action into a description of what it is waiting for, and supplies a way
 * to step that wait forward. Wait tries action types in turn and builds either a TimedWait (a
 * label, seconds left, and a delegate that advances the action's own clock by a given time) or an
 * EventWait (a callback that fires the event the action would send and reports a SkipResult).
 * SideEffect supplies per-step delegates for actions that have no countdown of their own but still
 * change things while time passes. AddAnimatorClocks adds Animator stepping for objects that
 * entered actions refer to. The reflection helpers share a static field cache and the Tween
 * handles into iTween's private state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace SpeedrunGym.Source.SkipWait;

/// <summary>
/// The playMaker actions behind the watched states. Each of them advances the clock
/// the action itself reads, so a wait plays out exactly as it does during play.
/// </summary>
static partial class ActionCatalog
{
    /// <summary>
    /// Cases are tried top to bottom and the first match wins. A null result means the action is
    /// not treated as a wait: it comes from the PressWait, TweenWait and AnimationEventWait
    /// helpers, or from DelayedEventWait when nothing matches.
    /// </summary>
    internal static StateWait Wait(SkipRequest req, Fsm fsm, FsmStateAction action, string stateName)
    {
        switch (action)
        {
            // Time left is the configured length minus the elapsed timer; for example, time 2 and
            // timer 0.5 leave 1.5 s.
            case Wait wait:
                return new TimedWait(
                    "Wait",
                    wait.time.Value - wait.timer,
                    dt =>
                    {
                        // In real-time mode the action measures elapsed time from startTime, so
                        // moving startTime back by dt counts as dt having passed.
                        if (wait.realTime)
                        {
                            wait.startTime -= dt;
                        }
                        else
                        {
                            wait.timer += dt;
                        }
                    });

            // Here time is a plain float holding the duration already drawn, not an FsmFloat, so
            // it is read without .Value.
            case WaitRandom random:
                return new TimedWait(
                    "WaitRandom",
                    random.time - random.timer,
                    dt =>
                    {
                        if (random.realTime)
                        {
                            random.startTime -= dt;
                        }
                        else
                        {
                            random.timer += dt;
                        }
                    });

            case WaitBool waitBool:
                return new TimedWait(
                    "WaitBool",
                    waitBool.time.Value - waitBool.timer,
                    dt =>
                    {
                        if (waitBool.realTime)
                        {
                            waitBool.startTime -= dt;
                        }
                        else
                        {
                            waitBool.timer += dt;
                        }
                    });

            // These timers count down, so the timer itself is the time left and advancing
            // subtracts from it.
            case SendEventToRegisterDelay delay:
                return new TimedWait(
                    $"send {delay.EventName.Value}",
                    delay.timer,
                    dt => delay.timer -= dt);

            case ActivateGameObjectDelay activate:
                return new TimedWait(
                    "ActivateGameObjectDelay",
                    activate.timer,
                    dt => activate.timer -= dt);

            // StoredValue holds a deadline on the Time.time scale, so time left is deadline minus
            // now; for example, 12.0 minus 10.5 leaves 1.5 s. Advancing pulls the deadline
            // earlier.
            case TimeLimitCheckV2 limitV2:
                return new TimedWait(
                    "time limit",
                    limitV2.StoredValue.Value - Time.time,
                    dt => limitV2.StoredValue.Value -= dt);

            // This only counts as a gauge when the test runs every frame and a per-second
            // FloatAddV2 in the same state feeds float1. For example, float1 at 3 rising toward 10
            // at 2 per second gives 3.5 s, and each step adds rate times dt directly.
            case FloatTestToBool floatGauge when floatGauge.everyFrame
                                                && Counter(floatGauge) is { } counter:
                return new TimedWait(
                    $"{floatGauge.float1.Name} up to {floatGauge.float2.Value}",
                    (floatGauge.float2.Value - floatGauge.float1.Value) / counter.add.Value,
                    dt => floatGauge.float1.Value += counter.add.Value * dt);

            case AudioPlayerOneShotSingle clipOnce:
                return new TimedWait("audio", clipOnce.delay.Value - clipOnce.timer,
                    dt => clipOnce.timer += dt);
            case AudioPlayerOneShot clips:
                return new TimedWait("audio", clips.delay.Value - clips.timer, dt => clips.timer += dt);

            case StartRoarEmitter roar:
                return new TimedWait("roar", roar.delay.Value - roar.timer, dt => roar.timer += dt);
            case StartRoarEmitterV2 roarV2:
                return new TimedWait("roar", roarV2.delay.Value - roarV2.timer, dt => roarV2.timer += dt);

            // The advance delegate is empty. The time left is read from the state's own clock,
            // which this delegate does not move.
            case CameraBlurPlaneFade blurFade:
                return new TimedWait("blur fade", blurFade.Duration.Value - blurFade.State.StateTime,
                    _ => { });

            // Timeline times are doubles. After time is set, Evaluate applies the new position at
            // once instead of waiting for the director's next update.
            case PlayTimeline playTimeline:
                return new TimedWait(
                    $"timeline {playTimeline.timeline.name}",
                    (float)(playTimeline.timeline.duration - playTimeline.timeline.time),
                    dt =>
                    {
                        playTimeline.timeline.time += dt;
                        playTimeline.timeline.Evaluate();
                    });

            // The active state is captured before the event fires, so the log can show where the
            // transition went.
            case ListenForPromptContinue prompt:
                return new EventWait("prompt", () =>
                {
                    var before = fsm.ActiveState;
                    fsm.Event(prompt.ContinuePressed);
                    req.Log.Line($"{stateName}: continued prompt{FsmStepper.Transition(fsm, before)}");
                    return SkipResult.Done;
                });

            case NextFrameEvent nextFrame:
                return new EventWait("next frame", () =>
                {
                    var before = fsm.ActiveState;
                    // Finish is called before the event fires, so the action is already marked
                    // finished when the transition happens.
                    nextFrame.Finish();
                    fsm.Event(nextFrame.sendEvent);
                    req.Log.Line($"{stateName}: skipped a frame{FsmStepper.Transition(fsm, before)}");
                    return SkipResult.Done;
                });

            // The property pattern only matches when runFsm is set. A RunFSMAction with no sub FSM
            // falls through to later cases.
            case RunFSMAction { runFsm: { } sub }:
                return SubFsmWait(req, fsm, sub, stateName);

            case ListenForMenuActions menu:
                return PressWait(req, fsm, stateName, "menu cancel", menu.cancelPressed);

            // This only matches while a delay remains. When a step takes the delay to zero or
            // below, the delegate sends the events itself, as the action would on expiry.
            case CheckHeroPerformanceRegionBase performance when performance.delay > 0f:
                return new TimedWait("performance reaction", performance.delay, dt =>
                {
                    performance.delay -= dt;
                    if (performance.delay <= 0f)
                    {
                        performance.SendEvents(performance.affectedState);
                    }
                });

            case SpawnSkillGetMsg:
            case SpawnPowerUpGetMsg:
                // Nothing is reported when SkipUIMsg finds no message to dismiss, so the caller
                // can tell that no skip happened.
                return new EventWait("message", () => req.SkipUIMsg()
                    ? SkipResult.Done : SkipResult.Nothing);

            case ListenForAnimationEvent listenEvent:
                // This listens on a Mecanim Animator, not a tk2d sprite animator, so it goes
                // through AnimationEventWait.
                return AnimationEventWait(fsm.GetOwnerDefaultTarget(listenEvent.Target));

            case ListenForCast cast:
                return PressWait(req, fsm, stateName, "cast", cast.wasPressed);
            case ListenForJump jump:
                return PressWait(req, fsm, stateName, "jump", jump.wasPressed);
            case ListenForAttack attack:
                return PressWait(req, fsm, stateName, "attack", attack.wasPressed);

            case Tk2dWatchAnimationEvents watchAnimation:
                // The last argument asks for a wait that lasts to the clip's end whenever the
                // action has a completion event to send.
                return AnimationWait(
                    fsm,
                    watchAnimation.gameObject,
                    watchAnimation.animationTriggerEvent,
                    watchAnimation.animationCompleteEvent != null);
            case Tk2dWatchAnimationEventsV3 watchAnimationV3:
                return AnimationWait(
                    fsm,
                    watchAnimationV3.gameObject,
                    watchAnimationV3.animationTriggerEvent,
                    watchAnimationV3.animationCompleteEvent != null);
            case Tk2dPlayAnimationWithEvents playAnimation:
                return AnimationWait(
                    fsm,
                    playAnimation.gameObject,
                    playAnimation.animationTriggerEvent,
                    playAnimation.animationCompleteEvent != null);
            case Tk2dPlayAnimationWithEventsV3 playAnimationV3:
                return AnimationWait(
                    fsm,
                    playAnimationV3.gameObject,
                    playAnimationV3.animationTriggerEvent,
                    playAnimationV3.animationCompleteEvent != null);
            case Tk2dPlayAnimationWait playAnimationWait:
                // There is no trigger event here, so the wait always runs to the end of a
                // play-once clip.
                return AnimationWait(
                    fsm,
                    playAnimationWait.Target,
                    null,
                    true);

            case AnimatePositionBy move:
                return AnimatePositionByWait(move);
            case EaseFsmAction ease:
                return EaseWait(ease);
            case iTweenMoveTo moveTo:
                return TweenWait(fsm, moveTo.gameObject, "move");
            case iTweenScaleTo scaleTo:
                return TweenWait(fsm, scaleTo.gameObject, "scale");
            case FadeAudio fade:
                return FadeAudioWait(fade);
            case DoCameraShakeV4 shake:
                return new TimedWait("camera shake", shake.delayLeft, dt =>
                {
                    // The positive check means the shake fires only on the step that takes
                    // delayLeft across zero. Later steps leave it alone.
                    if (shake.delayLeft > 0f && (shake.delayLeft -= dt) <= 0f)
                    {
                        shake.DoShake();
                    }
                });
            case AnimatorPlayStateWait animatorState:
                return AnimatorStateWait(animatorState);
            case CheckYPosition height:
                return HeightWait(fsm, height);

            default:
                // Falls back to finding a DelayedEvent field by reflection. The result is null
                // when the action has none.
                return DelayedEventWait(action);
        }
    }

    /// <summary>
    /// The frame-by-frame part of an action the time clock never sees.
    /// </summary>
    internal static Action<float> SideEffect(FsmStateAction action) => action switch
    {
        DecelerateXY decelerate => dt => Decelerate(decelerate, dt),
        AccelerateToY accelerate => dt => Accelerate(accelerate, dt),
        SetScale { everyFrame: true }
            or SetRotation { everyFrame: true }
            or SetVelocity2d { everyFrame: true }
            or Tk2dSpriteSetColor { everyframe: true }
            or SetFloatValueV2 { everyFrame: true }
            or BlockNeedolinTextInState
            or ShowCustomNeedolinMsgFromTemplate
            or AudioPlayInState
            or ObjectJitter
            => _ => { },
        SetStaticVariableV2 { everyFrame.Value: true }
            => _ => { },
        GetPosition2D or Vector2Add or Vector2Subtract or SetVector2Value or FollowTargetPositionV2
            => _ => { },
        BoolFlipEveryFrame { everyFrame: true }
            => _ => { },
        CheckHeroPerformanceRegionBase or CheckAlertRangeByName
            => _ => { },
        CheckTrackTriggerCount { everyFrame: true }
            => _ => { },
        GetHeroCState { EveryFrame: true }
            => _ => { },
        BoolAllTrue { everyFrame: true }
            => _ => { },
        FloatAddV2 { everyFrame: true, perSecond: true }
            => _ => { },
        ScreenFader fader => dt => AdvanceScreenFade(
            fader.State.StateTime, dt, fader.duration.Value, fader.endColour.Value),
        ScreenFaderAlpha fader => dt =>
        {
            // ScreenFaderAlpha only has a target alpha, so its target is the current colour with
            // the alpha replaced, leaving RGB unchanged.
            var colour = ScreenFaderUtils.GetColour();
            colour.a = fader.EndAlpha.Value;
            AdvanceScreenFade(fader.State.StateTime, dt, fader.Duration.Value, colour);
        },
        _ => null
    };

    /// <summary>
    /// Picks the first every-frame, per-second FloatAddV2 in the same state that writes the
    /// variable float1 refers to, matching by variable name. Null disables the gauge case above.
    /// </summary>
    private static FloatAddV2 Counter(FloatTestToBool test) =>
        test.State.Actions.OfType<FloatAddV2>()
            .FirstOrDefault(a => a is { everyFrame: true, perSecond: true }
                                 && a.floatVariable.Name == test.float1.Name);

    private static StateWait SubFsmWait(SkipRequest req, Fsm fsm, Fsm sub, string stateName) =>
        new EventWait($"sub fsm {sub.Name}", () =>
        {
            var before = fsm.ActiveState;
            // Chain steps the sub FSM until it reports Finished. A Break from it is passed
            // straight up without touching the parent.
            if (FsmStepper.Chain(req, sub, $"{stateName}: running sub fsm {FsmStepper.Name(sub)}", () => sub.Finished)
                == SkipResult.Break)
            {
                return SkipResult.Break;
            }

            // Chaining stopped without finishing the sub FSM, so the parent is left alone and the
            // skip is refused.
            if (!sub.Finished)
            {
                return SkipResult.Refused;
            }

            // One parent update lets the state holding the RunFSMAction act on the finished sub
            // FSM before the transition is logged.
            fsm.Update();
            req.Log.Line($"{stateName}: sub fsm finished{FsmStepper.Transition(fsm, before)}");
            return SkipResult.Done;
        });

    /// <summary>
    /// A state that waits for the player to press a button. <paramref name="wasPressed" />
    /// is the event the action would fire itself, so skipping it is pressing the button.
    /// Only states that are plain button prompts pass.
    /// </summary>
    private static StateWait PressWait(
        SkipRequest req,
        Fsm fsm,
        string stateName,
        string button,
        FsmEvent wasPressed
    )
    {
        // No event to fire, or a state that listens for more than one button, yields null, so Wait
        // treats the action as no wait.
        if (wasPressed == null || !IsButtonPrompt(fsm.ActiveState))
        {
            return null;
        }

        return new EventWait($"{button} press", () =>
        {
            var before = fsm.ActiveState;
            fsm.Event(wasPressed);
            req.Log.Line($"{stateName}: pressed {button}{FsmStepper.Transition(fsm, before)}");
            return SkipResult.Done;
        });
    }

    /// <summary>
    /// Whether a state waits for a single button: its enabled, listening ListenFor actions
    /// fire exactly one named event between them.
    /// </summary>
    internal static bool IsButtonPrompt(FsmState state) => state != null
        && state.Actions
            .Where(a => a.Enabled && a.GetType().Name.StartsWith("ListenFor") && IsListening(a))
            .SelectMany(a => FieldsOfType(a.GetType(), typeof(FsmEvent)).Select(f => (FsmEvent)f.GetValue(a)))
            .Where(e => !string.IsNullOrEmpty(e?.Name))
            .Distinct().Count() == 1;

    /// <summary>
    /// Every non-null DelayedEvent field is gathered. SingleOrDefault returns null for none and
    /// throws for more than one, so actions with one pending delayed event are the ones that get a
    /// wait.
    /// </summary>
    private static TimedWait DelayedEventWait(FsmStateAction action)
    {
        var delayed = FieldsOfType(action.GetType(), typeof(DelayedEvent))
            .Select(f => (DelayedEvent)f.GetValue(action)).SingleOrDefault(e => e != null);
        if (delayed == null)
        {
            return null;
        }

        // A finished delayed event reports zero time left. The advance delegate is empty because
        // the DelayedEvent's own timer is not stepped here.
        return new TimedWait(
            $"{action.GetType().Name} {delayed.FsmEvent?.Name}",
            delayed.Finished ? 0f : delayed.Timer,
            _ => { });
    }

    /// <summary>
    /// The animator clips an entered state starts. Animators do not run with the clock,
    /// and an action that waits for an animation event is satisfied by one that plays out.
    /// </summary>
    internal static void AddAnimatorClocks(
        Fsm fsm, IEnumerable<FsmStateAction> entered, List<StateWait> waits, List<Action<float>> sideEffects)
    {
        // Gathers the objects that entered actions reference through FsmGameObject and
        // FsmOwnerDefault fields, and keeps their active Animators. Distinct ensures each animator
        // is stepped once per advance even when several actions point at it.
        var clock = entered
            .SelectMany(a => ReferencedObjects(fsm, a))
            .Where(go => go != null)
            .Select(go => go.GetComponent<Animator>())
            .Where(a => a != null && a.isActiveAndEnabled)
            .Distinct();

        foreach (var animator in clock)
        {
            var next = NextAnimationEvent(animator, out var eventName);
            // With no upcoming event (looping clip, no clip, or no event ahead), the animator
            // still runs with the clock as a side effect but sets no deadline.
            if (float.IsPositiveInfinity(next))
            {
                sideEffects.Add(dt => animator.Update(dt));
            }
            else
            {
                waits.Add(new TimedWait(
                    $"{animator.name} animation event {eventName}",
                    next,
                    dt => animator.Update(dt)));
            }
        }
    }

    private static TimedWait AnimationEventWait(GameObject target)
    {
        // Unity's bool conversion also treats a destroyed object as missing.
        var animator = target ? target.GetComponent<Animator>() : null;
        if (animator == null || !animator.isActiveAndEnabled)
        {
            return null;
        }

        // A zero-length update evaluates the animator without moving time, so the clip and state
        // info read next are current.
        animator.Update(0f);
        var next = NextAnimationEvent(animator, out var eventName);
        return float.IsPositiveInfinity(next)
            ? null
            : new TimedWait($"{animator.name} animation event {eventName}", next, _ => { });
    }

    /// <summary>
    /// Only layer 0 is read. Clip time is normalizedTime times clip length, and the gap to the next
    /// event is scaled from clip length to state length to allow for playback speed. For example, a
    /// 2 s clip at normalizedTime 0.25 is at 0.5 s; an event at 1.5 s is 1.0 clip-second away,
    /// which becomes 2.0 s if state.length is 4.
    /// </summary>
    private static float NextAnimationEvent(Animator animator, out string eventName)
    {
        eventName = null;

        var clips = animator.GetCurrentAnimatorClipInfo(0);
        if (clips.Length == 0 || clips[0].clip.isLooping)
        {
            return float.PositiveInfinity;
        }

        var clip = clips[0].clip;
        var state = animator.GetCurrentAnimatorStateInfo(0);
        var time = state.normalizedTime * clip.length;

        // Only events strictly after the current time count, so an event exactly at the current
        // time is not returned again.
        var next = clip.events.Where(e => e.time > time).OrderBy(e => e.time).FirstOrDefault();
        if (next == null)
        {
            return float.PositiveInfinity;
        }

        eventName = next.functionName;
        return (next.time - time) / clip.length * state.length;
    }

    private static TimedWait AnimatorStateWait(AnimatorPlayStateWait wait)
    {
        // No resume time yet means the action has not started its wait, so it is reported as a
        // zero-length wait.
        if (wait.resumeTime is not { } resume)
        {
            return new TimedWait("AnimatorPlayStateWait starting", 0f, _ => { });
        }

        // resumeTime is a timestamp on Time.timeAsDouble, so advancing moves it earlier by dt.
        return new TimedWait(
            $"{wait.animator.name} state",
            (float)(resume - Time.timeAsDouble),
            dt => wait.resumeTime = wait.resumeTime - dt);
    }

    private static StateWait TweenWait(Fsm fsm, FsmOwnerDefault gameObject, string type)
    {
        var go = fsm.GetOwnerDefaultTarget(gameObject);
        if (!go)
        {
            return null;
        }

        // The last running tween of the requested type wins if there are several.
        iTween tween = null;
        foreach (var component in go.GetComponents<iTween>())
        {
            if (component.isRunning && component.type == type)
            {
                tween = component;
            }
        }

        // When nothing is running yet, a component registered in iTween.tweens with this type is
        // started through its private TweenStart, so it can be stepped right away.
        if (tween == null)
        {
            foreach (var component in go.GetComponents<iTween>())
            {
                if (component.isRunning || !iTween.tweens.Any(a =>
                        (string)a["id"] == component.id && (string)a["type"] == type))
                {
                    continue;
                }

                Tween.TweenStart.Invoke(component, null);
                tween = component;
                break;
            }
        }

        // Physics-driven, looping and reversing tweens are refused. Only a single forward run has
        // a time left that can be stepped to.
        if (tween == null
            || (bool)Tween.Physics.GetValue(tween)
            || tween.loopType != iTween.LoopType.none
            || (bool)Tween.Reverse.GetValue(tween))
        {
            return null;
        }

        // Time left is the tween length minus its private running time, clamped at zero.
        return new TimedWait($"iTween {go.name}", Mathf.Max(0f, tween.time - (float)Tween.RunningTime.GetValue(tween)), dt =>
        {
            if (!tween.isRunning)
            {
                return;
            }

            // This replays iTween's own update: running time and percentage move together. For
            // example, time 1.2 with running time 0.9 and dt 0.5 gives 1.4/1.2 ≈ 1.17, which
            // completes the tween; a zero-length tween counts as complete.
            var runningTime = (float)Tween.RunningTime.GetValue(tween) + dt;
            Tween.RunningTime.SetValue(tween, runningTime);
            var percentage = tween.time > 0f ? runningTime / tween.time : 1f;
            Tween.Percentage.SetValue(tween, percentage);
            if (percentage >= 1f)
            {
                Tween.TweenComplete.Invoke(tween, null);
            }
            else if (Tween.Apply.GetValue(tween) is Delegate apply)
            {
                apply.DynamicInvoke();
            }
        });
    }

    /// <summary>
    /// Names where a delayed event will be sent for the log. Anything other than an FsmEventTarget,
    /// including null, reads as "self".
    /// </summary>
    internal static string DescribeTarget(DelayedEvent delayed)
    {
        switch (delayed.eventTarget)
        {
            case FsmEventTarget target:
                switch (target.target)
                {
                    case FsmEventTarget.EventTarget.GameObject:
                    case FsmEventTarget.EventTarget.GameObjectFSM:
                        // Object targets are resolved through the delayed event's own FSM, so an
                        // owner default names the FSM's owner.
                        var go = delayed.fsm.GetOwnerDefaultTarget(target.gameObject);
                        return go ? go.name : "nothing";
                    case FsmEventTarget.EventTarget.FSMComponent:
                        return target.fsmComponent ? FsmStepper.Name(target.fsmComponent) : "nothing";
                    default:
                        return target.target.ToString();
                }
            default:
                return "self";
        }
    }

    private static TimedWait EaseWait(EaseFsmAction ease)
    {
        // Real-time eases are reported with infinite time left and never stepped.
        var name = ease.GetType().Name;
        if (ease.realTime)
        {
            return new TimedWait($"{name} in real time", float.PositiveInfinity, _ => { });
        }

        // A missing speed counts as 1. The start delay only counts while the ease is still
        // pending.
        var rate = ease.speed.IsNone ? 1f : ease.speed.Value;
        var delay = ease.start && !ease.isRunning ? Mathf.Max(0f, ease.delayTime) : 0f;
        // For example, a 0.5 s delay, time 2, running time 0 and rate 2 give 0.5 + 2/2 = 1.5 s. An
        // ease whose finishAction is set reports zero.
        return new TimedWait(name, ease.finishAction ? 0f : delay + (ease.time.Value - ease.runningTime) / rate, dt =>
        {
            if (ease.start && !ease.isRunning)
            {
                ease.delayTime -= dt;
                if (ease.delayTime >= 0f)
                {
                    return;
                }

                // The part of dt that goes past the delay carries into the run. A delayTime of 0.2
                // with dt 0.5 leaves 0.3 s of running.
                dt = -ease.delayTime;
                ease.isRunning = true;
                ease.start = false;
            }

            if (ease.isRunning)
            {
                // Running time advances in ease time, scaled by rate, matching the division by
                // rate in the time left.
                ease.runningTime += dt * rate;
            }
        });
    }

    private static TimedWait AnimatePositionByWait(AnimatePositionBy move)
    {
        // The ease wait supplies both the time left and the timer advance. OnUpdate then applies
        // the new running time to the position.
        var ease = EaseWait(move);
        return new TimedWait(ease.Name, ease.Remaining, dt =>
        {
            ease.Advance(dt);
            move.OnUpdate();
        });
    }

    private static TimedWait FadeAudioWait(FadeAudio fade)
    {
        // Without an audio source there is no volume to read, so the wait is infinite.
        if (!fade.audio)
        {
            return new TimedWait("FadeAudio without audio", float.PositiveInfinity, _ => { });
        }

        // Time left is the share of the volume span still to go, times the total time. For
        // example, a fade from 1 to 0 over 2 s, now at volume 0.6, has 1.2 s left. A near-zero
        // span reports zero.
        var span = fade.endVolume.Value - fade.startVolume.Value;
        var remaining = Mathf.Approximately(span, 0f)
            ? 0f
            : (fade.endVolume.Value - fade.GetVolume()) / span * fade.time.Value;
        // Each step moves the volume linearly by span times dt over time.
        return new TimedWait("FadeAudio", remaining, dt => fade.SetVolume(fade.GetVolume() + span * dt / fade.time.Value));
    }

    private static TimedWait HeightWait(Fsm fsm, CheckYPosition check)
    {
        var obj = fsm.GetOwnerDefaultTarget(check.gameObject);
        var target = (obj ? obj.name : "nothing") + " reaching y";
        var body = obj ? obj.GetComponent<Rigidbody2D>() : null;
        // A missing object or Rigidbody2D, a local-space check, or a check switched off by
        // activeBool gives an infinite wait.
        if (!obj || !body || check.space != Space.World
                    || (!check.activeBool.IsNone && !check.activeBool.Value))
        {
            return new TimedWait(target, float.PositiveInfinity, _ => { });
        }

        // The target height is compareTo plus its offset. Distance is signed, positive when the
        // target is above.
        var distance = check.compareTo.Value + check.compareToOffset.Value - obj.transform.position.y;
        var velocity = body.linearVelocity.y;
        // Falling can only set off lessThan and rising only greaterThan, so the event for the
        // direction of travel must exist.
        var reached = velocity < 0f ? check.lessThan : check.greaterThan;
        // The wait is finite only when moving toward the target, and velocity is assumed constant.
        // For example, a target at 5, y at 2, vy 4 and tolerance 0.2 give (3 − 0.2)/4 = 0.7 s.
        var remaining = distance * velocity > 0f && reached != null
            ? Mathf.Max(0f, (Mathf.Abs(distance) - check.tolerance.Value) / Mathf.Abs(velocity))
            : float.PositiveInfinity;
        // Stepping moves the transform by the body's velocity without changing that velocity.
        return new TimedWait(target, remaining, dt => obj.transform.position += (Vector3)(body.linearVelocity * dt));
    }

    private static TimedWait AnimationWait(
        Fsm fsm, FsmOwnerDefault target, FsmEvent triggerEvent, bool untilEnd)
    {
        // A missing object, missing tk2d animator or stopped animation gives an infinite wait.
        var animator = fsm.GetOwnerDefaultTarget(target)?.GetComponent<tk2dSpriteAnimator>();
        if (!animator || !animator.Playing)
        {
            return new TimedWait("stopped animation", float.PositiveInfinity, _ => { });
        }

        var clip = animator.CurrentClip;
        // The whole-frame part of clipTime is the frame currently shown.
        var frame = (int)animator.clipTime;
        int? end = triggerEvent != null ? NextTriggerFrame(clip, frame) : null;
        // With no trigger frame ahead, a play-once clip can still end the wait at its last frame
        // if the caller waits until the end. Looping clips stay infinite.
        if (end == null && untilEnd && clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once)
        {
            end = clip.frames.Length;
        }

        // For example, clipTime 2.5, a trigger on frame 4 and 10 fps give (4 − 2.5)/10 = 0.15 s.
        var remaining = end == null ? float.PositiveInfinity : (end.Value - animator.clipTime) / animator.clipFps;
        return new TimedWait($"animation {clip.name}", remaining, dt => animator.UpdateAnimation(dt));
    }

    private static int? NextTriggerFrame(tk2dSpriteAnimationClip clip, int current)
    {
        // The search starts after the current frame, so a trigger on the frame already shown does
        // not count.
        for (int index = current + 1; index < clip.frames.Length; index++)
        {
            if (clip.frames[index].triggerEvent)
            {
                return index;
            }
        }

        return null;
    }

    private static void Decelerate(DecelerateXY decelerate, float dt)
    {
        if (!decelerate.rb2d)
        {
            return;
        }

        // The factor applies once per physics frame, so `dt` covers
        // `dt / fixedDeltaTime` of them in one step.
        var across = dt / Time.fixedDeltaTime;
        var velocity = decelerate.rb2d.linearVelocity;
        // An axis whose deceleration is None keeps its velocity. For example, a factor of 0.9 over
        // dt 0.04 with fixedDeltaTime 0.02 multiplies by 0.9² = 0.81.
        if (!decelerate.decelerationX.IsNone)
        {
            velocity.x *= Mathf.Pow(decelerate.decelerationX.Value, across);
        }

        if (!decelerate.decelerationY.IsNone)
        {
            velocity.y *= Mathf.Pow(decelerate.decelerationY.Value, across);
        }

        decelerate.rb2d.linearVelocity = velocity;
    }

    private static void Accelerate(AccelerateToY accelerate, float dt)
    {
        // The target is approached by a fixed step per physics frame and never passed;
        // `dt / fixedDeltaTime` frames are taken in one move.
        if (!accelerate.rb2d)
        {
            return;
        }

        // For example, factor 1, dt 0.05 and fixedDeltaTime 0.02 move velocity.y up to 2.5 toward
        // the target in one call.
        var across = dt / Time.fixedDeltaTime;
        var velocity = accelerate.rb2d.linearVelocity;
        velocity.y = Mathf.MoveTowards(
            velocity.y, accelerate.targetSpeed.Value, accelerate.accelerationFactor.Value * across);
        accelerate.rb2d.linearVelocity = velocity;
    }

    /// <summary>
    /// One fader's lerp, toward a caller-held target. Each carries its own target: ScreenFader takes
    /// endColour, ScreenFaderAlpha a colour whose alpha is its EndAlpha.
    /// </summary>
    private static void AdvanceScreenFade(float now, float dt, float duration, Color target)
    {
        // now is the fader state's own time, which this does not advance. A fade already past its
        // duration is left alone.
        if (now >= duration)
        {
            return;
        }

        // A step that reaches the end sets the final colour outright, so no partial lerp is left
        // over.
        if (now + dt >= duration)
        {
            ScreenFaderUtils.SetColour(target);
            return;
        }

        // Moves the fraction of the way that dt covers of the time left, then restarts the fader
        // for the rest. For example, now 0.2, duration 1 and dt 0.2 go a quarter of the way and
        // leave 0.6 s.
        ScreenFaderUtils.Fade(
            Color.Lerp(ScreenFaderUtils.GetColour(), target, dt / (duration - now)),
            target,
            duration - now - dt);
    }

    private static IEnumerable<GameObject> ReferencedObjects(Fsm fsm, FsmStateAction action)
    {
        // Object fields are read directly, and owner-default fields are resolved through the FSM.
        // Unset ones drop out.
        return FieldsOfType(action.GetType(), typeof(FsmGameObject))
            .Select(f => ((FsmGameObject)f.GetValue(action))?.Value)
            .Concat(FieldsOfType(action.GetType(), typeof(FsmOwnerDefault))
                .Select(f => fsm.GetOwnerDefaultTarget((FsmOwnerDefault)f.GetValue(action))))
            .Where(go => go != null);
    }

    /// <summary>
    /// Keyed by action type and field type, and filled on first request for each pair.
    /// </summary>
    private static readonly Dictionary<(Type, Type), FieldInfo[]> fieldsByType = new();

    /// <summary>
    /// The fields of a type that hold values of a given type, cached per pair.
    /// </summary>
    private static FieldInfo[] FieldsOfType(Type type, Type fieldType)
    {
        if (!fieldsByType.TryGetValue((type, fieldType), out var fields))
        {
            // Matches by exact field type, so fields declared as a subclass of fieldType are not
            // included.
            fieldsByType[(type, fieldType)] = fields = type
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.FieldType == fieldType)
                .ToArray();
        }

        return fields;
    }

    /// <summary>
    /// iTween's private timing state. Stepping moveTo/scaleTo means replaying its
    /// own update, so iTween's timer goes with the clock rather than beside it.
    /// </summary>
    private static class Tween
    {
        private const BindingFlags Flags = BindingFlags.Instance
                                           | BindingFlags.NonPublic
                                           | BindingFlags.Public;
        /// <summary>
        /// These are resolved once, when the class is first used. A member iTween lacks throws
        /// during that set-up, which shows up as a TypeInitializationException at first use instead
        /// of a null later.
        /// </summary>
        internal static readonly FieldInfo RunningTime = Field("runningTime");
        internal static readonly FieldInfo Percentage = Field("percentage");
        internal static readonly FieldInfo Reverse = Field("reverse");
        internal static readonly FieldInfo Physics = Field("physics");
        internal static readonly FieldInfo Apply = Field("apply");
        internal static readonly MethodInfo TweenStart = Method("TweenStart");
        internal static readonly MethodInfo TweenComplete = Method("TweenComplete");

        private static FieldInfo Field(string name) =>
            typeof(iTween).GetField(name, Flags) ?? throw new MissingFieldException(nameof(iTween), name);

        private static MethodInfo Method(string name) =>
            typeof(iTween).GetMethod(name, Flags) ?? throw new MissingMethodException(nameof(iTween), name);
    }
}
