// Stand-in for Risk of Rain 2, the game that hosts this mod: the members that the mod and the example
// host use, each doing the game's plain part (skins, catalogs, language, content packs, damage), with
// the game's events as delegate fields that the host raises. Sounds print instead of playing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = [];
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;

        /// <summary>Applies the base skins, then this skin's activations, materials and meshes to the parts of
        /// the model named as the parts of rootObject that the skin names.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ApplyAsync(GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, int unloadType)
        {
            foreach (var baseSkin in baseSkins)
            {
                var applyBase = baseSkin.ApplyAsync(modelObject, loadedMaterials, loadedMeshes, unloadType);
                while (applyBase.MoveNext()) yield return applyBase.Current;
            }
            // Model parts are matched by name alone here: the first match wins and a missing name
            // throws. The game instead finds each part by its path under rootObject.
            var parts = modelObject.GetComponentsInChildren<Transform>(true);
            GameObject InModel(Component part) => parts.First(t => t.name == part.name).gameObject;
            foreach (var activation in skinDefParams.gameObjectActivations) InModel(activation.gameObject.transform).SetActive(activation.shouldActivate);
            foreach (var info in skinDefParams.rendererInfos)
            {
                var renderer = InModel(info.renderer).GetComponent<Renderer>();
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
            // Light replacements are not applied in this stub, whereas the game also sets the
            // model's lights from them.
            foreach (var replacement in skinDefParams.meshReplacements) InModel(replacement.renderer).GetComponent<SkinnedMeshRenderer>().sharedMesh = replacement.mesh;
            Console.WriteLine($"[RoR2] skin {name} applied to {modelObject.name}: {skinDefParams.gameObjectActivations.Length} activations, {skinDefParams.rendererInfos.Length} materials, {skinDefParams.meshReplacements.Length} meshes");
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations = [];
        public CharacterModel.RendererInfo[] rendererInfos = [];
        public MeshReplacement[] meshReplacements = [];
        public CharacterModel.LightInfo[] lightReplacements = [];
        public MinionSkinReplacement[] minionSkinReplacements = [];
        public ProjectileGhostReplacement[] projectileGhostReplacements = [];

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public struct LightInfo { }
    }

    public class UnlockableDef : ScriptableObject { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = [];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            var apply = skins[skinIndex].ApplyAsync(gameObject, new List<AssetReferenceT<Material>>(), new List<AssetReferenceT<Mesh>>(), 0);
            while (apply.MoveNext()) { }
        }
    }

    public static class SkinCatalog
    {
        public static SkinDef FindCurrentSkinDefForBodyInstance(GameObject bodyObject)
        {
            var modelTransform = bodyObject.GetComponent<ModelLocator>()?.modelTransform;
            var skinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;
            return skinController && skinController.currentSkinIndex >= 0 ? skinController.skins[skinController.currentSkinIndex] : null;
        }
    }

    public enum BodyIndex { None = -1 }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            onAvailable?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new();
        private static GameObject[] bodyPrefabs = [];

        /// <summary>Indexes the body prefabs and makes the catalog available.</summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            for (var i = 0; i < bodyPrefabs.Length; i++)
            {
                var body = bodyPrefabs[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
            }
            Console.WriteLine($"[RoR2] body catalog: {string.Join(", ", bodyPrefabs.Select(p => p.name))}");
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(p => p.name == bodyName);

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new();
        private readonly string name;

        public Language(string name) => this.name = name;

        /// <summary>Loads the language's strings anew. The stand-in has no language files, so it starts from none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            stringsByToken.Clear();
            Console.WriteLine($"[RoR2] language {name}: strings loaded");
        }

        public void SetStringByToken(string token, string localizedString)
        {
            stringsByToken[token] = localizedString;
            Console.WriteLine($"[RoR2] language {name}: {token} = \"{localizedString}\"");
        }

        /// <summary>
        /// A missing token comes back as itself here, whereas the game first looks it up in its
        /// fallback language.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => stringsByToken.GetValueOrDefault(token, token);
    }

    public static class RoR2Application
    {
        public static Action onLoadFinished;
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public uint akId;
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public static class EffectManager
    {
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            var eventName = ContentManager.networkSoundEventDefs.FirstOrDefault(d => d.index == soundEventIndex)?.eventName;
            Console.WriteLine($"[RoR2] sound {eventName} at {soundPosition}{(transmit ? ", sent to clients" : "")}");
        }
    }

    public class DamageInfo
    {
        public float damage;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly BodyIndex victimBodyIndex;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim.GetComponent<CharacterBody>();
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public ItemCounts itemCounts;

        public struct ItemCounts
        {
            public int bear;
        }

        /// <summary>Tougher Times may reject the hit (chance 1 - 1 / (1 + 0.15 x stacks)); otherwise the damage
        /// is dealt and reported, and a death at zero health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (health <= 0f) return;
            if (itemCounts.bear > 0 && UnityEngine.Random.value < 1f - 1f / (1f + 0.15f * itemCounts.bear)) damageInfo.rejected = true;
            if (damageInfo.rejected)
            {
                Console.WriteLine($"[RoR2] {name} blocked {damageInfo.damage} damage");
                return;
            }
            // Damage comes straight off health here, with none of the game's armor, shield or
            // barrier handling.
            health -= damageInfo.damage;
            Console.WriteLine($"[RoR2] {name} took {damageInfo.damage} damage, health {health}");
            var damageReport = new DamageReport(damageInfo, this);
            GlobalEventManager.onServerDamageDealt?.Invoke(damageReport);
            if (health > 0f) return;
            Console.WriteLine($"[RoR2] {name} died");
            GlobalEventManager.onCharacterDeathGlobal?.Invoke(damageReport);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public static Action<CharacterBody> onBodyStartGlobal;
        public static Action<CharacterBody> onBodyDestroyGlobal;
        public Action<GenericSkill> onSkillActivatedServer;
        public BodyIndex bodyIndex = BodyIndex.None;

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        private void Start() => onBodyStartGlobal?.Invoke(this);

        private void OnDestroy() => onBodyDestroyGlobal?.Invoke(this);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    public class GenericSkill : MonoBehaviour { }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;

        public GameObject GetBodyObject() => bodyInstanceObject;
    }

    public enum ItemIndex { None = -1 }

    public class Inventory : MonoBehaviour
    {
        public static Action<Inventory, ItemIndex, int> onServerItemGiven;
    }

    public class Interactor : MonoBehaviour { }

    public class VehicleSeat : MonoBehaviour
    {
        public static Action<VehicleSeat, GameObject> onPassengerExitGlobal;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static Action<TeleporterInteraction> onTeleporterChargedGlobal;
    }

    public class BossGroup : MonoBehaviour
    {
        public static Action<BossGroup> onBossGroupDefeatedServer;
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public static Action<bool, Interactor> onShrineChancePurchaseGlobal;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathGlobal;
        public static Action<CharacterBody> onCharacterLevelUp;
    }
}

namespace RoR2.Audio
{
    public static class EntitySoundManager
    {
        public static void EmitSoundServer(uint akId, GameObject gameObject) => Emit(akId, gameObject, ", sent to clients");

        public static void EmitSoundLocal(uint akId, GameObject gameObject) => Emit(akId, gameObject, "");

        private static void Emit(uint akId, GameObject gameObject, string reach)
        {
            var eventName = ContentManager.networkSoundEventDefs.FirstOrDefault(d => d.akId == akId)?.eventName ?? $"unregistered sound {akId}";
            Console.WriteLine($"[RoR2] sound {eventName} on {gameObject.name}{reach}");
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }

        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);

        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);

        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new();

        public int Length => assets.Count;

        public void Add(T[] newAssets) => assets.AddRange(newAssets);

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.networkSoundEventDefs.Add(src.networkSoundEventDefs.ToArray());
        }
    }

    /// <summary>The stand-in's base of the three steps' arguments.</summary>
    public abstract class ContentLoadStepArgs
    {
        public float progress;

        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class LoadStaticContentAsyncArgs : ContentLoadStepArgs { }

    public class GetContentPackAsyncArgs : ContentLoadStepArgs
    {
        public readonly ContentPack output = new();
    }

    public class FinalizeAsyncArgs : ContentLoadStepArgs { }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new();

        internal static IEnumerable<NetworkSoundEventDef> networkSoundEventDefs => allLoadedContentPacks.SelectMany(p => p.networkSoundEventDefs);

        /// <summary>The game's content load, run by the host: collects the providers, runs their load, generate
        /// and finalize steps, then gives each loaded network sound event its index.</summary>
        public static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) RunStep(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                RunStep(provider.GenerateContentPackAsync(args));
                allLoadedContentPacks.Add(args.output);
                Console.WriteLine($"[RoR2] content pack {args.output.identifier}: {args.output.networkSoundEventDefs.Length} network sound event defs");
            }
            foreach (var provider in providers) RunStep(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            var index = 0;
            foreach (var def in networkSoundEventDefs) def.index = (NetworkSoundEventIndex)index++;
        }

        private static void RunStep(IEnumerator step)
        {
            while (step.MoveNext()) { }
        }
    }
}

/// <summary>The game's jiggle-bone component. The stand-in keeps its settings; it moves nothing.</summary>
public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }

    public Transform m_Root;
    public float m_Damping;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
}
