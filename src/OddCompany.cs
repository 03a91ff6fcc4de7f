/*
 * Holds the game's rules as plain functions and small state holders: fixed tuning numbers, damage
 * and hit-zone geometry, spawn and marking checks, a heartbeat rhythm challenge, a per-kind
 * sighting gate with a cooldown, and a staged curse timeline. None of the shown code reads engine
 * objects. Callers pass in distances, angles, timers and flags, and act on the returned booleans,
 * counts or stage numbers. HeartbeatRules and SightingGate keep per-instance state; the rest is
 * stateless.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Unity.Netcode;

namespace OddCompany
{
    public static class Balance
    {
        public const int Protocol = 10;
        public const float PliggaWindup = 0.8f;
        public const float BlackoutChaseSpeed = 5.2f;
        public const float BlackoutLungeSpeed = 11f;
        public const float BlackoutWindup = 0.6f;
        public const float BlackoutLungeTime = 0.85f;

        /// <summary>
        /// Names and Advice are parallel seven-entry arrays indexed by the same kind number, and
        /// SightingGate sizes its seen table from Names.
        /// </summary>
        public static readonly string[] Names = new string[] { "pligga", "Hushloom", "Backstitch", "Tollbud", "Foldback", "The Last Passenger", "The Blackout" };
        public static readonly string[] Advice = new string[] {
            "Nine-metre tongue sweep! Retreat, circle behind or use cover; spit obscures your visor.",
            "Sprinting charges its shriek. Crouch before the pulse or leave its ten-metre radius.",
            "Crouch across cyan stitches. Walking also triggers snares; the hunter follows.",
            "Stand still for two seconds at the OUTER edge of its six-metre ring to earn a short pass.",
            "It races along your footsteps only 2.5 seconds behind. Keep moving; do not double back.",
            "Do not stare. Its mark returns at takeoff. The curse is fatal.",
            "Sidestep its rasping lunge or use solid cover. If grabbed, steady six heartbeats; crew can hit it twice to rescue you." };

        /// <summary>
        /// Clamps the request to what health allows; gentle keeps a 20-point reserve. Health 30,
        /// request 50, gentle gives min(50, 10) = 10, and health 15 gentle gives 0 rather than a
        /// negative value.
        /// </summary>
        public static int Damage(int health, int requested, bool gentle)
        {
            return Math.Max(0, Math.Min(requested, gentle ? health - 20 : health));
        }

        public static bool InTongue(float forward, float sideways, float height)
        {
            return forward >= 0f && forward <= 9f && Math.Abs(sideways) <= 1.1f && Math.Abs(height) < 2f;
        }

        public static bool InSweep(float forward, float sideways, float height, float previous, float current)
        {
            // Degrees off the forward axis, with positive values on the positive sideways side.
            double angle = Math.Atan2(sideways, forward) * 180.0 / Math.PI;
            // The sweep covers -50 to +50 degrees inside a 9-metre half-disc, and previous and
            // current are progress fractions across it. With 0.5 and 0.6 the accepted arc is -7 to
            // 17 degrees, because 7 degrees of slack is added on each side.
            return forward >= 0f && forward * forward + sideways * sideways <= 81f && Math.Abs(height) < 2f
                && angle >= -50f + 100f * previous - 7f && angle <= -50f + 100f * current + 7f;
        }

        public static bool OutsideRoll(double roll, float chance)
        {
            return roll < chance;
        }

        public static bool PassengerRoll(double roll, float chance, int spawned, bool alreadySpawned)
        {
            // Once spawned reaches 2, the roll is ignored and the spawn is forced, but only while
            // chance is positive and none exists yet.
            return !alreadySpawned && chance > 0f && (roll < chance || spawned >= 2);
        }

        public static int Toughness(int kind)
        {
            return kind == 0 || kind == 3 || kind == 6 ? 8 : 6;
        }

        public static int CorpseTier(int kind)
        {
            return kind == 5 || kind == 6 ? 3 : (kind == 0 || kind == 3 ? 2 : 1);
        }

        public static bool CanCommitDeath(bool host, bool dead)
        {
            return host && !dead;
        }

        public static bool BlackoutCanGrab(float distance, bool clear, bool eligible)
        {
            return eligible && clear && distance <= 1.8f;
        }

        public static bool CanSpawn(float distance, bool visible, bool pathComplete)
        {
            return distance >= 14f && distance <= 65f && !visible && pathComplete;
        }

        public static float RemainingStamina(float current, float drain)
        {
            // Floors at 0.15 but never raises the value. Current 0.1 with drain 0.5 stays at 0.1.
            return Math.Min(current, Math.Max(0.15f, current - drain));
        }

        public static bool ZoneMatches(bool insideFactory, bool outside)
        {
            // True when exactly one of the two flags is set.
            return insideFactory != outside;
        }

        public static bool CanMark(float distance, float angle, bool clear, bool looking, bool sameZone)
        {
            return distance <= 22f && angle <= 65f && clear && looking && sameZone;
        }
    }

    public sealed class HeartbeatRules
    {
        public const float Lead = 2f;
        public const float Interval = 0.85f;
        public const float Window = 0.18f;
        public int Hits;
        public int Mistakes;
        public int Beat;
        /// <summary>
        /// Beat n is due at 2 + 0.85n seconds, so the sixth beat (n = 5) falls at 6.25.
        /// </summary>
        public float NextBeat => Lead + Beat * Interval;
        public bool Done => Hits >= 6 || Mistakes >= 3;
        public bool Won => Hits >= 6;
        public bool Tap(float elapsed)
        {
            if (Done) return false;
            // Any tap outside ±0.18 s of the due beat counts as a mistake, and each tap consumes
            // one beat whether it hits or not.
            bool hit = Math.Abs(elapsed - NextBeat) <= Window;
            if (hit) Hits++; else Mistakes++;
            Beat++;
            return hit;
        }
        public void Advance(float elapsed)
        {
            // Counts every beat whose window has fully passed as a missed beat, stopping once
            // Done.
            while (!Done && elapsed > NextBeat + Window) { Mistakes++; Beat++; }
        }
        public static bool ValidResult(int hits, int mistakes, float elapsed)
        {
            // A finished result must have exactly one terminal condition: six hits or three
            // mistakes, not both and not neither.
            if (hits < 0 || mistakes < 0 || hits > 6 || mistakes > 3 || (hits == 6) == (mistakes == 3)) return false;
            // A win before 6.07 s is impossible, since that is the sixth beat at 6.25 minus the
            // 0.18 window.
            return hits < 6 || elapsed >= 6.07f;
        }
        public static bool PlayVictory(int stage, bool won, float elapsed)
        {
            // True only during the first two seconds of stage 3.
            return stage == 3 && won && elapsed >= 0 && elapsed < 2;
        }
    }

    public sealed class SightingGate
    {
        readonly bool[] seen = new bool[Balance.Names.Length];
        float nextAllowed;
        public void Reset() { Array.Clear(seen, 0, seen.Length); nextAllowed = 0; }
        public static bool Visible(float distance, bool inView, bool clearLine, bool eligible)
        {
            return eligible && distance <= 12f && inView && clearLine;
        }
        public bool Consume(int kind, float now, bool attack, bool enabled)
        {
            if (kind < 0 || kind >= seen.Length || seen[kind])
                return false;
            // The kind is marked seen before the other checks, so a sighting suppressed by attack,
            // disabled or cooldown is never reported until Reset.
            seen[kind] = true;
            if (!enabled || attack || now < nextAllowed)
                return false;
            // Starts a 45-second cooldown shared across all kinds.
            nextAllowed = now + 45f;
            return true;
        }
    }

    public static class CurseRules
    {
        public const float GazeSeconds = 0.6f;
        public const float VisionSeconds = 3.5f;
        public const float SnapSeconds = 2.4f;
        public const float FinishSeconds = 6f;
        public static int Next(int stage, float elapsed, bool leaving, bool victimAlive)
        {
            // A dead victim is checked before leaving, so death wins when both hold in stages 1 or
            // 2.
            if ((stage == 1 || stage == 2) && !victimAlive) return 4;
            if ((stage == 1 || stage == 2) && leaving) return 3;
            if (stage == 1 && elapsed >= VisionSeconds) return 2;
            if (stage == 3 && elapsed >= FinishSeconds) return 4;
            return stage;
        }
        public static bool ShouldKill(int stage, float elapsed, bool localVictim, bool alreadyKilled)
        {
            // The kill fires inside the 2.4 to 6 second part of stage 3, before Next moves the
            // curse to stage 4.
            return stage == 3 && elapsed >= SnapSeconds && elapsed < FinishSeconds && localVictim && !alreadyKilled;
        }
    }
}
