/*
 * Builds the voice-line tables, where each game event maps to an array of sound variants, each
 * paired with an approximate duration. Init fills these tables first, then hooks
 * Options.OnLoadFinished, calls MwVoiceController.Init, and registers a ContentPacks provider.
 * Every sound is created through Content.CreateAndAddNetworkSoundEventDef, which also appends the
 * definition to the static list that ContentPacks copies into its pack during static loading. So
 * all sounds exist in that list before the provider is registered, and the same definition objects
 * are shared between these arrays and the content pack.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MileTix
{
    /// <summary>
    /// Static tables that stay null until Init runs; code reading them earlier gets null arrays.
    /// </summary>
    public static class CynelioVoiceAssets
    {
        /// <summary>
        /// Each array holds the interchangeable variants for one event, and its length varies per
        /// event, from one to six entries.
        /// </summary>
        public static VoiceInfo[] damage;
        public static VoiceInfo[] death;
        public static VoiceInfo[] defeatBossGroup;
        public static VoiceInfo[] getItem;
        public static VoiceInfo[] leavePod;
        public static VoiceInfo[] mithrixDefeat;
        public static VoiceInfo[] primary;
        public static VoiceInfo[] shrineSuccess;
        public static VoiceInfo[] startTP;
        public static VoiceInfo[] endTP;
        public static VoiceInfo[] blockDamage;
        public static VoiceInfo[] utility;
        public static VoiceInfo[] levelUp;
        public static VoiceInfo[] secondary;
        public static VoiceInfo[] special;

        /// <summary>
        /// Runs once at startup. A second call would build new arrays and append a second set of
        /// definitions to ContentPacks.networkSoundEventDefs, so the list would hold duplicates.
        /// </summary>
        public static void Init()
        {
            // Runs before the provider is created, so the static list is complete before
            // ContentPacks reads it.
            CreateSounds();
            RoR2Application.onLoadFinished += Options.OnLoadFinished;
            MwVoiceController.Init();
            // The provider instance is not stored; the content manager's event subscription keeps
            // it reachable.
            new ContentPacks().Initialize();
        }
        /// <summary>
        /// Each entry creates and registers its definition in one call. Adding a line here is
        /// enough to put a new sound into the content pack, while removing one drops it from both
        /// the table and the pack.
        /// </summary>
        private static void CreateSounds()
        {
            damage =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Damage_1"), approxDuration = 1f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Damage_2"), approxDuration = 0.9f }
            ];
            death =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_1"), approxDuration = 3.2f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_2"), approxDuration = 2.4f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_3"), approxDuration = 1.1f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_4"), approxDuration = 2f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_5"), approxDuration = 2.4f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Death_6"), approxDuration = 1.4f }
            ];
            defeatBossGroup =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Defeat_Boss_Group_1"), approxDuration = 3f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Defeat_Boss_Group_2"), approxDuration = 1.7f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Defeat_Boss_Group_3"), approxDuration = 1.5f }
            ];
            getItem =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Get_Item_1"), approxDuration = 1.2f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Get_Item_2"), approxDuration = 1f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Get_Item_3"), approxDuration = 1f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Get_Item_4"), approxDuration = 1.6f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Get_Item_5"), approxDuration = 1.9f },
            ];

            leavePod =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Leave_Pod_1"), approxDuration = 2.6f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Leave_Pod_2"), approxDuration = 2.5f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Leave_Pod_3"), approxDuration = 2.6f }
            ];

            // Holds a single variant, so any choice over this array always yields the same line.
            mithrixDefeat =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Mithrix_Defeat_1"), approxDuration = 2.8f },
            ];

            primary =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Primary_1"), approxDuration = .8f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Primary_2"), approxDuration = 1f }
            ];

            shrineSuccess =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Shrine_Success_1"), approxDuration = .8f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Shrine_Success_2"), approxDuration = 1f }
            ];

            startTP =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_Start_1"), approxDuration = 3.7f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_Start_2"), approxDuration = 1.9f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_Start_3"), approxDuration = 1.8f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_Start_4"), approxDuration = 2.4f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_Start_5"), approxDuration = 2.5f },
            ];

            // The entries use event names ending in 1, 3 and 4, so an array index does not match
            // the name's suffix. For example, index 1 plays TP_End_3.
            endTP =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_End_1"), approxDuration = 2.5f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_End_3"), approxDuration = 2f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_TP_End_4"), approxDuration = 2.1f },
            ];

            blockDamage =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Block_1"), approxDuration = 3.5f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Block_2"), approxDuration = 3.7f }
            ];

            utility =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Utility_1"), approxDuration = 2.5f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Utility_2"), approxDuration = 2.2f }
            ];


            levelUp =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Level_Up_1"), approxDuration = 3.8f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Level_Up_2"), approxDuration = 3f }
            ];

            secondary =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Secondary_1"), approxDuration = .6f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Secondary_2"), approxDuration = 1.1f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Secondary_3"), approxDuration = .6f }
            ];
            special =
            [
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Special_1"), approxDuration = 3.7f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Special_2"), approxDuration = 2.3f },
                new VoiceInfo { sound = Content.CreateAndAddNetworkSoundEventDef("Play_Cynelio_Special_3"), approxDuration = 2f }
            ];
        }

        /// <summary>
        /// Pairs a registered sound definition with a hand-entered length for that clip. The length
        /// comes from the table above, not from the audio itself.
        /// </summary>
        public class VoiceInfo
        {
            public NetworkSoundEventDef sound;
            public float approxDuration;
        }
    }

    /// <summary>
    /// Wraps creation and registration of sound definitions so every created definition lands in
    /// the list used by ContentPacks.
    /// </summary>
    internal class Content
    {
        /// <summary>
        /// Appends without checking for duplicates, so registering the same definition twice adds
        /// it twice.
        /// </summary>
        internal static void AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef)
        {
            ContentPacks.networkSoundEventDefs.Add(networkSoundEventDef);
        }
        /// <summary>
        /// Returns the same instance it registered, so the caller's reference and the pack's entry
        /// are one object.
        /// </summary>
        internal static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            // Creates a new instance on every call, even when the same event name was used before.
            var networkSoundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            // Derives the sound engine ID from the event name string, so the name here must match
            // the event name in the loaded sound bank.
            networkSoundEventDef.akId = AkSoundEngine.GetIDFromString(eventName);
            networkSoundEventDef.eventName = eventName;

            AddNetworkSoundEventDef(networkSoundEventDef);
            return networkSoundEventDef;
        }
    }
}
