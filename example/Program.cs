/*
 * Runs the MileTix plug-in through a scripted game session. Main adds the plug-in to a manager
 * object and performs the game's load with a SeekerBody and a BrotherHurtBody prefab. It then sets
 * the server flag and spawns two SeekerBody players: the first asks for SkinToken, the second for
 * the default skin. Each step is played for both players: wait steps advance the engine in
 * 0.1-second frames, team moments fire a global event once, and body moments go through each
 * player's own events or HealthComponent. Report prints whether each body has a MwVoiceController
 * and how many DynamicBone components lie under its model, once after spawning and again after
 * player 1 is switched to the default skin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MileTix;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx would, then plays the game's side of a run
    /// through the stand-ins. The tests reuse these steps.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Looked up by name token among the SeekerBody model's skins. CreateSeekerBody itself adds
        /// only the default skin, so this token matches only if a skin carrying it is on the
        /// controller by the time SpawnPlayer runs.
        /// </summary>
        public const string SkinToken = "JALLANOR_SKIN_DEFMILETIX_NAME";
        public const string DefaultSkinToken = "SKIN_SEEKER_DEFAULT";
        /// <summary>
        /// Length of every simulated frame, in seconds. RunFrames turns a duration into a count of
        /// these, so wait:10 becomes 100 frames.
        /// </summary>
        public const float FrameTime = 0.1f;

        /// <summary>
        /// The run's moments in the order a run without step arguments plays them.
        /// </summary>
        public static readonly string[] Moments = ["leave-pod", "primary", "secondary", "utility", "special", "damage", "block", "item", "shrine-success", "shrine-fail", "level-up", "teleporter-start", "boss-defeated", "teleporter-charged", "mithrix-defeated", "death"];

        /// <summary>
        /// Set by LoadGame and null until then.
        /// </summary>
        public static Language language;

        /// <summary>
        /// Maps each body made by SpawnPlayer to its master. The item step reads the Inventory
        /// through this map, so a body not spawned by SpawnPlayer throws KeyNotFoundException
        /// there.
        /// </summary>
        private static readonly Dictionary<GameObject, CharacterMaster> masters = new();

        public static void LoadPlugin(bool riskOfOptions)
        {
            // Adding the Risk Of Options GUID to Chainloader.PluginInfos makes that mod appear
            // loaded to anything that checks the list; with --no-riskofoptions it stays absent.
            if (riskOfOptions)
            {
                Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            }
            Chainloader.PluginInfos["com.Jallanor.MileTix"] = new PluginInfo();
            // The plug-in component lives on a manager object, and one frame is run straight after
            // adding it.
            new GameObject("BepInEx_Manager").AddComponent<MileTixPlugin>();
            RunFrames(FrameTime);
        }

        /// <summary>
        /// The game's load: content packs, the body catalog, the language, then onLoadFinished.
        /// </summary>
        public static void LoadGame()
        {
            ContentManager.LoadContentPacks();
            // BrotherHurtBody must be in the catalog as well. The mithrix-defeated step
            // instantiates it, and MwSkinEvents finds its body index by that name.
            BodyCatalog.SetBodyPrefabs([CreateSeekerBody(), CreateBody("BrotherHurtBody")]);
            // Lists the skin names that the SeekerBody prefab's controller holds at this point in
            // the load.
            Console.WriteLine($"[Host] SeekerBody skins: {string.Join(", ", SkinController(BodyCatalog.FindBodyPrefab("SeekerBody")).skins.Select(s => s.name))}");
            language = new Language("en");
            language.LoadStrings();
            Console.WriteLine($"[Host] skin name: {language.GetLocalizedStringByToken(SkinToken)}");
            // Invoked last, once the catalog and language are ready. The null check lets the load
            // finish when nothing subscribed.
            RoR2Application.onLoadFinished?.Invoke();
        }

        public static void RunFrames(float seconds)
        {
            // Frame count is round(seconds / FrameTime), but at least 1. For example, 10 s gives
            // 100 frames, 0.1 s gives 1, and 0.04 s rounds to 0 and is raised to 1.
            for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / FrameTime)); frame++)
            {
                Engine.RunFrame(FrameTime);
            }
        }

        /// <summary>
        /// The minimal body, a CharacterBody and a HealthComponent, is used as is for
        /// BrotherHurtBody and as the base of SeekerBody.
        /// </summary>
        public static GameObject CreateBody(string name)
        {
            var body = new GameObject(name);
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            return body;
        }

        /// <summary>
        /// A SeekerBody prefab: skills, ModelLocator, and a model with a skin controller holding the
        /// default skin, the three renderers and the bones that the skin's modifications name.
        /// </summary>
        public static GameObject CreateSeekerBody()
        {
            var body = CreateBody("SeekerBody");
            body.AddComponent<Interactor>();
            var skills = body.AddComponent<SkillLocator>();
            // Each slot gets its own GenericSkill component. MwSkinEvents tells the slots apart by
            // comparing these references.
            skills.primary = body.AddComponent<GenericSkill>();
            skills.secondary = body.AddComponent<GenericSkill>();
            skills.utility = body.AddComponent<GenericSkill>();
            skills.special = body.AddComponent<GenericSkill>();
            var model = Child("mdlSeeker", body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model;
            // Three renderers, each on its own child of the model, in the order body, cloth,
            // glass. Index 0 is the body mesh used below.
            var renderers = new[] { "meshSeekerBody", "meshSeekerCloth", "meshSeekerGlass" }.Select(n => Child(n, model).gameObject.AddComponent<SkinnedMeshRenderer>()).ToArray();
            // Bone tree Hips → L_Thigh, R_Thigh, and Spine3 → Head. Dynamic-skin code searches
            // every transform under the model by name, so the names must match the skin's
            // modifications.
            var hips = Child("Hips", model);
            Child("L_Thigh", hips);
            Child("R_Thigh", hips);
            Child("Head", Child("Spine3", hips));

            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinSeekerDefault";
            defaultSkin.nameToken = DefaultSkinToken;
            defaultSkin.rootObject = model.gameObject;
            defaultSkin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            // Skip(1) leaves out the body renderer, so only the cloth and glass objects are listed
            // for activation.
            defaultSkin.skinDefParams.gameObjectActivations = renderers.Skip(1).Select(r => new SkinDefParams.GameObjectActivation { gameObject = r.gameObject, shouldActivate = true }).ToArray();
            defaultSkin.skinDefParams.rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = new Material { name = "matSeeker" } }).ToArray();
            // Only the body renderer gets a mesh replacement.
            defaultSkin.skinDefParams.meshReplacements = [new SkinDefParams.MeshReplacement { renderer = renderers[0], mesh = new Mesh { name = "meshSeekerBody" } }];
            // The controller sits on the model object, which is where SkinController reaches it
            // through ModelLocator.
            model.gameObject.AddComponent<ModelSkinController>().skins = [defaultSkin];
            return body;
        }

        /// <summary>
        /// Makes a new empty object, parents it under the given transform and returns its
        /// transform.
        /// </summary>
        private static Transform Child(string name, Transform parent)
        {
            var child = new GameObject(name).transform;
            child.parent = parent;
            return child;
        }

        /// <summary>
        /// Spawns a player's SeekerBody from the catalog with its master, and applies the skin named.
        /// </summary>
        public static GameObject SpawnPlayer(string name, string skinNameToken)
        {
            // Copies the catalog prefab, so each player has its own model and skin controller. The
            // catalog is filled by LoadGame, which must run first.
            var body = Object.Instantiate(BodyCatalog.FindBodyPrefab("SeekerBody"));
            body.name = name;
            var master = new GameObject(name + " master");
            master.AddComponent<Inventory>();
            masters[body] = master.AddComponent<CharacterMaster>();
            // The master points back at the body, so code that starts from an Inventory can reach
            // the body through the master.
            masters[body].bodyInstanceObject = body;
            // The skin is applied only after the master link exists.
            ApplySkin(body, skinNameToken);
            return body;
        }

        public static ModelSkinController SkinController(GameObject body)
        {
            return body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
        }

        public static void ApplySkin(GameObject body, string skinNameToken)
        {
            var skinController = SkinController(body);
            // If no skin has the token, FindIndex yields -1, and that index is passed to the
            // controller unchanged.
            skinController.ApplySkin(Array.FindIndex(skinController.skins, s => s.nameToken == skinNameToken));
        }

        /// <summary>
        /// Plays a step of the run: a moment that each player's body goes through, a moment of the
        /// whole team, or wait:SECONDS.
        /// </summary>
        public static void Play(string step, params GameObject[] players)
        {
            Console.WriteLine($"[Host] {step}");
            // The number after "wait:" is parsed with the invariant culture, so "wait:2.5" runs 25
            // frames. A value that is not a number throws FormatException.
            if (step.StartsWith("wait:"))
            {
                RunFrames(float.Parse(step[5..], System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            // Team moments fire once per step, whatever the number of players, each with a freshly
            // made object. They return before the per-player loop.
            switch (step)
            {
                case "teleporter-start":
                    TeleporterInteraction.onTeleporterBeginChargingGlobal?.Invoke(new GameObject("Teleporter").AddComponent<TeleporterInteraction>());
                    return;
                case "boss-defeated":
                    BossGroup.onBossGroupDefeatedServer?.Invoke(new GameObject("BossGroup").AddComponent<BossGroup>());
                    return;
                case "teleporter-charged":
                    TeleporterInteraction.onTeleporterChargedGlobal?.Invoke(new GameObject("Teleporter").AddComponent<TeleporterInteraction>());
                    return;
                case "mithrix-defeated":
                    // A new BrotherHurtBody instance takes 1000 damage through
                    // HealthComponent.TakeDamage, the same method MwSkinEvents hooks.
                    Object.Instantiate(BodyCatalog.FindBodyPrefab("BrotherHurtBody")).GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = 1000f });
                    return;
            }
            // Every other step runs for each player in turn. With no players passed, an unknown
            // step reaches no switch and raises no error.
            foreach (var player in players)
            {
                PlayForBody(step, player);
            }
        }

        private static void PlayForBody(string step, GameObject player)
        {
            var body = player.GetComponent<CharacterBody>();
            var health = player.GetComponent<HealthComponent>();
            switch (step)
            {
                case "leave-pod":
                    VehicleSeat.onPassengerExitGlobal?.Invoke(new GameObject("SurvivorPod").AddComponent<VehicleSeat>(), player);
                    break;
                case "primary":
                    // Invokes the body's own onSkillActivatedServer with that slot's skill. The
                    // null check makes it a no-op when nothing subscribed.
                    body.onSkillActivatedServer?.Invoke(body.skillLocator.primary);
                    break;
                case "secondary":
                    body.onSkillActivatedServer?.Invoke(body.skillLocator.secondary);
                    break;
                case "utility":
                    body.onSkillActivatedServer?.Invoke(body.skillLocator.utility);
                    break;
                case "special":
                    body.onSkillActivatedServer?.Invoke(body.skillLocator.special);
                    break;
                case "damage":
                    health.TakeDamage(new DamageInfo { damage = 10f });
                    break;
                case "block":
                    // With Tougher Times, hits until one is blocked.
                    health.itemCounts.bear = 20;
                    // Up to 20 hits of 1 damage each, each with a fresh DamageInfo. The loop stops
                    // at the first hit whose rejected flag the health component set, so a body
                    // that never blocks takes 20 damage.
                    for (int hit = 0; hit < 20 && !Hit(health).rejected; hit++) { }
                    // Resetting the count keeps later damage and death steps from being blocked.
                    health.itemCounts.bear = 0;
                    break;
                case "item":
                    // Gives item index 0, count 1, to the player's Inventory, found through the
                    // masters map.
                    Inventory.onServerItemGiven?.Invoke(masters[player].GetComponent<Inventory>(), (ItemIndex)0, 1);
                    break;
                case "shrine-success":
                case "shrine-fail":
                    // The first argument is the failed flag, true only for shrine-fail.
                    ShrineChanceBehavior.onShrineChancePurchaseGlobal?.Invoke(step == "shrine-fail", player.GetComponent<Interactor>());
                    break;
                case "level-up":
                    GlobalEventManager.onCharacterLevelUp?.Invoke(body);
                    break;
                case "death":
                    // Damage equal to the current health, meant to bring it to zero.
                    health.TakeDamage(new DamageInfo { damage = health.health });
                    break;
                default:
                    // The message lists every known moment plus the wait form.
                    throw new ArgumentException($"Unknown step \"{step}\"; the steps are {string.Join(", ", Moments)} and wait:SECONDS.");
            }
        }

        /// <summary>
        /// Returns the DamageInfo it sent, so the caller can read the rejected flag after
        /// TakeDamage has run.
        /// </summary>
        private static DamageInfo Hit(HealthComponent health)
        {
            var damageInfo = new DamageInfo { damage = 1f };
            health.TakeDamage(damageInfo);
            return damageInfo;
        }

        public static void Report(GameObject player)
        {
            // Unity's bool conversion counts a missing component as false.
            var controller = player.GetComponent<MwVoiceController>() ? "a voice controller" : "no voice controller";
            var model = player.GetComponent<ModelLocator>().modelTransform.gameObject;
            // The true argument also counts DynamicBone components on inactive objects.
            Console.WriteLine($"[Host] {player.name}: {controller}, {model.GetComponentsInChildren<DynamicBone>(true).Length} dynamic bones");
        }
    }

    public static class Program
    {
        /// <summary>
        /// Arguments: --no-riskofoptions, --client, then the run's steps (see Host.Moments, and
        /// wait:SECONDS); with no steps, every moment, each after ten seconds.
        /// </summary>
        public static void Main(string[] args)
        {
            // Seeds only Unity's random generator. MwUtils uses its own unseeded System.Random,
            // which this does not affect.
            UnityEngine.Random.InitState(11);
            Host.LoadPlugin(!args.Contains("--no-riskofoptions"));
            Host.LoadGame();

            // The server flag is set after loading and before spawning, so every step runs under
            // it.
            NetworkServer.active = !args.Contains("--client");
            Console.WriteLine($"[Host] run starts as {(NetworkServer.active ? "server" : "client")}");
            // Steps are the arguments not starting with "--"; unrecognised flags are dropped
            // silently.
            var steps = args.Where(a => !a.StartsWith("--")).ToList();
            if (steps.Count == 0)
            {
                // Default run: "wait:10", "leave-pod", "wait:10", "primary", and so on, 32 steps
                // in all.
                steps = Host.Moments.SelectMany(m => new[] { "wait:10", m }).ToList();
            }
            var cynelio = Host.SpawnPlayer("SeekerBody (player 1)", Host.SkinToken);
            var other = Host.SpawnPlayer("SeekerBody (player 2)", Host.DefaultSkinToken);
            // One frame lets the freshly spawned bodies run before the first report.
            Host.RunFrames(Host.FrameTime);
            Host.Report(cynelio);
            Host.Report(other);

            foreach (var step in steps)
            {
                Host.Play(step, cynelio, other);
            }

            // Switching player 1 back to the default skin, then reporting after a frame, shows
            // what the skin change removed from the model.
            Host.ApplySkin(cynelio, Host.DefaultSkinToken);
            Host.RunFrames(Host.FrameTime);
            Host.Report(cynelio);
        }
    }
}
