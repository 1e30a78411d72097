/*
 * Turns the game's global events into per-body events for a single SkinDef. Init stores the skin
 * and, on its first call only, subscribes to the game's events and hooks
 * HealthComponent.TakeDamage. Moments tied to one body are raised only when SkinCatalog reports
 * the stored skin as that body's current skin. Team moments (teleporter start and charge, boss
 * group defeated, the BrotherHurtBody dying) go to every body in the wearers list. That list gains
 * a body when it starts while wearing the skin and loses it when destroyed, so membership is
 * decided once, at the body's start.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MileTix
{
    /// <summary>
    /// Raises the moments of a run for the body objects that wear the skin given to Init. The team
    /// moments (teleporter, boss group, Mithrix) reach every tracked wearer.
    /// </summary>
    public static class MwSkinEvents
    {
        /// <summary>
        /// Raised from BodyStart once a body starts while wearing the skin.
        /// </summary>
        public static event Action<GameObject> SkinAppliedRun;
        public static event Action<GameObject> TeleporterStart;
        public static event Action<GameObject> TeleporterEnd;
        public static event Action<GameObject> DefeatBossGroup;
        public static event Action<GameObject> MithrixDefeat;
        public static event Action<GameObject> Death;
        public static event Action<GameObject, DamageReport> TakeDamage;
        public static event Action<GameObject> LeavePod;
        public static event Action<GameObject> UsePrimary;
        public static event Action<GameObject> UseSecondary;
        public static event Action<GameObject> UseUtility;
        public static event Action<GameObject> UseSpecial;
        public static event Action<GameObject> GetItem;
        public static event Action<GameObject> ShrineSuccess;
        public static event Action<GameObject> ShrineFailure;
        public static event Action<GameObject> LevelUp;
        public static event Action<GameObject> BearDamageBlock;

        /// <summary>
        /// Replaced by every Init call while the subscriptions stay, so a later call changes the
        /// skin that every handler tests for.
        /// </summary>
        private static SkinDef skinDef;

        /// <summary>
        /// Guards against subscribing twice, which would raise every event twice per moment.
        /// </summary>
        private static bool subscribed;

        /// <summary>
        /// Wearers whose body has started and not yet been destroyed.
        /// </summary>
        private static readonly List<CharacterBody> wearers = new List<CharacterBody>();

        /// <summary>
        /// Remembers the skin; the game's events are subscribed on the first call only.
        /// </summary>
        public static void Init(SkinDef skin)
        {
            skinDef = skin;
            if (subscribed)
            {
                return;
            }
            subscribed = true;

            CharacterBody.onBodyStartGlobal += BodyStart;
            // Removing a body that was never added does nothing, so every destroyed body can pass
            // through here.
            CharacterBody.onBodyDestroyGlobal += body => wearers.Remove(body);
            TeleporterInteraction.onTeleporterBeginChargingGlobal += teleporter => RaiseForWearers(TeleporterStart);
            TeleporterInteraction.onTeleporterChargedGlobal += teleporter => RaiseForWearers(TeleporterEnd);
            BossGroup.onBossGroupDefeatedServer += bossGroup => RaiseForWearers(DefeatBossGroup);
            GlobalEventManager.onCharacterDeathGlobal += CharacterDeath;
            // Damage is matched on the victim, not the attacker.
            GlobalEventManager.onServerDamageDealt += damageReport =>
            {
                if (Wears(damageReport.victimBody.gameObject))
                {
                    TakeDamage?.Invoke(damageReport.victimBody.gameObject, damageReport);
                }
            };
            VehicleSeat.onPassengerExitGlobal += (seat, passenger) => RaiseIfWorn(LeavePod, passenger);
            // A null-conditional gives null when the inventory has no CharacterMaster, and Wears
            // rejects null.
            Inventory.onServerItemGiven += (inventory, itemIndex, count) => RaiseIfWorn(GetItem, inventory.GetComponent<CharacterMaster>()?.GetBodyObject());
            // The failed flag picks which event is raised for the buyer.
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += (failed, interactor) => RaiseIfWorn(failed ? ShrineFailure : ShrineSuccess, interactor.gameObject);
            GlobalEventManager.onCharacterLevelUp += body => RaiseIfWorn(LevelUp, body.gameObject);
            // Wraps the game's TakeDamage, so the rejected flag can be compared before and after
            // the game's own handling.
            On.RoR2.HealthComponent.TakeDamage += HealthComponentTakeDamage;
        }

        private static bool Wears(GameObject body)
        {
            // Unity's bool conversion rejects null and destroyed objects. The skin comparison is
            // by reference to the stored SkinDef.
            return body && SkinCatalog.FindCurrentSkinDefForBodyInstance(body) == skinDef;
        }

        private static void RaiseIfWorn(Action<GameObject> moment, GameObject body)
        {
            if (Wears(body))
            {
                moment?.Invoke(body);
            }
        }

        private static void RaiseForWearers(Action<GameObject> moment)
        {
            // Iterates a copy, so a handler that changes wearers does not disturb the loop.
            foreach (CharacterBody body in wearers.ToArray())
            {
                moment?.Invoke(body.gameObject);
            }
        }

        private static void BodyStart(CharacterBody body)
        {
            if (!Wears(body.gameObject))
            {
                return;
            }
            wearers.Add(body);
            // Each wearer gets its own handler, which captures the body so the slot check runs
            // against that body's SkillLocator.
            body.onSkillActivatedServer += skill => SkillActivated(body, skill);
            SkinAppliedRun?.Invoke(body.gameObject);
        }

        private static void SkillActivated(CharacterBody body, GenericSkill skill)
        {
            SkillLocator skillLocator = body.skillLocator;
            // Slots are matched by reference. A skill in none of the four slots raises nothing.
            if (skill == skillLocator.primary)
            {
                UsePrimary?.Invoke(body.gameObject);
            }
            else if (skill == skillLocator.secondary)
            {
                UseSecondary?.Invoke(body.gameObject);
            }
            else if (skill == skillLocator.utility)
            {
                UseUtility?.Invoke(body.gameObject);
            }
            else if (skill == skillLocator.special)
            {
                UseSpecial?.Invoke(body.gameObject);
            }
        }

        private static void CharacterDeath(DamageReport damageReport)
        {
            // Mithrix is recognised by the victim's body index for BrotherHurtBody. That moment
            // goes to all wearers before the victim's own Death check.
            if (damageReport.victimBodyIndex == BodyCatalog.FindBodyIndex("BrotherHurtBody"))
            {
                RaiseForWearers(MithrixDefeat);
            }
            if (Wears(damageReport.victimBody.gameObject))
            {
                Death?.Invoke(damageReport.victimBody.gameObject);
            }
        }

        /// <summary>
        /// A hit that was not rejected before the game's own handling and is rejected after it was
        /// blocked by Tougher Times.
        /// </summary>
        private static void HealthComponentTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Read before orig runs, because the game's handling may set the flag on this same
            // DamageInfo.
            bool rejectedBefore = damageInfo.rejected;
            orig(self, damageInfo);
            // Only a newly rejected hit on a body holding Tougher Times counts. For example, in
            // the block step, bear is 20 and a hit that comes back rejected raises BearDamageBlock
            // once.
            if (!rejectedBefore && damageInfo.rejected && self.itemCounts.bear > 0)
            {
                RaiseIfWorn(BearDamageBlock, self.gameObject);
            }
        }
    }
}
