/*
 * Binds the mod's two config entries, a voice volume and a switch for voicelines, and pushes the
 * volume into the sound engine. If the Risk of Options plugin is loaded, it also adds in-game
 * controls for both entries.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace MileTix
{
    public class Options
    {
        /// <summary>
        /// Null until rooEnabled is first read; the plugin lookup then runs once and is cached.
        /// </summary>
        private static bool? _rooEnabled;

        public static bool rooEnabled {
            get
            {
                if (_rooEnabled == null)
                {
                    _rooEnabled = Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
                }
                return (bool)_rooEnabled;
            }
        }

        public static ConfigEntry<float> cynelioVoiceVolume { get; set; }

        public static ConfigEntry<bool> playVoicelines { get; set; }

        private static void CynelioVoiceVolumeSettingChanged()
        {
            // Maps the 0 to 2 slider onto 0 to 100, so the default 1 gives 50.
            AkSoundEngine.SetRTPCValue("CynelioVoiceVolume", cynelioVoiceVolume.Value * 50);
        }

        public static void Init()
        {
            cynelioVoiceVolume = MileTixPlugin.config.Bind("Sound", "Cynelio Voice Volume", 1f, "How loud Cynelio's voice is relative to other sound effects.");
            cynelioVoiceVolume.SettingChanged += (object obj, EventArgs args) => CynelioVoiceVolumeSettingChanged();
            // MwVoiceController.Awake reads this, so it only affects controllers created after a
            // change.
            playVoicelines = MileTixPlugin.config.Bind("Sound", "Network Voicelines", true, "Whether or not to try playing voicelines in a run. Turn this off before a run if you're the host and for some reason the clients don't have the mod installed. If you simply don't want to hear the voicelines, turn the above slider down.");
            if (rooEnabled)
            {
                RoOInit();
            }
        }

        /// <summary>
        /// SettingChanged only fires on later edits, so this applies the loaded volume once.
        /// </summary>
        public static void OnLoadFinished()
        {
            CynelioVoiceVolumeSettingChanged();
        }

        private static void RoOInit()
        {
            // The slider runs from 0 to 2 in 0.01 steps, matching the doubling in
            // CynelioVoiceVolumeSettingChanged.
            ModSettingsManager.AddOption(new StepSliderOption(cynelioVoiceVolume, new StepSliderConfig { min = 0f, max = 2f, increment = 0.01f }));
            ModSettingsManager.AddOption(new CheckBoxOption(playVoicelines, new CheckBoxConfig()));
            ModSettingsManager.SetModDescription("Config options relating to the MileTix skin mod.");
            ModSettingsManager.SetModIcon(MileTixPlugin.assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MileTix\\Icons\\DefMileTixIcon.png"));
        }
    }
}
