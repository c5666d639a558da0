/*
 * Finds out what a waiting state in a skipped PlayMaker machine needs and triggers it.
 * TransitionWaits hands the caller deferred EventWait actions: one for each awaited event that has
 * a known source (silk regen, gate lock, cinematic), then a fallback that steps other machines
 * that would send an awaited event. RedeliverEarlySends works the other way: it re-sends events
 * from a state the skip passed, once each receiver reaches a state that handles them. The
 * request's WaitingOnSenders and CheckedSends sets, and the static drivenGateLock, carry state
 * across these calls.
 */
namespace SpeedrunGym.Source.SkipWait;

using System.Linq;

using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;


/// <summary>
/// Routes events the skipped machine was going to receive to whoever was going to deliver them.
/// </summary>
internal static class EventDelivery {
    /// <summary>Events a state is known to wait for but that nothing in the state sends.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Func<string?>> eventSourceFastForwards = new() {
        ["REGENERATED SILK CHUNK"] = SilkRegen,
        ["GATE LOCKS PRE COMPLETE"] = GateLock,
        ["GATE LOCKS COMPLETE"] = GateLock,
        ["CINEMATIC START"] = CinematicStart,
    };

    /// <summary>
    /// Waits whose events nothing in the skipped state sends. Once those fast-forwards are not
    /// enough, the state's silence is held by the state it is waiting on, and so every state
    /// waiting with one is skipped.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<EventWait> TransitionWaits(
        SkipRequest req, Fsm fsm, FsmState state, string stateName) {
        // Names of every event the state has a transition for; they pick the source fast-forwards
        // and filter what senders are worth stepping.
        System.Collections.Generic.HashSet<string> awaited = state.Transitions
            .Select(t => t.EventName).ToHashSet()!;
        // Each wait only wraps a lambda, so no source is touched until the caller runs that wait.
        foreach (string eventName in awaited.Where(eventSourceFastForwards.ContainsKey)) {
            yield return new EventWait(eventName, () => FastForwardEventSource(req, fsm, state, eventName, stateName));
        }
        // While dialogue is running in a state that holds a dialogue action, the sender fallback
        // is withheld and only the source fast-forwards are offered.
        if (DialogueBox._instance is { isDialogueRunning: true } &&
            state.Actions.Any(a => a is RunDialogueBase)) {
            yield break;
        }
        yield return new EventWait("register senders", () => FastForwardRegisterSenders(req, fsm, state, awaited, stateName));
    }

    private static SkipResult FastForwardEventSource(SkipRequest req, Fsm fsm, FsmState state,
                                                     string eventName, string stateName) {
        // Sources return null on success or a reason string when they cannot act.
        string? blocked = eventSourceFastForwards[eventName]();
        // A source that reports success but leaves the machine in the same state, not switching,
        // still counts as blocked.
        if (blocked is null && fsm.ActiveState == state && !fsm.IsSwitchingState) {
            blocked = "the event did not leave the state";
        }
        req.Log.Line(blocked is null
            ? $"{stateName}: fast-forwarded {eventName}{FsmStepper.Transition(fsm, state)}"
            : $"{stateName}: stuck, cannot fast-forward {eventName}: {blocked}");
        return blocked is null ? SkipResult.Done : SkipResult.Refused;
    }

    private static SkipResult FastForwardRegisterSenders(
            SkipRequest req, Fsm fsm, FsmState state, System.Collections.Generic.HashSet<string> awaited, string stateName) {
        // Candidates are other active, enabled machines in the request that are not themselves
        // waiting on senders, each paired with the distinct awaited events it would send here,
        // kept only if one is reachable without waiting for input.
        System.Collections.Generic.List<(PlayMakerFSM Fsm, string[] Events)> senders = req.Fsms
            .Where(s => s.Fsm != fsm && s.isActiveAndEnabled && !req.WaitingOnSenders.Contains(s.Fsm))
            .Select(s => (Fsm: s, Events: SentEvents(s, fsm)
                .Where(awaited.Contains)
                .Distinct().ToArray()))
            .Where(s => s.Events.Length > 0 && SendsUnprompted(s.Fsm.Fsm, s.Events, fsm)).ToList();
        // Nothing (no sender found) is kept apart from Refused (senders stepped but none worked).
        if (senders.Count == 0) {
            return SkipResult.Nothing;
        }
        // Marks this machine as waiting so nested chains don't pick it as a sender and loop; the
        // finally clears the mark on every exit, including early returns.
        req.WaitingOnSenders.Add(fsm);
        try {
            foreach ((PlayMakerFSM sender, string[] events) in senders) {
                string label = $"{stateName}: waiting on {string.Join(", ", events)}, skipping sender {FsmStepper.Name(sender)}";
                // Chain steps the sender and stops once this machine has left its state; a Break
                // from it ends everything at once.
                if (FsmStepper.Chain(req, sender.Fsm, label, () => fsm.ActiveState != state) == SkipResult.Break) {
                    return SkipResult.Break;
                }
                // The first sender that moves this machine ends the loop, and later senders are
                // left alone.
                if (fsm.ActiveState != state) {
                    req.Log.Line($"{stateName}: received from {FsmStepper.Name(sender)}{FsmStepper.Transition(fsm, state)}");
                    return SkipResult.Done;
                }
            }
        } finally {
            req.WaitingOnSenders.Remove(fsm);
        }
        req.Log.Line($"{stateName}: stuck, none of the {senders.Count} senders made it leave");
        return SkipResult.Refused;
    }

    /// <summary>
    /// Sends in a state that no longer runs are dropped, so a skip may have passed a receiver
    /// still waiting for one of its transitions. Re-deliver those to receivers that can still
    /// run one, waiting for each receiver to get there, and report whether a skip broke off on
    /// the way.
    /// </summary>
    internal static bool RedeliverEarlySends(SkipRequest req, Fsm sender, FsmState state) {
        // Each sender state is checked once per request; a repeat reports no break.
        if (!req.CheckedSends.Add((sender, state))) {
            return false;
        }
        // Only enabled SendEventByName and SendEventByNameV2 actions are looked at; anything else
        // yields a null pair and is skipped.
        foreach (FsmStateAction action in state.Actions.Where(a => a.Enabled)) {
            (FsmEventTarget? target, string? eventName) = action switch {
                SendEventByName s => (s.eventTarget, s.sendEvent.Value),
                SendEventByNameV2 s => (s.eventTarget, s.sendEvent.Value),
                _ => ((FsmEventTarget?)null, (string?)null),
            };
            if (target is null || string.IsNullOrEmpty(eventName)) {
                continue;
            }
            // A receiver is passed over if it is the sender, if its active state already has a
            // transition for the event, or if following FINISHED transitions never reaches one.
            foreach (Fsm receiver in TargetedFsms(sender, target)) {
                if (receiver == sender || Handles(receiver, receiver.ActiveState, eventName) ||
                    !ReachesHandlerUnprompted(receiver, eventName)) {
                    continue;
                }
                string label = $"{state.Name}: {FsmStepper.Name(receiver)} wasn't ready for {eventName}";
                // The receiver is stepped until it handles the event; a Break from that returns
                // true to the caller.
                if (FsmStepper.Chain(req, receiver, label,
                        () => Handles(receiver, receiver.ActiveState, eventName)) == SkipResult.Break) {
                    return true;
                }
                // If stepping ended without reaching a handling state, nothing is sent to this
                // receiver.
                if (!Handles(receiver, receiver.ActiveState, eventName)) {
                    continue;
                }
                // The state before the event is kept so the log can show the transition it caused.
                FsmState before = receiver.ActiveState;
                receiver.Event(FsmEvent.GetFsmEvent(eventName));
                req.Log.Line($"{FsmStepper.Name(receiver)}: redelivered {eventName}{FsmStepper.Transition(receiver, before)}");
            }
        }
        return false;
    }

    /// <summary>
    /// GameObject targets every machine on the resolved object, GameObjectFSM only those with the
    /// matching FsmName, FSMComponent the component's own machine; any other target kind gives
    /// nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Fsm> TargetedFsms(Fsm sender, FsmEventTarget target) {
        switch (target.target) {
            case FsmEventTarget.EventTarget.GameObject:
            case FsmEventTarget.EventTarget.GameObjectFSM: {
                UnityEngine.GameObject go = sender.GetOwnerDefaultTarget(target.gameObject);
                // Unity's bool conversion treats a destroyed or missing object as false, so that
                // case gives no receivers.
                return !go
                    ? System.Array.Empty<Fsm>()
                    : [.. PlayMakerFSM.FsmList
                            .Where(c => c && c.gameObject == go &&
                                        (target.target == FsmEventTarget.EventTarget.GameObject || c.FsmName == target.fsmName.Value))
                            .Select(c => c.Fsm)];
            }
            case FsmEventTarget.EventTarget.FSMComponent:
                return !target.fsmComponent ? System.Array.Empty<Fsm>() : [target.fsmComponent.Fsm];
            default:
                return System.Array.Empty<Fsm>();
        }
    }

    /// <summary>
    /// A null state never handles; otherwise the state's own transitions and the machine's global
    /// transitions both count.
    /// </summary>
    private static bool Handles(Fsm fsm, FsmState? state, string eventName) =>
        state is not null &&
        (state.Transitions.Any(t => t.EventName == eventName) ||
            fsm.GlobalTransitions.Any(t => t.EventName == eventName));

    /// <summary>
    /// Whether the fsm reaches a state that handles the event by only its own transitions and
    /// finishes, without having been sent anything first.
    /// </summary>
    private static bool ReachesHandlerUnprompted(Fsm fsm, string eventName) {
        System.Collections.Generic.HashSet<FsmState> seen = [];
        // Follows only FINISHED transitions; seen stops cycles, so A to B to A with no handler
        // gives false after two states.
        for (FsmState? state = fsm.ActiveState; state is not null && seen.Add(state);) {
            if (Handles(fsm, state, eventName)) {
                return true;
            }
            // Only the first FINISHED transition is followed.
            FsmTransition? finished = state.Transitions.FirstOrDefault(t => t.EventName == FsmEvent.Finished.Name);
            state = finished is null ? null : fsm.GetState(finished.ToState);
        }
        return false;
    }

    /// <summary>Events an action in some state of the sender would send to the receiver.</summary>
    private static System.Collections.Generic.IEnumerable<string> SentEvents(PlayMakerFSM sender, Fsm receiver) =>
        sender.FsmStates.SelectMany(state => state.Actions)
            .Select(a => SentEvent(sender.Fsm, a, receiver))
            .Where(e => e is not null)!;

    /// <summary>
    /// Register sends count for any receiver, as do BroadcastAll sends by name; other sends count
    /// only when their target resolves to the receiver.
    /// </summary>
    private static string? SentEvent(Fsm sender, FsmStateAction action, Fsm receiver) => action switch {
        SendEventToRegister a => a.eventName.Value,
        SendEventToRegisterDelay a => a.EventName.Value,
        SendEventByName a when a.eventTarget is { target: FsmEventTarget.EventTarget.BroadcastAll }
            => a.sendEvent.Value,
        SendEventByName a when TargetedFsms(sender, a.eventTarget).Contains(receiver)
            => a.sendEvent.Value,
        SendEventByNameV2 a when TargetedFsms(sender, a.eventTarget).Contains(receiver)
            => a.sendEvent.Value,
        _ => null,
    };

    /// <summary>
    /// Whether a state the fsm gets to from where it is, without passing a wait other than a
    /// button prompt, sends one of the events to the receiver.
    /// </summary>
    private static bool SendsUnprompted(Fsm fsm, string[] events, Fsm receiver) {
        // Breadth-first over all transitions from the active state, visiting each state once.
        System.Collections.Generic.HashSet<FsmState> seen = [];
        System.Collections.Generic.Queue<FsmState> queue = new();
        if (fsm.ActiveState is not null) {
            queue.Enqueue(fsm.ActiveState);
        }
        while (queue.Count > 0) {
            FsmState state = queue.Dequeue();
            if (!seen.Add(state)) {
                continue;
            }
            // Actions that send nothing give null, which no event matches.
            if (state.Actions.Any(a => a.Enabled && events.Contains(SentEvent(fsm, a, receiver)))) {
                return true;
            }
            // An enabled action whose type name starts with ListenFor marks the state as waiting;
            // its sends were already checked above, but its transitions are followed only if the
            // catalog calls it a button prompt.
            bool waits = state.Actions.Any(a => a.Enabled && a.GetType().Name.StartsWith("ListenFor"));
            if (waits && !ActionCatalog.IsButtonPrompt(state)) {
                continue;
            }
            foreach (FsmTransition transition in state.Transitions) {
                FsmState? next = fsm.GetState(transition.ToState);
                if (next is not null) {
                    queue.Enqueue(next);
                }
            }
        }
        return false;
    }

    /// <summary>Fast-forwards the routine of a cinematic that is about to start.</summary>
    private static string? CinematicStart() {
        // Reports a reason when no tracked cinematic matches, so the caller can log the wait as
        // stuck.
        if (!RoutineTracker.Has<CinematicPlayer>(IsTriggeredCinematic)) {
            return "no cinematic is starting";
        }
        RoutineTracker.FastForward<CinematicPlayer>(IsTriggeredCinematic);
        return null;
    }

    /// <summary>
    /// A cinematic counts as triggered when its trigger mode is not Trigger, or when allowPlay is
    /// set.
    /// </summary>
    internal static bool IsTriggeredCinematic(CinematicPlayer player) =>
        player.playTrigger != CinematicPlayer.MovieTrigger.Trigger || player.allowPlay;

    /// <summary>
    /// The lock this class is stepping by hand and its routine; kept across calls so a later gate
    /// lock event goes on with the same routine instead of starting it again.
    /// </summary>
    private static (BellShrineGateLock Lock, System.Collections.IEnumerator Routine) drivenGateLock;

    /// <summary>
    /// Steps the gate lock's routine until its event machine leaves the state it waits in,
    /// rather than running the routine to its end.
    /// </summary>
    private static string? GateLock() {
        BellShrineGateLock? gateLock = UnityEngine.Object.FindAnyObjectByType<BellShrineGateLock>();
        if (!gateLock) {
            return "no gate lock in the scene";
        }
        // On first contact with a lock, Unity's running coroutine is stopped and a fresh
        // PlayRoutine enumerator is stepped here instead.
        if (drivenGateLock.Lock != gateLock) {
            if (gateLock.playRoutine is null) {
                return "the gate lock isn't playing";
            }
            gateLock.StopCoroutine(gateLock.playRoutine);
            drivenGateLock = (gateLock, gateLock.PlayRoutine());
        }
        Fsm fsm = gateLock.eventFsm.Fsm;
        // Stepping stops as soon as the event machine leaves this state or starts switching.
        FsmState waitingIn = fsm.ActiveState!;
        for (int steps = 0; fsm.ActiveState == waitingIn && !fsm.IsSwitchingState; steps++) {
            // After 1000 MoveNext calls without the machine moving, the loop throws.
            if (steps == 1000) {
                throw new System.InvalidOperationException(
                    $"{gateLock.name} did not send an event after {steps} steps");
            }
            // When the routine ends, the field is cleared so the next call starts over; it fails
            // only if the machine still hasn't moved.
            if (!drivenGateLock.Routine.MoveNext()) {
                drivenGateLock = default;
                return fsm.ActiveState == waitingIn && !fsm.IsSwitchingState
                    ? "the gate lock stopped without completing"
                    : null;
            }
        }
        return null;
    }

    /// <summary>Finishes the silk regeneration's delay and duration at once.</summary>
    private static string? SilkRegen() {
        HeroController hero = HeroController.instance;
        // Nothing is forced while regen is blocked or before the silk spool has appeared.
        if (hero.isSilkRegenBlocked || !hero.hasSilkSpoolAppeared) {
            return "silk regen is blocked";
        }
        // Each phase is touched only while time remains on it; the delay is cleared and regen
        // started before the duration is checked.
        if (hero.silkRegenDelayLeft > 0) {
            hero.silkRegenDelayLeft = 0;
            hero.StartSilkRegen();
        }
        if (hero.silkRegenDurationLeft > 0) {
            hero.silkRegenDurationLeft = 0;
            hero.DoSilkRegen();
        }
        return null;
    }
}
