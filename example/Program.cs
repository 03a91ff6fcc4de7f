/*
 * Runs the plug-in from a console, either alone, as a host or as a client. Moon builds the scene
 * and returns the loaded plug-in, and a background thread copies typed lines into a queue that the
 * main loop drains. Each pass of the loop takes at most one command and then calls moon.Frame.
 * Alone, the take blocks until a line arrives, and after wait the loop keeps calling Frame without
 * taking lines until Time.time reaches the mark. Run turns a command word into a player action,
 * and Status prints the round, the players, the creatures, the curse, the grab and the on-screen
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OddCompany.Example
{
    /// <summary>Starts the moon alone, as host (--host PORT) or as client (--client ADDRESS:PORT), loads the
    /// plug-in, lands, then reads one command a line. Alone, time runs only while a command runs (wait S);
    /// on a network it runs in real time.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string address = null;
            // Only a flag that is followed by a value is read, hence i + 1 < args.Length. A later
            // flag overwrites port, so --host 9000 --client a:9001 connects to a on port 9001.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--host") port = int.Parse(args[i + 1]);
                if (args[i] == "--client")
                {
                    // The last colon splits the address from the port, so "::1:7777" gives "::1"
                    // and 7777. An argument with no colon makes Substring throw.
                    int colon = args[i + 1].LastIndexOf(':');
                    address = args[i + 1].Substring(0, colon); port = int.Parse(args[i + 1].Substring(colon + 1));
                }
            }
            Moon moon = new Moon(port, address);
            Plugin plugin = moon.Start(args.Contains("--sellbodies"));
            bool networked = port != 0;
            Console.WriteLine("You are " + moon.Local.playerUsername + (networked ? address == null ? ", hosting on port " + port : ", connected to " + address + ":" + port : ", alone") + ". Type help for the commands.");
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // The reader thread adds a quit line once input ends, so closing stdin ends the main
            // loop. IsBackground lets the process exit while ReadLine is still blocked.
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.Add("quit"); }) { IsBackground = true }.Start();
            float holdUntil = 0f;
            while (true)
            {
                // The holdUntil test comes first, so no line leaves the queue during a wait. When
                // networked, the timeout of 0 returns at once so frames keep running; alone, -1
                // blocks until a line is available.
                if (Time.time >= holdUntil && lines.TryTake(out string line, networked ? 0 : -1))
                {
                    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    if (words[0] == "quit") break;
                    // With no number, wait holds for one second. For example, wait 2.5 at
                    // Time.time 10 holds commands until 12.5.
                    if (words[0] == "wait") holdUntil = Time.time + Number(words, 1, 1f);
                    else Run(moon, plugin, words);
                }
                moon.Frame();
                if (networked) Thread.Sleep(20);
            }
            moon.Network.Shutdown();
            return 0;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same under any locale. A missing word gives
        /// the fallback, and a malformed word throws.
        /// </summary>
        static float Number(string[] words, int index, float fallback) =>
            words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;

        /// <summary>
        /// With an argument, only "on" turns the setting on and any other word turns it off; with
        /// no argument the setting flips.
        /// </summary>
        static bool Toggle(string[] words, bool current) => words.Length > 1 ? words[1] == "on" : !current;

        static void Run(Moon moon, Plugin plugin, string[] words)
        {
            PlayerControllerB me = moon.Local;
            // creature is the one whose Id equals the second word. It is null when that word is
            // not a whole number or no creature matches. For example, "move 3 4" also looks up
            // creature 3, but nothing uses it.
            Creature creature = words.Length > 1 && int.TryParse(words[1], out int id) ? plugin.Creatures.FirstOrDefault(c => c != null && c.Id == id) : null;
            switch (words[0])
            {
                // The player keeps their current height, and a missing coordinate becomes 0.
                case "move": moon.Walk = new Vector3(Number(words, 1, 0f), me.transform.position.y, Number(words, 2, 0f)); break;
                case "inside": moon.Enter(true); break;
                case "outside": moon.Enter(false); break;
                case "sprint": me.isSprinting = Toggle(words, me.isSprinting); break;
                case "crouch": me.isCrouching = Toggle(words, me.isCrouching); break;
                case "look":
                    Transform eye = me.gameplayCamera.transform;
                    // "look 5" aims 2.2 units above creature 5 if it exists, and otherwise at the
                    // point (5, 0, 1). Three words always form a point.
                    Vector3 target = creature != null && words.Length == 2 ? creature.transform.position + Vector3.up * 2.2f
                        : new Vector3(Number(words, 1, 0f), Number(words, 2, 0f), Number(words, 3, 1f));
                    eye.rotation = Quaternion.LookRotation(target - eye.position);
                    break;
                case "tap": InputState.Press("<Keyboard>/space"); break;
                case "hit":
                    if (creature != null) ((IHittable)creature).Hit(1, me.gameplayCamera.transform.forward, me, true, 1);
                    break;
                case "leave": moon.Leave(); break;
                case "land": moon.Land(); break;
                case "status": Status(moon, plugin); break;
                default:
                    Console.WriteLine("Commands: move X Z | inside | outside | sprint [on|off] | crouch [on|off] | look X Y Z | look ID | tap | hit ID | wait S | leave | land | status | quit");
                    break;
            }
        }

        static void Status(Moon moon, Plugin plugin)
        {
            StartOfRound round = moon.Round;
            // shipHasLanded is checked before shipIsLeaving, and with neither set the round reads
            // as over.
            Console.WriteLine($"time {Time.time:F2}s, round: " + (round.shipHasLanded ? "landed" : round.shipIsLeaving ? "taking off" : "over"));
            // Dead players are listed too, because isPlayerDead is tested alongside
            // isPlayerControlled.
            foreach (PlayerControllerB p in moon.Players.Where(p => p.isPlayerControlled || p.isPlayerDead))
                Console.WriteLine($"  {p.playerUsername}{(p == moon.Local ? " (you)" : "")}: health {p.health}, stamina {p.sprintMeter:F2}, at {p.transform.position}" +
                    (p.isInsideFactory ? " inside" : p.isInHangarShipRoom ? " in the ship" : " outside") + (p.isPlayerDead ? ", dead" : "") + (p.disableMoveInput ? ", held" : ""));
            foreach (Creature c in plugin.Creatures.Where(c => c != null))
            {
                CreatureState s = c.State();
                Console.WriteLine($"  #{s.id} {Balance.Names[s.kind]} at {s.position} " + (s.outside ? "outside" : "inside") + $", mood {s.mood}, phase {s.phase}" + (s.dead ? ", dead" : ""));
            }
            CurseState curse = plugin.Curse.Snapshot();
            Console.WriteLine($"  curse stage {curse.stage}" + (curse.stage != 0 ? $" on player {curse.victim}" : "") +
                ", grab " + (plugin.Grab.Active ? "holding" + (plugin.Grab.IsVictim(moon.Local.actualClientId) ? " you" : " a player") : "none"));
            foreach (string text in GUI.Shown) Console.WriteLine("  screen: " + text);
        }
    }
}
