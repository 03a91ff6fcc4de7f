/*
 * Runs one enemy creature on either the host or a client. On the host, Tick picks a behaviour by
 * Kind that steers a NavMeshAgent and sets phase, Mood, charge, aim and marks. State packs these
 * fields into a CreatureState. On a client, Apply copies them back and Update eases the transform
 * toward the received position and yaw. The cue counter rises with each sound cue, so a client
 * plays a sound only when a received cue is ahead of its own. Hit only forwards a request through
 * Plugin; TakeHit removes health and Die shuts the creature down, and Initialize must run before
 * Update or Apply, which use the visuals it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace OddCompany
{
    public sealed class Creature : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Passenger look time per client id; it grows while a player keeps looking and drops to
        /// zero as soon as they stop.
        /// </summary>
        readonly Dictionary<ulong, float> gaze = new Dictionary<ulong, float>();

        public int Id, Kind;
        public float Born;
        public Vector3 Home;
        public bool Outside, Dead;
        public int Mood { get; private set; }

        /// <summary>
        /// Only the host gets a NavMeshAgent, so on clients Stop and Move do nothing and Tick
        /// returns at once.
        /// </summary>
        bool host;
        NavMeshAgent agent;
        Visuals visual;
        /// <summary>
        /// Latest state received through Apply; clients smooth the transform toward it every frame.
        /// </summary>
        CreatureState remote;
        /// <summary>
        /// phase is the step within the current kind's behaviour; cue counts sound cues so peers
        /// can spot new ones.
        /// </summary>
        int phase, cue;
        int cueRole = 1;
        int health = 3;
        /// <summary>
        /// All of these are absolute Time.time values in seconds, except charge, which runs from 0
        /// to 1.
        /// </summary>
        float deadline, cooldown, charge, nextMark, nextRoam, stunnedUntil, alertUntil, staggerReady;
        /// <summary>
        /// Players already damaged in the current Pligga sweep, so each is hurt at most once per
        /// sweep.
        /// </summary>
        readonly HashSet<ulong> swept = new HashSet<ulong>();
        /// <summary>
        /// Trail points shown by the visuals: Backstitch's dropped marks, Foldback's sampled
        /// footsteps, or whatever Apply received on a client.
        /// </summary>
        readonly List<Mark> marks = new List<Mark>();
        /// <summary>
        /// Foldback's delayed copy of its target's path, sampled every 0.2 s and capped at 20
        /// entries.
        /// </summary>
        readonly Queue<Mark> footsteps = new Queue<Mark>();
        /// <summary>
        /// Tollbud bookkeeping per client id: stillness score, pass expiry time and the position
        /// from the previous tick.
        /// </summary>
        readonly Dictionary<ulong, float> stillness = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> passes = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, Vector3> lastPosition = new Dictionary<ulong, Vector3>();
        Vector3 aim, roam, previousTrail;
        /// <summary>
        /// ulong.MaxValue means no player is being followed.
        /// </summary>
        ulong trailOwner = ulong.MaxValue;
        float trailTick;
        float blackoutMemory;
        Vector3 blackoutLastSeen;
        /// <summary>
        /// ulong.MaxValue means no remembered target.
        /// </summary>
        ulong blackoutTarget = ulong.MaxValue;

        struct Mark
        {
            public Vector3 point;
            public float time;
            public Mark(Vector3 position, float when) { point = position; time = when; }
        }

        public void Initialize(int id, int kind, bool isHost, bool outside)
        {
            Outside = outside;
            Id = id; Kind = kind; host = isHost;
            // health starts at Balance.Toughness(kind), and TakeHit takes one point per hit.
            Born = Time.time; Home = transform.position; health = Balance.Toughness(kind);
            // Gives Face and the visuals a point 5 units ahead before any target exists.
            aim = transform.position + transform.forward * 5f;
            int layer = LayerMask.NameToLayer("Enemies");
            // Falls back to a fixed layer index when no layer named Enemies exists.
            gameObject.layer = layer >= 0 ? layer : 19;
            CapsuleCollider c = gameObject.AddComponent<CapsuleCollider>();
            c.isTrigger = false;
            c.center = Vector3.up; c.height = 2f; c.radius = 0.65f;
            // Kind 0 gets a taller, wider capsule than the default.
            if (kind == 0) { c.center = Vector3.up * 1.3f; c.height = 2.6f; c.radius = 0.85f; }
            visual = new Visuals(transform, kind);
            if (host)
            {
                agent = gameObject.AddComponent<NavMeshAgent>();
                agent.radius = 0.35f; agent.height = 1.8f; agent.speed = 1.5f;
                agent.angularSpeed = 180f; agent.acceleration = 6f; agent.stoppingDistance = 0.5f;
                // Kind 6 gets a much higher acceleration so its lunges reach speed quickly.
                if (kind == 6) agent.acceleration = 40f;
                agent.autoTraverseOffMeshLink = false;
                // Delays Backstitch's first mark by 5 s after spawning.
                nextMark = Time.time + 5f;
            }
        }

        void Update()
        {
            if (Plugin.Instance == null) return;
            if (Dead) { visual.Corpse(); return; }
            if (!host && remote != null)
            {
                // Exponential smoothing that does not depend on frame rate: at a 60 fps frame time
                // of about 0.0167 s, the factor 1 - exp(-0.2) closes about 18% of the remaining
                // gap.
                transform.position = Vector3.Lerp(transform.position, remote.position,
                    1f - Mathf.Exp(-12f * Time.deltaTime));
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.Euler(0f, remote.yaw, 0f), 1f - Mathf.Exp(-12f * Time.deltaTime));
            }
            // Probes 0.85 units along the agent's intended direction from 1 unit up and halts on a
            // blocked line; the next Move call clears isStopped again.
            if (host && agent != null && agent.isOnNavMesh && agent.desiredVelocity.sqrMagnitude > 0.01f)
            {
                Vector3 eye = transform.position + Vector3.up;
                if (!Plugin.ClearLine(eye, eye + agent.desiredVelocity.normalized * 0.85f)) agent.isStopped = true;
            }
            visual.Animate(phase, Mood, charge, aim, Points(), Time.time - Born);
            Plugin.Instance.EncounterHint(Kind, transform.position);
        }

        public CreatureState State()
        {
            return new CreatureState
            {
                id = Id, kind = Kind, position = transform.position, yaw = transform.eulerAngles.y,
                phase = phase, cue = cue, mood = Mood, cueRole = cueRole, outside = Outside, dead = Dead,
                charge = charge, aim = aim, marks = Points()
            };
        }

        /// <summary>
        /// A dead state snaps the pose and calls Die without copying anything else. Otherwise every
        /// field is copied, and marks are rebuilt with local timestamps, keeping at most 12.
        /// </summary>
        public void Apply(CreatureState state)
        {
            if (state.dead)
            {
                transform.position = state.position;
                transform.rotation = Quaternion.Euler(0f, state.yaw, 0f);
                Die();
                return;
            }
            // A sound plays only when the counter has advanced, so resending the same state does
            // not replay it.
            if (state.cue > cue) visual.Sound(state.cueRole);
            cue = state.cue; phase = state.phase; Mood = state.mood; cueRole = state.cueRole;
            charge = state.charge; aim = state.aim; remote = state;
            marks.Clear();
            if (state.marks != null)
                for (int i = 0; i < Mathf.Min(12, state.marks.Length); i++)
                    marks.Add(new Mark(state.marks[i], Time.time));
        }

        Vector3[] Points()
        {
            Vector3[] result = new Vector3[marks.Count];
            for (int i = 0; i < marks.Count; i++) result[i] = marks[i].point;
            return result;
        }

        void Cue(int role = 1) { cue++; cueRole = role; visual.Sound(role); }
        void Stop() { if (agent != null && agent.isOnNavMesh) agent.isStopped = true; }

        /// <summary>
        /// Outside creatures refuse destinations within 12 units of the ship's elevator transform
        /// and stop instead. A destination with no NavMesh within 2 units also stops the agent.
        /// </summary>
        void Move(Vector3 destination, float speed)
        {
            if (Outside && StartOfRound.Instance != null &&
                Vector3.Distance(destination, StartOfRound.Instance.elevatorTransform.position) < 12f)
            {
                Stop();
                return;
            }
            if (agent == null || !agent.isOnNavMesh) return;
            if (!NavMesh.SamplePosition(destination, out NavMeshHit hit, 2f, NavMesh.AllAreas)) { Stop(); return; }
            agent.isStopped = false; agent.speed = speed; agent.SetDestination(hit.position);
        }

        void Roam()
        {
            Mood = 0;
            // A new roam point is chosen every 9 s, or sooner once the creature is within 1.5
            // units of the old one.
            if (Time.time >= nextRoam || Vector3.Distance(transform.position, roam) < 1.5f)
            {
                nextRoam = Time.time + 9f;
                GameObject[] pool = RoundManager.Instance == null ? null
                    : Outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
                // Home is the fallback when there are no AI nodes or all 10 random draws land 22
                // units or more away.
                roam = Home;
                if (pool != null && pool.Length > 0)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        GameObject node = pool[Random.Range(0, pool.Length)];
                        if (node != null && Vector3.Distance(node.transform.position, transform.position) < 22f)
                        { roam = node.transform.position; break; }
                    }
                }
            }
            Move(roam, 1.2f);
        }

        /// <summary>
        /// range shrinks to each accepted distance, so the closest match wins whatever the list
        /// order. With range 26 and players at 20 and 12, the player at 12 is returned; a player at
        /// exactly 26 is excluded.
        /// </summary>
        PlayerControllerB Nearest(float range, bool requireSight)
        {
            PlayerControllerB best = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(p)) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d >= range) continue;
                if (requireSight && !Sees(p)) continue;
                range = d; best = p;
            }
            return best;
        }

        bool Sees(PlayerControllerB player)
        {
            return Plugin.ClearLine(transform.position + Vector3.up, player.transform.position + Vector3.up);
        }

        /// <summary>
        /// Applies Plugin's general eligibility check plus a zone match, so only players on the
        /// same side as the creature (inside or outside) count.
        /// </summary>
        public bool EligibleFor(PlayerControllerB player) =>
            Plugin.Eligible(player) && Balance.ZoneMatches(player.isInsideFactory, Outside);

        float Distance(PlayerControllerB player) => Vector3.Distance(transform.position, player.transform.position);

        /// <summary>
        /// Turns only around the vertical axis and ignores targets almost directly underneath.
        /// </summary>
        void Face(Vector3 point)
        {
            Vector3 heading = point - transform.position; heading.y = 0f;
            if (heading.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(heading);
        }

        public void Tick()
        {
            if (Dead || !host || agent == null || !agent.isOnNavMesh) return;
            // Mood is reset on every tick, so each behaviour must set it again each time.
            Mood = 0;
            // Kind 5 skips the 6 s spawn grace period and stuns, and it never moves.
            if (Kind == 5) { Passenger(); return; }
            // During the 6 s after spawning, and while stunned, the creature stops and shows Mood
            // 4.
            if (Time.time - Born < 6f || Time.time < stunnedUntil)
            { Mood = 4; Stop(); return; }
            switch (Kind)
            {
                case 0: Pligga(); break;
                case 1: Hushloom(); break;
                case 2: Backstitch(); break;
                case 3: Tollbud(); break;
                case 4: Foldback(); break;
                case 6: Blackout(); break;
            }
        }

        /// <summary>
        /// Phase 0 chases, phase 1 winds up, phase 2 sweeps. A finished windup falls straight into
        /// the sweep on the same tick, and a finished sweep falls through to retargeting.
        /// </summary>
        void Pligga()
        {
            if (phase == 1)
            {
                Mood = 2; Stop(); Face(aim);
                // charge rises from 0 to 1 over the windup; with 0.5 s left of a 2 s windup it is
                // 0.75.
                charge = 1f - Mathf.Clamp01((deadline - Time.time) / Balance.PliggaWindup);
                if (Time.time < deadline) return;
                phase = 2; Mood = 3; deadline = Time.time + 1f; charge = 0f;
                swept.Clear(); Cue(2);
            }
            if (phase == 2)
            {
                Mood = 3; Stop();
                // Passing the previous and current charge lets InSweep test only the slice of the
                // arc covered since the last tick.
                float start = charge;
                charge = Mathf.Clamp01(1f - (deadline - Time.time));
                Vector3 forward = aim - transform.position; forward.y = 0f; forward.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!EligibleFor(player) || swept.Contains(player.actualClientId)) continue;
                    Vector3 rel = player.transform.position - transform.position;
                    if (!Balance.InSweep(Vector3.Dot(rel, forward), Vector3.Dot(rel, side), rel.y, start, charge)) continue;
                    if (!Sees(player)) continue;
                    // A player is recorded only when Hurt succeeds, so a refused hit can still
                    // land later in the same sweep.
                    if (Plugin.Instance.Hurt(player, 35, 0.3f, Kind)) swept.Add(player.actualClientId);
                }
                if (Time.time < deadline) return;
                phase = 0; charge = 0f; cooldown = Time.time + 3.5f;
            }
            PlayerControllerB target = Nearest(26f, true);
            if (target == null) { Roam(); return; }
            Mood = 1;
            // Within 9 units and off cooldown, it starts a windup. While cooling down it still
            // closes in until 3 units away, then holds.
            if (Distance(target) < 9f && Time.time >= cooldown)
            {
                aim = target.transform.position; phase = 1; Mood = 2;
                deadline = Time.time + Balance.PliggaWindup; Stop(); Face(aim); Cue(1);
            }
            else if (Distance(target) > 3f) Move(target.transform.position, 2.8f);
            else Stop();
        }

        void Hushloom()
        {
            // Only the first eligible, visible, sprinting player within 18 units counts as the
            // runner.
            PlayerControllerB runner = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (EligibleFor(p) && Distance(p) < 18f && Sees(p) && Plugin.Instance.GetSignal(p).sprint)
                { runner = p; break; }
            if (phase == 1)
            {
                Mood = 2; Stop();
                if (Time.time < deadline) return;
                // When the 2 s windup ends, each eligible, visible, non-crouching player within 10
                // units takes one hit; phase 2 then pauses 0.6 s.
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    if (EligibleFor(player) && Distance(player) < 10f && Sees(player) && !Plugin.Instance.GetSignal(player).crouch)
                        Plugin.Instance.Hurt(player, 30, 0.4f, Kind);
                phase = 2; Mood = 3; deadline = Time.time + 0.6f;
                Cue(2); return;
            }
            if (phase == 2)
            {
                Mood = 3;
                if (Time.time < deadline) return;
                phase = 0; charge = 0f; cooldown = Time.time + 3f;
            }
            // Each tick with a runner adds 0.25, so four such ticks fill the charge; with no
            // runner it drains 0.025 per tick, taking 40 ticks to empty.
            charge = Mathf.Clamp01(charge + (runner == null ? -0.025f : 0.25f));
            if (charge >= 1f && Time.time >= cooldown)
            { phase = 1; Mood = 2; deadline = Time.time + 2f; Stop(); Cue(1); return; }
            if (runner != null) { Mood = 1; Move(runner.transform.position, 3.5f); }
            else { Mood = 0; Roam(); }
        }

        void Backstitch()
        {
            // Roam runs first, and a visible, non-crouching player within 16 units then overrides
            // its destination.
            Roam();
            PlayerControllerB near = Nearest(16f, true);
            if (near != null && !Plugin.Instance.GetSignal(near).crouch)
                { Mood = 1; Move(near.transform.position, 3.2f); }
            float now = Time.time;
            // Marks expire 20 s after being dropped.
            for (int i = marks.Count - 1; i >= 0; i--) if (now - marks[i].time > 20f) marks.RemoveAt(i);
            if (Time.time >= nextMark)
            {
                nextMark = Time.time + 1.2f;
                // A mark drops at most every 1.2 s, only once the creature has moved more than 1
                // unit from the last one, and the oldest is removed beyond 8.
                if (marks.Count == 0 || Vector3.Distance(marks[marks.Count - 1].point, transform.position) > 1f)
                {
                    marks.Add(new Mark(transform.position, Time.time)); Cue(2);
                    if (marks.Count > 8) marks.RemoveAt(0);
                }
            }
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(player) || Plugin.Instance.GetSignal(player).crouch) continue;
                foreach (Mark mark in marks)
                {
                    // Marks younger than 1.5 s are harmless, so the creature cannot hurt players
                    // with a mark it has only just dropped.
                    if (now - mark.time <= 1.5f) continue;
                    if (Vector3.Distance(player.transform.position, mark.point) < 1.5f &&
                        Plugin.ClearLine(mark.point + Vector3.up * 0.5f, player.transform.position + Vector3.up))
                    {
                        alertUntil = Time.time + 3f;
                        // At most one mark is checked to a hit per player per tick; the cue plays
                        // only when Hurt succeeds.
                        if (!Plugin.Instance.Hurt(player, 22, 0.35f, Kind)) break;
                        Cue(2); break;
                    }
                }
            }
            phase = marks.Count > 0 ? 1 : 0;
            if (Time.time < alertUntil) Mood = 1;
        }

        /// <summary>
        /// Guards Home. Every visible player within 9 units must stand still: each tick within 0.12
        /// units of the last position adds 0.2, so 10 steady ticks earn a 10 s pass. Any moving
        /// player resets the score to zero and keeps the 3 s countdown running.
        /// </summary>
        void Tollbud()
        {
            PlayerControllerB near = Nearest(9f, true);
            if (near == null)
            {
                phase = 0; charge = 0f; stillness.Clear();
                if (Vector3.Distance(transform.position, Home) > 0.8f) Move(Home, 1f);
                else Stop();
                return;
            }
            Stop(); Face(near.transform.position); Mood = 2;
            bool held = true;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(player)) continue;
                if (Distance(player) > 9f || !Sees(player)) continue;
                ulong id = player.actualClientId;
                bool hadBefore = lastPosition.TryGetValue(id, out Vector3 before);
                lastPosition[id] = player.transform.position;
                // Players with an active pass are skipped and do not stop the creature from
                // holding.
                if (passes.TryGetValue(id, out float pass) && Time.time < pass) continue;
                held = false;
                stillness.TryGetValue(id, out float count);
                count = hadBefore && Vector3.Distance(before, player.transform.position) < 0.12f
                    ? count + 0.2f : 0f;
                stillness[id] = count;
                if (count >= 2f) { passes[id] = Time.time + 10f; stillness[id] = 0f; }
                else if (phase == 1 && Time.time >= deadline && Distance(player) < 6f)
                    Plugin.Instance.Hurt(player, 40, 0.4f, Kind);
            }
            // held stays true only when every player in range holds a pass.
            if (held) { phase = 2; Mood = 0; charge = 0f; return; }
            if (phase != 1) { phase = 1; deadline = Time.time + 3f; Cue(1); }
            // With 1 s of the 3 s countdown left, charge is about 0.67. Each expiry restarts the
            // countdown, so hits repeat every 3 s.
            charge = 1f - Mathf.Clamp01((deadline - Time.time) / 3f);
            if (Time.time >= deadline) { Mood = 3; deadline = Time.time + 3f; Cue(2); }
        }

        /// <summary>
        /// Walks the tracked player's own path about 2.5 s behind them. The current owner is kept
        /// within 40 units while the 8 s alert lasts, even out of sight; otherwise the nearest
        /// visible player within 30 units takes over. A new owner clears the trail and sets a 3 s
        /// cooldown before contact can hurt.
        /// </summary>
        void Foldback()
        {
            PlayerControllerB near = null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(player)) continue;
                if (player.actualClientId == trailOwner && Distance(player) < 40f && Time.time < alertUntil)
                    near = player;
            }
            if (near == null) near = Nearest(30f, true);
            if (near != null && Sees(near)) alertUntil = Time.time + 8f;
            if (near == null) { footsteps.Clear(); marks.Clear(); trailOwner = ulong.MaxValue; phase = 0; Roam(); return; }
            Mood = 1;
            if (near.actualClientId != trailOwner)
            {
                footsteps.Clear(); marks.Clear(); trailOwner = near.actualClientId;
                previousTrail = near.transform.position; phase = 0;
                cooldown = Time.time + 3f; Cue(1);
            }
            if (Time.time >= trailTick)
            {
                trailTick = Time.time + 0.2f;
                footsteps.Enqueue(new Mark(near.transform.position, Time.time));
                while (footsteps.Count > 20) footsteps.Dequeue();
            }
            if (footsteps.Count > 0 && Time.time - footsteps.Peek().time >= 2.5f)
            {
                Mark step = footsteps.Dequeue();
                // Two consecutive steps more than 10 units apart break the trail, which starts a 7
                // s cooldown and stops the creature.
                if (Vector3.Distance(previousTrail, step.point) > 10f)
                {
                    footsteps.Clear(); marks.Clear(); phase = 0; Mood = 0;
                    cooldown = Time.time + 7f; Stop(); return;
                }
                previousTrail = step.point;
                aim = step.point; Move(aim, 5f); phase = 1;
            }
            else if (phase == 0) Stop();
            marks.Clear();
            int shown = 0;
            foreach (Mark step in footsteps)
            {
                // Shows every other footstep, starting with the oldest, up to 6 marks, so at most
                // the 11 oldest entries are drawn from.
                if (shown++ % 2 != 0 || marks.Count >= 6) continue;
                marks.Add(step);
            }
            // charge ramps from 0 to 1 over the first 7 s of the creature's life.
            charge = Mathf.Clamp01((Time.time - Born) / 7f);
            if (phase != 1 || Time.time < cooldown) return;
            // Contact damage applies only while following a trail and off cooldown, to visible
            // players closer than 1.7 units.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(player) || Distance(player) >= 1.7f || !Sees(player)) continue;
                if (Plugin.Instance.Hurt(player, 35, 0.3f, Kind))
                { Mood = 3; Cue(2); }
            }
        }

        /// <summary>
        /// Phase 3 means Grab holds this creature. Phase 2 is a lunge that tries to grab a player
        /// within 65 degrees of forward and ends at its deadline or within 0.6 units of aim,
        /// followed by a 1.6 s cooldown. A target stays remembered for 6 s after it was last seen
        /// within 34 units.
        /// </summary>
        void Blackout()
        {
            if (Plugin.Instance.Grab.Holds(Id)) { phase = 3; Mood = 3; Stop(); return; }
            if (Time.time < cooldown) { phase = 0; Mood = 0; Stop(); return; }
            if (phase == 2)
            {
                Mood = 3; Move(aim, Balance.BlackoutLungeSpeed);
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!EligibleFor(player)) continue;
                    if (!Balance.BlackoutCanGrab(Distance(player), Sees(player), true)) continue;
                    if (Vector3.Angle(transform.forward, player.transform.position - transform.position) >= 65f) continue;
                    if (Plugin.Instance.Grab.Begin(Id, player))
                    { phase = 3; Stop(); Cue(2); break; }
                }
                if (phase == 3) return;
                if (Time.time >= deadline || Vector3.Distance(transform.position, aim) < 0.6f)
                { phase = 0; charge = 0f; cooldown = Time.time + 1.6f; Stop(); }
                return;
            }
            PlayerControllerB target = null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!EligibleFor(player)) continue;
                if (player.actualClientId != blackoutTarget || Distance(player) >= 34f ||
                    Time.time >= blackoutMemory) continue;
                target = player; break;
            }
            if (target == null) target = Nearest(34f, true);
            if (target == null) { phase = 0; charge = 0f; Roam(); return; }
            bool visible = Sees(target);
            if (visible)
            {
                blackoutTarget = target.actualClientId; blackoutMemory = Time.time + 6f;
                blackoutLastSeen = target.transform.position;
            }
            // When out of sight, any windup is dropped and the creature heads for the point where
            // it last saw the target.
            if (!visible)
            {
                phase = 0; charge = 0f; Mood = 1; Move(blackoutLastSeen, Balance.BlackoutChaseSpeed);
                return;
            }
            if (phase == 1)
            {
                Mood = 2; Stop();
                charge = 1f - Mathf.Clamp01((deadline - Time.time) / Balance.BlackoutWindup);
                // aim tracks the target during the first half of the windup and then locks in
                // place.
                if (charge < 0.5f) { aim = target.transform.position; Face(aim); }
                if (Time.time < deadline) return;
                Vector3 d = aim - transform.position; d.y = 0f;
                // The lunge point overshoots the locked aim by 3.5 units, capped at 9 from the
                // creature: a target 4 units away gives 7.5, and one 7 units away gives 9.
                aim = transform.position + d.normalized * Mathf.Min(9f, d.magnitude + 3.5f);
                phase = 2; Mood = 3; deadline = Time.time + Balance.BlackoutLungeTime;
                Cue(2); return;
            }
            Mood = 1; Move(target.transform.position, Balance.BlackoutChaseSpeed);
            // A windup starts only once the creature has closed to 5 units while chasing.
            if (Distance(target) > 5f) return;
            aim = target.transform.position;
            phase = 1; Mood = 2; charge = 0f;
            deadline = Time.time + Balance.BlackoutWindup; Stop(); Face(aim); Cue(1);
        }

        /// <summary>
        /// Gives an 8 s cooldown before the next lunge and a 2 s stun, during which Tick stops the
        /// creature and shows Mood 4.
        /// </summary>
        public void ReleasedGrab()
        {
            phase = 0; charge = 0f; cooldown = Time.time + 8f;
            stunnedUntil = Time.time + 2f; Stop();
        }

        void Passenger()
        {
            Stop();
            // While Curse reports Marked, the creature only shows Mood 2 and checks no gaze.
            if (Plugin.Instance.Curse.Marked) { Mood = 2; return; }
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null) continue;
                Signal s = Plugin.Instance.GetSignal(player);
                // Aim vector from a point 1.5 units up on the player to a point 2.2 units up on
                // the creature; CanMark gets its length, the angle from the player's look
                // direction, sight, witness id and eligibility.
                Vector3 direction = (transform.position + Vector3.up * 2.2f) -
                    (player.transform.position + Vector3.up * 1.5f);
                bool looking = Balance.CanMark(direction.magnitude,
                    Vector3.Angle(s.look, direction), Sees(player), s.witness == Id, EligibleFor(player));
                gaze.TryGetValue(player.actualClientId, out float look);
                look = looking ? look + 0.2f : 0f;
                gaze[player.actualClientId] = look;
                if (looking) { Face(player.transform.position); Mood = 1; }
                // Gaze grows by 0.2 each tick while looking continues. Once it reaches
                // CurseRules.GazeSeconds and Mark accepts, the loop ends so only one player is
                // marked per tick.
                if (look >= CurseRules.GazeSeconds && Plugin.Instance.Curse.Mark(player, Id))
                { Mood = 2; Cue(1); return; }
            }
        }

        /// <summary>
        /// Any positive force on a live creature forwards a request with this Id. Damage is applied
        /// later through TakeHit, and the method returns true in every case.
        /// </summary>
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (!Dead && Plugin.Instance != null && force > 0)
                Plugin.Instance.RequestHit(Id, playerWhoHit);
            return true;
        }

        /// <summary>
        /// Each call removes exactly one health point, whatever the force. A held kind 6 creature
        /// hands the rescue to Grab and is not staggered.
        /// </summary>
        public void TakeHit(ulong attacker)
        {
            if (Dead) return;
            bool held = Kind == 6 && Plugin.Instance.Grab.Holds(Id);
            if (held) Plugin.Instance.Grab.Rescue(Id, attacker);
            health--;
            // A stagger can happen at most once every 3 s: a 0.65 s stun, a reset phase and a 1 s
            // cooldown.
            if (!held && Time.time >= staggerReady)
            {
                staggerReady = Time.time + 3f;
                stunnedUntil = Time.time + 0.65f;
                phase = 0; charge = 0f; cooldown = Time.time + 1f;
                Mood = 4; Stop(); Cue(2);
            }
            if (health <= 0) Plugin.Instance.Killed(this);
        }

        /// <summary>
        /// Only the first call does anything. It turns off the agent and every child collider and
        /// switches the visuals to a corpse.
        /// </summary>
        public void Die()
        {
            if (Dead) return;
            Dead = true; Stop();
            if (agent != null) agent.enabled = false;
            foreach (Collider col in GetComponentsInChildren<Collider>()) col.enabled = false;
            visual.Corpse();
        }

        void OnDestroy() { if (visual != null) visual.Dispose(); }
    }
}
