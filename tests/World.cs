using System;
using System.IO;
using System.Threading;
using System.Linq;
using GameNetcodeStuff;
using OddCompany.Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OddCompany.Tests
{
    /// <summary>Starts the moon and the plug-in as the example does, from a fresh config.</summary>
    static class World
    {
        public static Moon Load(string config = "", bool sellBodies = false, int port = 0, string address = null)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "oddcompany.creatures.cfg");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            // The file is rewritten on every load, so no settings carry over between tests.
            // MaxCreatures = 0 comes first so only creatures added by the test exist, and config
            // text without its own header lands under [Spawning].
            File.WriteAllText(path, "[Spawning]\nMaxCreatures = 0\n" + config);
            Moon moon = new Moon(port, address);
            moon.Start(sellBodies);
            return moon;
        }

        public static void Run(this Moon moon, float seconds)
        {
            for (float t = 0; t < seconds; t += .02f) moon.Frame();
        }

        /// <summary>Runs frames in real time until the condition holds (for messages from another peer).</summary>
        public static bool RunUntil(this Moon moon, Func<bool> done, float seconds = 6f)
        {
            // The sleep gives the other peer real time to answer. The condition is checked again
            // on return, so it is true if it holds on the last frame.
            for (float t = 0; t < seconds && !done(); t += .02f) { moon.Frame(); Thread.Sleep(2); }
            return done();
        }

        /// <summary>What the action printed on the console.</summary>
        public static string Captured(Action action)
        {
            StringWriter console = new StringWriter();
            TextWriter before = Console.Out;
            Console.SetOut(console);
            // The finally restores the console even when the action throws.
            try { action(); }
            finally { Console.SetOut(before); }
            return console.ToString();
        }

        /// <summary>Writes a packet on the wire the way another peer's plug-in does.</summary>
        public static void Send(BinaryWriter wire, Packet packet)
        {
            MemoryStream payload = new MemoryStream();
            new BinaryWriter(payload).Write(JsonUtility.ToJson(packet));
            // The framing is the name string, an int byte count, then the payload. The payload is
            // itself a length-prefixed JSON string, and the count includes that prefix.
            wire.Write("OddCompany.Packet"); wire.Write((int)payload.Length); wire.Write(payload.ToArray()); wire.Flush();
        }

        /// <summary>A host creature of that kind, made and listed as the plug-in's spawner makes it.</summary>
        public static Creature Add(this Moon moon, int kind, Vector3 at, bool outside = true)
        {
            GameObject body = new GameObject(Balance.Names[kind]);
            body.transform.position = at;
            Creature creature = body.AddComponent<Creature>();
            // The id is the list count plus one, so ids start at 1 and follow the order of adding.
            creature.Initialize(Plugin.Instance.Creatures.Count + 1, kind, true, outside);
            Plugin.Instance.Creatures.Add(creature);
            return creature;
        }

        public static PlayerControllerB Me(this Moon moon, Vector3 at)
        {
            moon.Local.transform.position = at;
            return moon.Local;
        }
    }
}
