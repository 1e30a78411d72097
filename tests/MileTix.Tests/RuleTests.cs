/*
 * Tests the guard paths and timing rules behind the plug-in's jobs. The skin guard is run against
 * broken copies of SeekerBody and must warn instead of throwing. The voice controller's rolls are
 * held back by a playing line, a minimum wait and shared stopwatches, and a unique pick never
 * repeats. Skin moments must be raised for the wearer alone, and never for a destroyed wearer.
 * Every class runs on the shared fixture, so any catalogue entry, option or handler a test changes
 * is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace MileTix.Tests
{
    public class SkinGuardTests : RunTest
    {
        [Theory]
        [InlineData("no body", "\"SeekerBody\" doesn't exist")]
        [InlineData("no ModelLocator", "doesn't have \"ModelLocator\" component")]
        [InlineData("no ModelSkinController", "doesn't have \"ModelSkinController\" component")]
        [InlineData("no model", "NullReferenceException")]
        [InlineData("no skins", "Field causing issue: Base Skins")]
        public void ABrokenSeekerBodyGetsNoSkinAndAWarning(string broken, string warning)
        {
            var seeker = BodyCatalog.FindBodyPrefab("SeekerBody");
            var brother = BodyCatalog.FindBodyPrefab("BrotherHurtBody");
            // The three cases that need a missing component or model start from a bare body; the
            // others start from a full Seeker body.
            var body = broken == "no ModelLocator" || broken == "no model" || broken == "no ModelSkinController" ? Host.CreateBody("SeekerBody") : Host.CreateSeekerBody();
            if (broken == "no model") body.AddComponent<ModelLocator>();
            if (broken == "no ModelSkinController") body.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlSeeker").transform;
            if (broken == "no skins") Host.SkinController(body).skins = [];
            try
            {
                // For "no body" the catalogue holds only BrotherHurtBody, so the lookup of
                // SeekerBody fails.
                BodyCatalog.SetBodyPrefabs(broken == "no body" ? [brother] : [body, brother]);
                // The private static method is invoked by reflection so the guard runs again
                // against the altered catalogue.
                var output = Output(() => typeof(MileTixPlugin).GetMethod("AddSeekerBodyDefMileTixSkin", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
                Assert.Contains("Failed to add \"DefMileTix\" skin", output);
                Assert.Contains(warning, output);
                // With no skins there is no default skin to base on, and the list must stay empty
                // rather than get a half-made skin.
                if (broken == "no skins") Assert.Empty(Host.SkinController(body).skins);
            }
            finally
            {
                // The real prefabs go back even on failure, since later tests share this
                // catalogue.
                BodyCatalog.SetBodyPrefabs([seeker, brother]);
            }
        }
    }

    public class VoiceControllerTests : RunTest
    {
        /// <summary>
        /// A one-line array makes the pick known, so its event name can be checked.
        /// </summary>
        private static readonly CynelioVoiceAssets.VoiceInfo[] line = [CynelioVoiceAssets.death[0]];

        private MwVoiceController Controller(out GameObject body)
        {
            body = Spawn(Host.SkinToken);
            return body.GetComponent<MwVoiceController>();
        }

        [Fact]
        public void NoRollPassesWhileTheLastLineIsStillPlaying()
        {
            var controller = Controller(out var body);
            // Both waits are zero here, so only the playing line can block a roll.
            controller.RegisterArray(line, 0f, 0f);
            Host.RunFrames(Host.FrameTime);
            Assert.Contains("Play_Cynelio_Death_1", Output(() => controller.TryPlayRandomUniqueSoundServer(line, body)));
            Host.RunFrames(1f);
            // One second in, the line is still playing and the roll fails; four seconds in, it has
            // ended and the roll passes.
            Assert.False(controller.RollForSoundEvent(line));
            Host.RunFrames(3f);
            Assert.True(controller.RollForSoundEvent(line));
        }

        [Fact]
        public void NoRollPassesBeforeTheMinimumWait()
        {
            var controller = Controller(out _);
            // Both waits are 2 s: at 1.5 s the roll fails, at 2.5 s it passes.
            controller.RegisterArray(line, 2f, 2f);
            Host.RunFrames(1.5f);
            Assert.False(controller.RollForSoundEvent(line));
            Host.RunFrames(1f);
            Assert.True(controller.RollForSoundEvent(line));
        }

        [Fact]
        public void ASharingArrayRollsOnItsOwnersStopwatchAndOwnsNone()
        {
            CynelioVoiceAssets.VoiceInfo[] owner = [CynelioVoiceAssets.primary[0]];
            CynelioVoiceAssets.VoiceInfo[] unregistered = [CynelioVoiceAssets.special[0]];
            var controller = Controller(out _);
            controller.RegisterArray(owner, 1f, 1f);
            controller.RegisterSharedStopwatch(line, owner);
            Host.RunFrames(1.5f);
            // After 1.5 s the sharing array passes on the owner's 1 s stopwatch, and the owner
            // then fails at once, so one stopwatch serves both.
            Assert.True(controller.RollForSoundEvent(line));
            Assert.False(controller.RollForSoundEvent(owner));

            // A sharing array can't act as an owner, so sharing from it fails with a message, and
            // the unregistered array then can't roll.
            Assert.Contains("Couldn't share a stopwatch", Output(() => controller.RegisterSharedStopwatch(unregistered, line)));
            Assert.Contains("Couldn't roll", Output(() => Assert.False(controller.RollForSoundEvent(unregistered))));
        }

        [Fact]
        public void AUniquePickNeverRepeatsTheLastLine()
        {
            CynelioVoiceAssets.VoiceInfo[] pair = [CynelioVoiceAssets.utility[0], CynelioVoiceAssets.utility[1]];
            var controller = Controller(out var body);
            controller.RegisterArray(pair, 0f, 0f);
            var lines = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                // Each wait lets the previous line end, so every step must play a line, which the
                // empty-string check below enforces.
                Host.RunFrames(3.5f);
                lines.Add(Regex.Match(Output(() => controller.TryPlayRandomUniqueSoundServer(pair, body)), "Play_Cynelio_Utility_\\d").Value);
            }
            Assert.DoesNotContain("", lines);
            // With two lines, no two neighbouring picks may be equal, so the picks must alternate.
            Assert.All(lines.Zip(lines.Skip(1)), pick => Assert.NotEqual(pick.First, pick.Second));
        }

        [Fact]
        public void AShrineSuccessAfterFailuresOnlyEndsTheStreakWithAnotherWearerAlive()
        {
            var body = Spawn(Host.SkinToken);
            Spawn(Host.SkinToken);
            Host.RunFrames(21f);
            Host.Play("shrine-fail", body);
            Host.Play("shrine-fail", body);
            // After two failures the first success plays nothing; only the next success plays the
            // shrine line.
            Assert.DoesNotContain("sound Play_", Output(() => Host.Play("shrine-success", body)));
            Assert.Contains("sound Play_Cynelio_Shrine_Success", Output(() => Host.Play("shrine-success", body)));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void NoControllerStaysOnAClientOrWithNetworkVoicelinesOff(bool server, bool voicelines)
        {
            // xUnit makes a new test object for each case, and the RunTest constructor sets the
            // server back to active, so only the option needs resetting.
            NetworkServer.active = server;
            Options.playVoicelines.Value = voicelines;
            try
            {
                // Either a client or the option set to off must leave the spawned wearer without a
                // controller.
                Assert.Null(Spawn(Host.SkinToken).GetComponent<MwVoiceController>());
            }
            finally
            {
                Options.playVoicelines.Value = true;
            }
        }

        [Fact]
        public void ChangingTheVolumeSettingSetsTheRtpc()
        {
            try
            {
                Options.cynelioVoiceVolume.Value = 1.5f;
                // 1.5 on the setting gives 75 on the RTPC, 50 per unit.
                Assert.Equal(75f, AkSoundEngine.rtpcValues["CynelioVoiceVolume"]);
            }
            finally
            {
                // Setting 1 brings the RTPC back to the 50 that the job test expects, whatever
                // order the tests run in.
                Options.cynelioVoiceVolume.Value = 1f;
            }
        }
    }

    public class SkinEventTests : RunTest
    {
        [Theory]
        [InlineData("leave-pod", "LeavePod")]
        [InlineData("primary", "UsePrimary")]
        [InlineData("secondary", "UseSecondary")]
        [InlineData("utility", "UseUtility")]
        [InlineData("special", "UseSpecial")]
        [InlineData("damage", "TakeDamage")]
        [InlineData("block", "BearDamageBlock")]
        [InlineData("item", "GetItem")]
        [InlineData("shrine-success", "ShrineSuccess")]
        [InlineData("shrine-fail", "ShrineFailure")]
        [InlineData("level-up", "LevelUp")]
        [InlineData("teleporter-start", "TeleporterStart")]
        [InlineData("boss-defeated", "DefeatBossGroup")]
        [InlineData("teleporter-charged", "TeleporterEnd")]
        [InlineData("mithrix-defeated", "MithrixDefeat")]
        [InlineData("death", "Death")]
        public void AMomentIsRaisedForTheWearerOnly(string step, string moment)
        {
            var cynelio = Spawn(Host.SkinToken);
            var other = Spawn(Host.DefaultSkinToken);
            var raised = new List<GameObject>();
            var momentEvent = typeof(MwSkinEvents).GetEvent(moment);
            // Some moments pass a DamageReport as well; the handler is built to match the event's
            // type and ignores the report.
            Delegate handler = momentEvent.EventHandlerType == typeof(Action<GameObject>) ? (Action<GameObject>)raised.Add : (Action<GameObject, DamageReport>)((body, report) => raised.Add(body));
            // The events are static, so the target is null.
            momentEvent.AddEventHandler(null, handler);
            try
            {
                Host.Play(step, cynelio, other);
            }
            finally
            {
                momentEvent.RemoveEventHandler(null, handler);
            }
            // The other player was passed to the step as well, but only the wearer may be raised,
            // exactly once.
            Assert.Equal([cynelio], raised);
        }

        [Fact]
        public void ADestroyedWearerIsNoLongerTracked()
        {
            var cynelio = Spawn(Host.SkinToken);
            UnityEngine.Object.Destroy(cynelio);
            // A frame lets the destroy take effect before the moment is played with no bodies.
            Host.RunFrames(Host.FrameTime);
            var raised = new List<GameObject>();
            MwSkinEvents.TeleporterStart += raised.Add;
            try
            {
                Host.Play("teleporter-start");
            }
            finally
            {
                MwSkinEvents.TeleporterStart -= raised.Add;
            }
            Assert.Empty(raised);
        }
    }
}
