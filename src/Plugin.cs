/*
 * Runs the creature mod inside the game. Awake reads the settings, renders every kind's clips and
 * the curse clips, loads the face texture and adds the grab, curse and effect components. Each
 * Update registers the packet handler when the messaging manager changes, ends the round once the
 * ship is neither landed nor leaving, and every 0.2 s sends the local player's signal to the host.
 * Only the host spawns creatures, ticks them, the grab and the curse, and sends every other client
 * a numbered snapshot, which clients mirror if it is newer. All traffic is one JSON Packet per
 * named message, and a packet addressed to the local client goes straight to Handle.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace OddCompany
{
    [BepInPlugin("oddcompany.creatures", "Odd Company", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        const string Channel = "OddCompany.Packet";
        /// <summary>
        /// These are the packet op codes that Handle dispatches on. A new op needs a branch there
        /// and the same number on every peer.
        /// </summary>
        const int SignalOp = 0, StateOp = 1, DamageOp = 2, HitOp = 3, GrabOp = 4;
        /// <summary>
        /// These are the kinds an ordinary spawn picks from. Kind 5 is absent because Spawn chooses
        /// it only through the passenger roll.
        /// </summary>
        static readonly int[] Ordinary = { 0, 1, 2, 3, 4, 6 };

        public static Plugin Instance;
        public static PlayerControllerB LocalPlayer => StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;

        public readonly List<Creature> Creatures = new List<Creature>();
        public readonly SightingGate Sightings = new SightingGate();
        public AudioClip[,] Sounds;
        public AudioClip[] CurseSounds;
        public Texture2D Face;
        public HeartbeatGrab Grab;
        public PassengerCurse Curse;
        CombatEffects effects;

        ConfigEntry<float> warningVolume, ambienceVolume, sightingVolume, curseDistortion, curseFlicker, curseShake, outsideChance, passengerChance;
        ConfigEntry<bool> sightingScares, gentle;
        ConfigEntry<int> maxCreatures;
        public float WarningVolume => warningVolume.Value;
        public float AmbienceVolume => ambienceVolume.Value;
        public float SightingVolume => sightingVolume.Value;
        public float CurseDistortion => curseDistortion.Value;
        public float CurseFlicker => curseFlicker.Value;
        public float CurseShake => curseShake.Value;
        public bool SightingScares => sightingScares.Value;
        public bool Gentle => gentle.Value;
        public bool Host => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// This holds the latest signal from each client id. It is filled only on the host by
        /// Handle and read by GetSignal and Killed.
        /// </summary>
        readonly Dictionary<ulong, Signal> signals = new Dictionary<ulong, Signal>();
        /// <summary>
        /// This holds the time each player was last hurt, keyed by client id, to space hits at
        /// least one second apart in Hurt.
        /// </summary>
        readonly Dictionary<ulong, float> lastHurt = new Dictionary<ulong, float>();
        /// <summary>
        /// This holds the kinds whose tip has already been shown this round, and EndRound clears
        /// it.
        /// </summary>
        readonly HashSet<int> hinted = new HashSet<int>();
        CustomMessagingManager messaging;
        bool active, passengerSpawned, versionWarned;
        /// <summary>
        /// On the host, serial numbers the outgoing snapshots starting at 1. On a client, received
        /// is the newest serial applied so far.
        /// </summary>
        int nextId = 1, serial, received, spawned;
        float nextTick, nextSpawn;

        void Awake()
        {
            Instance = this;
            warningVolume = Config.Bind("Audio", "WarningVolume", 0.8f, "Volume of warnings, strikes and the heartbeat (0-1).");
            ambienceVolume = Config.Bind("Audio", "AmbienceVolume", 0.5f, "Volume of each creature's ambience and pursuit beds (0-1).");
            sightingVolume = Config.Bind("Audio", "SightingVolume", 0.7f, "Volume of the first-sighting scare (0-1).");
            sightingScares = Config.Bind("Audio", "SightingScares", true, "Play a scare the first time each kind is seen in a round.");
            curseDistortion = Config.Bind("Curse", "CurseDistortion", 0.6f, "How much the curse muffles and distorts sound (0-1).");
            curseFlicker = Config.Bind("Curse", "CurseFlicker", 0.8f, "How hard the curse flickers nearby lights (0-1).");
            curseShake = Config.Bind("Curse", "CurseShake", 0.5f, "Camera shake during the curse (0 turns it off).");
            gentle = Config.Bind("Gameplay", "Gentle", false, "Creatures never take a player below 20 health (the host's setting counts).");
            maxCreatures = Config.Bind("Spawning", "MaxCreatures", 4, "How many creatures the host spawns in a round.");
            outsideChance = Config.Bind("Spawning", "OutsideChance", 0.35f, "Chance that a creature spawns outside (0-1).");
            passengerChance = Config.Bind("Spawning", "PassengerChance", 0.15f, "Chance that a spawn is The Last Passenger, once a round (0 turns it off).");
            // Each kind gets five clips, indexed [kind, role], and each clip is built from samples
            // rendered by HorrorAudio.
            Sounds = new AudioClip[Balance.Names.Length, 5];
            for (int kind = 0; kind < Balance.Names.Length; kind++)
                for (int role = 0; role < 5; role++)
                    Sounds[kind, role] = Clip(Balance.Names[kind] + " " + role, HorrorAudio.Render(kind, role));
            CurseSounds = new AudioClip[3];
            for (int role = 0; role < 3; role++) CurseSounds[role] = Clip("Last Passenger curse " + role, HorrorAudio.RenderCurse(role));
            Face = new Texture2D(2, 2);
            // Face.png is read from the folder of this plug-in's own assembly, and LoadImage
            // resizes the 2x2 placeholder to fit the image. If the file is missing, ReadAllBytes
            // throws before the components below are added.
            ImageConversion.LoadImage(Face, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Face.png")));
            Grab = gameObject.AddComponent<HeartbeatGrab>();
            Curse = gameObject.AddComponent<PassengerCurse>();
            effects = gameObject.AddComponent<CombatEffects>();
            Debug.Log("[OddCompany] Loaded " + Balance.Names.Length + " creatures.");
        }

        static AudioClip Clip(string name, float[] samples)
        {
            // The clip has one channel, so the frame count equals samples.Length, and it is not
            // streamed, so SetData fills it in one call.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, HorrorAudio.Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static bool Eligible(PlayerControllerB player) =>
            player != null && player.isPlayerControlled && !player.isPlayerDead;

        /// <summary>
        /// This is true when no collider on the round's mask lies between the two points; trigger
        /// colliders never block the line.
        /// </summary>
        public static bool ClearLine(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

        static bool InView(Camera camera, Vector3 point)
        {
            // Viewport x and y run from 0 to 1 across the screen and z is the depth in front of
            // the camera. The point must therefore be on screen, in front of the camera and
            // unobstructed.
            Vector3 screen = camera.WorldToViewportPoint(point);
            return screen.z > 0f && screen.x >= 0f && screen.x <= 1f && screen.y >= 0f && screen.y <= 1f &&
                ClearLine(camera.transform.position, point);
        }

        void Update()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null || StartOfRound.Instance == null) return;
            // Comparing by reference re-registers the handler whenever a new messaging manager
            // appears. Resetting received lets the first snapshot of the new connection pass the
            // serial > received test.
            if (messaging != manager.CustomMessagingManager)
            {
                messaging = manager.CustomMessagingManager;
                messaging.RegisterNamedMessageHandler(Channel, Receive);
                received = 0;
            }
            // A round lasts from landing through takeoff. EndRound runs once, on the first Update
            // after both flags clear, because active is false from then on.
            bool round = StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving;
            if (active && !round) EndRound();
            active = round;
            // Everything below this point runs at most five times a second.
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.2f;
            // Every peer sends its signal, the host included; the host's own signal reaches Handle
            // directly through Send.
            SendSignal();
            if (!Host) return;
            // Spawning stops once takeoff begins, but creatures, the grab and the curse keep
            // ticking until the round ends.
            if (StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving) Spawn();
            // Iterating over a copy means changes to Creatures during a tick do not disturb the
            // loop.
            foreach (Creature creature in Creatures.ToArray()) if (creature != null) creature.Tick();
            Grab.HostTick(active);
            Curse.HostTick(active);
            Packet state = new Packet { op = StateOp, serial = ++serial, monsters = Creatures.Where(c => c != null).Select(c => c.State()).ToArray(),
                curse = Curse.Snapshot(), grab = Grab.Snapshot() };
            foreach (ulong client in manager.ConnectedClientsIds) if (client != manager.LocalClientId) Send(client, state);
        }

        void EndRound()
        {
            // This runs on every peer, so both the host's creatures and the mirrored copies on
            // clients are destroyed.
            foreach (Creature creature in Creatures) if (creature != null) Destroy(creature.gameObject);
            Creatures.Clear();
            Sightings.Reset();
            Grab.Reset();
            hinted.Clear();
            spawned = 0; passengerSpawned = false; nextSpawn = 0f;
        }

        void Spawn()
        {
            // A round gets at most maxCreatures spawns, at least 8 s apart. If a check below
            // fails, nextSpawn stays as it was, so the next tick tries again with fresh rolls.
            if (spawned >= maxCreatures.Value || Time.time < nextSpawn || RoundManager.Instance == null) return;
            // The passenger roll gets the random value, the configured chance, the spawn count so
            // far and whether a passenger has already spawned; if it fails, an ordinary kind is
            // drawn.
            int kind = Balance.PassengerRoll(Random.value, passengerChance.Value, spawned, passengerSpawned) ? 5 : Ordinary[Random.Range(0, Ordinary.Length)];
            bool outside = Balance.OutsideRoll(Random.value, outsideChance.Value);
            GameObject[] nodes = outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
            if (nodes == null || nodes.Length == 0) return;
            GameObject node = nodes[Random.Range(0, nodes.Length)];
            if (node == null) return;
            Vector3 point = node.transform.position;
            PlayerControllerB nearest = null;
            float distance = float.MaxValue;
            bool seen = false;
            // This finds the eligible player closest to the node, and notes whether any eligible
            // player's camera sees a point one unit above the node.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!Eligible(player)) continue;
                float d = Vector3.Distance(point, player.transform.position);
                if (d < distance) { distance = d; nearest = player; }
                if (player.gameplayCamera != null && InView(player.gameplayCamera, point + Vector3.up)) seen = true;
            }
            if (nearest == null) return;
            NavMeshPath path = new NavMeshPath();
            // complete is true only when the NavMesh has a full path from the node to the nearest
            // player.
            bool complete = NavMesh.CalculatePath(point, nearest.transform.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
            if (!Balance.CanSpawn(distance, seen, complete)) return;
            // Ids come only from this counter, which EndRound does not reset, so ids stay unique
            // across rounds.
            Creature creature = Create(nextId++, kind, true, outside, point, 0f);
            spawned++;
            if (kind == 5) passengerSpawned = true;
            nextSpawn = Time.time + 8f;
            Debug.Log("[OddCompany] Spawned " + Balance.Names[kind] + " #" + creature.Id + (outside ? " outside" : " inside"));
        }

        Creature Create(int id, int kind, bool host, bool outside, Vector3 position, float yaw)
        {
            GameObject body = new GameObject("Odd Company " + Balance.Names[kind]);
            body.transform.position = position;
            body.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Creature creature = body.AddComponent<Creature>();
            // The host flag separates a creature the host simulates from a client's mirrored copy.
            creature.Initialize(id, kind, host, outside);
            Creatures.Add(creature);
            return creature;
        }

        void SendSignal()
        {
            PlayerControllerB player = LocalPlayer;
            if (player == null) return;
            // sellBodies tells the host whether SellBodiesBridge is available on this peer; Killed
            // needs every client to report it.
            Signal signal = new Signal { sprint = player.isSprinting, crouch = player.isCrouching, sellBodies = SellBodiesBridge.Available };
            if (player.gameplayCamera != null)
            {
                signal.look = player.gameplayCamera.transform.forward;
                // witness is set to the id of the first living kind-5 creature whose point 2.2
                // units above its origin is in view.
                foreach (Creature creature in Creatures)
                    if (creature != null && creature.Kind == 5 && !creature.Dead &&
                        InView(player.gameplayCamera, creature.transform.position + Vector3.up * 2.2f))
                    { signal.witness = creature.Id; break; }
            }
            Send(NetworkManager.ServerClientId, new Packet { op = SignalOp, signal = signal });
        }

        /// <summary>
        /// A player with no signal yet gets a new default Signal rather than null.
        /// </summary>
        public Signal GetSignal(PlayerControllerB player) =>
            player != null && signals.TryGetValue(player.actualClientId, out Signal signal) ? signal : new Signal();

        public bool Hurt(PlayerControllerB player, int damage, float stamina, int kind)
        {
            // Players who are ineligible or currently held by the grab are skipped, and the false
            // result tells the caller that nothing was sent.
            if (!Eligible(player) || Grab.IsVictim(player.actualClientId)) return false;
            // For example, a player hurt at 10.0 s is spared until 11.0 s. The time is recorded
            // only when a packet is actually sent.
            if (lastHurt.TryGetValue(player.actualClientId, out float last) && Time.time - last < 1f) return false;
            lastHurt[player.actualClientId] = Time.time;
            // The damage is dealt by the victim's own peer in TakeDamage, and the host sends its
            // Gentle setting with it so that setting is the one applied.
            Send(player.actualClientId, new Packet { op = DamageOp, damage = damage, stamina = stamina, kind = kind, gentle = Gentle });
            return true;
        }

        public void RequestHit(int id, PlayerControllerB attacker)
        {
            // On the host, a null attacker counts as the server's client. A client forwards only
            // the creature id, and Handle then uses the sender as the attacker.
            if (Host) Find(id)?.TakeHit(attacker == null ? NetworkManager.ServerClientId : attacker.actualClientId);
            else Send(NetworkManager.ServerClientId, new Packet { op = HitOp, id = id });
        }

        public void Killed(Creature creature)
        {
            if (!Balance.CanCommitDeath(Host, creature.Dead)) return;
            creature.Die();
            Grab.Removed(creature.Id);
            Curse.CancelFor(creature.Id);
            // A body drops only if every connected client's latest signal reports SellBodies, so
            // any client with no signal yet prevents the drop.
            if (SellBodiesBridge.Available && NetworkManager.Singleton.ConnectedClientsIds.All(id => signals.TryGetValue(id, out Signal s) && s.sellBodies))
                SellBodiesBridge.Drop(creature);
        }

        public void Remove(int id)
        {
            Creature creature = Find(id);
            if (!Host || creature == null) return;
            Destroy(creature.gameObject);
            Creatures.Remove(creature);
            Grab.Removed(id);
        }

        /// <summary>
        /// The message goes to the server; on the host itself, Send hands it directly to Handle.
        /// </summary>
        public void GrabMessage(int session, int action, int beats = 0, int mistakes = 0) =>
            Send(NetworkManager.ServerClientId, new Packet { op = GrabOp, id = session, grabAction = action, beats = beats, mistakes = mistakes });

        public void EncounterHint(int kind, Vector3 position)
        {
            PlayerControllerB player = LocalPlayer;
            // A tip shows at most once per kind per round and only within 15 units. A hint from
            // too far away does not mark the kind, so a closer one later still shows.
            if (!Eligible(player) || hinted.Contains(kind) || Vector3.Distance(player.transform.position, position) > 15f) return;
            hinted.Add(kind);
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(Balance.Names[kind], Balance.Advice[kind], false, false, "OddCompany" + kind);
        }

        Creature Find(int id) => Creatures.FirstOrDefault(c => c != null && c.Id == id);

        void Send(ulong client, Packet packet)
        {
            packet.version = Balance.Protocol;
            NetworkManager manager = NetworkManager.Singleton;
            // A packet to the local client skips serialization, so the host's own signals and hits
            // follow the same Handle path as remote ones.
            if (client == manager.LocalClientId) { Handle(client, packet); return; }
            string text = JsonUtility.ToJson(packet);
            // The buffer starts at two bytes per character plus a little extra and may grow to
            // int.MaxValue, so large snapshots still fit. Delivery is reliable, fragmented and in
            // order.
            using (FastBufferWriter writer = new FastBufferWriter(text.Length * 2 + 16, Allocator.Temp, int.MaxValue))
            {
                writer.WriteValueSafe(text);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string text);
            Handle(sender, JsonUtility.FromJson<Packet>(text));
        }

        void Handle(ulong sender, Packet packet)
        {
            // A packet with another protocol number is dropped whatever its op, and only the first
            // such packet is logged.
            if (packet.version != Balance.Protocol)
            {
                if (!versionWarned) Debug.LogWarning("[OddCompany] Dropped a packet of protocol " + packet.version + "; this build speaks " + Balance.Protocol + ".");
                versionWarned = true;
                return;
            }
            // Signals are stored only on the host, stamped with the host's own receive time.
            if (packet.op == SignalOp && Host && packet.signal != null)
            {
                packet.signal.received = Time.time;
                signals[sender] = packet.signal;
            }
            else if (packet.op == StateOp && !Host && packet.serial > received)
            {
                received = packet.serial;
                Mirror(packet.monsters ?? new CreatureState[0]);
                if (packet.curse != null) Curse.Apply(packet.curse);
                if (packet.grab != null) Grab.Apply(packet.grab);
            }
            else if (packet.op == DamageOp) TakeDamage(packet);
            else if (packet.op == HitOp && Host) Find(packet.id)?.TakeHit(sender);
            else if (packet.op == GrabOp && Host) Grab.Message(sender, packet);
        }

        void Mirror(CreatureState[] states)
        {
            // Local creatures missing from the snapshot are destroyed and null entries are
            // dropped. The missing ones are then created at the snapshot's position and yaw, and
            // every creature receives its state.
            foreach (Creature creature in Creatures.ToArray())
                if (creature == null || states.All(s => s.id != creature.Id))
                {
                    if (creature != null) Destroy(creature.gameObject);
                    Creatures.Remove(creature);
                }
            foreach (CreatureState state in states)
            {
                Creature creature = Find(state.id);
                if (creature == null) creature = Create(state.id, state.kind, false, state.outside, state.position, state.yaw);
                creature.Apply(state);
            }
        }

        void TakeDamage(Packet packet)
        {
            PlayerControllerB player = LocalPlayer;
            if (!Eligible(player)) return;
            // Balance.Damage decides the amount from the current health, the sent damage and the
            // host's gentle flag. No damage is dealt when the result is 0 or less, but stamina and
            // the combat effects still apply.
            int damage = Balance.Damage(player.health, packet.damage, packet.gentle);
            if (damage > 0) player.DamagePlayer(damage, true, true, CauseOfDeath.Mauling);
            player.sprintMeter = Balance.RemainingStamina(player.sprintMeter, packet.stamina);
            effects.Apply(packet.kind);
        }
    }
}
