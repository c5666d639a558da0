// The dormant skip-wait feature, driven through its own internal entry points: the plug-in leaves
// it off, so the tests bind and update it themselves.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SpeedrunGym.Source.SkipWait;
using UnityEngine;
using Xunit;

namespace SpeedrunGym.Tests;

public class SkipWaitTests
{
    // The game's side of a boss state that moves on as soon as it updates.
    private sealed class MovesOnWhenUpdated : FsmStateAction
    {
        public override void OnUpdate() => Fsm.Event(FsmEvent.Finished);
    }

    [Fact]
    public void DelayedEventAimedAtADestroyedObjectNamesNothing()
    {
        var door = new GameObject("Door");
        Object.Destroy(door);
        var delayed = new DelayedEvent
        {
            fsm = new Fsm(),
            eventTarget = new FsmEventTarget
            {
                target = FsmEventTarget.EventTarget.GameObject,
                gameObject = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = new FsmGameObject { Value = door } },
            },
        };

        Assert.Equal("nothing", ActionCatalog.DescribeTarget(delayed));
    }

    [Fact]
    public void HoldingTheShortcutRepeatsAfterAnAutomaticSkipStoppedAtARoar()
    {
        using var host = new Host("[Skip Wait]\nSkip wait = F6\n");
        GameManager.instance.gameObject.AddComponent<UpdateBatcher>();
        SkipWaitFeature.BindConfig(host.Plugin.Config);
        var lines = new List<string>();
        host.Plugin.LogSource.LogEvent += (_, e) => lines.Add(e.Data.ToString());

        var boss = host.Add("Silk Boss").AddComponent<PlayMakerFSM>();
        boss.Fsm.Name = "Control";
        boss.Fsm.AddState(new FsmState("Move Stop")
        {
            Actions = [new MovesOnWhenUpdated()],
            Transitions = [new FsmTransition { EventName = "FINISHED", ToState = "Rerise Roar Antic" }],
        });
        boss.Fsm.AddState(new FsmState("Rerise Roar Antic") { Actions = [new StartRoarEmitter { stunHero = new() { Value = true } }] });
        boss.Fsm.SetState("Move Stop");

        // A scene load continues the skip on its own, with no key held, and it stops at the roar.
        SkipWaitFeature.ContinueWithNextLoad();
        SkipWaitFeature.LoadedWithoutEntry(new SceneLoad { TargetSceneName = "Boss Room" });
        SkipWaitFeature.SkippableRegistered();
        SkipWaitFeature.Update();
        Assert.Contains(lines, l => l.Contains("stunning roar, stopping"));
        Object.Destroy(boss.gameObject);

        // Then the user presses and holds the shortcut: the hold repeats skips after 0.1 s.
        UnityInput.Current.SetKey(KeyCode.F6, true);
        try
        {
            for (int frame = 0; frame < 10; frame++)
            {
                Time.Step(0.05f);
                SkipWaitFeature.Update();
            }
        }
        finally
        {
            UnityInput.Current.SetKey(KeyCode.F6, false);
            Time.Step();
            SkipWaitFeature.Update();
        }

        Assert.Single(lines, l => l.Contains("Skip requested"));
        Assert.True(lines.Count(l => l.Trim() == "Nothing to skip") > 5);
    }
}
