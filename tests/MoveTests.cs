/*
 * Exercises the move detectors (step jump, silk waste, jump timing, pogo endlag, vault) by calling
 * hero and animation hooks and stepping frames, then reading the texts of the world toasts they
 * raise. Each test loads its own Host with only the feature under test configured; VaultTests also
 * builds sprint and mantle machines on the hero and lays terrain blocks to dash at.
 */
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;
using Xunit;

namespace SpeedrunGym.Tests;

public class MoveTests
{
    /// <summary>
    /// Texts of all current toasts in order; tests compare the whole array.
    /// </summary>
    internal static string[] Toasts() => WorldToastManager.Toasts.Select(t => t.Text.text).ToArray();

    // Jumps from the ground to the peak, then starts falling; a repress lets go while rising and
    // presses jump again.
    private static void Jump(HeroController hero, float peak, bool repress = false)
    {
        // The jump starts at y = 1 moving up at 5; the peak is held for one frame before the
        // jumping and falling flags flip and the hero drops 0.1 below it.
        hero.HeroJump(true);
        hero.rb2d.linearVelocity = new Vector2(0f, 5f);
        hero.rb2d.position = new Vector2(0f, 1f);
        if (repress)
        {
            hero.cState.jumping = false;
            Time.Step();
            hero.HeroJump(true);
        }
        Time.Step();
        hero.rb2d.position = new Vector2(0f, peak);
        Time.Step();
        (hero.cState.jumping, hero.cState.falling) = (false, true);
        hero.rb2d.position = new Vector2(0f, peak - 0.1f);
        Time.Step();
    }

    [Fact]
    public void StepJumpShowsTheExtraHeightOfAJump()
    {
        using var host = new Host("[Step Jump]\nEnabled = true\nShow = EveryJump\n");
        Jump(host.Hero, 5.5f, repress: true);
        Assert.Equal(["extra height=0.016 repress"], Toasts());
    }

    /// <summary>
    /// In OnlyStepjump a peak of 5.4846 shows 0.001 and 5.4844 shows nothing, and WarnNonStepjump
    /// does the opposite, so the cut lies between these two peaks at the thousandths.
    /// </summary>
    [Theory]
    [InlineData("OnlyStepjump", 5.4846f, new[] { "extra height=0.001" })]
    [InlineData("OnlyStepjump", 5.4844f, new string[0])]
    [InlineData("WarnNonStepjump", 5.4844f, new[] { "no stepjump" })]
    [InlineData("WarnNonStepjump", 5.4846f, new string[0])]
    public void StepJumpModesFollowTheThousandthsThreshold(string mode, float peak, string[] expected)
    {
        using var host = new Host($"[Step Jump]\nEnabled = true\nShow = {mode}\n");
        Jump(host.Hero, peak);
        Assert.Equal(expected, Toasts());
    }

    [Fact]
    public void StepJumpWaitsWhileTheLedgeBufferRuns()
    {
        using var host = new Host("[Step Jump]\nEnabled = true\nShow = EveryJump\n");
        // With two ledge-buffer steps left, even a 6-unit peak shows nothing.
        host.Hero.ledgeBufferSteps = 2;
        Jump(host.Hero, 6f);
        Assert.Empty(Toasts());
    }

    [Fact]
    public void SilkWasteShowsOnlyWhenASilkHitLandsOnAFullSpool()
    {
        using var host = new Host("[Silk Waste]\nEnabled = true\n");
        (PlayerData.instance.silk, PlayerData.instance.silkMax) = (8, 9);
        // With the spool one short of full, the normal hit, a FirstHitOnly hit that is not the
        // first, and a hit with no silk generation all stay quiet; only a first FirstHitOnly hit
        // gives the toast.
        host.Hero.SilkGain(new HitInstance { SilkGeneration = HitSilkGeneration.Normal });
        Assert.Empty(Toasts());
        host.Hero.SilkGain(new HitInstance { SilkGeneration = HitSilkGeneration.FirstHitOnly });
        host.Hero.SilkGain(new HitInstance { SilkGeneration = HitSilkGeneration.None });
        Assert.Empty(Toasts());
        host.Hero.SilkGain(new HitInstance { SilkGeneration = HitSilkGeneration.FirstHitOnly, IsFirstHit = true });
        Assert.Equal(["silk wasted"], Toasts());
    }

    [Fact]
    public void JumpTimingCountsFramesFromTheClearToTheShuttlecockJump()
    {
        using var host = new Host("[Jump Timing]\nEnabled = true\n");
        // A clear then an immediate shuttlecock jump gives +0f; a second clear followed by two
        // frames gives +2f, and the two toasts differ in colour.
        host.Hero.ClearJumpInputState();
        host.Hero.OnShuttleCockJump();
        host.Hero.ClearJumpInputState();
        Time.Step();
        Time.Step();
        host.Hero.OnShuttleCockJump();
        // A shuttlecock jump with no clear pending shows nothing.
        host.Hero.OnShuttleCockJump();
        Assert.Equal(["shuttlecock +0f", "shuttlecock +2f"], Toasts());
        Assert.NotEqual(WorldToastManager.Toasts[0].Text.color, WorldToastManager.Toasts[1].Text.color);
    }

    [Fact]
    public void PogoEndlagEndsOnTheFirstAnimationStateChange()
    {
        using var host = new Host("[Pogo Endlag]\nEnabled = true\n");
        // The controller is put airborne before the down attack; four frames pass in the same
        // state, then grounded ends the count at 4f and the later idle adds nothing.
        var animation = host.Hero.gameObject.AddComponent<HeroAnimationController>();
        animation.UpdateState(ActorStates.airborne);
        host.Hero.DownAttack();
        for (int i = 0; i < 4; i++)
        {
            Time.Step();
            animation.UpdateState(ActorStates.airborne);
        }
        animation.UpdateState(ActorStates.grounded);
        animation.UpdateState(ActorStates.idle);
        Assert.Equal(["pogo endlag 4f"], Toasts());
    }

    [Fact]
    public void DetectorsAreOffByDefault()
    {
        // With an empty config none of the features is on, so every hook called here leaves the
        // toast list empty.
        using var host = new Host();
        Jump(host.Hero, 6f);
        PlayerData.instance.silk = PlayerData.instance.silkMax;
        host.Hero.SilkGain(new HitInstance());
        host.Hero.ClearJumpInputState();
        host.Hero.OnShuttleCockJump();
        host.Hero.DownAttack();
        host.Hero.gameObject.AddComponent<HeroAnimationController>().UpdateState(ActorStates.running);
        Assert.Empty(Toasts());
    }
}

// The hero (1 x 1, pivot at the origin, facing right) dashes at a terrain ledge through the stand-in
// sprint machine; its Dashed state polls for bumps.
public sealed class VaultTests : System.IDisposable
{
    private readonly Host host = new("[Vault]\nEnabled = true\n");
    private HeroController Hero => host.Hero;
    private Fsm Sprint => Hero.sprintFSM.Fsm;

    public VaultTests()
    {
        Hero.cState.facingRight = true;
        // Dashed runs the bump check; the other three states exist so the machine can be moved
        // into them by name.
        Hero.sprintFSM = Machine("Sprint", new FsmState("Dashed") { Actions = [new HeroCheckForBumpV2()] },
            new FsmState("Dash To Vault"), new FsmState("Vault!"), new FsmState("Dash End"));
        // The three bools that explain a wall hit, each starting false.
        foreach (var name in new[] { "Is Clamber Blocked", "On Conveyor", "High Wall" })
            Sprint.Variables.BoolVariables.Add(new FsmBool { Name = name });
        Hero.mantleFSM = Machine("Mantle", new FsmState("Idle"), new FsmState("Mantle"));
        Hero.mantleFSM.Fsm.SetState("Idle");
    }

    private PlayMakerFSM Machine(string name, params FsmState[] states)
    {
        var machine = host.Add(name).AddComponent<PlayMakerFSM>();
        foreach (var state in states) machine.Fsm.AddState(state);
        return machine;
    }

    private void Ledge(float face, float bottom, float top)
    {
        var block = host.Add("Terrain");
        block.layer = 8;
        // The block is two units wide with its left face at face: Ledge(1, -3, -0.2) centres it at
        // (2, -1.6) with size (2, 2.8).
        block.transform.position = new Vector3(face + 1f, (bottom + top) / 2f);
        block.AddComponent<BoxCollider2D>().size = new Vector2(2f, top - bottom);
    }

    private string[] Dash(float speed = 20f, string set = null)
    {
        // Enters Dashed and updates the machine once, which runs the bump check, then steps a
        // frame and leaves for Dash End before reading the toasts.
        Hero.rb2d.linearVelocity = new Vector2(speed, 0f);
        if (set != null) Sprint.Variables.FindFsmBool(set).Value = true;
        Sprint.SetState("Dashed");
        Sprint.Update();
        Time.Step();
        Sprint.SetState("Dash End");
        return MoveTests.Toasts();
    }

    public void Dispose() => host.Dispose();

    [Fact]
    public void VaultShowsTheClearanceOverTheLedge()
    {
        Ledge(1f, -3f, -0.2f);
        Sprint.SetState("Dashed");
        // Passing through Dash To Vault into Vault! with the hero at y = 0.5 is expected to report
        // 0.20 of clearance over a top at -0.2.
        Sprint.SetState("Dash To Vault");
        Sprint.SetState("Vault!");
        Hero.transform.position = new Vector3(0f, 0.5f);
        Time.Step();
        Assert.Equal(["Vault +0.20u"], MoveTests.Toasts());
    }

    [Theory]
    [InlineData(1f, -3f, -0.2f, "0.14u too far")]
    [InlineData(1f, -3f, 0.3f, "0.30u too low")]
    [InlineData(1f, -0.2f, -0.1f, "0.10u too low (overhang)")]
    [InlineData(1f, -3f, -0.45f, "0.15u too high")]
    public void DashShowsWhyItDidNotVault(float face, float bottom, float top, string expected)
    {
        Ledge(face, bottom, top);
        Assert.Equal([expected], Dash());
    }

    [Fact]
    public void AWallAboveTheHeadIsNotReported()
    {
        Ledge(1f, -3f, 2f);
        Assert.Empty(Dash());
    }

    [Fact]
    public void ASlowDashDuringAMantleIsATimingNote()
    {
        Ledge(1f, -3f, -0.2f);
        Hero.mantleFSM.Fsm.SetState("Mantle");
        // Same ledge as the vault case, but at half speed while the mantle machine is in Mantle.
        Assert.Equal(["dash timing (0.30u)"], Dash(speed: 10f));
    }

    [Theory]
    [InlineData("Is Clamber Blocked", "vaulting blocked here")]
    [InlineData("On Conveyor", "on a conveyor")]
    [InlineData("High Wall", "something ahead at center height")]
    public void AWallHitIsExplainedByTheSprintMachinesBools(string set, string expected)
    {
        // A block with its face at 0.5 and its top at 0; only the bool set for the case picks the
        // message.
        Ledge(0.5f, -3f, 0f);
        Assert.Equal([expected], Dash(set: set));
    }
}
