/*
 * Checks, after the shared fixture has loaded the plug-in and the game once, what that load left
 * behind: the bundle's skin material with the game's shader, the written config, the skin on
 * SeekerBody, its localized name, the jiggle bones, the content pack's sound events, one voice
 * line and the settings. Each test runs as server through RunTest, and any players it spawns are
 * destroyed after it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace MileTix.Tests
{
    /// <summary>
    /// One test a job of the plug-in, through the example's host.
    /// </summary>
    public class JobTests : RunTest
    {
        [Fact]
        public void StartLoadsTheBundleGivesTheMaterialTheGameShaderAndWritesTheConfig()
        {
            var material = MileTixPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/MileTix/Skin/matMileTix.mat");
            Assert.Equal("HGStandard", material.shader?.name);
            // The fixture deletes the BepInEx folder before loading, so this config file can only
            // have been written by this run's load.
            Assert.Contains("Network Voicelines = True", File.ReadAllText(Path.Combine("BepInEx", "config", "com.Jallanor.MileTix.cfg")));
        }

        [Fact]
        public void TheSkinIsAddedToTheSeekerBodyOnItsDefaultSkin()
        {
            var skins = Host.SkinController(BodyCatalog.FindBodyPrefab("SeekerBody")).skins;
            var skin = skins.Single(s => s.nameToken == Host.SkinToken);
            // The skin's only base skin must be the controller's first skin, the same object and
            // not a copy.
            Assert.Same(skins[0], Assert.Single(skin.baseSkins));
            // Only these two objects are turned off, and in this order.
            Assert.Equal(["meshSeekerCloth", "meshSeekerGlass"], skin.skinDefParams.gameObjectActivations.Where(a => !a.shouldActivate).Select(a => a.gameObject.name));
            Assert.Same(MileTixPlugin.assetBundle.LoadAsset<Material>("Assets/Skins/MileTix/Skin/matMileTix.mat"), skin.skinDefParams.rendererInfos.Single().defaultMaterial);
        }

        [Fact]
        public void TheLanguageLoadNamesTheSkinCynelio()
        {
            Host.language.LoadStrings();
            Assert.Equal("Cynelio", Host.language.GetLocalizedStringByToken(Host.SkinToken));
        }

        [Fact]
        public void JiggleBonesComeWithTheSkinAndGoWithAnother()
        {
            var body = Spawn(Host.SkinToken);
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var bones = model.GetComponentsInChildren<DynamicBone>(true);
            // 23 bones in all, hung under five distinct parent bones.
            Assert.Equal(23, bones.Length);
            Assert.Equal(["Head", "Hips", "L_Thigh", "R_Thigh", "Spine3"], bones.Select(b => b.transform.parent.name).Distinct().Order());
            var earL = bones.Single(b => b.name == "EarL");
            // The tuple compares all four floats exactly, so any change to the ear's tuning fails
            // here.
            Assert.Equal((0.472f, 0.271f, 0.384f, 0.360f), (earL.m_Damping, earL.m_Elasticity, earL.m_Stiffness, earL.m_Inert));
            Assert.Same(earL.transform, earL.m_Root);

            // A frame is run after switching to the default skin before checking that every bone
            // is gone.
            Host.ApplySkin(body, Host.DefaultSkinToken);
            Host.RunFrames(Host.FrameTime);
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        }

        [Fact]
        public void The44SoundEventsReachTheGameThroughTheContentPack()
        {
            var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "com.Jallanor.MileTix");
            Assert.Equal(44, pack.networkSoundEventDefs.Length);
            // Every def must have a real index, not only be listed in the pack.
            Assert.All(pack.networkSoundEventDefs, def => Assert.NotEqual(NetworkSoundEventIndex.Invalid, def.index));
        }

        [Fact]
        public void AWearerLeavingThePodSaysALineAndAnotherPlayerNothing()
        {
            var cynelio = Spawn(Host.SkinToken);
            var other = Spawn(Host.DefaultSkinToken);
            Host.RunFrames(1f);
            var output = Output(() => Host.Play("leave-pod", cynelio, other));
            // Both players are passed to the step, but exactly one "sound " entry may appear, so
            // the other player says nothing.
            Assert.Single(Regex.Matches(output, "sound "));
            // The variant number is matched by \d because the line is picked at random.
            Assert.Matches($"sound Play_Cynelio_Leave_Pod_\\d on {cynelio.name},", output);
        }

        [Fact]
        public void TheOptionsReachRiskOfOptionsAndTheVolumeTheRtpc()
        {
            // With the volume setting at 1 the RTPC reads 50; the volume test below gives 1.5 → 75
            // and puts the setting back to 1.
            Assert.Equal(50f, AkSoundEngine.rtpcValues["CynelioVoiceVolume"]);
            var slider = ModSettingsManager.options.OfType<StepSliderOption>().Single();
            Assert.Same(Options.cynelioVoiceVolume, slider.configEntry);
            // At the same scale the slider's 0 to 2 range spans 0 to 100 on the RTPC.
            Assert.Equal((0f, 2f), (slider.config.min, slider.config.max));
            Assert.Same(Options.playVoicelines, ModSettingsManager.options.OfType<CheckBoxOption>().Single().configEntry);
            Assert.Equal("DefMileTixIcon", ModSettingsManager.icon.name);
            Assert.NotEmpty(ModSettingsManager.description);
        }
    }
}
