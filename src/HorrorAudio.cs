/*
 * Builds the mod's horror sounds as float sample arrays and runs a networked curse that marks a
 * player and later executes them on screen. HorrorAudio renders each buffer from sums of sines,
 * seeded filtered noise and repeating decaying pulses, then soft-clips and fades it.
 * PassengerCurse keeps a CurseState that only the host advances in HostTick and shares through
 * Snapshot, while clients take it in through Apply and extrapolate elapsed time locally. Every
 * LateUpdate, Present compares the stage it last showed with the current one, tears down old
 * effects on a change, then plays the warning or the execution. Lights, listener filters, move
 * input and the head bone are borrowed while the curse shows and put back by CleanupEffects,
 * Release and ResetLocal.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace OddCompany;

/// <summary>
/// Holds only pure functions, and every noise source is seeded from its arguments, so calling one
/// again with the same arguments returns identical samples.
/// </summary>
public static class HorrorAudio
{
    /// <summary>
    /// Samples per second; each buffer is seconds times Rate long, and sample i sits at t = i /
    /// Rate.
    /// </summary>
    public const int Rate = 22050;
    /// <summary>
    /// One full turn in radians, so S takes frequencies in hertz.
    /// </summary>
    private const double Tau = Math.PI * 2.0;

    /// <summary>
    /// Role picks the clip length: 0 is 16 s, 1 is 1.6 s, 2 is 0.72 s, 3 is 8 s and 4 is 1.1 s. For
    /// example, role 0 gives 22050 * 16 = 352800 samples.
    /// </summary>
    public static float[] Render(int kind, int role)
    {
        // Kinds are limited by the length of Balance.Names and roles to 0 through 4; the switches
        // below have cases for kinds 0 to 6.
        if (kind < 0 || kind >= Balance.Names.Length || role < 0 || role > 4) throw new ArgumentOutOfRangeException();
        double duration = role == 0 ? 16.0 : role == 1 ? 1.6 : role == 2 ? 0.72 : role == 3 ? 8.0 : 1.1;
        // This shorter length also speeds up the age ramp, because age is t divided by duration.
        if (kind == 6 && role == 1) duration = 0.7;
        float[] data = new float[(int)(Rate * duration)];
        // Mixing kind and role into the seed gives each clip its own noise that is still
        // repeatable.
        System.Random noise = new(9137 + kind * 211 + role * 17);
        double smooth = 0, air = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double t = i / (double)Rate;
            double white = noise.NextDouble() * 2.0 - 1.0;
            // smooth is a one-pole low-pass of the white noise that gives a soft rumble, while
            // hiss is the sample-to-sample difference, which keeps only the sharp high part.
            smooth += (white - smooth) * 0.055;
            double hiss = white - air;
            air = white;
            double b = 0;
            if (role == 0) switch (kind)
                {
                    case 0: // static scream swelling on a low body
                        // Math.Pow(.5 + .5 * sin, 3) swells from 0 to 1 and back every 5.1 s and
                        // stays low for most of each cycle.
                        b = 0.18 * Math.Pow(.5 + .5 * Math.Sin(Tau * t / 5.1), 3) * (smooth * 3 + .4 * S(74, t, 2 * S(3.2, t))) + .17 * (Pulse(t, 1.73, .13) + .55 * Pulse(t + .22, 1.73, .08)) * S(47, t) + .024 * S(111, t, S(.43, t)); break;
                    case 1: // wet wing-breath swell
                        b = (.18 + .82 * Math.Pow(.5 + .5 * S(.19, t), 4)) * (.045 * S(146.8, t, 1.5 * S(.23, t)) + .042 * S(155.6, t, S(.17, t)) + .024 * S(220.2, t) + .3 * smooth) + .022 * S(54, t); break;
                    case 2: // wood tension with half-second spasms
                        b = (.45 + .55 * Math.Pow(.5 + .5 * S(.21, t), 2)) * (.16 * Pulse(t, .31, .017) * hiss + .12 * Pulse(t + .07, .93, .035) * S(940, t)) + .075 * S(66, t, 2 * S(2.1, t)) + .022 * S(1580, t, 5 * S(.13, t)); break;
                    case 3: // chord transformation plus subsonic pressure
                        // Restarts every 5.3 s at 1 and decays by e^-1.8 per second, giving
                        // repeated breaths.
                        double omenBreath = Math.Exp(-(t % 5.3) * 1.8);
                        b = omenBreath * (.095 * S(307, t) + .05 * S(431.7, t) + .028 * S(721, t)) + .04 * S(49, t) * (.6 + .4 * S(.37, t)) + .08 * smooth; break;
                    case 4: // electro-static eye blink beat
                        // blink climbs from 0 to 1 across each 2.7 s cycle.
                        double blink = ((t % 2.7) / 2.7);
                        // The fifth power stays quiet until late in the cycle, and the last 4%
                        // drops linearly to zero. For example, blink .5 gives about .031, and
                        // blink .98 gives .98^5 * .5, about .45.
                        double eyeOpen = Math.Pow(blink, 5) * (blink < .96 ? 1 : (1 - blink) / .04);
                        b = eyeOpen * (.2 * hiss + .09 * S(382, t, 3 * S(1.1, t))) + .035 * S(82.4, t) + .033 * S(87.3, t) + .1 * Pulse(t + .8, 2.7, .06) * S(92, t); break;
                    case 5:
                        b = .085 * S(39, t, 2 * S(.2, t)) + .05 * S(119, t, 3 * S(.31, t)) + .28 * smooth * Math.Pow(.5 + .5 * S(.17, t), 3); break;
                    case 6:
                        b = .055 * S(33, t, 2 * S(.19, t)) + .5 * smooth * Math.Pow(.5 + .5 * S(.27, t), 5) + .11 * hiss * Pulse(t, 1.37, .022); break;
                }
            else if (role == 3) switch (kind)
                {
                    // Role 3 clips are 8 s layers built mostly from fast Pulse trains.
                    case 0: b = .22 * Pulse(t, .53, .12) * S(57, t, 3 * S(8, t)) + .4 * smooth * (.4 + .6 * Pulse(t + .2, .71, .2)); break;
                    case 1: b = (.1 * S(183, t, 2 * S(1.1, t)) + .09 * S(194, t) + .055 * S(275, t)) * (.4 + .6 * Pulse(t, .74, .3)); break;
                    case 2: b = .23 * hiss * Pulse(t, .12, .024) + .095 * S(1100, t, 4 * S(5.5, t)) + .065 * S(66, t); break;
                    case 3: b = (.16 * S(307, t) + .11 * S(431.7, t)) * Pulse(t, .8, .22) + .08 * S(49, t, 2 * S(3, t)); break;
                    case 4: double beat = (t % 1.1) / 1.1; b = .22 * hiss * beat * beat + .12 * S(87.3, t, 4 * S(2, t)) * Pulse(t, .65, .18); break;
                    case 5: b = .13 * S(43, t, 6 * S(4, t)) + .13 * S(127, t) + .28 * smooth * Pulse(t, .43, .16); break;
                    case 6: b = .22 * Pulse(t, .29, .07) * S(41, t, 4 * S(9, t)) + .16 * hiss * Pulse(t + .1, .37, .03) + .12 * S(231, t, 3 * S(.7, t)); break;
                }
            else if (role == 4)
            {
                // The tail decays as exp(-4.5t), and the base pitch rises 37 Hz per kind, from 92
                // Hz for kind 0 to 314 Hz for kind 6. This branch has no switch, so every kind
                // gets a voice.
                double tail = Math.Exp(-t * 4.5); double p = 92 + kind * 37;
                b = tail * (.22 * S(p, t, 2 * S(8 + kind, t)) + .16 * S(p * 1.05946, t) + .3 * smooth) + .035 * S(p * .5, t) * Math.Exp(-t * 2);
            }
            else if (role == 1)
            {
                // age runs from 0 to 1 over the clip, and several cases use it to grow during the
                // clip.
                double age = t / duration;
                switch (kind)
                {
                    case 0: b = .25 * S(83, t, 5 * S(12, t)) + .7 * smooth * (.3 + age) + .1 * S(187, t); break;
                    case 1: b = .17 * S(183, t, 2 * S(2, t)) + .15 * S(194, t) + .15 * S(275, t) + .2 * smooth; break;
                    case 2: b = .28 * Pulse(t, .13, .02) * hiss + .17 * S(733, t, 5 * S(6, t)) + .06 * S(61, t); break;
                    case 3: b = (.25 * S(307, t) + .16 * S(431.7, t)) * (.3 + .7 * Pulse(t, .5, .13)) + .14 * S(49, t); break;
                    case 4: b = age * age * (.25 * hiss + .26 * S(172, t, 3 * S(4, t))) + .09 * S(87.3, t); break;
                    case 5: b = .2 * S(93, t, 8 * S(13, t)) + .2 * S(139, t) + .35 * smooth; break;
                    case 6: b = .22 * S(67, t, 7 * S(17, t)) + .19 * S(503, t, 3 * S(7, t)) + .5 * smooth * age; break;
                }
                // Gain climbs from 0.5 at the start to 1 at the end.
                b *= 0.5 + 0.5 * age;
            }
            else
            {
                // A sharp decay for short hits: about 0.50 at 0.1 s and about 0.25 at 0.2 s.
                double attack = Math.Exp(-t * 7);
                switch (kind)
                {
                    case 0: b = attack * (.5 * smooth * 3 + .22 * S(64, t, 6 * S(20, t))) + .16 * smooth * Math.Exp(-t * 3); break;
                    case 1: b = attack * (.23 * S(146.8, t) + .22 * S(155.6, t) + .16 * S(311, t)); break;
                    case 2: b = attack * (.4 * hiss + .15 * S(1220, t)); break;
                    case 3: b = attack * (.3 * S(71, t) + .25 * hiss) + .12 * S(431.7, t) * Math.Exp(-t * 5); break;
                    case 4: b = attack * (.38 * hiss + .22 * S(87.3, t)); break;
                    case 5: b = attack * (.38 * hiss + .22 * S(52, t, 7 * S(11, t))); break;
                    case 6: b = attack * (.32 * hiss + .32 * S(38, t, 9 * S(21, t))) + .16 * smooth * Math.Exp(-t * 3); break;
                }
            }
            // The fade rises linearly over the first 25 ms and falls over the final release time.
            double open = t / 0.025, close = duration - t;
            double release = role == 0 || role == 3 ? .35 : .1;
            // Math.Max(0, ...) below keeps a negative close value from flipping the sign of the
            // sample.
            double fade = Math.Min(1, Math.Min(open, close / release));
            // Tanh soft-clips loud sums, and because tanh stays below 1, every sample stays within
            // ±0.65.
            data[i] = (float)(Math.Tanh(b * 1.4) * .65 * Math.Max(0, fade));
        }
        // Makes both ends exactly zero; the first sample already is, but the last would otherwise
        // keep a small part of its fade.
        data[0] = data[^1] = 0;
        return data;
    }

    /// <summary>
    /// Half a second, 11025 samples: a 54 Hz thump, then a second 43 Hz thump at 0.65 strength
    /// starting 0.13 s later. Each decays within a few tens of milliseconds, with an 8 ms fade-in
    /// and a 40 ms fade-out.
    /// </summary>
    public static float[] RenderHeartbeat()
    {
        float[] data = new float[Rate / 2];
        for (int i = 0; i < data.Length; i++)
        {
            double t = i / (double)Rate;
            double first = S(54, t) * Math.Exp(-t * 26);
            double second = t < .13 ? 0 : S(43, t - .13) * Math.Exp(-(t - .13) * 30) * .65;
            double fade = Math.Max(0, Math.Min(1, Math.Min(t / .008, (.5 - t) / .04)));
            data[i] = (float)((first + second) * .32 * fade);
        }
        data[0] = data[^1] = 0;
        return data;
    }

    /// <summary>
    /// Role 0 lasts 3.5 s, role 1 lasts 6 s and role 2 is a 1.25 s hit. Each role uses its own
    /// fixed seed and a slightly faster noise smoother than Render.
    /// </summary>
    public static float[] RenderCurse(int role)
    {
        if (role < 0 || role > 2) throw new ArgumentOutOfRangeException();
        double duration = role == 0 ? 3.5 : role == 1 ? 6.0 : 1.25;
        float[] data = new float[(int)(Rate * duration)];
        System.Random noise = new(8821 + role); double smooth = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double t = i / (double)Rate;
            double white = noise.NextDouble() * 2 - 1; smooth += (white - smooth) * .075;
            double value = role == 0
                ? .25 * S(48, t, 5 * S(8, t)) + .13 * S(151, t, 3 * S(1.7, t)) + .35 * smooth + .13 * white * Pulse(t, .21, .04)
                : role == 1
                    ? .16 * S(37, t, 4 * S(3, t)) + .1 * S(74, t) + .2 * smooth + .24 * Pulse(t, .6, .09) * S(63, t) + .08 * S(311, t, S(.7, t))
                    : Math.Exp(-t * 9) * (.48 * white + .22 * S(73, t)) + .35 * smooth * Math.Exp(-t * 4) + .13 * S(157, t, 6 * S(15, t)) * Math.Exp(-t * 5);
            // 18 ms fade-in and 160 ms fade-out, clamped to the 0 to 1 range.
            double fade = Math.Max(0, Math.Min(1, Math.Min(t / .018, (duration - t) / .16)));
            data[i] = (float)(Math.Tanh(value * 1.3) * .65 * fade);
        }
        data[0] = data[^1] = 0; return data;
    }
    /// <summary>
    /// The modulation is added to the phase in radians, so passing another S call here wobbles the
    /// pitch.
    /// </summary>
    private static double S(double hz, double t, double modulation = 0) => Math.Sin(Tau * hz * t + modulation);
    /// <summary>
    /// Jumps to 1 at each multiple of period and decays with time constant width; for example,
    /// width .13 s falls to about .37 after .13 s.
    /// </summary>
    private static double Pulse(double t, double period, double width) => Math.Exp(-(t % period) / width);
}

/// <summary>
/// The payload the host shares with clients. When inShip is set, anchor and yaw are relative to the
/// elevator; otherwise they are world values. elapsed is the time spent in the current stage when
/// the snapshot was taken.
/// </summary>
[Serializable]
public sealed class CurseState
{
    public int stage;            // 0 inactive, 1 marked, 2 return, 3 takeoff, 4 resolved
    public int deathAnimation;    // detached-head animation when available; stock animation otherwise
    public ulong victim;
    public float elapsed;
    public float yaw;
    public bool inShip;
    public Vector3 anchor;
}

/// <summary>
/// Runs on every machine: the host decides stages, and every instance presents them locally.
/// </summary>
public sealed class PassengerCurse : MonoBehaviour
{
    private CurseState state = new();
    /// <summary>
    /// started is the host's stage start time, received is when a client last applied a state, and
    /// nextShake limits how often the camera shakes.
    /// </summary>
    private float started, received, nextShake;
    /// <summary>
    /// Id of the monster that made the mark; the host removes it on the first stage change.
    /// </summary>
    private int apparition;
    private bool killed, snapPlayed, held;
    private bool previousMoveInput;
    private bool faulted;
    private PlayerControllerB heldPlayer;
    private Transform heldHead;
    private Quaternion headRest;
    private GameObject performer;
    private Visuals performerVisual;
    private AudioSource eventAudio, snapAudio;
    private AudioLowPassFilter low;
    private AudioDistortionFilter distortion;
    /// <summary>
    /// -1 matches no stage, so the next Present always runs its stage setup.
    /// </summary>
    private int presentedStage = -1;
    private bool fx;
    private readonly List<LightLease> lights = new();

    public bool Marked => state.stage != 0;

    /// <summary>
    /// Host only: clears the curse when it was started by that monster.
    /// </summary>
    public void CancelFor(int monster)
    {
        if (Plugin.Instance.Host && apparition == monster) Reset();
    }

    /// <summary>
    /// Clients extrapolate from the last shared value; for example, elapsed 2.0 received 0.5 s ago
    /// reads as 2.5.
    /// </summary>
    private float Elapsed => Plugin.Instance.Host ? Time.time - started : state.elapsed + Time.time - received;

    /// <summary>
    /// Only the host can mark, and only while no curse is active; a new state wipes any old anchor
    /// and animation.
    /// </summary>
    public bool Mark(PlayerControllerB player, int monsterId)
    {
        if (!Plugin.Instance.Host || Marked) return false;
        state = new CurseState { stage = 1, victim = player.actualClientId };
        started = Time.time;
        apparition = monsterId;
        Debug.Log($"[OddCompany] Last Passenger marked client {player.actualClientId}. Takeoff curse is fatal.");
        return true;
    }

    /// <summary>
    /// Uses the live Elapsed, so a receiver resumes at the same point in the stage.
    /// </summary>
    public CurseState Snapshot()
    {
        return new CurseState { stage = state.stage, victim = state.victim, elapsed = Elapsed, anchor = state.anchor, yaw = state.yaw, inShip = state.inShip, deathAnimation = state.deathAnimation };
    }

    /// <summary>
    /// Drops states with an out-of-range stage or a negative or non-finite time. A drop back to
    /// stage 0 tears down local presentation and clears faulted, so a client that hit an error can
    /// present the next curse.
    /// </summary>
    public void Apply(CurseState incoming)
    {
        if (incoming.stage < 0 || incoming.stage > 4 || incoming.elapsed < 0 || float.IsNaN(incoming.elapsed) || float.IsInfinity(incoming.elapsed)) return;
        if (incoming.stage == 0 && state.stage != 0)
        {
            ResetLocal();
            faulted = false;
        }
        state = incoming;
        received = Time.time;
    }

    /// <summary>
    /// Returns null when no round is loaded or the victim is gone or disconnected.
    /// </summary>
    private PlayerControllerB Victim()
    {
        if (StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == state.victim && !player.disconnectedMidGame) return player;
        return null;
    }

    /// <summary>
    /// Host only. Turning the feature off or leaving the round clears any curse, and stage 4 is
    /// final.
    /// </summary>
    public void HostTick(bool enabled)
    {
        if (!Plugin.Instance.Host) return;
        if (!enabled || StartOfRound.Instance == null)
        {
            if (Marked) Reset();
            return;
        }
        if (!Marked || state.stage == 4) return;
        PlayerControllerB victim = Victim();
        // A missing victim always gives stage 4, so victim is not null below when the stage is 3.
        int stage = victim == null ? 4 : CurseRules.Next(state.stage, Elapsed, StartOfRound.Instance.shipIsLeaving, !victim.isPlayerDead && victim.isPlayerControlled);
        if (stage == state.stage) return;
        if (apparition != 0) { Plugin.Instance.Remove(apparition); apparition = 0; }
        state.stage = stage;
        // Restarting the clock makes Elapsed count from the start of the new stage.
        started = Time.time;
        if (stage == 3)
        {
            state.inShip = victim.isInHangarShipRoom;
            Transform elevator = StartOfRound.Instance.elevatorTransform;
            // Storing ship-relative values keeps the execution spot fixed to the elevator while
            // the ship moves.
            state.anchor = state.inShip ? elevator.InverseTransformPoint(victim.transform.position) : victim.transform.position;
            state.yaw = state.inShip ? victim.transform.eulerAngles.y - elevator.eulerAngles.y : victim.transform.eulerAngles.y;
            state.deathAnimation = FindDecapitation();
        }
    }

    /// <summary>
    /// Returns the index of the first ragdoll whose DeadBodyInfo has a detached head, or 0 with a
    /// warning when none has one; the index is later passed to KillPlayer as the death animation.
    /// </summary>
    private int FindDecapitation()
    {
        var ragdolls = StartOfRound.Instance.playerRagdolls;
        for (int i = 0; i < ragdolls.Count; i++)
        {
            if (ragdolls[i] == null) continue;
            DeadBodyInfo body = ragdolls[i].GetComponentInChildren<DeadBodyInfo>(true);
            if (body != null && body.detachedHead && body.detachedHeadObject != null) return i;
        }
        Debug.LogWarning("[OddCompany] No detached-head ragdoll in this build; using ordinary death animation.");
        return 0;
    }

    /// <summary>
    /// An exception stops presentation on this component until Apply sees stage 0 or Reset runs.
    /// </summary>
    private void LateUpdate()
    {
        if (Plugin.Instance == null || faulted) return;
        try { Present(); }
        catch (Exception error)
        {
            Debug.LogError("[OddCompany] Curse presentation stopped: " + error);
            ResetLocal();
            faulted = true;
        }
    }

    private void Present()
    {
        PlayerControllerB local = Plugin.LocalPlayer, victim = Victim();
        float time = Elapsed;
        // Runs once per stage change, clearing everything the previous stage had borrowed.
        if (presentedStage != state.stage)
        {
            CleanupEffects();
            Release();
            if (eventAudio != null) eventAudio.Stop();
            if (state.stage != 3) DestroyPerformer();
            presentedStage = state.stage;
            if (state.stage == 1 && local != null && local.actualClientId == state.victim)
            {
                PlayEvent(0, false);
                if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("THE LAST PASSENGER", "It has seen you. It will return when the ship leaves.", true, false, "LastPassenger");
            }
            // If the victim cannot be found on this frame, no performer is made for this stage,
            // because presentedStage is already updated.
            if (state.stage == 3 && victim != null)
            {
                snapPlayed = false;
                killed = false;
                performer = new GameObject("Last Passenger execution");
                // Parenting with worldPositionStays false makes it follow the ship, matching the
                // ship-relative anchor.
                if (state.inShip && StartOfRound.Instance != null) performer.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
                performerVisual = new Visuals(performer.transform, 5);
                PlayEvent(1, true);
            }
        }
        if (state.stage != 1 && state.stage != 3) return;
        float limit = state.stage == 1 ? 4f : 6.5f;
        // After 4 s in stage 1 or 6.5 s in stage 3, everything is torn down again each frame; the
        // teardown calls do nothing once they are cleared.
        if (time > limit)
        {
            CleanupEffects();
            Release();
            DestroyPerformer();
            if (eventAudio != null) eventAudio.Stop();
            return;
        }
        bool localPlaying = local != null && local.isPlayerControlled && !local.isPlayerDead;
        // The stage 1 warning goes only to the victim, while stage 3 effects reach anyone in the
        // ship room as well as the victim.
        bool localEligible = localPlaying && (state.stage == 1 ? local.actualClientId == state.victim : local.isInHangarShipRoom || local.actualClientId == state.victim);
        if (localEligible) Effects(local, time); else CleanupEffects();
        if (state.stage != 3 || victim == null) return;

        Vector3 center = state.inShip && StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform.TransformPoint(state.anchor) : state.anchor;
        float yaw = state.yaw + (state.inShip && StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform.eulerAngles.y : 0);
        Quaternion rotation = Quaternion.Euler(0, yaw, 0);
        if (performer != null)
        {
            // Stands 0.58 m behind the anchor and faces the same way, and the pose aims 1.6 m
            // above the anchor.
            performer.transform.position = center - rotation * Vector3.forward * .58f;
            performer.transform.rotation = rotation;
            performerVisual.ExecutionPose(time, center + Vector3.up * 1.6f);
        }
        // Until the snap, every machine pins the victim to the anchor, and only the victim's own
        // client blocks their movement.
        if (!victim.isPlayerDead && time < CurseRules.SnapSeconds)
        {
            victim.transform.position = center;
            if (local == victim) Hold(victim);
            if (heldHead == null && victim.thisPlayerModel != null)
                foreach (Transform bone in victim.thisPlayerModel.bones)
                    if (bone != null && bone.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0) { heldHead = bone; headRest = bone.localRotation; break; }
            if (heldHead != null)
            {
                // The twist ramps from 1.5 s to 2.4 s; for example, at 1.95 s amount is 0.5,
                // giving 32.5° and 12.5°.
                float amount = Mathf.Clamp01((time - 1.5f) / .9f);
                heldHead.localRotation = headRest * Quaternion.Euler(0, amount * 65, amount * 25);
            }
        }
        // Plays once per execution, after handing back input and the head, and can be heard only
        // in the ship room or by the victim.
        if (time >= CurseRules.SnapSeconds && !snapPlayed)
        {
            snapPlayed = true;
            Release();
            if (snapAudio == null) snapAudio = gameObject.AddComponent<AudioSource>();
            snapAudio.playOnAwake = false; snapAudio.spatialBlend = 0; snapAudio.volume = Plugin.Instance.WarningVolume;
            if (local != null && local.movementAudio != null) snapAudio.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            if (local != null && (local.isInHangarShipRoom || local == victim)) snapAudio.PlayOneShot(Plugin.Instance.CurseSounds[2]);
        }
        if (CurseRules.ShouldKill(state.stage, time, local == victim, killed))
        {
            // Setting killed first keeps the kill to a single call even if the check passes again.
            killed = true;
            Release();
            if (!victim.isPlayerDead)
            {
                int animation = state.deathAnimation;
                // Falls back to animation 0 when the stored index is outside this client's ragdoll
                // list.
                if (animation < 0 || animation >= StartOfRound.Instance.playerRagdolls.Count) animation = 0;
                victim.KillPlayer(rotation * new Vector3(.5f, 1.8f, 1.5f), true, CauseOfDeath.Snipped, animation, Vector3.zero, false);
            }
        }
    }

    /// <summary>
    /// Saves the original input flag only on the first hold, so the per-frame calls do not save
    /// their own true value.
    /// </summary>
    private void Hold(PlayerControllerB player)
    {
        if (!held) { held = true; heldPlayer = player; previousMoveInput = player.disableMoveInput; }
        player.disableMoveInput = true;
    }

    private void Release()
    {
        if (held && heldPlayer != null) heldPlayer.disableMoveInput = previousMoveInput;
        held = false; heldPlayer = null;
        if (heldHead != null) heldHead.localRotation = headRest;
        heldHead = null;
    }

    /// <summary>
    /// Crew clips reach only players in the ship room and the victim. Playback starts at Elapsed,
    /// capped just before the clip ends, so late presenters hear the same moment.
    /// </summary>
    private void PlayEvent(int clip, bool crew)
    {
        PlayerControllerB local = Plugin.LocalPlayer;
        if (local == null || (crew && !local.isInHangarShipRoom && local.actualClientId != state.victim)) return;
        if (eventAudio == null) eventAudio = gameObject.AddComponent<AudioSource>();
        eventAudio.playOnAwake = false; eventAudio.spatialBlend = 0; eventAudio.loop = false;
        if (local.movementAudio != null) eventAudio.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
        eventAudio.volume = Plugin.Instance.WarningVolume;
        eventAudio.clip = Plugin.Instance.CurseSounds[clip];
        eventAudio.time = Mathf.Min(Elapsed, eventAudio.clip.length - .01f);
        eventAudio.Play();
    }

    /// <summary>
    /// Lights within 24 m are captured once per effects session and dimmed every frame.
    /// </summary>
    private void Effects(PlayerControllerB player, float time)
    {
        if (!fx)
        {
            fx = true;
            foreach (Light value in FindObjectsOfType<Light>())
                if (value != null && value.enabled && Vector3.Distance(value.transform.position, player.transform.position) < 24f)
                    lights.Add(new LightLease(value));
        }
        if (player.activeAudioListener != null && Plugin.Instance.CurseDistortion > 0)
        {
            GameObject target = player.activeAudioListener.gameObject;
            // A filter is added only when the listener has none of that type, so filters from
            // elsewhere are never taken over or destroyed here. Distortion 0.5 gives a cutoff of
            // 11700 Hz.
            if (low == null && target.GetComponent<AudioLowPassFilter>() == null)
            { low = target.AddComponent<AudioLowPassFilter>(); low.cutoffFrequency = Mathf.Lerp(22000f, 1400f, Plugin.Instance.CurseDistortion); }
            if (distortion == null && target.GetComponent<AudioDistortionFilter>() == null)
            { distortion = target.AddComponent<AudioDistortionFilter>(); distortion.distortionLevel = Plugin.Instance.CurseDistortion * .7f; }
        }
        float beat = Mathf.Sin(time * 17) + .45f * Mathf.Sin(time * 29);
        // With flicker 1, lights drop to 8% while beat is positive and to 85% otherwise.
        float multiplier = 1 - Plugin.Instance.CurseFlicker * (beat > 0 ? .92f : .15f);
        foreach (var light in lights) light.Apply(multiplier);
        if (Time.time >= nextShake && Plugin.Instance.CurseShake > 0 && HUDManager.Instance != null)
        {
            nextShake = Time.time + .65f;
            // A shake setting above 0.6 picks Small, and anything lower picks Big; shakes repeat
            // at most every 0.65 s.
            HUDManager.Instance.ShakeCamera(Plugin.Instance.CurseShake > .6f ? ScreenShakeType.Small : ScreenShakeType.Big);
        }
    }

    private void CleanupEffects()
    {
        foreach (var light in lights) light.Restore();
        lights.Clear();
        if (low != null) { low.enabled = false; Destroy(low); }
        low = null;
        if (distortion != null) { distortion.enabled = false; Destroy(distortion); }
        distortion = null;
        fx = false;
    }

    private void DestroyPerformer()
    {
        if (performerVisual != null) performerVisual.Dispose();
        performerVisual = null;
        if (performer != null) Destroy(performer);
        performer = null;
    }

    /// <summary>
    /// Undoes only local presentation and leaves the shared state alone; Reset also clears the
    /// state and timers.
    /// </summary>
    private void ResetLocal()
    {
        CleanupEffects();
        Release();
        DestroyPerformer();
        if (eventAudio != null) eventAudio.Stop();
        if (snapAudio != null) snapAudio.Stop();
        presentedStage = -1;
        killed = false;
        snapPlayed = false;
    }

    public void Reset()
    {
        ResetLocal();
        faulted = false;
        state = new CurseState();
        started = received = Time.time;
        apparition = 0;
    }

    private void OnDisable() => ResetLocal();
    private void OnDestroy() => ResetLocal();

    /// <summary>
    /// Scales a light's intensity while respecting changes the game makes to it meanwhile.
    /// </summary>
    private sealed class LightLease
    {
        private readonly Light light;
        private float baseline, last;
        public LightLease(Light value) { light = value; baseline = last = value.intensity; }
        public void Apply(float multiplier)
        {
            if (light == null) return;
            // If something else changed the intensity since the last write, that value becomes the
            // new baseline; for example, baseline 2 at .5 writes 1, and a later game value of 3 is
            // then scaled instead.
            if (!Mathf.Approximately(light.intensity, last)) baseline = light.intensity;
            last = baseline * multiplier;
            light.intensity = last;
        }
        public void Restore()
        {
            // Restores the baseline only if the light still holds the last value written here.
            if (light != null && Mathf.Approximately(light.intensity, last)) light.intensity = baseline;
        }
    }
}
