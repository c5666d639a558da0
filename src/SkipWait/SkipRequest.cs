/*
 * Carries out one skip request. Each round it re-reads the live state machines and finishes
 * tracked routines. It then tries one kind of wait in fixed priority: cutscene, on-screen message,
 * dialogue, then state machines and finally the roar lock. Any success starts a new round, so a
 * higher-priority wait raised by that skip is handled first. FsmStepper.Chain is handed the
 * request itself. Text-print skipping is forced for the duration and always restored, and
 * afterwards a closed dialogue box is hidden and a newly started scene load is passed to
 * SkipWaitFeature.
 */
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using FsmState = HutongGames.PlayMaker.FsmState;

namespace SpeedrunGym.Source.SkipWait;

internal sealed class SkipRequest
{
    /// <summary>
    /// The check runs before each round, so at most 50 rounds execute before the loop is reported
    /// as looping.
    /// </summary>
    private const int MaxSkipRounds = 50;

    internal readonly SkipLog Log;
    internal readonly List<PlayMakerFSM> Fsms = new();
    internal readonly List<JitterSelf> Jitters = new();
    /// <summary>
    /// Unlike Fsms and Jitters, nothing in this class clears these two sets between rounds, so they
    /// last for the whole request.
    /// </summary>
    internal readonly HashSet<(HutongGames.PlayMaker.Fsm fsm, FsmState state)> CheckedSends = new();
    internal readonly HashSet<HutongGames.PlayMaker.Fsm> WaitingOnSenders = new();
    /// <summary>
    /// Set through DialogueFinished and read only after the loop, to hide the dialogue box once it
    /// has closed.
    /// </summary>
    private bool finishedDialogue;

    /// <summary>
    /// Set when an FSM step returns Break; that round still counts as a skip.
    /// </summary>
    internal bool StoppedAtRoar { get; private set; }

    internal SkipRequest(SkipLog log)
    {
        Log = log;
    }

    internal void DialogueFinished() => finishedDialogue = true;

    /// Skips whatever the game is waiting on right now.
    internal string Run()
    {
        // The previous value is restored in the finally block even if a skip throws.
        bool textSkipWasEnabled = CheatManager.IsTextPrintSkipEnabled;
        CheatManager.IsTextPrintSkipEnabled = true;
        // Compared after the loop to tell whether a skip started a new scene load.
        SceneLoad sceneLoadAtStart = GameManager.instance.LastSceneLoad;

        List<string> skipped = new();
        bool skippedAnything = false;
        try
        {
            // A state can be reentered and start waiting again in the same round
            // we resume it, so we keep going until nothing else comes up.
            for (int round = 0; ; round++)
            {
                if (round == MaxSkipRounds)
                {
                    Log.Line($"stopped after {round} rounds, it seems to loop");
                    break;
                }

                // Rebuilt every round because a skip can create, destroy or enable state machines.
                RefreshSnapshots();
                RoutineTracker.FinishStarted(Log);

                if (GameManager.instance.GameState == GlobalEnums.GameState.CUTSCENE
                    || RoutineTracker.Has<CinematicPlayer>(EventDelivery.IsTriggeredCinematic))
                {
                    // A cutscene that cannot be skipped, or one the game is already skipping, ends
                    // the whole request without trying messages, dialogue or FSMs.
                    if (!SkipCutscene(GameManager.instance))
                    {
                        break;
                    }
                    skippedAnything = true;
                    skipped.Add("cutscene");
                    // Restarting the round re-applies the priority order from the top.
                    continue;
                }

                if (SkipUIMsg())
                {
                    skippedAnything = true;
                    skipped.Add("message");
                    continue;
                }

                if (RoutineTracker.Has<DialogueBox>())
                {
                    skippedAnything = true;
                    skipped.Add("dialogue");
                    FastForwardDialogue();
                    continue;
                }

                var fsmResult = SkipFsms(skipped);
                if (fsmResult == SkipResult.Nothing)
                {
                    break;
                }
                skippedAnything = true;
                // Nothing ends the loop with no further skip; Done goes on to another round; Break
                // records the roar stop and ends the loop.
                if (fsmResult == SkipResult.Break)
                {
                    StoppedAtRoar = true;
                    break;
                }
            }

            if (!skippedAnything)
            {
                // When the hero accepts input nothing is listed as blocking; otherwise each
                // skippable FSM is listed with its active state and what it is awaiting.
                var blocked = HeroController.instance.acceptingInput
                    ? new List<string>()
                    : SkipRules.Skippable(Fsms)
                        .Select(f => $"{FsmStepper.Name(f)} in {f.ActiveStateName}, {FsmStepper.Awaiting(f.Fsm)}")
                        .ToList();
                Log.Line(blocked.Count == 0
                    ? "Nothing to skip"
                    : $"Nothing to skip: {string.Join("; ", blocked)}");
            }
        }
        finally
        {
            CheatManager.IsTextPrintSkipEnabled = textSkipWasEnabled;
        }

        // A missing instance makes the comparison null rather than false, so hiding only happens
        // for an existing, closed box.
        if (finishedDialogue && DialogueBox._instance?.isBoxOpen == false)
        {
            DialogueBox.HideInstant();
        }

        var gm = GameManager.instance;
        // Only a load that differs from the one seen at the start is handed on, so a transition
        // already under way before the request is left alone.
        if (gm.IsInSceneTransition && gm.LastSceneLoad != sceneLoadAtStart)
        {
            SkipWaitFeature.ContinueAfterSceneLoad(gm.LastSceneLoad);
        }
        // Distinct collapses repeats, e.g. two cutscene rounds and one message give "Skipped:
        // cutscene, message".
        return skippedAnything
            ? "Skipped: " + string.Join(", ", skipped.Distinct())
            : "Nothing to skip";
    }

    private bool SkipCutscene(GameManager gm)
    {
        if (RoutineTracker.Has<CinematicPlayer>(EventDelivery.IsTriggeredCinematic))
        {
            Log.Line($"Fast-forwarding cinematic {RoutineTracker.Describe<CinematicPlayer>(EventDelivery.IsTriggeredCinematic)}");
            RoutineTracker.FastForward<CinematicPlayer>(EventDelivery.IsTriggeredCinematic);
            return true;
        }

        // A playing NOT_SKIPPABLE video bypasses this check and is skipped through the game's
        // normal path below.
        var isSkippable = gm.inputHandler.SkipMode is
            GlobalEnums.SkipPromptMode.SKIP_PROMPT or GlobalEnums.SkipPromptMode.SKIP_INSTANT;
        if (!isSkippable && !SkipRules.IsUnskippableVideo(gm))
        {
            if (SkipCredits())
            {
                return true;
            }
            Log.Line($"Cutscene is not skippable right now ({gm.inputHandler.SkipMode})");
            return false;
        }

        if (gm.inputHandler.skippingCutscene)
        {
            // The game skips one, or one is still finishing, so it does not need
            // us to do it twice.
            return false;
        }

        if (gm.skippables?.FirstOrDefault() is EndingSequence ending)
        {
            return SkipEndingCards(ending.chainSequence);
        }

        Log.Line("Skipping cutscene");
        // Setting the flag first makes the check above return false in a later round instead of
        // skipping the same cutscene again.
        gm.inputHandler.skippingCutscene = true;
        gm.SkipCutscene();
        return true;
    }

    /// Skips the current card of the ending, then each card after it.
    private bool SkipEndingCards(ChainSequence chain)
    {
        // False here means nothing was skipped, which ends Run's loop.
        if (chain.CurrentSequence == null)
        {
            return false;
        }
        Log.Line("Skipping ending cards");
        while (chain.CurrentSequence is { } sequence)
        {
            sequence.Skip();
            chain.Next();
        }
        return true;
    }

    private bool SkipCredits()
    {
        // The predicate uses Unity's object-to-bool conversion, so helpers without a CreditsHelper
        // are passed over.
        var credits = GameManager.instance.skippables
            ?.OfType<CutsceneHelper>()
            .Select(helper => helper.GetComponent<CreditsHelper>())
            .FirstOrDefault(c => c);
        if (credits == null || credits.cutSceneHelper.skipped)
        {
            return false;
        }
        Log.Line("Skipping credits");
        SkipWaitFeature.ContinueWithNextLoad();

        // The credits' own coroutines are stopped first so only the helper's Skip routine, started
        // on the credits component, keeps running.
        credits.StopAllCoroutines();
        GameCameras.instance.cameraController.IsBloomForced = false;
        credits.StartCoroutine(credits.cutSceneHelper.Skip());
        return true;
    }

    internal bool SkipUIMsg()
    {
        if (!RoutineTracker.Has<UIMsgProxy>())
        {
            return false;
        }
        Log.Line($"Skipping message {RoutineTracker.Describe<UIMsgProxy>()}");
        RoutineTracker.FastForward<UIMsgProxy>();
        return true;
    }

    private void FastForwardDialogue()
    {
        Log.Line("Fast-forwarding dialogue");
        RoutineTracker.FastForward<DialogueBox>();
        Log.Line(DialogueBox._instance.isDialogueRunning
            ? "Dialogue lines done, conversation still open"
            : "Dialogue ended");
    }

    private SkipResult SkipFsms(List<string> skipped)
    {
        // FSMs are tried in FsmList order; the first whose chain returns Done or Break ends this
        // round, other results move on to the next FSM.
        foreach (var fsm in SkipRules.Skippable(Fsms))
        {
            var result = FsmStepper.Chain(this, fsm.Fsm, FsmStepper.Name(fsm), SkipRules.SkipUntil(fsm));
            if (result is SkipResult.Done or SkipResult.Break)
            {
                skipped.Add(FsmStepper.Name(fsm));
                return result;
            }
        }
        // The roar lock is only tried when no skippable FSM made progress.
        if (SkipRoarLock())
        {
            skipped.Add("roar lock");
            return SkipResult.Done;
        }
        return SkipResult.Nothing;
    }

    private bool SkipRoarLock()
    {
        var hero = HeroController.instance.gameObject;
        if (!SkipRules.IsRoarLocked(hero))
        {
            return false;
        }
        // The hero's own FSMs are skipped; the first other FSM whose stepping clears the lock ends
        // the search, and if none does, false is returned.
        foreach (var fsm in Fsms)
        {
            if (fsm.gameObject == hero || !fsm.isActiveAndEnabled || !SkipRules.SendsRoarExit(fsm, hero))
            {
                continue;
            }
            FsmStepper.Chain(this, fsm.Fsm, $"{FsmStepper.Name(fsm)}: releases the roar lock", () => !SkipRules.IsRoarLocked(hero));
            if (!SkipRules.IsRoarLocked(hero))
            {
                return true;
            }
        }
        return false;
    }

    private void RefreshSnapshots()
    {
        Fsms.Clear();
        Fsms.AddRange(PlayMakerFSM.FsmList);
        Jitters.Clear();
        // Keeps only the JitterSelf entries among the game manager's batched updates.
        Jitters.AddRange(GameManager.instance.GetComponent<UpdateBatcher>().updates.List.OfType<JitterSelf>());
    }
}
