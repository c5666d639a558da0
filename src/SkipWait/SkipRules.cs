/*
 * Decides which PlayMaker state machines a skip may step and when stepping should stop. Skippable
 * accepts a machine if any of seven tests holds. Some tests are fixed lists: an object-name prefix
 * with an FSM name, sometimes with listed active states or a run template. Others look at live
 * behaviour: holding the hero, a conversation, a button prompt, a performance audience or a
 * stunning roar. SkipUntil tests the same predicates in the same order, and the first match picks
 * the stop condition. The roar helpers find a lock on the hero and the machines able to release
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using FsmState = HutongGames.PlayMaker.FsmState;
using SkipFunc = System.Func<bool>;
using StringMatch = System.ValueTuple<string, string>;

namespace SpeedrunGym.Source.SkipWait;

internal static class SkipRules
{
    private const string RoarExit = "ROAR EXIT";

    /// <summary>
    /// Each entry is an object-name prefix and an FSM name; ("door_", "Wake Up") matches a "Wake
    /// Up" FSM on any object whose name starts with "door_".
    /// </summary>
    private static readonly StringMatch[] skippableFsms =
    {
        ("Weakness Scene", "Control"),
        ("Churchkeeper Intro Scene", "Control"),
        ("Silk Heart", "Control"),
        ("door_", "Wake Up"),
        ("door_", "Travel Control"),
        ("memory_orb", "Control"),
        ("Memory Control", "Memory Control"),
        ("Silk Heart Memory Return", "Silk Heart Memory Return"),
        ("Bone Beast Corpse", "Death"),
        ("Lace NPC Citadel Meet", "Control"),
        ("Boss Scene", "Sequence"),
        ("Intro Sequence", "First Challenge"),
        ("Death Sequence", "Control"),
        ("Mapper NPC", "Ring Shout"),
        ("Heart Container UI", "Heart Container UI"),
    };

    /// <summary>
    /// These match only while the FSM is active and its active state is one of those listed.
    /// </summary>
    private static readonly (string name, string fsm, string[] states)[] skippableStates =
    {
        ("Silk Boss", "Phase Control", new[] { "Stagger Hit", "Stagger Fall", "Stagger Pause", "BG Break Sequence", "Rubble M", "Rubble Sides" }),
        ("Silk Boss", "Control", new[] { "Move Stop", "Move Stopped", "Rerise Pos", "Rerise Up", "Rerise Roar Antic", "Bound 2", "Unbound 2" }),
        ("Heart Piece", "Heart Container Control", new[] { "Get", "Get And Shift Up" }),
    };

    private static readonly StringMatch[] skippableWhileHeroHeld =
    {
        ("Bone Beast NPC", "Interaction"),
    };

    private static readonly string[] skippableTemplates =
    {
        "heart_death_outro",
    };

    private static readonly string[] fastTravelCutscenes =
    {
        "Cinematic_Stag_travel",
    };

    internal static IEnumerable<PlayMakerFSM> Skippable(IEnumerable<PlayMakerFSM> fsms) => fsms.Where(fsm =>
        IsSkippableThroughout(fsm)
        || IsInSkippableState(fsm)
        || IsRunningSkippableTemplate(fsm)
        || IsHoldingHero(fsm)
        || IsConversation(fsm)
        || IsHeldPrompt(fsm)
        || IsStunningRoar(fsm));

    private static bool IsRunningSkippableTemplate(PlayMakerFSM fsm)
    {
        // Only the active state's RunFSM actions count; a null active state yields null, which the
        // == true comparison turns into false.
        return fsm.Fsm.ActiveState?.Actions.OfType<RunFSM>().Any(r =>
            r.fsmTemplateControl.fsmTemplate is { } template && skippableTemplates.Contains(template.name)) == true;
    }

    private static bool IsHoldingHero(PlayMakerFSM fsm)
    {
        return IsHeroHeld()
            && skippableWhileHeroHeld.Any(s => fsm.FsmName == s.Item2 && fsm.gameObject.name.StartsWith(s.Item1));
    }

    private static bool IsHeroHeld() => !HeroController.instance.acceptingInput || HeroController.instance.IsInputBlocked();

    private static bool IsInSkippableState(PlayMakerFSM fsm) => fsm.isActiveAndEnabled
        && skippableStates.Any(s => fsm.FsmName == s.fsm && fsm.gameObject.name.StartsWith(s.name) && s.states.Contains(fsm.ActiveStateName));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a listed name or a performance audience counts
    /// even on an inactive FSM, while a prompt FSM must be active.
    /// </summary>
    private static bool IsSkippableThroughout(PlayMakerFSM fsm) =>
        skippableFsms.Any(s => fsm.FsmName == s.Item2 && fsm.gameObject.name.StartsWith(s.Item1))
        || fsm.isActiveAndEnabled && IsPromptFsm(fsm)
        || IsPerformanceAudience(fsm);

    /// When the watched fsm leaves the state it is skipped in.
    internal static SkipFunc? SkipUntil(PlayMakerFSM fsm)
    {
        // An FSM both in a listed state and in a conversation stops on leaving the state. Null
        // means no stop condition; the last branch covers stunning-roar FSMs.
        return IsSkippableThroughout(fsm) ? null
            : IsInSkippableState(fsm) ? () => !IsInSkippableState(fsm)
            : IsRunningSkippableTemplate(fsm) ? () => !IsRunningSkippableTemplate(fsm)
            : IsHoldingHero(fsm) ? () => !IsHeroHeld()
            : IsConversation(fsm) || IsHeldPrompt(fsm) ? () => HeroController.instance.acceptingInput
            : () => !IsStunningRoar(fsm);
    }

    internal static bool IsFastTravelCutscene(string scene) => fastTravelCutscenes.Contains(scene);

    internal static bool IsUnskippableVideo(GameManager gm)
    {
        return gm.skippables?.FirstOrDefault() is CinematicPlayer { skipMode: GlobalEnums.SkipPromptMode.NOT_SKIPPABLE } player
            && player.videoIsPlaying;
    }

    private static bool IsConversation(PlayMakerFSM fsm)
    {
        // A dialogue action in any state, not only the active one, marks the FSM while the hero
        // lacks input.
        return fsm.isActiveAndEnabled
            && !HeroController.instance.acceptingInput
            && fsm.FsmStates.Any(state => state.Actions.Any(a => a is RunDialogueBase));
    }

    private static bool IsHeldPrompt(PlayMakerFSM fsm)
    {
        // IsChildOf also holds for the hero's own transform, so machines on the hero or beneath it
        // are excluded.
        if (!fsm.isActiveAndEnabled || HeroController.instance.acceptingInput || fsm.transform.IsChildOf(HeroController.instance.transform))
        {
            return false;
        }
        var state = fsm.Fsm.ActiveState;
        // The active state must be a button prompt that still listens for cast, jump or attack
        // through an enabled action.
        return state != null
            && ActionCatalog.IsButtonPrompt(state)
            && state.Actions.Any(a => a.Enabled && a is ListenForCast or ListenForJump or ListenForAttack);
    }

    private static bool IsPromptFsm(PlayMakerFSM fsm) =>
        fsm.FsmStates.Any(state => state.Actions.OfType<ListenForPromptContinue>().Any());

    private static bool IsPerformanceAudience(PlayMakerFSM fsm)
    {
        return HeroPerformanceRegion.IsPerforming
            && fsm.isActiveAndEnabled
            && fsm.FsmStates.Any(state => state.Actions.Any(a => a.Enabled && a is CheckHeroPerformanceRegionBase));
    }

    /// <summary>
    /// The hero counts as locked when any of its FSMs sits in a state with a ROAR EXIT transition.
    /// </summary>
    internal static bool IsRoarLocked(GameObject hero) =>
        hero.GetComponents<PlayMakerFSM>().Any(fsm => fsm.Fsm.ActiveState?.Transitions.Any(t => t.EventName == RoarExit) == true);

    internal static bool SendsRoarExit(PlayMakerFSM fsm, GameObject hero)
    {
        // Every state is scanned, not just the active one; a send counts only with the ROAR EXIT
        // name aimed at the hero, a call only for HeroController.StopRoarLock on the hero.
        return fsm.FsmStates.SelectMany(state => state.Actions).Any(action => action switch
        {
            SendEventByName send => send.sendEvent.Value == RoarExit && Targets(fsm, send.eventTarget, hero),
            SendEventByNameV2 send => send.sendEvent.Value == RoarExit && Targets(fsm, send.eventTarget, hero),
            CallMethodProper call => call.behaviour.Value == "HeroController" && call.methodName.Value == "StopRoarLock"
                && fsm.Fsm.GetOwnerDefaultTarget(call.gameObject) == hero,
            _ => false,
        });
    }

    private static bool Targets(PlayMakerFSM fsm, HutongGames.PlayMaker.FsmEventTarget target, GameObject go)
    {
        // Only GameObject and GameObjectFSM targets are resolved against the object; any other
        // target kind never matches.
        return target.target is HutongGames.PlayMaker.FsmEventTarget.EventTarget.GameObject or HutongGames.PlayMaker.FsmEventTarget.EventTarget.GameObjectFSM
            && fsm.Fsm.GetOwnerDefaultTarget(target.gameObject) == go;
    }

    private static bool IsStunningRoar(PlayMakerFSM fsm) => fsm.isActiveAndEnabled && IsStunningRoar(fsm.Fsm.ActiveState);

    /// <summary>
    /// Only enabled emitters whose stunHero is currently true count; a null state gives false.
    /// </summary>
    internal static bool IsStunningRoar(FsmState? state) =>
        state?.Actions.Any(a => a.Enabled && a switch
        {
            StartRoarEmitter emitter => emitter.stunHero.Value,
            StartRoarEmitterV2 emitter => emitter.stunHero.Value,
            _ => false,
        }) == true;
}
