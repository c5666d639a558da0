// Stand-in for Unity's 2D physics, layers, camera, screen, animator and scene loading: box colliders
// answer raycasts (distance, point, normal, triggers, layer masks) and the layer-collision matrix is kept.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size * 0.5f; max = center + size * 0.5f; }
        public Vector3 center => (min + max) * 0.5f;
    }

    public static class LayerMask
    {
        /// <summary>Stand-in for the game's layer names (its project settings); the host fills it.</summary>
        public static readonly string[] LayerNames = new string[32];
        public static int NameToLayer(string layerName) => Array.IndexOf(LayerNames, layerName);
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        public Vector2 size = new(1, 1);
        /// <summary>
        /// Bounds here are the axis-aligned box of offset and size and ignore scale and rotation.
        /// Unity's bounds enclose the collider's real shape, while raycasts here test this box for
        /// every collider type.
        /// </summary>
        public Bounds bounds => new(transform.position + (Vector3)offset, size);
    }

    public class BoxCollider2D : Collider2D { }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity;
        public Vector2 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit2D
    {
        public float distance;
        public Vector2 point, normal;
        public Collider2D collider;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider is not null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public int layerMask;
    }

    public static class Physics2D
    {
        private static readonly bool[,] ignored = new bool[32, 32];
        public static bool queriesHitTriggers = true;

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layer1 is >= 0 and < 32 && layer2 is >= 0 and < 32 && ignored[layer1, layer2];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => ignored[layer1, layer2] = ignored[layer2, layer1] = ignore;

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
            Hits(origin, direction, distance, layerMask, queriesHitTriggers).FirstOrDefault();

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            var hits = Hits(origin, direction, distance, filter.useLayerMask ? filter.layerMask : ~0, filter.useTriggers).Take(results.Length).ToArray();
            hits.CopyTo(results, 0);
            return hits.Length;
        }

        /// <summary>Ray against every enabled box collider on a live object in the mask, nearest first.</summary>
        private static RaycastHit2D[] Hits(Vector2 origin, Vector2 dir, float distance, int mask, bool triggers) =>
            GameObject.all.Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider2D>())
                .Where(c => c.enabled && (triggers || !c.isTrigger))
                .Select(c => Cast(c, origin, dir, distance)).Where(h => h).OrderBy(h => h.distance).ToArray();

        private static RaycastHit2D Cast(Collider2D c, Vector2 o, Vector2 d, float distance)
        {
            var b = c.bounds;
            if (o.x >= b.min.x && o.x <= b.max.x && o.y >= b.min.y && o.y <= b.max.y)
                return new RaycastHit2D { collider = c, point = o, normal = new Vector2(-d.x, -d.y) };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector2 normal = default;
            foreach (var (oa, da, lo, hi, axis) in new[] { (o.x, d.x, b.min.x, b.max.x, new Vector2(1, 0)), (o.y, d.y, b.min.y, b.max.y, new Vector2(0, 1)) })
            {
                if (da == 0) { if (oa < lo || oa > hi) return default; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = axis * (da > 0 ? -1 : 1); }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || enter < 0 || enter > distance) return default;
            return new RaycastHit2D { collider = c, distance = enter, point = o + d * enter, normal = normal };
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable and default to 1920 by 1080, unlike Unity, where both are read-only
        /// and give the window's size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Orthographic camera looking down -z.</summary>
    public class Camera : Behaviour
    {
        public float orthographicSize = 8.4375f;
        /// <summary>
        /// This takes the first active, enabled camera, unlike Unity, which wants one tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => GameObject.all.SelectMany(g => g.GetComponents<Camera>()).FirstOrDefault(c => c.isActiveAndEnabled);
        /// <summary>
        /// This ignores the camera's rotation and projection, unlike Unity. With the default sizes
        /// one world unit is 1080 / 16.875 = 64 pixels.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var unitsToPixels = Screen.height / (2f * orthographicSize);
            var eye = transform.position;
            return new Vector3((world.x - eye.x) * unitsToPixels + Screen.width / 2f, (world.y - eye.y) * unitsToPixels + Screen.height / 2f, world.z - eye.z);
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Update and both queries do nothing here, unlike Unity, where Update advances the
        /// animator and the queries describe its playing state and clips.
        /// </summary>
        public void Update(float deltaTime) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => [];
    }

    public struct AnimatorStateInfo
    {
        public float length, normalizedTime;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public class AnimationClip : Object
    {
        public bool isLooping;
        public float length;
        public AnimationEvent[] events = [];
    }

    public class AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public class AudioSource : Behaviour
    {
        public float volume;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in: a load only announces the scene to sceneLoaded listeners.</summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Stand-in: a UI canvas; children of a screen-space one are placed in pixels.</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new(1, 1, 1, 1);
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class Image : Graphic { }
}
