/*
 * Loads the plug-in with one setting and checks the config sections it binds, that the training
 * dummy mode is read, which Harmony patches it applies, and that disposing the Host removes them.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SpeedrunGym.Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePluginBindsEveryFeatureAndAppliesItsPatches()
    {
        using (var host = new Host("[Training Dummy]\nContact Damage = None\n"))
        {
            var sections = host.Plugin.Config.Keys.Select(k => k.Section).Distinct();
            // Sections are compared in order, so this is the order in which the features bind.
            Assert.Equal(["Unhittable Tint", "Step Jump", "Silk Waste", "Vault", "Jump Timing", "Pogo Endlag", "Training Dummy"], sections);
            Assert.DoesNotContain("Skip Wait", sections);
            Assert.Equal(SpeedrunGym.Source.DummyContactDamage.None, SpeedrunGym.Source.TrainingDummy.ContactDamageMode);
            var patched = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}").ToList();
            Assert.Contains("HeroController.TakeDamage", patched);
            Assert.Contains("Fsm.EnterState", patched);
            Assert.Contains("GameManager.BeginSceneTransition", patched);
            // The dormant skip feature patches nothing.
            Assert.DoesNotContain("DialogueBox.RunDialogue", patched);
        }

        // Taking the plug-in down removes its patches.
        Assert.False(Harmony.HasAnyPatches(SpeedrunGym.Source.SpeedrunGymPlugin.Id));
    }
}
