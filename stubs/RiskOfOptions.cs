// Stand-in for Risk Of Options, the in-game mod settings menu: records and prints what a mod registers.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        /// <summary>
        /// One list is shared by all callers here, whereas Risk Of Options files each option under
        /// the calling mod.
        /// </summary>
        public static readonly List<BaseOption> options = new();
        public static string description;
        public static Sprite icon;

        public static void AddOption(BaseOption option)
        {
            options.Add(option);
            Console.WriteLine($"[RiskOfOptions] option {option}");
        }

        public static void SetModDescription(string description)
        {
            ModSettingsManager.description = description;
            Console.WriteLine($"[RiskOfOptions] description \"{description}\"");
        }

        public static void SetModIcon(Sprite icon)
        {
            ModSettingsManager.icon = icon;
            Console.WriteLine($"[RiskOfOptions] icon {icon?.name}");
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption { }

    public class StepSliderOption : BaseOption
    {
        public readonly ConfigEntry<float> configEntry;
        public readonly StepSliderConfig config;

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            this.configEntry = configEntry;
            this.config = config;
        }

        public override string ToString() => $"step slider \"{configEntry.Definition.Key}\" {config.min} to {config.max} by {config.increment}";
    }

    public class CheckBoxOption : BaseOption
    {
        public readonly ConfigEntry<bool> configEntry;

        /// <summary>
        /// The CheckBoxConfig argument is dropped in this stub, whereas Risk Of Options keeps it
        /// with the option.
        /// </summary>
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) => this.configEntry = configEntry;

        public override string ToString() => $"check box \"{configEntry.Definition.Key}\"";
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
    }

    public class CheckBoxConfig { }
}
