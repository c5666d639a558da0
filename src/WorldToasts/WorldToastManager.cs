/*
 * Shows short popups anchored at a world position on a screen-space canvas that is made on first
 * use. LateUpdate places each toast at the camera's screen point of its anchor, lifts it while it
 * moves up, fades it in its last half second, keeps it on screen and destroys it once its lifetime
 * is over. ClearAll destroys every toast at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpeedrunGym.Source.WorldToasts;

internal static class WorldToastManager
{
    private const float Lifetime = 1.5f;
    private const float FadeTime = 0.5f;
    /// <summary>How far, in pixels, a moving toast rises over its lifetime.</summary>
    private const float RisePixels = 40f;
    /// <summary>Toasts keep this many pixels from the screen edges.</summary>
    private const float ScreenMargin = 20f;
    private static readonly Color BackdropColor = new(0f, 0f, 0f, 0.5f);

    private static GameObject canvas;
    private static readonly List<WorldToastEntry> toasts = new();

    internal static IReadOnlyList<WorldToastEntry> Toasts => toasts;

    internal static void Show(string text, Vector3 worldPos, Color color, int fontSize, bool fade, bool moveUp = true)
    {
        if (!canvas)
        {
            canvas = new GameObject("World Toasts");
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        }

        var go = new GameObject("World Toast");
        go.transform.SetParent(canvas.transform, false);
        var backdrop = go.AddComponent<Image>();
        backdrop.color = BackdropColor;
        var label = go.AddComponent<Text>();
        label.text = text;
        label.fontSize = fontSize;
        label.color = color;

        var entry = new WorldToastEntry(go, label, backdrop, Time.time, worldPos, color, fade, moveUp);
        toasts.Add(entry);
        Place(ref entry);
        toasts[^1] = entry;
    }

    internal static void LateUpdate()
    {
        for (int i = toasts.Count - 1; i >= 0; i--)
        {
            var entry = toasts[i];
            if (!entry.Go || Time.time - entry.StartTime >= Lifetime)
            {
                UnityEngine.Object.Destroy(entry.Go);
                toasts.RemoveAt(i);
                continue;
            }

            Place(ref entry);
            toasts[i] = entry;
        }
    }

    internal static void ClearAll()
    {
        foreach (var entry in toasts)
            UnityEngine.Object.Destroy(entry.Go);
        toasts.Clear();
    }

    private static void Place(ref WorldToastEntry entry)
    {
        float age = Time.time - entry.StartTime;
        if (Camera.main is { } camera && camera)
        {
            var screen = camera.WorldToScreenPoint(entry.WorldPos);
            if (entry.MoveUp)
                screen.y += RisePixels * age / Lifetime;
            float x = Math.Clamp(screen.x, ScreenMargin, Screen.width - ScreenMargin);
            float y = Math.Clamp(screen.y, ScreenMargin, Screen.height - ScreenMargin);
            entry.Clamped = x != screen.x || y != screen.y;
            entry.Go.transform.position = new Vector3(x, y, 0f);
        }

        // Fading toasts lose their alpha over the last FadeTime of their lifetime.
        float alpha = entry.Fade ? Math.Clamp((Lifetime - age) / FadeTime, 0f, 1f) : 1f;
        entry.Text.color = entry.Color with { a = entry.Color.a * alpha };
        entry.Backdrop.color = BackdropColor with { a = BackdropColor.a * alpha };
    }
}
