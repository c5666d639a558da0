/*
 * Tests WorldToastManager under a test Host: a toast appears at its world point's screen position,
 * then rises and fades as Time.Step advances, and is removed and destroyed after its lifetime;
 * off-screen toasts are clamped, and a scene transition clears every toast.
 */
using SpeedrunGym.Source.WorldToasts;
using UnityEngine;
using Xunit;

namespace SpeedrunGym.Tests;

public class WorldToastTests
{
    [Fact]
    public void ToastRisesFadesAndIsRemovedAfterItsLifetime()
    {
        using var host = new Host();
        WorldToastManager.Show("hi", new Vector3(2f, 1f), new Color(1f, 0f, 0f), 10, true);
        var toast = WorldToastManager.Toasts[0];
        // The camera at the origin shows 1080 / 16.875 = 64 pixels per unit around the screen centre.
        Assert.Equal(new Vector3(1088f, 604f), toast.Go.transform.position);
        Assert.Equal("hi", toast.Text.text);

        for (int i = 0; i < 80; i++) Time.Step();
        toast = WorldToastManager.Toasts[0];
        Assert.True(toast.Go.transform.position.y > 604f);
        Assert.InRange(toast.Text.color.a, 0.01f, 0.99f);

        for (int i = 0; i < 20; i++) Time.Step();
        Assert.Empty(WorldToastManager.Toasts);
        // Unity objects convert to false once destroyed, so this proves the GameObject was
        // destroyed and not only dropped from the list.
        Assert.False(toast.Go);
    }

    [Fact]
    public void ToastOffScreenIsClamped()
    {
        using var host = new Host();
        WorldToastManager.Show("far", new Vector3(100f, 0f), Color.Lerp(default, default, 0f), 10, false, false);
        Assert.True(WorldToastManager.Toasts[0].Clamped);
        // At 64 pixels per unit, x = 100 lands far past the right edge, so the toast is pinned 20
        // pixels inside it.
        Assert.Equal(Screen.width - 20f, WorldToastManager.Toasts[0].Go.transform.position.x);
    }

    [Fact]
    public void SceneTransitionClearsAllToasts()
    {
        using var host = new Host();
        WorldToastManager.Show("a", Vector3.up, new Color(1f, 1f, 1f), 10, true);
        GlobalVariablesToast();
        var first = WorldToastManager.Toasts[0].Go;

        GameManager.instance.BeginSceneTransition("Next");

        Assert.Empty(WorldToastManager.Toasts);
        Assert.False(first);
    }

    private static void GlobalVariablesToast() => SpeedrunGym.Source.GlobalVariables.HeroToast("hero", new Color(0f, 1f, 0f));
}
