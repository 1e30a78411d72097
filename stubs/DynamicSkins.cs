// Working replacement for the RuneFox dynamic-skins code (RuneFoxMods.DynamicSkins), which can't be had,
// written from its callers in MileTixPlugin.cs: when a skin it was given is applied to a model, it puts the
// skin's jiggle-bone prefabs under their bones with a DynamicBone each, and takes them off again when
// another skin is applied to that model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RuneFoxMods.DynamicSkins
{
    public class DynamicSkinManager
    {
        public ManualLogSource InstanceLogger;
        private readonly Dictionary<string, Dictionary<int, Modification>> modificationsByToken = new();
        private readonly HashSet<SkinDef> skinDefs = new();
        private readonly Dictionary<GameObject, List<GameObject>> attachedByModel = new();

        public void AddModification(string skinNameToken, int number, Modification modification)
        {
            if (!modificationsByToken.TryGetValue(skinNameToken, out var modifications)) modificationsByToken[skinNameToken] = modifications = new();
            modifications[number] = modification;
        }

        public void AddSkinDef(SkinDef skinDef) => skinDefs.Add(skinDef);

        /// <summary>The SkinDef.ApplyAsync detour: runs the original to its end, takes off what it attached to
        /// the model before, then attaches the modifications registered under the applied skin's name token,
        /// when that skin was given to AddSkinDef.</summary>
        public IEnumerator SkinDefApply(Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, IEnumerator> orig, SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, int unloadType)
        {
            var apply = orig(self, modelObject, loadedMaterials, loadedMeshes, unloadType);
            while (apply.MoveNext()) yield return apply.Current;
            if (attachedByModel.Remove(modelObject, out var attached))
            {
                foreach (var instance in attached) UnityEngine.Object.Destroy(instance);
                Console.WriteLine($"[DynamicSkins] took {attached.Count} modifications off {modelObject.name}");
            }
            if (!skinDefs.Contains(self) || !modificationsByToken.TryGetValue(self.nameToken, out var modifications)) yield break;
            var bones = modelObject.GetComponentsInChildren<Transform>(true);
            attachedByModel[modelObject] = attached = new List<GameObject>();
            foreach (var modification in modifications.Values)
            {
                var bone = bones.FirstOrDefault(t => t.name == modification.boneName);
                var prefab = modification.assetBundle.LoadAsset<GameObject>(modification.prefabName);
                if (!bone || !prefab)
                {
                    InstanceLogger.LogWarning($"Skipped {modification.prefabName} for {self.nameToken}: {(bone ? "no such prefab" : $"no bone {modification.boneName}")}");
                    continue;
                }
                var instance = UnityEngine.Object.Instantiate(prefab, bone);
                instance.name = prefab.name;
                attached.Add(instance);
                if (modification.dynamicBoneData != null) AddDynamicBone(instance, modification.dynamicBoneData, bone);
            }
        }

        private static void AddDynamicBone(GameObject instance, DynamicBoneData data, Transform bone)
        {
            var parts = instance.GetComponentsInChildren<Transform>(true);
            var dynamicBone = instance.AddComponent<DynamicBone>();
            dynamicBone.m_Root = parts.FirstOrDefault(t => t.name == data.m_Root);
            dynamicBone.m_Damping = data.m_Damping;
            dynamicBone.m_DampingDistrib = data.m_DampingDistrib;
            dynamicBone.m_Elasticity = data.m_Elasticity;
            dynamicBone.m_ElasticityDistrib = data.m_ElasticityDistrib;
            dynamicBone.m_Stiffness = data.m_Stiffness;
            dynamicBone.m_StiffnessDistrib = data.m_StiffnessDistrib;
            dynamicBone.m_Inert = data.m_Inert;
            dynamicBone.m_InertDistrib = data.m_InertDistrib;
            dynamicBone.m_Radius = data.m_Radius;
            dynamicBone.m_RadiusDistrib = data.m_RadiusDistrib;
            dynamicBone.m_EndLength = data.m_EndLength;
            dynamicBone.m_EndOffset = data.m_EndOffset;
            dynamicBone.m_Gravity = data.m_Gravity;
            dynamicBone.m_Force = data.m_Force;
            dynamicBone.m_Exclusions = parts.Where(t => data.m_Exclusions.Contains(t.name)).ToList();
            dynamicBone.m_FreezeAxis = data.m_FreezeAxis;
            Console.WriteLine($"[DynamicSkins] {instance.name} under {bone.name}: damping {data.m_Damping}, elasticity {data.m_Elasticity}, stiffness {data.m_Stiffness}, inert {data.m_Inert}, radius {data.m_Radius}, end length {data.m_EndLength}, freeze {data.m_FreezeAxis}");
        }
    }

    /// <summary>A prefab to put under a bone of a body while a skin is on; the number and flag are kept as given.</summary>
    public class Modification
    {
        public readonly string prefabName;
        public readonly string boneName;
        public readonly string bodyName;
        public readonly string skinNameToken;
        public readonly int number;
        public readonly bool flag;
        public readonly AssetBundle assetBundle;
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabName, string boneName, string bodyName, string skinNameToken, int number, bool flag, AssetBundle assetBundle)
        {
            this.prefabName = prefabName;
            this.boneName = boneName;
            this.bodyName = bodyName;
            this.skinNameToken = skinNameToken;
            this.number = number;
            this.flag = flag;
            this.assetBundle = assetBundle;
        }
    }

    /// <summary>The settings of a DynamicBone, its root and exclusions by name.</summary>
    public class DynamicBoneData
    {
        public readonly string m_Root;
        public readonly float m_Damping;
        public readonly AnimationCurve m_DampingDistrib;
        public readonly float m_Elasticity;
        public readonly AnimationCurve m_ElasticityDistrib;
        public readonly float m_Stiffness;
        public readonly AnimationCurve m_StiffnessDistrib;
        public readonly float m_Inert;
        public readonly AnimationCurve m_InertDistrib;
        public readonly float m_Radius;
        public readonly AnimationCurve m_RadiusDistrib;
        public readonly float m_EndLength;
        public readonly Vector3 m_EndOffset;
        public readonly Vector3 m_Gravity;
        public readonly Vector3 m_Force;
        public readonly List<DynamicBoneColliderData> m_Colliders;
        public readonly List<string> m_Exclusions;
        public readonly DynamicBone.FreezeAxis m_FreezeAxis;

        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
        {
            m_Root = root;
            m_Damping = damping;
            m_DampingDistrib = dampingDistrib;
            m_Elasticity = elasticity;
            m_ElasticityDistrib = elasticityDistrib;
            m_Stiffness = stiffness;
            m_StiffnessDistrib = stiffnessDistrib;
            m_Inert = inert;
            m_InertDistrib = inertDistrib;
            m_Radius = radius;
            m_RadiusDistrib = radiusDistrib;
            m_EndLength = endLength;
            m_EndOffset = endOffset;
            m_Gravity = gravity;
            m_Force = force;
            m_Colliders = colliders;
            m_Exclusions = exclusions;
            m_FreezeAxis = freezeAxis;
        }
    }

    /// <summary>A collider for a DynamicBone; the skin lists none.</summary>
    public class DynamicBoneColliderData { }
}
