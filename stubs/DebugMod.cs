// Stand-in for the DebugMod plug-in that the practice plug-in calls: its raycast helper and its
// console. The helper casts for real through the physics stand-in.
using System.Collections.Generic;
using UnityEngine;

namespace DebugMod
{
    public static class Helper
    {
        /// <summary>The nearest non-trigger collider hit along the ray, within the layer mask.</summary>
        public static bool IsRayHittingNoTriggers(Vector2 origin, Vector2 direction, float length, int layerMask, out RaycastHit2D hit)
        {
            var hits = new RaycastHit2D[16];
            var count = Physics2D.Raycast(origin, direction,
                new ContactFilter2D { useTriggers = false, useLayerMask = true, layerMask = layerMask }, hits, length);
            hit = count > 0 ? hits[0] : default;
            return count > 0;
        }
    }

    /// <summary>The loaded DebugMod plug-in; Instance is null until the host loads it.</summary>
    public class DebugMod : MonoBehaviour
    {
        public static DebugMod Instance { get; private set; }
        public static readonly List<string> ConsoleLines = new();
        private void Awake() => Instance = this;
        public static void LogToConsole(string message) => ConsoleLines.Add(message);
    }
}
