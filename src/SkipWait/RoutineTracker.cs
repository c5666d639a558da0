/*
 * Holds a list of wrapped coroutines in the order they were tracked, so a skip can step them to
 * their end. Each wrapper records whether a skip was running when it was created. The queries
 * filter the list by owner type and an optional predicate, after first dropping routines whose
 * owner is gone or inactive. Finish drives the inner enumerator and handles each yield. A nested
 * wrapper or a Coroutine yield makes it finish other tracked routines first. Unknown yields throw.
 * Stop removes a wrapper from the list, which is what ends the newest-first loops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TeamCherry.Cinematics;
using UnityEngine;

namespace SpeedrunGym.Source.SkipWait;

/// Keeps the coroutines handed to Track, so that a skip can step them to their end.
internal static class RoutineTracker
{
    /// <summary>
    /// Cap on the yields stepped for one routine; reaching it throws.
    /// </summary>
    private const int MaxRoutineSteps = 10000;

    /// <summary>
    /// Newest routines are last. FastForward, FinishStarted and the Coroutine case all rely on this
    /// order.
    /// </summary>
    private static readonly List<SkipRoutine> routines = new();

    /// The video of the CinematicPlayer whose starting routine is being stepped (see StepStartingVideo).
    internal static CinematicVideoPlayer StartingVideo;

    internal static void Track(MonoBehaviour owner, IEnumerator inner, bool startsVideo)
    {
        routines.Add(new SkipRoutine(owner, inner, startsVideo));
    }

    internal static bool Has<T>(Func<T, bool> ownerMatches = null) where T : class
    {
        DropStopped();

        return routines.Any(r => r.Owner is T typed && (ownerMatches is null || ownerMatches(typed)));
    }

    internal static void FastForward<T>(Func<T, bool> ownerMatches = null) where T : class
    {
        DropStopped();

        // Each Finish returns only after Stop has removed the routine, or it throws, so the loop
        // moves on to the next newest match.
        while (routines.LastOrDefault(r => r.Owner is T typed && (ownerMatches is null || ownerMatches(typed))) is { } routine)
        {
            routine.Finish();
        }
    }

    /// Runs the routines started while a skip was running to their end, newest first.
    internal static void FinishStarted(SkipLog log)
    {
        DropStopped();

        while (routines.LastOrDefault(r => r.StartedWhileSkipping) is { } routine)
        {
            log.Line($"running {routine} to its end");

            routine.Finish();
        }
    }

    /// Forgets the routines owned by the given component.
    internal static void DropOwner(MonoBehaviour owner)
    {
        // Copied first, because Stop removes entries from the list being searched.
        foreach (SkipRoutine routine in routines.Where(r => r.Owner == owner).ToList())
        {
            routine.Stop();
        }
    }

    internal static string Describe<T>(Func<T, bool> ownerMatches = null) where T : class
    {
        DropStopped();

        return string.Join(", ", routines.Where(r => r.Owner is T typed && (ownerMatches is null || ownerMatches(typed)))
            .Select(r => r.Owner.name));
    }

    private static void DropStopped()
    {
        // Routines whose owner is destroyed or inactive no longer run.
        foreach (SkipRoutine routine in routines.Where(r => !r.Owner || !r.Owner.gameObject.activeInHierarchy).ToList())
        {
            routine.Stop();
        }
    }

    private sealed class SkipRoutine(MonoBehaviour owner, IEnumerator inner, bool startsVideo) : IEnumerator
    {
        internal readonly MonoBehaviour Owner = owner;

        /// Whether the routine was started while a skip was running.
        internal readonly bool StartedWhileSkipping = SkipWaitFeature.Current is not null;
        internal readonly bool StartsVideo = startsVideo;
        private readonly IEnumerator inner = inner;
        private bool done;

        public object Current => inner.Current;

        public override string ToString() => $"{Owner.name} {inner.GetType().Name}";

        /// <summary>
        /// Once stopped, MoveNext reports the end without touching the inner enumerator.
        /// </summary>
        public bool MoveNext() => !done && Step();

        public void Reset() => throw new NotSupportedException();

        /// Runs the routine to its end, stepping what it yields.
        public void Finish()
        {
            if (Owner is DialogueBox)
            {
                SkipWaitFeature.Current?.DialogueFinished();
            }

            // A video still loading: stop the routine and run the player's skip to its end instead.
            if (StartsVideo && ((CinematicPlayer)Owner).cinematicVideoPlayer is { IsLoading: true })
            {
                SkipWaitFeature.Current?.Log.Line($"{this}: video still loading, running its skip to the end");

                CinematicPlayer player = (CinematicPlayer)Owner;

                // The original routine is stopped and the player's waiting flags cleared. Its Skip
                // routine is then tracked as a plain routine (StartsVideo false) and finished
                // here.
                player.StopCoroutine(inner);
                player.isWaiting = false;
                player.isWaitingToPlay = false;

                Stop();

                SkipRoutine rest = new(Owner, player.Skip(), false);

                // Added to the list so that Stop and the Coroutine case find it like any tracked
                // routine.
                routines.Add(rest);

                rest.Finish();

                return;
            }

            for (int step = 0; ; step++)
            {
                if (step == MaxRoutineSteps)
                {
                    throw new InvalidOperationException($"{inner} did not finish after {step} steps");
                }

                if (Owner is DialogueBox dialogueBox)
                {
                    // Set before every step, so the dialogue neither holds for input nor reveals
                    // text slowly.
                    dialogueBox.waitingToAdvance = false;
                    dialogueBox.currentRevealSpeed = 100000f;
                }

                if (Owner is UIMsgProxy)
                {
                    PressToContinue();
                }

                // Also ends when this routine was stopped meanwhile, for example by something it
                // ran calling DropOwner.
                if (!(StartsVideo ? StepStartingVideo() : Step()) || done)
                {
                    return;
                }

                switch (inner.Current)
                {
                    // Plays the active act card's animation to its end.
                    case WaitForSeconds:
                        if (Owner is CinematicPlayer { actCard: { isActiveAndEnabled: true } card })
                        {
                            // Update(0f) refreshes the state info. The card then advances by the
                            // rest of its current state: a 2s state at normalizedTime 0.25
                            // advances 1.5s.
                            card.Update(0f);

                            AnimatorStateInfo info = card.GetCurrentAnimatorStateInfo(0);

                            card.Update(info.length * Mathf.Max(0f, 1f - info.normalizedTime));
                        }

                        break;
                    case SkipRoutine routine:
                        routine.Finish();

                        break;
                    case Coroutine:
                        // Finishes the routines started after this one.
                        while (routines[^1] != this)
                        {
                            routines[^1].Finish();
                        }

                        break;
                    case null:
                        break;
                    default:
                        throw new InvalidOperationException($"can't skip {inner} waiting on {inner.Current}");
                }
            }
        }

        /// Sets the routine's wasPressed field, as if the player had pressed to continue.
        private void PressToContinue()
        {
            (inner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SingleOrDefault(f => f.Name.Contains("wasPressed")) ?? throw new MissingFieldException(
                inner.GetType().FullName, "wasPressed")).SetValue(inner, true);
        }

        /// Steps the routine with its CinematicPlayer's video recorded as StartingVideo.
        private bool StepStartingVideo()
        {
            // Set only for the duration of one step, and cleared even if the step throws.
            StartingVideo = ((CinematicPlayer)Owner).cinematicVideoPlayer;

            try
            {
                return Step();
            }
            finally
            {
                StartingVideo = null;
            }
        }

        private bool Step()
        {
            if (inner.MoveNext())
            {
                return true;
            }

            Stop();

            return false;
        }

        public void Stop()
        {
            done = true;

            routines.Remove(this);
        }
    }
}
