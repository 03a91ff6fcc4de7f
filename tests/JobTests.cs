using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace OddCompany.Tests
{
    /// <summary>One test a job of shared/jobs.md, from the plug-in's start.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadWritesAndReadsConfigRendersClipsAndAddsParts()
        {
            var moon = World.Load("[Gameplay]\nGentle = true\n");
            Plugin plugin = Plugin.Instance;
            Assert.True(plugin.Gentle);
            Assert.Equal(0.8f, plugin.WarningVolume);
            Assert.Contains("WarningVolume = 0.8", File.ReadAllText(plugin.Config.ConfigFilePath));
            for (int kind = 0; kind < 7; kind++)
                for (int role = 0; role < 5; role++)
                    Assert.Equal(HorrorAudio.Render(kind, role).Length, plugin.Sounds[kind, role].samples);
            Assert.Equal(HorrorAudio.Rate, plugin.Sounds[6, 4].frequency);
            Assert.Equal(3, plugin.CurseSounds.Length);
            Assert.Equal(4, plugin.Face.width);
            Assert.NotNull(plugin.GetComponent<CombatEffects>());
            Assert.Same(plugin.Grab, plugin.GetComponent<HeartbeatGrab>());
            Assert.Same(plugin.Curse, plugin.GetComponent<PassengerCurse>());
        }

        [Fact]
        public void DamageReachesTheVictimWithStaminaEffectAndCooldown()
        {
            var moon = World.Load();
            PlayerControllerB me = moon.Me(new Vector3(0, 0, 30));
            Assert.True(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            Assert.Equal(65, me.health);
            Assert.Equal(0.7f, me.sprintMeter, 3);
            Assert.Equal(4.6f * .45f, me.movementSpeed, 3);
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            moon.Run(2.1f);
            Assert.Equal(4.6f, me.movementSpeed, 3);
            Plugin.Instance.Config.Bind("Gameplay", "Gentle", false, "").Value = true;
            Assert.True(Plugin.Instance.Hurt(me, 60, 0f, 0));
            Assert.Equal(20, me.health);
            Assert.True(HUDManager.Instance.helmetGoop.activeSelf);
            moon.Run(1.1f);
            Assert.True(Plugin.Instance.Grab.Begin(9, me));
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
            me.KillPlayer(Vector3.zero);
            Assert.False(Plugin.Instance.Hurt(me, 35, 0.3f, 2));
        }
    }
}
