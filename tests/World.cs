using System.IO;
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
        public static Moon Load(string config = "", bool sellBodies = false)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "oddcompany.creatures.cfg");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(path, "[Spawning]\nMaxCreatures = 0\n" + config);
            Moon moon = new Moon();
            moon.Start(sellBodies);
            return moon;
        }

        public static void Run(this Moon moon, float seconds)
        {
            for (float t = 0; t < seconds; t += .02f) moon.Frame();
        }

        /// <summary>A host creature of that kind, made and listed as the plug-in's spawner makes it.</summary>
        public static Creature Add(this Moon moon, int kind, Vector3 at, bool outside = true)
        {
            GameObject body = new GameObject(Balance.Names[kind]);
            body.transform.position = at;
            Creature creature = body.AddComponent<Creature>();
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
