/*
 * xUnit tests of the pure rules the jobs rest on. These cover damage, sweep, spawn, stamina, mark
 * and sight checks in Balance, the heartbeat rhythm in HeartbeatRules, curse stages in CurseRules,
 * the once-per-kind scare in SightingGate and clip rendering in HorrorAudio. Most cases are single
 * calls placed just inside and just outside a limit, so each pair of values records where that
 * limit lies. The last tests load a world to check model files, which Ocm writes byte by byte, and
 * the message handling of HeartbeatGrab and PassengerCurse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace OddCompany.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void DamageCapsAtHealthKeepsTheGentleFloorAndNeverGoesNegative()
        {
            // Damage(health, amount, gentle) returns what is taken: all 35 from 100, only 30 when
            // 30 is left, and 0 for a negative amount.
            Assert.Equal(35, Balance.Damage(100, 35, false));
            Assert.Equal(30, Balance.Damage(30, 35, false));
            // Gentle mode keeps 20 health. A 90 hit on 100 takes 80, a 10 hit on 100 takes all 10,
            // and a player already at 15 takes nothing.
            Assert.Equal(80, Balance.Damage(100, 90, true));
            Assert.Equal(10, Balance.Damage(100, 10, true));
            Assert.Equal(0, Balance.Damage(15, 10, true));
            Assert.Equal(0, Balance.Damage(100, -5, false));
        }

        [Fact]
        public void SweepHitsOnlyInsideItsAngleWindowRangeAndHeight()
        {
            // With a first argument of 5, a second argument of −5 is hit in the 0 to 0.5 window
            // and +5 only in the 0.5 to 1 window, so the sweep crosses one side before the other.
            Assert.True(Balance.InSweep(5f, 0f, 0f, 0f, .5f));
            Assert.True(Balance.InSweep(5f, -5f, 0f, 0f, .5f));
            Assert.False(Balance.InSweep(5f, 5f, 0f, 0f, .5f));
            Assert.False(Balance.InSweep(5f, -5f, 0f, .5f, 1f));
            Assert.True(Balance.InSweep(5f, 5f, 0f, .5f, 1f));
            // The first argument reaches 9 (8.9 in, 9.1 out) and may not be negative. The third
            // allows −1.9 but not 2.
            Assert.True(Balance.InSweep(8.9f, 0f, 0f, 0f, 1f));
            Assert.False(Balance.InSweep(9.1f, 0f, 0f, 0f, 1f));
            Assert.False(Balance.InSweep(6f, 6.8f, 0f, 0f, 1f));
            Assert.False(Balance.InSweep(-1f, 0f, 0f, 0f, 1f));
            Assert.True(Balance.InSweep(5f, 0f, -1.9f, 0f, 1f));
            Assert.False(Balance.InSweep(5f, 0f, 2f, 0f, 1f));
        }

        [Fact]
        public void SpawnRollsFollowTheChanceAndForceThePassengerAfterTwoSpawns()
        {
            // A roll under the chance wins, and at 2 spawns even 0.99 wins. A set fourth flag, or
            // a chance of 0 even at 5 spawns, refuses a roll of 0.
            Assert.True(Balance.PassengerRoll(.2, .3f, 0, false));
            Assert.False(Balance.PassengerRoll(.5, .3f, 1, false));
            Assert.True(Balance.PassengerRoll(.99, .3f, 2, false));
            Assert.False(Balance.PassengerRoll(0, 1f, 5, true));
            Assert.False(Balance.PassengerRoll(0, 0f, 5, false));
            // OutsideRoll wins only when the roll is strictly below the chance, so 0.24 against
            // 0.25 wins and 0.25 does not.
            Assert.True(Balance.OutsideRoll(.24, .25f));
            Assert.False(Balance.OutsideRoll(.25, .25f));
        }

        [Fact]
        public void KindsSetToughnessAndCorpseTier()
        {
            // The index is the kind, 0 to 6. The shovel job relies on kind 0's toughness 8 and
            // corpse tier 2.
            Assert.Equal(new[] { 8, 6, 6, 8, 6, 6, 8 }, Enumerable.Range(0, 7).Select(Balance.Toughness));
            Assert.Equal(new[] { 2, 1, 1, 2, 1, 3, 3 }, Enumerable.Range(0, 7).Select(Balance.CorpseTier));
        }

        [Fact]
        public void DeathGrabAndSpawnNeedEveryCondition()
        {
            // CanCommitDeath needs the first flag set and the second clear.
            Assert.True(Balance.CanCommitDeath(true, false));
            Assert.False(Balance.CanCommitDeath(false, false));
            Assert.False(Balance.CanCommitDeath(true, true));
            // BlackoutCanGrab allows up to 1.8 inclusive and needs both flags. CanSpawn takes 14
            // to 65 inclusive, with the second flag clear and the third set.
            Assert.True(Balance.BlackoutCanGrab(1.8f, true, true));
            Assert.False(Balance.BlackoutCanGrab(1.81f, true, true));
            Assert.False(Balance.BlackoutCanGrab(1f, false, true));
            Assert.False(Balance.BlackoutCanGrab(1f, true, false));
            Assert.True(Balance.CanSpawn(14f, false, true));
            Assert.True(Balance.CanSpawn(65f, false, true));
            Assert.False(Balance.CanSpawn(13.9f, false, true));
            Assert.False(Balance.CanSpawn(65.1f, false, true));
            Assert.False(Balance.CanSpawn(30f, true, true));
            Assert.False(Balance.CanSpawn(30f, false, false));
        }

        [Fact]
        public void StaminaDrainStopsAtTheFloorAndNeverRaises()
        {
            // RemainingStamina(current, drain) subtracts the drain down to a floor of 0.15. So 1 −
            // 0.3 gives 0.7, 0.3 − 0.5 stops at 0.15, and 0.1, already below the floor, stays 0.1
            // rather than rising.
            Assert.Equal(.7f, Balance.RemainingStamina(1f, .3f), 4);
            Assert.Equal(.15f, Balance.RemainingStamina(.3f, .5f), 4);
            Assert.Equal(.1f, Balance.RemainingStamina(.1f, .5f), 4);
        }

        [Fact]
        public void MarkNeedsTheSameZoneRangeAngleSightAndLook()
        {
            // ZoneMatches is true only when exactly one of the two flags is set.
            Assert.True(Balance.ZoneMatches(true, false));
            Assert.True(Balance.ZoneMatches(false, true));
            Assert.False(Balance.ZoneMatches(true, true));
            Assert.False(Balance.ZoneMatches(false, false));
            // CanMark allows up to 22 for the first value and 65 for the second, both inclusive,
            // and needs all three flags.
            Assert.True(Balance.CanMark(22f, 65f, true, true, true));
            Assert.False(Balance.CanMark(22.1f, 10f, true, true, true));
            Assert.False(Balance.CanMark(10f, 65.1f, true, true, true));
            Assert.False(Balance.CanMark(10f, 10f, false, true, true));
            Assert.False(Balance.CanMark(10f, 10f, true, false, true));
            Assert.False(Balance.CanMark(10f, 10f, true, true, false));
        }

        [Fact]
        public void TapsScoreInsideTheBeatWindowAndSixHitsWin()
        {
            // Beats fall at 2, 2.85, 3.7 and 4.55 s. A tap 0.17 from its beat is a hit and one
            // 0.19 off is a mistake. Each tap uses up a beat whether it hits or not, which leaves
            // 2 hits, 2 mistakes and beat 4.
            var rules = new HeartbeatRules();
            Assert.False(rules.Tap(1.81f));
            Assert.True(rules.Tap(2.85f + .17f));
            Assert.True(rules.Tap(3.7f - .17f));
            Assert.False(rules.Tap(4.55f + .19f));
            Assert.Equal((2, 2, 4), (rules.Hits, rules.Mistakes, rules.Beat));
            // Four on-beat taps bring hits to 6, which finishes the rhythm as won. Any tap after
            // that is refused and changes nothing.
            for (int beat = 4; beat < 8; beat++) Assert.True(rules.Tap(HeartbeatRules.Lead + beat * HeartbeatRules.Interval));
            Assert.True(rules.Done);
            Assert.True(rules.Won);
            Assert.False(rules.Tap(rules.NextBeat));
            Assert.Equal((6, 2, 8), (rules.Hits, rules.Mistakes, rules.Beat));
        }

        [Fact]
        public void MissedBeatsCountAsMistakesAndThreeLose()
        {
            var rules = new HeartbeatRules();
            // Advance counts a missed beat only once time is past it by more than the window: 2.17
            // is still inside beat 0's window and 2.19 is not.
            rules.Advance(2.17f);
            Assert.Equal(0, rules.Mistakes);
            rules.Advance(2.19f);
            Assert.Equal((1, 1), (rules.Mistakes, rules.Beat));
            Assert.True(rules.Tap(2.85f));
            // Jumping to 100 s counts misses only until the third mistake, which ends the rhythm
            // as lost at beat 4. Later taps are refused.
            rules.Advance(100f);
            Assert.Equal((1, 3, 4), (rules.Hits, rules.Mistakes, rules.Beat));
            Assert.True(rules.Done);
            Assert.False(rules.Won);
            Assert.False(rules.Tap(rules.NextBeat));
            Assert.Equal((1, 3), (rules.Hits, rules.Mistakes));
        }

        [Theory]
        [InlineData(-1, 3, 1f, false)]
        [InlineData(2, -1, 1f, false)]
        [InlineData(7, 0, 9f, false)]
        [InlineData(2, 4, 1f, false)]
        [InlineData(6, 3, 9f, false)]
        [InlineData(5, 2, 9f, false)]
        [InlineData(6, 0, 6.06f, false)]
        [InlineData(6, 2, 6.07f, true)]
        [InlineData(2, 3, 0f, true)]
        public void ValidResultRejectsImpossibleOrTooFastResults(int hits, int mistakes, float elapsed, bool valid)
        {
            // The rows refuse negative counts, more than 6 hits, more than 3 mistakes, 6 hits
            // together with 3 mistakes, an unfinished 5 hits and 2 mistakes, and six clean hits at
            // 6.06 s. Six hits with 2 mistakes at 6.07 s and a lost 2 hits and 3 mistakes at 0 s
            // pass.
            Assert.Equal(valid, HeartbeatRules.ValidResult(hits, mistakes, elapsed));
        }

        [Fact]
        public void VictoryPlaysOnlyForAFreshWonRelease()
        {
            // Victory plays only at stage 3, only for a won rhythm, and only from 0 up to but not
            // including 2 seconds.
            Assert.True(HeartbeatRules.PlayVictory(3, true, 0f));
            Assert.True(HeartbeatRules.PlayVictory(3, true, 1.99f));
            Assert.False(HeartbeatRules.PlayVictory(3, true, 2f));
            Assert.False(HeartbeatRules.PlayVictory(3, true, -.1f));
            Assert.False(HeartbeatRules.PlayVictory(3, false, 0f));
            Assert.False(HeartbeatRules.PlayVictory(4, true, 0f));
        }

        [Theory]
        [InlineData(1, 0f, false, false, 4)]
        [InlineData(2, 0f, true, true, 3)]
        [InlineData(1, 3.5f, false, true, 2)]
        [InlineData(1, 3.49f, false, true, 1)]
        [InlineData(3, 6f, true, false, 4)]
        [InlineData(3, 5.99f, false, true, 3)]
        [InlineData(0, 100f, true, false, 0)]
        public void CurseAdvancesOnDeathLeavingVisionAndFinish(int stage, float elapsed, bool leaving, bool alive, int next)
        {
            // A dead victim goes to 4 from stage 1 or 3. Leaving moves stage 2 to 3, and 3.5 s
            // moves stage 1 to 2 where 3.49 s does not. Stage 3 holds at 5.99 s while the victim
            // lives, and stage 0 stays 0.
            Assert.Equal(next, CurseRules.Next(stage, elapsed, leaving, alive));
        }

        [Fact]
        public void CurseKillsTheLocalVictimOnceDuringTakeoff()
        {
            // ShouldKill needs stage 3, an elapsed time from 2.4 up to but not including 6, the
            // third flag set and the fourth clear.
            Assert.True(CurseRules.ShouldKill(3, 2.4f, true, false));
            Assert.False(CurseRules.ShouldKill(3, 2.39f, true, false));
            Assert.False(CurseRules.ShouldKill(3, 6f, true, false));
            Assert.False(CurseRules.ShouldKill(2, 3f, true, false));
            Assert.False(CurseRules.ShouldKill(3, 3f, false, false));
            Assert.False(CurseRules.ShouldKill(3, 3f, true, true));
        }

        [Fact]
        public void SightingIsVisibleOnlyCloseInViewClearAndEligible()
        {
            // Visible allows up to 12 inclusive and needs all three flags.
            Assert.True(SightingGate.Visible(12f, true, true, true));
            Assert.False(SightingGate.Visible(12.1f, true, true, true));
            Assert.False(SightingGate.Visible(5f, false, true, true));
            Assert.False(SightingGate.Visible(5f, true, false, true));
            Assert.False(SightingGate.Visible(5f, true, true, false));
        }

        [Fact]
        public void SightingScaresOncePerKindSpacedAndResets()
        {
            var gate = new SightingGate();
            // Consume refuses a kind already used and kinds outside 0 to 6. Scares too soon after
            // the last success fail, so 44.9 after 0 and 144.9 after 100 are refused. Reset
            // forgets everything, so kind 0 at time 0 succeeds again.
            Assert.True(gate.Consume(0, 0f, false, true));
            Assert.False(gate.Consume(0, 100f, false, true));
            Assert.False(gate.Consume(-1, 100f, false, true));
            Assert.False(gate.Consume(7, 100f, false, true));
            Assert.False(gate.Consume(1, 44.9f, false, true));
            Assert.False(gate.Consume(1, 100f, false, true));
            Assert.False(gate.Consume(2, 100f, false, false));
            Assert.False(gate.Consume(2, 100f, false, true));
            Assert.False(gate.Consume(3, 100f, true, true));
            Assert.False(gate.Consume(3, 100f, false, true));
            Assert.True(gate.Consume(4, 100f, false, true));
            Assert.False(gate.Consume(5, 144.9f, false, true));
            gate.Reset();
            Assert.True(gate.Consume(0, 0f, false, true));
        }

        [Fact]
        public void AudioRejectsBadKindsAndRolesAndRendersAQuietBoundedClip()
        {
            // Kind must be 0 to 6, role 0 to 4 and the curse index 0 to 2, or rendering throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.Render(-1, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.Render(7, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.Render(0, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.Render(0, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.RenderCurse(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => HorrorAudio.RenderCurse(3));
            // A rendered clip starts and ends on silence and never leaves the −1 to 1 sample
            // range.
            float[] clip = HorrorAudio.Render(6, 1);
            Assert.Equal(0f, clip[0]);
            Assert.Equal(0f, clip[clip.Length - 1]);
            Assert.All(clip, sample => Assert.InRange(sample, -1f, 1f));
        }

        [Fact]
        public void RefinedModelLoadsAValidFileAndRefusesBrokenOnes()
        {
            // Model files live in a Models folder beside the plug-in assembly. The finally block
            // deletes it, so later tests load creatures without models.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Models");
            var moon = World.Load();
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "maps"));
                File.Copy(Path.Combine(folder, "..", "Face.png"), Path.Combine(folder, "maps", "skin.png"));
                File.WriteAllBytes(Path.Combine(folder, "3.ocm"), Ocm());
                // A valid 3.ocm gives the tollbud a refined child with a skinned renderer and
                // hides every renderer of the built-in Body.
                Transform model = Refined(moon.Add(3, new Vector3(0, 0, 30)));
                Assert.NotNull(model);
                Assert.NotNull(model.GetComponentInChildren<SkinnedMeshRenderer>());
                Assert.All(Body(model.parent), part => Assert.False(part.enabled));
                // Each variant changes one field of the valid file: the magic, a repeated bone
                // name, a bone that is its own parent, weights summing to 0.9, a corner index of 3
                // for three vertices, a trailing byte, or a texture path.
                var broken = new[] { Ocm(magic: "OCM1"), Ocm(bone: "head"), Ocm(parent: 1), Ocm(weight: .9f),
                    Ocm(corner: 3), Ocm(extra: true), Ocm(texture: "maps/skin.png") };
                foreach (byte[] file in broken)
                {
                    File.WriteAllBytes(Path.Combine(folder, "4.ocm"), file);
                    Creature creature = moon.Add(4, new Vector3(0, 0, 30));
                    // A refused file must leave no refined model and every Body renderer still on.
                    Assert.Null(Refined(creature));
                    Assert.All(Body(creature.transform), part => Assert.True(part.enabled));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        static Transform Refined(Creature creature) =>
            creature.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Blender refined model");

        static MeshRenderer[] Body(Transform root) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == "Body").GetComponentsInChildren<MeshRenderer>(true);

        /// <summary>
        /// Writes a model file made of a 4-byte magic, two bones (name, parent index, three
        /// floats), one material (name, six floats, texture path), three vertices and three
        /// indices. The default arguments give a valid file, and changing one argument alters just
        /// that field.
        /// </summary>
        static byte[] Ocm(string magic = "OCM2", string bone = "jaw", int parent = 0, float weight = 1f,
            int corner = 2, bool extra = false, string texture = "")
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                w.Write(Encoding.ASCII.GetBytes(magic));
                // The bone count comes first, and the root bone's parent is −1.
                w.Write(2);
                Text(w, "head"); w.Write(-1); Floats(w, 0, 1, 0);
                Text(w, bone); w.Write(parent); Floats(w, 0, .5f, .2f);
                w.Write(1);
                Text(w, "skin"); Floats(w, .5f, .4f, .3f, 1, .6f, 0); Text(w, texture);
                // The vertex count comes first, then the index count, three each.
                w.Write(3); w.Write(3);
                for (int i = 0; i < 3; i++)
                {
                    // Each vertex holds eight floats, four bone indices and four weights, and the
                    // weights sum to the weight argument, 1 by default.
                    Floats(w, i, i % 2, 0, 0, 0, 1, i, 0);
                    w.Write(0); w.Write(1); w.Write(0); w.Write(0);
                    Floats(w, .75f, weight - .75f, 0, 0);
                }
                // The last index is the corner argument, so a value of 3 points past the three
                // vertices.
                w.Write(0); w.Write(1); w.Write(corner);
                // Adds one stray byte after the last index.
                if (extra) w.Write((byte)0);
            }
            return stream.ToArray();
        }

        static void Text(BinaryWriter w, string text)
        {
            // Each string is written as a 4-byte count followed by that many UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        static void Floats(BinaryWriter w, params float[] values)
        {
            foreach (float value in values) w.Write(value);
        }

        [Fact]
        public void GrabMessagesNeedTheVictimTheSessionAndAValidResult()
        {
            var moon = World.Load();
            HeartbeatGrab grab = Plugin.Instance.Grab;
            ulong me = moon.Local.actualClientId;
            // The session from Snapshot gates every message, so a message from another client id
            // or with the next session number is ignored.
            Assert.True(grab.Begin(9, moon.Local));
            int session = grab.Snapshot().session;
            grab.Message(me + 1, new Packet { id = session, grabAction = 0 });
            grab.Message(me, new Packet { id = session + 1, grabAction = 0 });
            // A result sent before the start message (action 0) is ignored. Action 0 then moves
            // the grab to stage 2.
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 0, mistakes = 3 });
            Assert.Equal(1, grab.Snapshot().stage);
            grab.Message(me, new Packet { id = session, grabAction = 0 });
            Assert.Equal(2, grab.Snapshot().stage);
            // Right after the start, six clean beats are too fast and 6 hits with 3 mistakes are
            // impossible, so both are ignored. A lost result of 2 and 3 ends the grab at stage 4
            // without a win.
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 6, mistakes = 0 });
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 6, mistakes = 3 });
            Assert.Equal(2, grab.Snapshot().stage);
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 2, mistakes = 3 });
            Assert.Equal((4, false), (grab.Snapshot().stage, grab.Snapshot().rhythmWon));

            Assert.True(grab.Begin(9, moon.Local));
            session = grab.Snapshot().session;
            grab.enabled = false; // the victim's own presentation would answer and fail the rhythm as time passes
            // 3 s pass before the start message, so only time after it counts. 3.5 s after the
            // start a 6-hit result is still too fast, and after 6.2 s the same result is accepted
            // as a win at stage 3.
            moon.Run(3f);
            grab.Message(me, new Packet { id = session, grabAction = 0 });
            moon.Run(3.5f);
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 6, mistakes = 1 });
            Assert.Equal(2, grab.Snapshot().stage);
            moon.Run(2.7f);
            grab.enabled = true;
            grab.Message(me, new Packet { id = session, grabAction = 1, beats = 6, mistakes = 1 });
            Assert.Equal((3, true), (grab.Snapshot().stage, grab.Snapshot().rhythmWon));

            Assert.True(grab.Begin(9, moon.Local));
            // Action 2 ends the grab at stage 3 without a win.
            grab.Message(me, new Packet { id = grab.Snapshot().session, grabAction = 2 });
            Assert.Equal((3, false), (grab.Snapshot().stage, grab.Snapshot().rhythmWon));
        }

        [Fact]
        public void CurseApplyRefusesBadStagesAndTimesAndResetsOnStageZero()
        {
            World.Load();
            PassengerCurse curse = Plugin.Instance.Curse;
            // Stages outside 0 to 4 and a negative, NaN or infinite elapsed time are each refused,
            // so the curse stays unmarked.
            curse.Apply(new CurseState { stage = -1 });
            curse.Apply(new CurseState { stage = 5 });
            curse.Apply(new CurseState { stage = 1, elapsed = -1f });
            curse.Apply(new CurseState { stage = 1, elapsed = float.NaN });
            curse.Apply(new CurseState { stage = 1, elapsed = float.PositiveInfinity });
            Assert.False(curse.Marked);
            // A valid stage 2 for victim 0 marks the curse, and stage 0 clears it again.
            curse.Apply(new CurseState { stage = 2, victim = 0, elapsed = 1f });
            Assert.True(curse.Marked);
            Assert.Equal(2, curse.Snapshot().stage);
            curse.Apply(new CurseState { stage = 0 });
            Assert.False(curse.Marked);
            Assert.Equal(0, curse.Snapshot().stage);
        }
    }
}
