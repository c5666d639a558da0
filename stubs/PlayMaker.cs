// Stand-in for PlayMaker's state machines: events, transitions, states, actions and variables.
// A machine enters states through EnterState (which runs the entered actions' OnEnter) and follows
// transitions on events; everything else is a plain declaration.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public static List<PlayMakerFSM> FsmList { get; } = new();
    public Fsm Fsm { get; private set; }
    public string FsmName => Fsm.Name;
    public FsmState[] FsmStates => Fsm.States;
    public FsmVariables FsmVariables => Fsm.Variables;
    public string ActiveStateName => Fsm.ActiveStateName;

    private void Awake()
    {
        Fsm = new Fsm { Owner = this };
        FsmList.Add(this);
    }

    private void OnDestroy() => FsmList.Remove(this);
}

namespace HutongGames.PlayMaker
{
    public class FsmEvent(string name)
    {
        private static readonly Dictionary<string, FsmEvent> events = new();
        public static FsmEvent Finished { get; } = GetFsmEvent("FINISHED");
        public string Name { get; } = name;
        public static FsmEvent GetFsmEvent(string name) =>
            events.TryGetValue(name, out var e) ? e : events[name] = new FsmEvent(name);
    }

    public class FsmTransition
    {
        public string EventName;
        public string ToState;
    }

    public class FsmState(string name)
    {
        public string Name { get; } = name;
        public Fsm Fsm { get; internal set; }
        public FsmTransition[] Transitions = [];
        public FsmStateAction[] Actions = [];
        public bool IsSequence;
        public int ActiveActionIndex;
        public bool finished;
        public float StateTime;
    }

    public abstract class FsmStateAction
    {
        public bool Enabled = true;
        public bool Finished;
        public Fsm Fsm { get; internal set; }
        public FsmState State { get; internal set; }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public void Finish() => Finished = true;
    }

    public class Fsm
    {
        public string Name = "FSM";
        public PlayMakerFSM Owner;
        public GameObject GameObject => Owner ? Owner.gameObject : null;
        public FsmState[] States { get; private set; } = [];
        public FsmTransition[] GlobalTransitions = [];
        public FsmVariables Variables = new();
        public List<DelayedEvent> DelayedEvents = new();
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name ?? "";
        public bool Finished;
        public bool IsSwitchingState;

        public void AddState(FsmState state)
        {
            state.Fsm = this;
            foreach (var action in state.Actions) { action.Fsm = this; action.State = state; }
            States = [.. States, state];
        }

        public FsmState GetState(string name) => States.FirstOrDefault(s => s.Name == name);

        public void SetState(string name) => EnterState(GetState(name));

        /// <summary>Enters a state: resets its clock and runs each enabled action's OnEnter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnterState(FsmState state)
        {
            ActiveState = state;
            state.StateTime = 0f;
            state.finished = false;
            foreach (var action in state.Actions.Where(a => a.Enabled))
            {
                action.Finished = false;
                action.OnEnter();
            }
        }

        /// <summary>Follows the active state's (or a global) transition for the event, if any.</summary>
        public void Event(FsmEvent fsmEvent)
        {
            var transition = ActiveState?.Transitions.Concat(GlobalTransitions).FirstOrDefault(t => t.EventName == fsmEvent?.Name);
            if (transition != null) SetState(transition.ToState);
        }

        /// <summary>
        /// This only runs OnUpdate, unlike PlayMaker: StateTime never advances, delayed events are
        /// left untouched, and a state whose actions all finish sends no FINISHED event.
        /// </summary>
        public void Update()
        {
            foreach (var action in ActiveState?.Actions.Where(a => a.Enabled && !a.Finished).ToList() ?? [])
                action.OnUpdate();
        }

        public void UpdateStateChanges() => IsSwitchingState = false;

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) =>
            ownerDefault == null ? null : ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject : ownerDefault.GameObject?.Value;
    }

    public class NamedVariable
    {
        public string Name = "";
        public bool IsNone;
    }

    public class FsmBool : NamedVariable { public bool Value; }
    public class FsmFloat : NamedVariable { public float Value; }
    public class FsmString : NamedVariable { public string Value = ""; }
    public class FsmColor : NamedVariable { public Color Value; }
    public class FsmGameObject : NamedVariable { public GameObject Value; }

    public class FsmVariables
    {
        public List<FsmBool> BoolVariables = new();
        public FsmBool FindFsmBool(string name) => BoolVariables.FirstOrDefault(b => b.Name == name);
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption;
        public FsmGameObject GameObject;
    }

    public class FsmEventTarget
    {
        public enum EventTarget { Self, GameObject, GameObjectFSM, FSMComponent, BroadcastAll, HostFSM, SubFSMs }
        public EventTarget target;
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public PlayMakerFSM fsmComponent;
    }

    public class DelayedEvent
    {
        public Fsm fsm;
        public FsmEvent FsmEvent;
        public FsmEventTarget eventTarget;
        public float timer;
        public float Timer => timer;
        public bool Finished => timer <= 0f;
    }
}
