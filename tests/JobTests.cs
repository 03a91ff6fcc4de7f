/*
 * xUnit tests that each build a fresh world with World.Load, optionally with config text, the
 * sell-bodies flag, or a port and address. Each test then drives the world with Run, RunUntil or
 * Frame and checks players, creatures, HUD and audio afterwards. Most tests place the local player
 * with Me and a creature with Add at chosen coordinates, so the distances behind each assert come
 * straight from those points. Two tests open loopback TCP sockets and write packets by hand with
 * World.Send, so the test itself plays the host or the client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace OddCompany.Tests
{
    /// <summary>One test a job of shared/jobs.md, from the plug-in's start.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadWritesAndReadsConfigRendersClipsAndAddsParts()
        {
            // Only Gentle is given, so the 0.8 WarningVolume checked below comes from the plug-in,
            // and it must also appear in the saved file.
            var moon = World.Load("[Gameplay]\nGentle = true\n");
            Plugin plugin = Plugin.Instance;
            Assert.True(plugin.Gentle);
            Assert.Equal(0.8f, plugin.WarningVolume);
            Assert.Contains("WarningVolume = 0.8", File.ReadAllText(plugin.Config.ConfigFilePath));
            // Every clip across 7 kinds × 5 roles must hold exactly as many samples as
            // HorrorAudio.Render produces for that pair.
            for (int kind = 0; kind < 7; kind++)
                for (int role = 0; role < 5; role++)
                    Assert.Equal(HorrorAudio.Render(kind, role).Length, plugin.Sounds[kind, role].samples);
            Assert.Equal(HorrorAudio.Rate, plugin.Sounds[6, 4].frequency);
            Assert.Equal(3, plugin.CurseSounds.Length);
            Assert.Equal(4, plugin.Face.width);
            Assert.NotNull(plugin.GetComponent<CombatEffects>());
            // Grab and Curse must be the very components on the plug-in's object, not separate
            // instances.
            Assert.Same(plugin.Grab, plugin.GetComponent<HeartbeatGrab>());
            Assert.Same(plugin.Curse, plugin.GetComponent<PassengerCurse>());
        }

        [Fact]
        public void DamageReachesTheVictimWithStaminaEffectAndCooldown()
        {
            var moon = World.Load();
            PlayerControllerB me = moon.Me(new Vector3(0, 0, 30));
            // A hit of 35 damage with 0.3 stamina drain takes health from 100 to 65 and stamina
            // from 1 to 0.7. Speed drops from 4.6 to 4.6 × 0.45 = 2.07 while the effect lasts.
            Assert.True(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            Assert.Equal(65, me.health);
            Assert.Equal(0.7f, me.sprintMeter, 3);
            Assert.Equal(4.6f * .45f, me.movementSpeed, 3);
            // A second hit inside the cooldown is refused, and 2.1 s later the speed is back at
            // 4.6.
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            moon.Run(2.1f);
            Assert.Equal(4.6f, me.movementSpeed, 3);
            // Binding the existing Gentle key and setting it true switches gentle mode on mid-run.
            // A 60 hit on 65 health would leave 5, so the floor keeps the player at 20:
            // Balance.Damage(65, 60, true) takes 45.
            Plugin.Instance.Config.Bind("Gameplay", "Gentle", false, "").Value = true;
            Assert.True(Plugin.Instance.Hurt(me, 60, 0f, 0));
            Assert.Equal(20, me.health);
            Assert.True(HUDManager.Instance.helmetGoop.activeSelf);
            moon.Run(1.1f);
            // Hurt refuses any damage while the player is grabbed, and again once the player is
            // dead.
            Assert.True(Plugin.Instance.Grab.Begin(9, me));
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            me.KillPlayer(Vector3.zero);
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
        }

        [Fact]
        public void SpawningFillsTheRoundOutsideAwayFromPlayersAndEndsWithIt()
        {
            // Chances of 1 make every spawn outside and the passenger certain. Within 25 s the
            // round fills to MaxCreatures 3 with kind 5 spawned first and only once.
            var moon = World.Load("MaxCreatures = 3\nOutsideChance = 1\nPassengerChance = 1\n");
            moon.Run(25f);
            var creatures = Plugin.Instance.Creatures;
            Assert.Equal(new[] { 5 }, creatures.Where(c => c.Kind == 5).Select(c => c.Kind));
            Assert.Equal(5, creatures[0].Kind);
            Assert.Equal(3, creatures.Count);
            // Each creature spawns outside and at least 14 from the local player, the lower limit
            // that CanSpawn checks in the rule tests.
            Assert.All(creatures, c => Assert.True(c.Outside && Vector3.Distance(c.Home, moon.Local.transform.position) >= 14f));
            moon.Leave();
            // 10.5 s covers the 10-second takeoff in Moon.Frame, after which none of the round's
            // creatures remain.
            moon.Run(10.5f);
            Assert.Empty(creatures);
            // A new landing restarts spawning, with the passenger first again.
            moon.Land();
            moon.Run(1f);
            Assert.Equal(5, Assert.Single(creatures).Kind);
        }

        [Fact]
        public async Task SyncMirrorsTheHostsStateAndDropsOldOrForeignPackets()
        {
            // The test plays the host itself. It listens on a free loopback port and, on
            // accepting, writes the unsigned value 1 first, the same value that
            // SignalsFromAClientReachTheHost reads from a real host.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<TcpClient> host = Task.Run(() =>
            {
                TcpClient socket = listener.AcceptTcpClient();
                new BinaryWriter(socket.GetStream()).Write(1UL);
                return socket;
            });
            // Giving an address loads the moon as a client of that listener.
            var moon = World.Load(port: ((IPEndPoint)listener.LocalEndpoint).Port, address: "127.0.0.1");
            TcpClient socket = await host;
            var wire = new BinaryWriter(socket.GetStream());
            moon.Run(0.1f);
            var creatures = Plugin.Instance.Creatures;
            // State builds a host packet from a serial, a protocol version and one stage shared by
            // curse and grab. The grab names victim 1 in session 1.
            Packet State(int serial, int version, int stage, params CreatureState[] monsters) => new Packet
            {
                op = 1, serial = serial, version = version, monsters = monsters,
                curse = new CurseState { stage = stage, victim = 1 }, grab = new GrabState { stage = stage, victim = 1, session = 1 }
            };
            CreatureState Stitcher(int mood) => new CreatureState { id = 7, kind = 2, position = new Vector3(30, 0, 30), outside = true, mood = mood };
            // Serial 5 carrying one stitcher with id 7 creates the single creature.
            World.Send(wire, State(5, Balance.Protocol, 0, Stitcher(1)));
            Assert.True(moon.RunUntil(() => creatures.Count == 1));
            Creature first = creatures[0];
            string log = World.Captured(() =>
            {
                // Serial 4 is older than 5, and serials 6 and 7 carry the wrong protocol, so none
                // of them may change anything. Serial 8 is current and moves the same creature to
                // mood 3 and both stages to 1.
                World.Send(wire, State(4, Balance.Protocol, 0));
                World.Send(wire, State(6, Balance.Protocol - 1, 0));
                World.Send(wire, State(7, Balance.Protocol + 1, 0));
                World.Send(wire, State(8, Balance.Protocol, 1, Stitcher(3)));
                Assert.True(moon.RunUntil(() => first.Mood == 3));
            });
            // The creature object stays the same, so an update by id changes the existing creature
            // rather than making a new one.
            Assert.Same(first, Assert.Single(creatures));
            // Across the three refused packets, exactly one protocol line appears in the log.
            Assert.Single(log.Split('\n'), line => line.Contains("Dropped a packet of protocol"));
            Assert.True(Plugin.Instance.Curse.Marked);
            Assert.True(Plugin.Instance.Grab.IsVictim(1));
            // A current packet without creatures removes the one still shown.
            World.Send(wire, State(9, Balance.Protocol, 0));
            Assert.True(moon.RunUntil(() => creatures.Count == 0));
            socket.Close();
            listener.Stop();
        }

        [Fact]
        public void SignalsFromEachPlayerReachTheHost()
        {
            // MaxCreatures 0 leaves only the added passenger, so it is the creature the signal
            // reports as witnessed.
            var moon = World.Load("[Spawning]\nMaxCreatures = 0\n", sellBodies: true, port: 0);
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 30));
            me.isCrouching = true;
            Creature passenger = moon.Add(5, new Vector3(40, 0, 45));
            // The camera aims at a point 2.2 above the passenger, the same aim the curse test uses
            // to get marked.
            me.gameplayCamera.transform.rotation = Quaternion.LookRotation(passenger.transform.position + Vector3.up * 2.2f - me.gameplayCamera.transform.position);
            moon.Run(0.3f);
            // After 0.3 s the local signal carries the crouch flag, the sell-bodies flag from
            // loading, no sprint, the passenger's id, and the camera's forward within 1 degree.
            Signal mine = Plugin.Instance.GetSignal(me);
            Assert.True(mine.crouch && mine.sellBodies && !mine.sprint);
            Assert.Equal(passenger.Id, mine.witness);
            Assert.True(Vector3.Angle(me.gameplayCamera.transform.forward, mine.look) < 1f);
            // Another slot's signal stays at its defaults, so local flags do not leak into it.
            Assert.False(Plugin.Instance.GetSignal(moon.Players[1]).crouch);
        }

        [Fact]
        public void SignalsFromAClientReachTheHost()
        {
            // Starting and at once stopping a listener leaves a free port number for the host to
            // take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var moon = World.Load(port: port);
            moon.Run(0.1f);
            // As a raw TCP client, the test expects the host to send 1 first, then sends an op 0
            // signal with sprint set and look pointing right.
            using var client = new TcpClient("127.0.0.1", port);
            var stream = client.GetStream();
            Assert.Equal(1UL, new BinaryReader(stream).ReadUInt64());
            World.Send(new BinaryWriter(stream), new Packet { op = 0, version = Balance.Protocol, signal = new Signal { sprint = true, look = Vector3.right } });
            // The signal lands on slot 1, the id the host handed out.
            Assert.True(moon.RunUntil(() => Plugin.Instance.GetSignal(moon.Players[1]).sprint));
            Assert.Equal(Vector3.right, Plugin.Instance.GetSignal(moon.Players[1]).look);
        }

        [Fact]
        public void PliggaWindsUpThenSweepsItsTongue()
        {
            var moon = World.Load();
            // The player stands 7 in front of the pligga. After 6.3 s it is in phase 1 and is
            // still harmless 0.5 s later. Within one more second the tongue has taken 35 health
            // and shown the goop.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 47));
            Creature pligga = moon.Add(0, new Vector3(40, 0, 40));
            moon.Run(6.3f);
            Assert.Equal(1, pligga.State().phase);
            moon.Run(0.5f);
            Assert.Equal(100, me.health);
            moon.Run(1f);
            Assert.Equal(65, me.health);
            Assert.True(HUDManager.Instance.helmetGoop.activeSelf);
        }

        [Fact]
        public void HushloomShrieksAtASprinterButNotAtACroucher()
        {
            var moon = World.Load();
            // A sprinter 8 away loses 30 health within 9.5 s. Once crouching, the player goes 8
            // more seconds without damage.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 48));
            me.isSprinting = true;
            moon.Add(1, new Vector3(40, 0, 40));
            moon.Run(9.5f);
            Assert.Equal(70, me.health);
            me.isCrouching = true;
            moon.Run(8f);
            Assert.Equal(70, me.health);
        }

        [Fact]
        public void BackstitchStitchesHurtWalkersButNotCrouchers()
        {
            var moon = World.Load();
            // Crouching 12 away, the player is left alone while the stitcher lays marks. Standing
            // on the first mark costs nothing until the player stops crouching, and then it takes
            // 22 health and slows the player below 4.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 52));
            me.isCrouching = true;
            Creature stitcher = moon.Add(2, new Vector3(40, 0, 40));
            moon.Run(8f);
            Vector3 stitch = stitcher.State().marks[0];
            moon.Me(stitch);
            moon.Run(1f);
            Assert.Equal(100, me.health);
            me.isCrouching = false;
            moon.Run(0.5f);
            Assert.Equal(78, me.health);
            Assert.True(me.movementSpeed < 4f);
        }

        [Fact]
        public void TollbudBitesTheRestlessAndPassesTheStill()
        {
            var moon = World.Load();
            // Standing still 5 away is safe for 10 s. Then 60 one-unit moves, one every 0.2 s for
            // 12 s in all, cost 40 health.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 45));
            moon.Add(3, new Vector3(40, 0, 40));
            moon.Run(10f);
            Assert.Equal(100, me.health);
            for (int step = 0; step < 60; step++) { moon.Me(new Vector3(40 + step % 2, 0, 45)); moon.Run(.2f); }
            Assert.Equal(60, me.health);
        }

        [Fact]
        public void FoldbackFollowsTheTrailAndGivesUpWhenItBreaks()
        {
            var moon = World.Load();
            // At 10 away, 8 s pass unhurt, and then a 35 hit lands within 4 s.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 50));
            Creature foldback = moon.Add(4, new Vector3(40, 0, 40));
            moon.Run(8f);
            Assert.Equal(100, me.health);
            Assert.True(moon.RunUntil(() => me.health < 100, 4f));
            Assert.Equal(65, me.health);
            // Jumping the player to (60, 0, 70) breaks the trail. After 3 s the foldback has
            // stopped, and 4 s later it has not moved and is in phase 0.
            moon.Me(new Vector3(60, 0, 70));
            moon.Run(3f);
            Vector3 stopped = foldback.transform.position;
            moon.Run(4f);
            Assert.Equal(0, foldback.State().phase);
            Assert.True(Vector3.Distance(stopped, foldback.transform.position) < .01f);
        }

        [Fact]
        public void PassengersMarkKillsAtTakeoffWithTheCurseEffects()
        {
            var moon = World.Load();
            // The player stands in the ship room at (0, 0, 2), 16 from the passenger. The lamp is
            // created before takeoff so the curse can move its intensity away from 1.
            PlayerControllerB me = moon.Me(new Vector3(0, 0, 2));
            var lamp = new GameObject("Ship lamp").AddComponent<Light>();
            Creature passenger = moon.Add(5, new Vector3(0, 0, 18));
            me.gameplayCamera.transform.rotation = Quaternion.LookRotation(passenger.transform.position + Vector3.up * 2.2f - me.gameplayCamera.transform.position);
            // Looking at the passenger for 1.5 s marks the curse.
            moon.Run(1.5f);
            Assert.True(Plugin.Instance.Curse.Marked);
            moon.Leave();
            // 1.5 s into takeoff, the creatures are gone, the listener has a distortion filter and
            // the lamp has changed. By 3 s the player is dead and the curse is at stage 3.
            moon.Run(1.5f);
            Assert.Empty(Plugin.Instance.Creatures);
            Assert.NotNull(me.activeAudioListener.GetComponent<AudioDistortionFilter>());
            Assert.NotEqual(1f, lamp.intensity);
            moon.Run(1.5f);
            Assert.True(me.isPlayerDead);
            Assert.Equal(3, Plugin.Instance.Curse.Snapshot().stage);
        }

        [Fact]
        public void BlackoutGrabsAndSixSteadyBeatsFreeTheVictim()
        {
            var moon = World.Load();
            // At 4 from the blackout, the grab reaches stage 2 within 10 s, and one more frame
            // shows the prompt and disables movement.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 44));
            moon.Add(6, new Vector3(40, 0, 40));
            Assert.True(moon.RunUntil(() => Plugin.Instance.Grab.Snapshot().stage == 2, 10f));
            moon.Frame();
            Assert.Contains("CONTROL YOUR HEARTBEAT", GUI.Shown);
            Assert.True(me.disableMoveInput);
            // Each tap falls 0.03 s before a beat at 2 + beat × 0.85 s after start, inside the
            // beat window the rule tests bound. Six taps on time end the grab at stage 3 with
            // movement restored and no damage.
            float start = Time.time;
            for (int beat = 0; beat < 6; beat++)
            {
                while (Time.time < start + 2f + beat * .85f - .03f) moon.Frame();
                InputState.Press("<Keyboard>/space");
                moon.Frame();
            }
            moon.Run(0.5f);
            Assert.Equal(3, Plugin.Instance.Grab.Snapshot().stage);
            Assert.False(me.disableMoveInput);
            Assert.Equal(100, me.health);
        }

        [Fact]
        public void BlackoutLostHeartbeatLeavesAGentleVictimAt20AndTwoCrewHitsRescue()
        {
            // In gentle mode, 4.5 s with no taps loses the rhythm at stage 4. The gentle floor
            // leaves 20 health and the player alive.
            var moon = World.Load("[Gameplay]\nGentle = true\n");
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 44));
            Creature blackout = moon.Add(6, new Vector3(40, 0, 40));
            Assert.True(moon.RunUntil(() => Plugin.Instance.Grab.Snapshot().stage == 2, 10f));
            moon.Run(4.5f);
            Assert.Equal(4, Plugin.Instance.Grab.Snapshot().stage);
            Assert.Equal(20, me.health);
            Assert.False(me.isPlayerDead);
            // With a new grab on the same victim, the first crew hit from slot 1 leaves it active
            // and the second frees the victim at stage 3.
            Assert.True(Plugin.Instance.Grab.Begin(blackout.Id, me));
            IHittable target = blackout;
            target.Hit(1, Vector3.forward, moon.Players[1], true, 1);
            Assert.True(Plugin.Instance.Grab.Active);
            target.Hit(1, Vector3.forward, moon.Players[1], true, 1);
            Assert.Equal(3, Plugin.Instance.Grab.Snapshot().stage);
        }

        [Fact]
        public void ShovelHitsStaggerThenKillAndDropASellableCorpse()
        {
            var moon = World.Load(sellBodies: true);
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 30));
            // Kind 0 has toughness 8. The first hit staggers it into mood 4, seven hits leave it
            // alive and the eighth kills it. Its corpse tier 2 spawns the level 2 body.
            Creature pligga = moon.Add(0, new Vector3(40, 0, 40));
            moon.Run(0.3f);
            IHittable target = pligga;
            target.Hit(1, Vector3.forward, me, true, 1);
            Assert.Equal(4, pligga.Mood);
            for (int hit = 1; hit < 7; hit++) target.Hit(1, Vector3.forward, me, true, 1);
            Assert.False(pligga.Dead);
            target.Hit(1, Vector3.forward, me, true, 1);
            Assert.True(pligga.Dead);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<NetworkObject>(), body => body.IsSpawned && body.name == "Body level 2(Clone)");
        }

        [Fact]
        public void PresentationShowsBodiesRingsScanNodesSoundsAndTheFirstSightingScare()
        {
            var moon = World.Load();
            // The player is 8 from the tollbud, inside SightingGate's 12-unit limit, so the first
            // sighting fires during the 0.5 s run.
            PlayerControllerB me = moon.Me(new Vector3(40, 0, 32));
            Creature tollbud = moon.Add(3, new Vector3(40, 0, 40));
            moon.Run(0.5f);
            // The scan node, ring, timeclock mesh and both audio sources are found by name among
            // the creature's children.
            var scan = tollbud.GetComponentInChildren<ScanNodeProperties>();
            Assert.Equal((Balance.Names[3], Balance.Advice[3]), (scan.headerText, scan.subText));
            Assert.Equal(48, tollbud.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "Warning ring").positionCount);
            Assert.Contains(tollbud.GetComponentsInChildren<MeshRenderer>(), r => r.name == "Rusted timeclock" && r.enabled);
            var sources = tollbud.GetComponentsInChildren<AudioSource>().ToDictionary(a => a.name);
            Assert.Same(Plugin.Instance.Sounds[3, 0], sources["Encounter bed"].clip);
            Assert.True(sources["Encounter bed"].isPlaying && sources["Encounter bed"].volume > 0f);
            Assert.Same(Plugin.Instance.Sounds[3, 4], sources["First sighting"].clip);
            Assert.Equal(Plugin.Instance.SightingVolume, sources["First sighting"].volume);
        }

        [Fact]
        public void EncounterHintShowsEachKindsAdviceOncePerRound()
        {
            var moon = World.Load();
            moon.Me(new Vector3(40, 0, 30));
            // Two tollbuds in one round, about 10 and 10.8 away, must log the tip line only once.
            string log = World.Captured(() =>
            {
                moon.Add(3, new Vector3(40, 0, 40));
                moon.Add(3, new Vector3(44, 0, 40));
                moon.Run(0.5f);
            });
            Assert.Single(log.Split('\n'), line => line.Trim() == "[HUD tip] Tollbud: " + Balance.Advice[3]);
        }
    }
}
