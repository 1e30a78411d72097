/*
 * Gives skin-applied bodies a component that plays voice lines on the server in response to
 * gameplay events, with separate timing for each category of line. Init hooks the skin-applied
 * event so each such body gets a controller. The first controller that survives Awake subscribes
 * the static event handlers, and the last counted one destroyed unsubscribes them. Each handler
 * finds the body's own controller and asks it to roll: a roll is blocked while the previous line
 * is still playing, and otherwise succeeds with a chance that grows with the time on the
 * category's stopwatch. Some categories borrow another category's stopwatch and wait range, so a
 * line in one delays the others.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;
using RoR2.Audio;

namespace MileTix
{
    public class MwVoiceController : MonoBehaviour
    {
        /// <summary>
        /// Counts shrine failures since the last success. ShrineSuccessTrack only speaks when this
        /// is zero; otherwise it sets the count back to zero.
        /// </summary>
        private int consecutiveShrineFails;

        /// <summary>
        /// Seconds since the last successful roll. Update advances it and RollForSoundEvent resets
        /// it; it is compared with currentSoundWait so lines do not overlap.
        /// </summary>
        private float timeSinceLastRolledLine;

        /// <summary>
        /// Live controllers that got past Awake's checks. The static handlers are subscribed while
        /// this is above zero, once for all of them.
        /// </summary>
        private static int subscribedControllers;

        /// <summary>
        /// Extra seconds added to a line's approximate length before another roll is allowed.
        /// </summary>
        private const float soundWaitPadding = 0.5f;

        /// <summary>
        /// How long the last played line blocks new rolls: its approxDuration plus
        /// soundWaitPadding, so a 2 s line gives 2.5 s.
        /// </summary>
        private float currentSoundWait;

        /// <summary>
        /// Seconds since each owner array last rolled a line. Only arrays passed to RegisterArray
        /// have an entry; sharing arrays read their owner's entry.
        /// </summary>
        private Dictionary<CynelioVoiceAssets.VoiceInfo[], float> soundArrayStopwatches;

        /// <summary>
        /// Below this stopwatch value a roll never succeeds.
        /// </summary>
        private Dictionary<CynelioVoiceAssets.VoiceInfo[], float> soundArrayMinWait;

        /// <summary>
        /// With the minimum, sets the span over which the roll chance climbs linearly from 0 to 1.
        /// </summary>
        private Dictionary<CynelioVoiceAssets.VoiceInfo[], float> soundArrayMaxWait;

        /// <summary>
        /// Index last played for each array by TryPlayRandomUniqueSoundServer, so the next pick can
        /// skip it.
        /// </summary>
        private Dictionary<CynelioVoiceAssets.VoiceInfo[], int> soundArrayPrevIndex;

        /// <summary>
        /// Maps a sharing array to the owner whose stopwatch and waits it uses.
        /// RegisterSharedStopwatch keeps owners from being sharers, so one lookup always reaches a
        /// real stopwatch.
        /// </summary>
        private Dictionary<CynelioVoiceAssets.VoiceInfo[], CynelioVoiceAssets.VoiceInfo[]> sharingArrays;

        /// <summary>
        /// Bodies only get a controller after this hooks SkinAppliedRun.
        /// </summary>
        public static void Init()
        {
            SubscribeStaticEvents();
        }

        /// <summary>
        /// Subscribing a second time would add the handler twice, so each skinned body would get
        /// two controllers.
        /// </summary>
        private static void SubscribeStaticEvents() // To be run once.
        {
            // Adds controller to skin-applied bodies.
            MwSkinEvents.SkinAppliedRun += AddVoiceController;
        }

        /// <summary>
        /// The events are static and the handlers are static too, so the first live controller
        /// subscribes them for all. Every handler looks up the body's own controller, so a handler
        /// runs once per event.
        /// </summary>
        private void SubscribeInstanceEvents()
        {
            // All of me subscriptions, boys.
            MwSkinEvents.TeleporterStart += StartTPLine;
            MwSkinEvents.DefeatBossGroup += DefeatBossGroupLine;
            MwSkinEvents.TeleporterEnd += EndTPLine;
            MwSkinEvents.Death += DeathLine;
            MwSkinEvents.TakeDamage += TakeDamageLine;
            MwSkinEvents.LeavePod += LeavePodLine;
            MwSkinEvents.UsePrimary += PrimaryLine;
            MwSkinEvents.GetItem += GetItemLine;
            MwSkinEvents.ShrineSuccess += ShrineSuccessTrack;
            MwSkinEvents.ShrineFailure += ShrineFailureTrack;
            MwSkinEvents.MithrixDefeat += MithrixDefeatLine;
            MwSkinEvents.UseUtility += UtilityLine;
            MwSkinEvents.LevelUp += LevelUpLine;
            MwSkinEvents.BearDamageBlock += BlockDamageLine;
            MwSkinEvents.UseSecondary += SecondaryLine;
            MwSkinEvents.UseSpecial += SpecialLine;
        }

        /// <summary>
        /// Removes the same handlers that SubscribeInstanceEvents adds, so a later first controller
        /// can subscribe them again without doubling them.
        /// </summary>
        private void UnsubscribeInstanceEvents()
        {
            MwSkinEvents.TeleporterStart -= StartTPLine;
            MwSkinEvents.DefeatBossGroup -= DefeatBossGroupLine;
            MwSkinEvents.TeleporterEnd -= EndTPLine;
            MwSkinEvents.Death -= DeathLine;
            MwSkinEvents.TakeDamage -= TakeDamageLine;
            MwSkinEvents.LeavePod -= LeavePodLine;
            MwSkinEvents.UsePrimary -= PrimaryLine;
            MwSkinEvents.GetItem -= GetItemLine;
            MwSkinEvents.ShrineSuccess -= ShrineSuccessTrack;
            MwSkinEvents.ShrineFailure -= ShrineFailureTrack;
            MwSkinEvents.MithrixDefeat -= MithrixDefeatLine;
            MwSkinEvents.UseUtility -= UtilityLine;
            MwSkinEvents.LevelUp -= LevelUpLine;
            MwSkinEvents.BearDamageBlock -= BlockDamageLine;
            MwSkinEvents.UseSecondary -= SecondaryLine;
            MwSkinEvents.UseSpecial -= SpecialLine;
        }

        /// <summary>
        /// Unity runs Awake during AddComponent, so the new component may remove itself at once on
        /// a client or with voicelines turned off.
        /// </summary>
        private static void AddVoiceController(GameObject body)
        {
            body.AddComponent<MwVoiceController>();
        }

        /// <summary>
        /// Bodies without a controller are skipped by the null checks. The last argument caps the
        /// roll chance, here at 50%.
        /// </summary>
        private static void TakeDamageLine(GameObject body, DamageReport damageReport)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.damage, body, 0.5f);
        }

        /// <summary>
        /// Death, teleporter and pod lines use the plain random pick, which can repeat the previous
        /// line; most other categories use the unique pick.
        /// </summary>
        private static void DeathLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomSoundServer(CynelioVoiceAssets.death, body);
        }
        private static void DefeatBossGroupLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.defeatBossGroup, body);
        }
        private static void StartTPLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomSoundServer(CynelioVoiceAssets.startTP, body);
        }
        private static void EndTPLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomSoundServer(CynelioVoiceAssets.endTP, body);
        }
        private static void LeavePodLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomSoundServer(CynelioVoiceAssets.leavePod, body);
        }
        private static void PrimaryLine(GameObject body)
        {
            // Primary fires often, so its chance is capped at 5% even after the primary stopwatch
            // passes its maximum wait.
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.primary, body, 0.05f);
        }
        private static void GetItemLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.getItem, body, 0.75f);
        }
        private static void MithrixDefeatLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.mithrixDefeat, body);
        }
        /// <summary>
        /// Not subscribed directly; it is reached only through ShrineSuccessTrack.
        /// </summary>
        private static void ShrineSuccessLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.shrineSuccess, body);
        }
        private static void UtilityLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.utility, body, 0.5f);
        }
        private static void LevelUpLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.levelUp, body, 0.25f);
        }
        private static void BlockDamageLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.blockDamage, body, 0.6f);
        }
        private static void SpecialLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.special, body, 0.5f);
        }
        private static void SecondaryLine(GameObject body)
        {
            body?.GetComponent<MwVoiceController>()?.TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.secondary, body, 0.5f);
        }
        /// <summary>
        /// A success after one or more failures stays silent and only clears the count. For
        /// example, fail, fail, success gives no line, and the next success then speaks.
        /// </summary>
        private static void ShrineSuccessTrack(GameObject body)
        {
            MwVoiceController voiceController = body?.GetComponent<MwVoiceController>();
            if (voiceController != null)
            {
                if (voiceController.consecutiveShrineFails == 0)
                {
                    ShrineSuccessLine(body);
                } // This could be one line without the if statements, but eesh, programming convention.
                else
                {
                    voiceController.consecutiveShrineFails = 0;
                }
            }
        }
        private static void ShrineFailureTrack(GameObject body)
        {
            MwVoiceController voiceController = body?.GetComponent<MwVoiceController>();
            if (voiceController != null)
            {
                voiceController.consecutiveShrineFails++;
            }
        }

        /// <summary>
        /// Only the server runs a controller. Clients and disabled configs remove it before it is
        /// counted, and OnDestroy only uncounts a controller whose stopwatches were made.
        /// </summary>
        private void Awake()
        {
            // The config is read here, so changing the option only affects controllers created
            // afterwards.
            if (!NetworkServer.active || !Options.playVoicelines.Value)
            {
                Destroy(this);
                return;
            }

            // Post-increment compares the old count, so only the controller that moves it from 0
            // to 1 subscribes.
            if (subscribedControllers++ == 0)
            {
                SubscribeInstanceEvents();
            }

            // These must exist before the Register calls below. A non-null stopwatch dictionary
            // also marks this controller as counted for OnDestroy.
            soundArrayStopwatches = new Dictionary<CynelioVoiceAssets.VoiceInfo[], float>();
            soundArrayMinWait = new Dictionary<CynelioVoiceAssets.VoiceInfo[], float>();
            soundArrayMaxWait = new Dictionary<CynelioVoiceAssets.VoiceInfo[], float>();
            soundArrayPrevIndex = new Dictionary<CynelioVoiceAssets.VoiceInfo[], int>();
            sharingArrays = new Dictionary<CynelioVoiceAssets.VoiceInfo[], CynelioVoiceAssets.VoiceInfo[]>();

            // Equal minimum and maximum give a zero-length range, so after 0.5 s the roll always
            // succeeds.
            RegisterArray(CynelioVoiceAssets.leavePod, 0.5f, 0.5f);

            RegisterArray(CynelioVoiceAssets.death, 5f, 5f);

            // The offset starts the item stopwatch at its 15 s minimum, so the first item line can
            // roll once any frame time has passed.
            RegisterArray(CynelioVoiceAssets.getItem, 15f, 60f, 15);

            RegisterArray(CynelioVoiceAssets.shrineSuccess, 10f, 20f);
            RegisterArray(CynelioVoiceAssets.levelUp, 10f, 30f);

            RegisterArray(CynelioVoiceAssets.primary, 0.5f, 8f);
            // Damage, skill and block lines share the primary stopwatch and its 0.5 to 8 s range,
            // so a line from any of them restarts the wait for all of them.
            RegisterSharedStopwatch(CynelioVoiceAssets.damage, CynelioVoiceAssets.primary);
            RegisterSharedStopwatch(CynelioVoiceAssets.utility, CynelioVoiceAssets.primary);
            RegisterSharedStopwatch(CynelioVoiceAssets.secondary, CynelioVoiceAssets.primary);
            RegisterSharedStopwatch(CynelioVoiceAssets.special, CynelioVoiceAssets.primary);
            RegisterSharedStopwatch(CynelioVoiceAssets.blockDamage, CynelioVoiceAssets.primary);

            RegisterArray(CynelioVoiceAssets.startTP, 5f, 10f);
            // Boss, final-boss and teleporter-end lines share the teleporter-start stopwatch and
            // its 5 to 10 s range.
            RegisterSharedStopwatch(CynelioVoiceAssets.defeatBossGroup, CynelioVoiceAssets.startTP);
            RegisterSharedStopwatch(CynelioVoiceAssets.mithrixDefeat, CynelioVoiceAssets.startTP);
            RegisterSharedStopwatch(CynelioVoiceAssets.endTP, CynelioVoiceAssets.startTP);
        }

        private void OnDestroy()
        {
            if (soundArrayStopwatches != null && --subscribedControllers == 0)
            {
                UnsubscribeInstanceEvents();
            }
        }

        /// <summary>
        /// Only owner stopwatches are advanced; sharing arrays have no entry of their own and move
        /// with their owner.
        /// </summary>
        private void Update()
        {
            float timeDelta = Time.deltaTime;

            foreach (CynelioVoiceAssets.VoiceInfo[] soundArray in soundArrayStopwatches.Keys.ToArray())  // ToArray to avoid trying to modify it while we're iterating over it.
            {
                soundArrayStopwatches[soundArray] += timeDelta;
            }

            timeSinceLastRolledLine += timeDelta;
        }

        /// <summary>
        /// Logs an error and changes nothing if the owner is itself a sharer, if newArray already
        /// owns a stopwatch, or if the owner is not registered yet. Owners must therefore be
        /// registered first, as Awake does.
        /// </summary>
        public void RegisterSharedStopwatch(CynelioVoiceAssets.VoiceInfo[] newArray, CynelioVoiceAssets.VoiceInfo[] registeredArray)
        {
            if (sharingArrays.ContainsKey(registeredArray) || soundArrayStopwatches.ContainsKey(newArray))
            {
                MileTixPlugin.InstanceLogger.LogError("newArray already has a stopwatch or registeredArray is not a stopwatch owner! Couldn't share a stopwatch.");
                return;
            }

            if (soundArrayStopwatches.ContainsKey(registeredArray))
            {
                sharingArrays[newArray] = registeredArray;
            }
            else
            {
                MileTixPlugin.InstanceLogger.LogError("registeredArray has not already been registered! Couldn't share a stopwatch.");
            }
        }

        /// <summary>
        /// Calling this again for the same array overwrites its waits and restarts its stopwatch at
        /// offset.
        /// </summary>
        public void RegisterArray(CynelioVoiceAssets.VoiceInfo[] array, float minWait, float maxWait, float offset = 0)
        {
            soundArrayStopwatches[array] = offset;
            soundArrayMinWait[array] = minWait;
            soundArrayMaxWait[array] = maxWait;
        }

        /// <summary>
        /// Rolls against the sound files in <paramref name="soundArray"/> using its registered minimum and maximum wait.
        /// Returns false if any sound file is currently being played by the controller.
        /// </summary>
        /// <param name="soundArray">Array of sound events to roll against and reset when a roll succeeds.</param>
        /// <param name="maxProbability">Maximum probability of success, assuming we're past the minimum wait. Defaults to 1, but can be used to limit the frequency of some voicelines.</param>
        /// <returns>False if there's a voice line still being played or the @soundArray passed isn't registered. Otherwise, rolls against the stopwatch of @soundArray and resets it when a roll succeeds.</returns>
        public bool RollForSoundEvent(CynelioVoiceAssets.VoiceInfo[] soundArray, float maxProbability = 1f)
        {
            // Blocks every category while the last line's wait runs, whichever array played it.
            if (timeSinceLastRolledLine < currentSoundWait)
            {
                return false;
            }

            float timePassed = 0f;

            // A sharer is swapped for its owner here, so the waits read and the stopwatch reset
            // below are the owner's.
            if (sharingArrays.ContainsKey(soundArray))
            {
                soundArray = sharingArrays[soundArray];
                timePassed = soundArrayStopwatches[soundArray];
            }
            else if (soundArrayStopwatches.ContainsKey(soundArray))
            {
                timePassed = soundArrayStopwatches[soundArray];
            }
            else
            {
                MileTixPlugin.InstanceLogger.LogError("soundArray has not been registered! Couldn't roll.");
                return false;
            }
            

            // For primary this is 8 - 0.5 = 7.5 s.
            float length = soundArrayMaxWait[soundArray] - soundArrayMinWait[soundArray];
            float rollChance;
            // With equal waits the chance is 1 and maxProbability does not apply. The timePassed
            // check below still requires the minimum wait.
            if (length == 0)
            {
                rollChance = 1;
            }
            else
            {
                // For primary at 4.25 s, (4.25 - 0.5) / 7.5 = 0.5, then capped to 0.05 for primary
                // lines or 0.5 for damage lines. Before the minimum the value is negative, but the
                // next check rejects that case anyway.
                rollChance = Mathf.Min(maxProbability, (timePassed - soundArrayMinWait[soundArray]) / length); // Increase probability of rolling a line over time.
            }   

            // Random.value lies in [0, 1], so a chance of 1 always passes. On success, both the
            // category stopwatch and the global line timer restart.
            if (timePassed > soundArrayMinWait[soundArray] && UnityEngine.Random.value <= rollChance)
            {
                soundArrayStopwatches[soundArray] = 0f;
                timeSinceLastRolledLine = 0f;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void TryPlayRandomUniqueSoundServer(CynelioVoiceAssets.VoiceInfo[] soundArray, GameObject source, float maxProbability = 1f)
        {
            if (NetworkServer.active)
            {
                if (RollForSoundEvent(soundArray, maxProbability))
                {
                    int index;
                    if (soundArrayPrevIndex.ContainsKey(soundArray))
                    {
                        // Picks from one fewer slot and shifts picks at or above the previous
                        // index up by one. With 4 lines and previous 2, picks 0, 1, 2 become 0, 1,
                        // 3, so index 2 never repeats. With 1 line, 0 becomes 1 and the modulo
                        // returns it to 0.
                        index = MwUtils.rand.Next(soundArray.Length - 1);
                        if (index >= soundArrayPrevIndex[soundArray])
                        {
                            index++;
                            index %= soundArray.Length;
                        }
                    }
                    else
                    {
                        // First use of this array: any index, and the key is added so later picks
                        // take the branch above.
                        index = MwUtils.rand.Next(soundArray.Length);
                        soundArrayPrevIndex.Add(soundArray, index);
                    }
                    
                    soundArrayPrevIndex[soundArray] = index;

                    PlaySoundServer(soundArray[index], source, this);
                }
            }
        }

        /// <summary>
        /// Same roll as the unique variant, but the line is picked with repeats allowed.
        /// </summary>
        public void TryPlayRandomSoundServer(CynelioVoiceAssets.VoiceInfo[] soundArray, GameObject source, float maxProbability = 1f)
        {
            if (NetworkServer.active)
            {
                if (RollForSoundEvent(soundArray, maxProbability))
                {
                    PlayRandomSoundServer(soundArray, source, this);
                }
            }
        }

        public void TryPlayRandomSoundServer(CynelioVoiceAssets.VoiceInfo[] soundArray, Vector3 position, float maxProbability = 1f)
        {
            if (NetworkServer.active)
            {
                if (RollForSoundEvent(soundArray, maxProbability))
                {
                    PlayRandomSoundServer(soundArray, position, this);
                }
            }
        }

        /// <summary>
        /// Skips the server check but still rolls against this controller's dictionaries.
        /// </summary>
        public void TryPlayRandomSound(CynelioVoiceAssets.VoiceInfo[] soundArray, GameObject source, float maxProbability = 1f)
        {
            if (RollForSoundEvent(soundArray, maxProbability))
            {
                PlayRandomSound(soundArray, source, this);
            }
        }

        public void TryPlayRandomSound(CynelioVoiceAssets.VoiceInfo[] soundArray, Vector3 position, float maxProbability = 1f)
        {
            if (RollForSoundEvent(soundArray, maxProbability))
            {
                PlayRandomSound(soundArray, position, this);
            }
        }

        /// <summary>
        /// Picks any element, with repeats allowed. Passing a controller makes the line block that
        /// controller's later rolls.
        /// </summary>
        public static void PlayRandomSoundServer(CynelioVoiceAssets.VoiceInfo[] soundArray, GameObject source, MwVoiceController voiceController = null)
        {
            if (NetworkServer.active)
            {
                PlaySoundServer((CynelioVoiceAssets.VoiceInfo)MwUtils.RandomChoice(soundArray), source, voiceController);
            }
        }

        public static void PlayRandomSoundServer(CynelioVoiceAssets.VoiceInfo[] soundArray, Vector3 position, MwVoiceController voiceController = null)
        {
            if (NetworkServer.active)
            {
                PlaySoundServer((CynelioVoiceAssets.VoiceInfo)MwUtils.RandomChoice(soundArray), position, voiceController);
            }
        }

        public static void PlayRandomSound(CynelioVoiceAssets.VoiceInfo[] soundArray, GameObject source, MwVoiceController voiceController = null)
        {
            PlaySound((CynelioVoiceAssets.VoiceInfo)MwUtils.RandomChoice(soundArray), source, voiceController);
        }

        public static void PlayRandomSound(CynelioVoiceAssets.VoiceInfo[] soundArray, Vector3 position, MwVoiceController voiceController = null)
        {
            PlaySound((CynelioVoiceAssets.VoiceInfo)MwUtils.RandomChoice(soundArray), position, voiceController);
        }

        /// <summary>
        /// Emits the sound's akId on source. When a controller is given, its rolls are blocked for
        /// the line's approximate length plus padding.
        /// </summary>
        public static void PlaySoundServer(CynelioVoiceAssets.VoiceInfo voiceInfo, GameObject source, MwVoiceController voiceController = null)
        {
            if (NetworkServer.active)
            {
                EntitySoundManager.EmitSoundServer(voiceInfo.sound.akId, source);
                if (voiceController != null)
                {
                    voiceController.currentSoundWait = voiceInfo.approxDuration + soundWaitPadding;
                }
            }
        }

        /// <summary>
        /// Uses the sound's index at a world position. The true argument is the only difference
        /// from the PlaySound position variant.
        /// </summary>
        public static void PlaySoundServer(CynelioVoiceAssets.VoiceInfo voiceInfo, Vector3 position, MwVoiceController voiceController = null)
        {
            if (NetworkServer.active)
            {
                EffectManager.SimpleSoundEffect(voiceInfo.sound.index, position, true);
                if (voiceController != null)
                {
                    voiceController.currentSoundWait = voiceInfo.approxDuration + soundWaitPadding;
                }
            }
        }

        /// <summary>
        /// Same wait bookkeeping as PlaySoundServer, but the sound is emitted locally with no
        /// server check.
        /// </summary>
        public static void PlaySound(CynelioVoiceAssets.VoiceInfo voiceInfo, GameObject source, MwVoiceController voiceController = null)
        {
            EntitySoundManager.EmitSoundLocal(voiceInfo.sound.akId, source);
            if (voiceController != null)
            {
                voiceController.currentSoundWait = voiceInfo.approxDuration + soundWaitPadding;
            }
        }

        public static void PlaySound(CynelioVoiceAssets.VoiceInfo voiceInfo, Vector3 position, MwVoiceController voiceController = null)
        {
            EffectManager.SimpleSoundEffect(voiceInfo.sound.index, position, false);
            if (voiceController != null)
            {
                voiceController.currentSoundWait = voiceInfo.approxDuration + soundWaitPadding;
            }
        }
    }
}
