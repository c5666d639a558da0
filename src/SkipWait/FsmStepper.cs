/*
 * Steps one PlayMaker FSM forward in a loop (Chain), and after each step finishes any coroutines
 * that step started. Each Step first applies pending state switches on all FSMs. It then collects
 * what the active state waits on: action timers, delayed events, animator clocks and transition
 * waits. If no action is unhandled, every timed wait moves ahead by the shortest remaining time
 * and the FSM updates once. Otherwise it starts a fresh state, lets a finished state move on, or
 * resolves event waits, and logs why it is stuck. The request's log depth and its queued jitters
 * are shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace SpeedrunGym.Source.SkipWait;

/// Advances PlayMaker states past what they wait on. The timers of their actions and DelayedEvents are clocked to the
/// first one that ends, and waits for an event are resolved (see EventWait).
internal static class FsmStepper
{
    /// <summary>
    /// Caps the steps of one chain so that a state loop stops after 100 steps instead of spinning
    /// forever.
    /// </summary>
    private const int MaxSkipSteps = 100;
    /// <summary>
    /// Added to each advance so the shortest timer lands just past its end rather than exactly on
    /// it. For example, a wait with 1.5s left is advanced by 1.501s.
    /// </summary>
    private const float StepEpsilon = 0.001f;

    internal static string Name(PlayMakerFSM fsm) => $"{fsm.gameObject.name}/{fsm.FsmName}";

    internal static string Name(Fsm fsm) => $"{fsm.GameObject.name}/{fsm.Name}";

    internal static string Awaiting(Fsm fsm)
    {
        // With no active state the list is null, and the pattern below reports nothing to skip.
        // Distinct merges transitions that share an event.
        List<string> events = fsm.ActiveState?.Transitions.Select(t => t.EventName).Distinct().ToList();

        return events is { Count: > 0 }
                ? $"waiting on {string.Join(", ", events)}" : "nothing to skip";
    }

    internal static string Transition(Fsm fsm, FsmState from)
    {
        // Empty when the state did not change, so log lines only show an arrow on a real
        // transition.
        return fsm.ActiveState != from ? $" → {fsm.ActiveStateName}" : "";
    }

    /// Advances the state until the given condition holds or the state stops changing. Steps taken before a refused
    /// skip are kept.
    internal static SkipResult Chain(SkipRequest req, Fsm fsm, string header, Func<bool> reached = null)
    {
        using SkipLog.ChainIndent _ = req.Log.Chain(header);
        bool stepped = false;
        // Captured before the first step, so a chain that starts at a stunning roar is not cut
        // short by it. Only a roar reached later breaks the chain.
        bool stunningRoar = SkipRules.IsStunningRoar(fsm.ActiveState);

        // Without a condition, the loop ends only when Step stops making progress or the step cap
        // is hit.
        for (int step = 0; reached == null || !reached(); step++)
        {
            if (step == MaxSkipSteps)
            {
                req.Log.Line($"{fsm.ActiveStateName}: stopped after {step} steps, it seems to loop");

                break;
            }

            SkipResult result = Step(req, fsm);

            // Runs after every step and before its result is checked, so the next step sees what
            // those routines changed.
            RoutineTracker.FinishStarted(req.Log);

            switch (result)
            {
                case SkipResult.Nothing:
                    if (stepped)
                    {
                        req.Log.Line($"{fsm.ActiveStateName}: end of chain, {Awaiting(fsm)}");
                    }

                    // Nothing after at least one step still counts as success. For example, three
                    // advances followed by Nothing return Done.
                    return stepped ? SkipResult.Done : SkipResult.Nothing;
                case SkipResult.Refused:
                    // A refusal after earlier progress reports Done and keeps the steps already
                    // taken.
                    return stepped ? SkipResult.Done : result;
                case SkipResult.Break:
                    // Break is passed up unchanged, even after progress.
                    return result;
                default:
                    stepped = true;

                    // A stunning roar reached during the chain ends it.
                    if (!stunningRoar && SkipRules.IsStunningRoar(fsm.ActiveState))
                    {
                        req.Log.Line($"{fsm.ActiveStateName}: stunning roar, stopping");

                        return SkipResult.Break;
                    }

                    break;
            }
        }

        return SkipResult.Done;
    }

    private static SkipResult Step(SkipRequest req, Fsm fsm)
    {
        // Applied first so that the ActiveState read next is the state the FSM would really be in.
        ApplyPendingSwitches(req, fsm);

        FsmState enteredState = fsm.ActiveState;

        if (enteredState is null)
        {
            return SkipResult.Nothing;
        }

        string stateName = enteredState.Name;

        if (EventDelivery.RedeliverEarlySends(req, fsm, enteredState))
        {
            return SkipResult.Break;
        }

        // In a sequence state, only actions up to and including the active one count. For example,
        // an ActiveActionIndex of 1 takes the first two. This is a lazy query, so it is
        // re-evaluated at each use below, including after fsm.Update.
        IEnumerable<FsmStateAction> actions = (enteredState.IsSequence
                ? enteredState.Actions.Take(enteredState.ActiveActionIndex + 1) : enteredState.Actions)
            .Where(a => a.Enabled);

        List<StateWait> waits = new();
        List<Action<float>> sideEffects = new();
        List<string> unhandled = new();

        foreach (FsmStateAction action in actions)
        {
            // An unfinished action becomes a wait if the catalog knows one. Otherwise any action
            // may give a side effect that follows the clock. Unfinished actions with neither are
            // unhandled, and they block timed advancing.
            if (!action.Finished && ActionCatalog.Wait(req, fsm, action, stateName) is { } wait)
            {
                waits.Add(wait);
            }
            else if (ActionCatalog.SideEffect(action) is { } sideEffect)
            {
                sideEffects.Add(sideEffect);
            }
            else if (!action.Finished)
            {
                unhandled.Add(action.GetType().Name);
            }
        }

        // Each unfinished delayed event becomes a timed wait whose advance subtracts from its
        // timer.
        waits.AddRange(fsm.DelayedEvents.Where(e => !e.Finished).Select(e
            => new TimedWait($"delayed {e.FsmEvent?.Name} → {ActionCatalog.DescribeTarget(e)}", e.Timer,
                dt => e.timer -= dt)));
        ActionCatalog.AddAnimatorClocks(fsm, actions, waits, sideEffects);
        waits.AddRange(EventDelivery.TransitionWaits(req, fsm, enteredState, stateName));

        List<TimedWait> timed = waits.OfType<TimedWait>().ToList();
        // The smallest remaining time, clamped at zero, or infinity when nothing is timed. For
        // example, waits of 2.0s and 0.5s give a step of 0.5s.
        float step = Mathf.Max(0f, timed.Select(w => w.Remaining).DefaultIfEmpty(float.PositiveInfinity).Min());

        if (!float.IsPositiveInfinity(step) && unhandled.Count == 0)
        {
            // Names every wait that ends at this step, so tied timers are all listed.
            string by = string.Join(", ", timed.Where(w => w.Remaining <= step).Select(w => w.Name).Distinct());

            AdvanceState(req, fsm, enteredState, step + StepEpsilon, timed, sideEffects);

            req.Log.Line($"{stateName}: advanced {step:0.###}s ({by}){Transition(fsm, enteredState)}");

            return SkipResult.Done;
        }

        // A state with no timers, at least one unhandled action, not finished and a StateTime of
        // zero has not run yet. One Update lets it start.
        if (timed.Count == 0 && unhandled.Count > 0 && !enteredState.finished && enteredState.StateTime == 0f)
        {
            fsm.Update();
            req.Log.Line($"{stateName}: started{Transition(fsm, enteredState)}");

            return SkipResult.Done;
        }

        // Every action has finished, but the state hasn't moved on yet.
        if (timed.Count == 0 && unhandled.Count == 0 && !enteredState.finished && actions.Any()
            && actions.All(a => a.Finished))
        {
            fsm.Update();
            req.Log.Line($"{stateName}: actions finished{Transition(fsm, enteredState)}");

            // If the state did not move on, this step falls through to the event waits.
            if (fsm.ActiveState != enteredState)
            {
                return SkipResult.Done;
            }
        }

        SkipResult blocked = SkipResult.Nothing;

        // The first Done or Break wins. A Refused result is remembered, but the remaining waits
        // are still tried.
        foreach (EventWait wait in waits.OfType<EventWait>())
        {
            SkipResult result = wait.Resolve();

            if (result is SkipResult.Done or SkipResult.Break)
            {
                return result;
            }

            if (result == SkipResult.Refused)
            {
                blocked = result;
            }
        }

        if (blocked != SkipResult.Nothing)
        {
            return blocked;
        }

        // A finite step here means timers were due but unhandled actions kept them from advancing.
        if (!float.IsPositiveInfinity(step))
        {
            req.Log.Line($"{stateName}: stuck, "
                + $"{string.Join(", ", timed.Select(w => w.Name))} blocked by unhandled "
                + string.Join(", ", unhandled));

            return SkipResult.Refused;
        }

        // Timed waits that remain here all have infinite remaining time.
        if (timed.Count > 0)
        {
            req.Log.Line($"{stateName}: stuck, waiting on {string.Join(", ", timed.Select(w => w.Name))} "
                + "which never end");

            return SkipResult.Refused;
        }

        if (unhandled.Count > 0)
        {
            req.Log.Line($"{stateName}: unhandled {string.Join(", ", unhandled)}");
        }

        // Nothing tells Chain the state has no more to skip.
        return SkipResult.Nothing;
    }

    /// Advances every timer by the same amount, then updates the FSM once: an action that finishes at this point ends
    /// the state during its Update, like it would in the game.
    private static void AdvanceState(SkipRequest req, Fsm fsm, FsmState state, float dt, List<TimedWait> timed,
        List<Action<float>> sideEffects)
    {
        // Side effects and timers all move by the same dt before the update, so the update sees
        // every clock at its new value.
        foreach (var sideEffect in sideEffects)
        {
            sideEffect(dt);
        }

        foreach (TimedWait wait in timed)
        {
            wait.Advance(dt);
        }

        AdvanceJitterChanges(req, dt);

        // If advancing a wait already switched the state, the new state gets no StateTime and no
        // Update from this advance.
        if (fsm.ActiveState != state)
        {
            return;
        }

        state.StateTime += dt;
        fsm.Update();
    }

    private static void ApplyPendingSwitches(SkipRequest req, Fsm current)
    {
        // Covers every live PlayMakerFSM plus the current one. Where(c => c) skips destroyed
        // components. Distinct avoids handling current twice, and ToList takes a snapshot before
        // any switch is applied.
        foreach (Fsm fsm in PlayMakerFSM.FsmList.Where(c => c).Select(c => c.Fsm).Append(current).Where(f => f != null)
            .Distinct().ToList())
        {
            // A state change started outside the FSM's own update waits for its next Update; apply it now.
            if (fsm.IsSwitchingState)
            {
                FsmState previous = fsm.ActiveState;

                fsm.UpdateStateChanges();

                req.Log.Line($"{Name(fsm)}: applied pending switch{Transition(fsm, previous)}");
            }
        }
    }

    /// Brings the queued changes of the request's jitters closer by dt and flushes those that are due.
    private static void AdvanceJitterChanges(SkipRequest req, float dt)
    {
        foreach (JitterSelf jitter in req.Jitters)
        {
            if (!jitter.isChangeQueued)
            {
                continue;
            }

            // Moving the end time earlier by dt makes due any change that ends within dt. For
            // example, a change ending 0.3s from now with a dt of 0.5 is flushed at once.
            jitter.queueEndTime -= dt;

            if (jitter.queueEndTime <= Time.timeAsDouble)
            {
                jitter.BatchedUpdate();
            }
        }
    }
}
