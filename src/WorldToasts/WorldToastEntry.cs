/*
 * Positional record struct holding the toast's objects, timing, anchor and style flags; Clamped is
 * the only field set outside the constructor.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpeedrunGym.Source.WorldToasts;

/// <summary>
///     State for one world toast while it is animated over its anchor.
/// </summary>
internal record struct WorldToastEntry(GameObject Go, Text Text, Image Backdrop, float StartTime, Vector3 WorldPos, Color Color, bool Fade, bool MoveUp)
{
    public bool Clamped = false;
}
