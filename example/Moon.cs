/*
 * Builds a four-slot moon scene from Unity objects, starts it as a Netcode host or client, loads
 * the plug-in through Chainloader and then advances it one frame at a time. The constructor
 * creates the network manager, round, AI nodes, HUD and players and registers Receive. Start comes
 * after it, and then Frame is called once per simulated step. Each Frame walks the local player
 * toward Walk, updates the ship-room flag and the takeoff timer, and sends a PlayerState for the
 * local player as a named message. Receive writes another peer's state into that peer's slot and
 * takes ship flags only from the server, and the host relays the state to its other clients.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace OddCompany.Example
{
    /// <summary>What the game does for the plug-in: a moon with the ship at the origin, outside AI nodes
    /// around it and a factory's inside nodes apart, four player slots with cameras, the round and the HUD,
    /// the network, and each peer's own player shared with the others.</summary>
    public sealed class Moon
    {
        /// <summary>
        /// Door sits at z 8, just past the ship-room box that Frame checks (|x| &lt; 4 and |z| &lt;
        /// 6), so Enter(false) leaves the player outside the ship. Factory lies 200 below and 200
        /// ahead, well away from every outside node, since the farthest ring of those is 56 from
        /// the origin.
        /// </summary>
        public static readonly Vector3 Door = new Vector3(0f, 0f, 8f), Factory = new Vector3(0f, -200f, 200f);
        /// <summary>
        /// Every peer registers and sends PlayerState under this message name, so host and clients
        /// must use the same text.
        /// </summary>
        const string Share = "Example.Player";
        public readonly StartOfRound Round;
        public readonly NetworkManager Network;
        public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
        public PlayerControllerB Local => Round.localPlayerController;
        /// <summary>
        /// Target point that Frame walks the local player toward, where null means stand still.
        /// Frame clears it on arrival and Enter clears it on a teleport.
        /// </summary>
        public Vector3? Walk;
        /// <summary>
        /// Time.time of the last takeoff, set by Leave on the server. Frame ends the leaving phase
        /// 10 seconds after it.
        /// </summary>
        float departed;

        /// <summary>
        /// Wire form of one player's frame. JsonUtility turns it into JSON, so it is serializable
        /// and uses public fields. slot indexes Players, and landed and leaving carry the server's
        /// ship flags.
        /// </summary>
        [Serializable]
        public sealed class PlayerState
        {
            public int slot, health;
            public Vector3 position;
            public Quaternion look;
            public bool controlled, dead, inside, inShip, sprint, crouch, landed, leaving;
            public float stamina;
        }

        public Moon(int port = 0, string address = null)
        {
            Engine.Reset();
            Chainloader.Reset();
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // A null address makes this peer the host on port, and any address makes it a client
            // of that address and port.
            if (address == null) Network.StartHost(port); else Network.StartClient(address, port);
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.elevatorTransform = new GameObject("Ship elevator").transform;
            RoundManager manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            // Sixteen outside nodes on a full circle, 22.5 degrees apart, at radii 20, 32, 44 and
            // 56 repeating. Node 5, for example, lies at 112.5 degrees and radius 20 + 1 × 12 =
            // 32.
            manager.outsideAINodes = Enumerable.Range(0, 16).Select(i => Node("OutsideAINode", Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * (20f + i % 4 * 12f))).ToArray();
            // Inside nodes form a 4 × 4 grid with a spacing of 12 beside Factory, with x from −18
            // to 18 and z from 16 to 52. Node 5 is at Factory + (−6, 0, 28).
            manager.insideAINodes = Enumerable.Range(0, 16).Select(i => Node("AINode", Factory + new Vector3(i % 4 * 12f - 18f, 0f, i / 4 * 12f + 16f))).ToArray();
            HUDManager hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            hud.helmetGoop = new GameObject("Helmet goop");
            hud.helmetGoop.SetActive(false);
            hud.spitOnCameraMat = new Material(Shader.Find("HDRP/Unlit"));
            for (int slot = 0; slot < Players.Length; slot++)
            {
                PlayerControllerB player = new GameObject("Player " + slot).AddComponent<PlayerControllerB>();
                player.playerUsername = "Player " + slot;
                player.actualClientId = player.playerClientId = (ulong)slot;
                // Slots stand 1.5 apart at x −2, −0.5, 1 and 2.5, all inside the ship-room box,
                // which agrees with the isInHangarShipRoom value set next.
                player.transform.position = new Vector3(slot * 1.5f - 2f, 0f, 0f);
                player.isInHangarShipRoom = true;
                GameObject eye = new GameObject("Gameplay camera");
                eye.transform.SetParent(player.transform, false);
                eye.transform.localPosition = Vector3.up * 1.6f;
                player.gameplayCamera = eye.AddComponent<Camera>();
                player.activeAudioListener = eye.AddComponent<AudioListener>();
                player.movementAudio = player.gameObject.AddComponent<AudioSource>();
                Players[slot] = player;
            }
            Round.allPlayerScripts = Players;
            // The local slot is picked by this peer's client id, so the id must be 0 to 3. A
            // larger id falls outside the array and throws.
            Round.localPlayerController = Players[Network.LocalClientId];
            // Only the local player starts out controlled. Other slots become controlled only
            // through received states.
            Local.isPlayerControlled = true;
            // The handler is registered after Players and the local player are set, because
            // Receive writes into those slots.
            Network.CustomMessagingManager.RegisterNamedMessageHandler(Share, Receive);
        }

        static GameObject Node(string name, Vector3 position)
        {
            GameObject node = new GameObject(name);
            node.transform.position = position;
            return node;
        }

        /// <summary>Loads the plug-ins as BepInEx does (SellBodiesFixed first when asked), then lands the ship.</summary>
        public Plugin Start(bool sellBodies)
        {
            if (sellBodies) Chainloader.Load(typeof(SellBodies.Plugin));
            // OddCompany.dll is read from the application's base directory, so it must sit beside
            // the running program.
            Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "OddCompany.dll"));
            // Only the host starts landed. A client learns landed and leaving from the host's
            // PlayerState in Receive.
            Round.shipHasLanded = Network.IsServer;
            return Plugin.Instance;
        }

        public void Leave()
        {
            // Only the server can take off, and only from a landed ship. Takeoff starts the
            // 10-second leaving phase that Frame ends.
            if (!Network.IsServer || !Round.shipHasLanded) return;
            Round.shipHasLanded = false; Round.shipIsLeaving = true; departed = Time.time;
            Debug.Log("[Game] The ship is taking off.");
        }

        public void Land()
        {
            // Landing is refused while the ship is leaving. After Leave, the server must run Frame
            // past the 10 seconds before Land takes effect.
            if (!Network.IsServer || Round.shipHasLanded || Round.shipIsLeaving) return;
            Round.shipHasLanded = true;
            Debug.Log("[Game] The ship has landed.");
        }

        public void Enter(bool inside)
        {
            // Walk is cleared so the teleported player is not walked back toward a target set
            // before the move.
            Walk = null;
            Local.transform.position = inside ? Factory : Door;
            Local.isInsideFactory = inside;
        }

        public void Frame(float deltaTime = .02f)
        {
            PlayerControllerB me = Local;
            // Walking needs Plugin.Eligible and move input that is not disabled, so anything that
            // disables input also halts Walk.
            if (Walk.HasValue && Plugin.Eligible(me) && !me.disableMoveInput)
            {
                Vector3 way = Walk.Value - me.transform.position;
                // Sprint is checked before crouch. At speed 4.6 and the default 0.02 s step,
                // sprinting moves 4.6 × 2.25 × 0.02 = 0.207 per frame and crouching moves 0.046.
                float step = me.movementSpeed * (me.isSprinting ? 2.25f : me.isCrouching ? .5f : 1f) * deltaTime;
                // When the target is within one step, the player lands exactly on it instead of
                // overshooting, and the next line clears Walk.
                me.transform.position += way.magnitude <= step ? way : way.normalized * step;
                if (way.magnitude <= step) Walk = null;
            }
            Vector3 at = me.transform.position;
            // The ship room is the box |x| < 4, |z| < 6 around the origin and never counts inside
            // the factory. For example, (0, 0, 2) is in it and the Door at z 8 is not.
            me.isInHangarShipRoom = !me.isInsideFactory && Mathf.Abs(at.x) < 4f && Mathf.Abs(at.z) < 6f;
            // Only the server ends the leaving phase, 10 seconds after Leave. Clients copy the
            // result from its next state.
            if (Round.shipIsLeaving && Network.IsServer && Time.time - departed > 10f)
            {
                Round.shipIsLeaving = false;
                Debug.Log("[Game] The ship has left the moon; the round is over.");
            }
            // The state is built after moving, so it carries this frame's position and ship-room
            // flag.
            PlayerState state = new PlayerState
            {
                slot = (int)me.actualClientId, health = me.health, position = at, controlled = me.isPlayerControlled, dead = me.isPlayerDead,
                inside = me.isInsideFactory, inShip = me.isInHangarShipRoom, sprint = me.isSprinting, crouch = me.isCrouching,
                stamina = me.sprintMeter, look = me.gameplayCamera.transform.rotation, landed = Round.shipHasLanded, leaving = Round.shipIsLeaving
            };
            // The host drops control of every other slot whose client id is not connected, so a
            // disconnected peer's last state does not leave its player active.
            if (Network.IsServer)
                foreach (PlayerControllerB player in Players.Where(p => p != me && !Network.ConnectedClientsIds.Contains(p.actualClientId))) player.isPlayerControlled = false;
            // The host sends to every connected id after the first, while a client sends only to
            // the server id.
            foreach (ulong client in Network.IsServer ? Network.ConnectedClientsIds.Skip(1) : new[] { NetworkManager.ServerClientId })
                Send(client, state);
            Engine.Frame(deltaTime);
        }

        void Send(ulong client, PlayerState state)
        {
            // The buffer is sized at two bytes per character of the JSON plus 16 bytes of
            // headroom. The using declaration disposes the writer when Send returns.
            string text = JsonUtility.ToJson(state);
            using FastBufferWriter writer = new FastBufferWriter(text.Length * 2 + 16, Allocator.Temp);
            writer.WriteValueSafe(text);
            Network.CustomMessagingManager.SendNamedMessage(Share, client, writer);
        }

        void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string text);
            PlayerState state = JsonUtility.FromJson<PlayerState>(text);
            // States whose slot falls outside 0 to 3, or that name this peer's own slot, are
            // ignored, so a peer never overwrites its local player.
            if (state.slot < 0 || state.slot >= Players.Length || Players[state.slot] == Local) return;
            PlayerControllerB player = Players[state.slot];
            player.transform.position = state.position; player.gameplayCamera.transform.rotation = state.look; player.health = state.health; player.sprintMeter = state.stamina;
            player.isPlayerControlled = state.controlled; player.isPlayerDead = state.dead; player.isInsideFactory = state.inside;
            player.isInHangarShipRoom = state.inShip; player.isSprinting = state.sprint; player.isCrouching = state.crouch;
            // Only a client takes ship flags, and only from the server's state, so relayed or
            // client states cannot change them.
            if (sender == NetworkManager.ServerClientId && !Network.IsServer) { Round.shipHasLanded = state.landed; Round.shipIsLeaving = state.leaving; }
            // The host passes each state on to every connected client after the first id, never
            // back to its sender.
            if (Network.IsServer)
                foreach (ulong client in Network.ConnectedClientsIds.Skip(1).Where(c => c != sender)) Send(client, state);
        }
    }
}
