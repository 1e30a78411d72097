/*
 * Adds a custom skin to the game's SeekerBody character and attaches physics-driven extra parts to
 * it. Awake records the plugin instance and config. Start installs a detour on SkinDef.ApplyAsync,
 * loads an asset bundle embedded in the assembly, puts the game's standard shader on the skin
 * material, hooks language loading, and builds twenty-three part modifications that it hands to a
 * shared DynamicSkinManager. Once the body catalog is available, BodyCatalogInit subscribes a
 * handler, builds a SkinDef from the bundle's assets, appends it to the body's ModelSkinController
 * and raises an event, so the manager also receives that SkinDef. Static fields carry the bundle,
 * the manager and the delegates between these steps, so Start must load the bundle before the
 * modifications are built.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using System.Reflection;
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using BepInEx.Logging;
using On;
using System.Linq;
using MonoMod.RuntimeDetour;
using RuneFoxMods.DynamicSkins;
using BepInEx.Bootstrap;
using UnityEngine.AddressableAssets;

namespace MileTix
{
    /// <summary>
    /// Registers the plugin with BepInEx under this GUID, name and version; Unity then calls Awake
    /// and Start on this component.
    /// </summary>
    [BepInPlugin("com.Jallanor.MileTix", "MileTix", "1.0.1")]
    public class MileTixPlugin : BaseUnityPlugin {
        /// <summary>
        /// Set once in Awake; the static members below reach the plugin's logger through it.
        /// </summary>
        internal static MileTixPlugin Instance { get; private set; }
        /// <summary>
        /// The null-conditional access yields null while Instance is unset, so logging through this
        /// property before Awake has run would throw at the call site.
        /// </summary>
        internal static ManualLogSource InstanceLogger { get => Instance?.Logger; }
        /// <summary>
        /// Holds a reference to each material whose shader LoadMaterialsWithReplacedShader
        /// replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new();
        /// <summary>
        /// Loaded in Start from the embedded resource; every asset lookup in this class reads from
        /// it, and each Modification is also given it.
        /// </summary>
        public static AssetBundle assetBundle;
        public static ConfigFile config;

        /// <summary>
        /// Raised by SeekerBodyDefMileTixSkinAdded once the new SkinDef is in the controller's
        /// array; BeforeBodyCatalogInit attaches the only handler in this class.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> SeekerBodyDefMileTixSkinAddedEvent;

        /// <summary>
        /// Wraps an exception thrown while one SkinDef field is being set. The field's label
        /// becomes Message and the original exception becomes InnerException, so the first catch in
        /// AddSeekerBodyDefMileTixSkin can log both.
        /// </summary>
        class FieldException : Exception {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }

        }

        #region DynamicSkins
        /// <summary>
        /// One shared instance; its methods are added to the static phase delegates when each phase
        /// method runs.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();

        /// <summary>
        /// Gets the logger and the ApplyAsync detour in BeforeStart, the part modifications in
        /// AfterStart, and the finished SkinDef through onSkinAdded.
        /// </summary>
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
        
        /// <summary>
        /// Groups the work for the dynamic parts by phase; the plugin calls BeforeStart,
        /// AfterStart, BeforeBodyCatalogInit and AfterBodyCatalogInit in that order through its
        /// delegates. Each field below holds one attachable part built in InitializeModifications.
        /// </summary>
        public class DynamicSkinExtension {
            Modification DefMileTixButtLModification;
            Modification DefMileTixButtRModification;
            Modification DefMileTixThighJigLModification;
            Modification DefMileTixThighJigRModification;
            Modification DefMileTixBreastLModification;
            Modification DefMileTixBreastRModification;
            Modification DefMileTixEarLModification;
            Modification DefMileTixEarRModification;
            Modification DefMileTixFringe1Modification;
            Modification DefMileTixFringe2Modification;
            Modification DefMileTixHair1Modification;
            Modification DefMileTixHair3Modification;
            Modification DefMileTixHair5Modification;
            Modification DefMileTixHair6Modification;
            Modification DefMileTixHair7Modification;
            Modification DefMileTixHair8Modification;
            Modification DefMileTixHair9Modification;
            Modification DefMileTixHair10Modification;
            Modification DefMileTixHair11Modification;
            Modification DefMileTixTieBottomLModification;
            Modification DefMileTixTieBottomRModification;
            Modification DefMileTixTieLModification;
            Modification DefMileTixTieRModification;

        
            /// <summary>
            /// Detours SkinDef.ApplyAsync so that calls go to SkinDefApply. That method receives
            /// the original method as its first argument, followed by the SkinDef, the target
            /// GameObject, the two asset reference lists and the int. This runs at the very start
            /// of Start, before the bundle is loaded.
            /// </summary>
            internal void BeforeStart() {
                // Set before the hook is created, so the manager already has a logger when a
                // detoured ApplyAsync call reaches it.
                _DynamicSkinManager.InstanceLogger = Instance.Logger;
                Hook hook = new Hook(typeof(SkinDef).GetMethod(nameof(SkinDef.ApplyAsync)), new Func<Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, System.Collections.IEnumerator>, SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, System.Collections.IEnumerator>(_DynamicSkinManager.SkinDefApply));
                hook.Apply();
            }
        
            /// <summary>
            /// The three steps must run in this order. The Modification objects are created first,
            /// the next step writes dynamicBoneData into them and would throw on null fields, and
            /// only then are they registered with the manager.
            /// </summary>
            internal void AfterStart() {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }


            /// <summary>
            /// Attaches the handler that forwards the new SkinDef to the manager; it has to run
            /// before AddSeekerBodyDefMileTixSkin raises the event.
            /// </summary>
            internal void BeforeBodyCatalogInit() {
                MileTixPlugin.SeekerBodyDefMileTixSkinAddedEvent += onSkinAdded;
            }

            /// <summary>
            /// Empty, so invoking the after-catalog delegate has no effect.
            /// </summary>
            internal void AfterBodyCatalogInit() { }

            /// <summary>
            /// Each part gets a prefab name from the bundle, a rig transform name, the body name,
            /// the skin's name token, a number, the true flag and the bundle. The bundle reference
            /// is taken now, so this must run after Start has loaded it. Each part's number appears
            /// again for that part in AddModificationsToList; for example, ButtL uses 111 in both
            /// places.
            /// </summary>
            private void InitializeModifications() {
                DefMileTixButtLModification = new("ButtL.prefab", "Hips", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 111, true, assetBundle);

                DefMileTixButtRModification = new("ButtR.prefab", "Hips", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 110, true, assetBundle);

                // The two thigh parts use 8 and 99; AddModificationsToList repeats the same two
                // values.
                DefMileTixThighJigLModification = new("ThighJigL.prefab", "L_Thigh", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 8, true, assetBundle);

                DefMileTixThighJigRModification = new("ThighJigR.prefab", "R_Thigh", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 99, true, assetBundle);

                DefMileTixBreastLModification = new("BreastL.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 89, true, assetBundle);

                DefMileTixBreastRModification = new("BreastR.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 86, true, assetBundle);

                // The ears, fringes and hair pieces all attach under Head; the breasts and the
                // four tie pieces attach under Spine3.
                DefMileTixEarLModification = new("EarL.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 68, true, assetBundle);

                DefMileTixEarRModification = new("EarR.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 64, true, assetBundle);

                DefMileTixFringe1Modification = new("Fringe1.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 58, true, assetBundle);

                DefMileTixFringe2Modification = new("Fringe2.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 59, true, assetBundle);

                DefMileTixHair1Modification = new("Hair1.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 60, true, assetBundle);

                DefMileTixHair3Modification = new("Hair3.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 62, true, assetBundle);

                DefMileTixHair5Modification = new("Hair5.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 72, true, assetBundle);

                DefMileTixHair6Modification = new("Hair6.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 73, true, assetBundle);

                DefMileTixHair7Modification = new("Hair7.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 75, true, assetBundle);

                DefMileTixHair8Modification = new("Hair8.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 74, true, assetBundle);

                DefMileTixHair9Modification = new("Hair9.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 77, true, assetBundle);

                DefMileTixHair10Modification = new("Hair10.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 78, true, assetBundle);

                DefMileTixHair11Modification = new("Hair11.prefab", "Head", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 76, true, assetBundle);

                DefMileTixTieBottomLModification = new("TieBottomL.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 85, true, assetBundle);

                DefMileTixTieBottomRModification = new("TieBottomR.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 83, true, assetBundle);

                DefMileTixTieLModification = new("TieL.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 84, true, assetBundle);

                DefMileTixTieRModification = new("TieR.prefab", "Spine3", "SeekerBody", "JALLANOR_SKIN_DEFMILETIX_NAME", 82, true, assetBundle);
            }

            /// <summary>
            /// Assigns physics settings to each part created above, so it throws
            /// NullReferenceException if InitializeModifications has not run. The first argument
            /// repeats the prefab's base name. The remaining arguments are positional: six numbers,
            /// each of the first five followed by a null, then three zero vectors, no colliders, no
            /// excluded names and no frozen axis. The left and right parts of each pair get
            /// identical values, so both sides behave alike.
            /// </summary>
            private void InitializeDynamicBones() {
                DefMileTixButtLModification.dynamicBoneData = new DynamicBoneData(
				    "ButtL",
				    0.737f,
				    null,
				    0.156f,
				    null,
				    0.600f,
				    null,
				    0.199f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixButtRModification.dynamicBoneData = new DynamicBoneData(
				    "ButtR",
				    0.737f,
				    null,
				    0.156f,
				    null,
				    0.600f,
				    null,
				    0.199f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // The thigh pair has the highest first value (0.991), with 0.800 in the third
                // number slot, compared with 0.737 and 0.600 for the butt pair.
                DefMileTixThighJigLModification.dynamicBoneData = new DynamicBoneData(
				    "ThighJigL",
				    0.991f,
				    null,
				    0.291f,
				    null,
				    0.800f,
				    null,
				    0.052f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixThighJigRModification.dynamicBoneData = new DynamicBoneData(
				    "ThighJigR",
				    0.991f,
				    null,
				    0.291f,
				    null,
				    0.800f,
				    null,
				    0.052f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // Identical to the butt pair except for the third number slot, which is 0.700
                // instead of 0.600.
                DefMileTixBreastLModification.dynamicBoneData = new DynamicBoneData(
				    "BreastL",
				    0.737f,
				    null,
				    0.156f,
				    null,
				    0.700f,
				    null,
				    0.199f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixBreastRModification.dynamicBoneData = new DynamicBoneData(
				    "BreastR",
				    0.737f,
				    null,
				    0.156f,
				    null,
				    0.700f,
				    null,
				    0.199f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // The ear pair sits between the body parts and the hair in its first value (0.472)
                // and has the largest fourth value (0.360).
                DefMileTixEarLModification.dynamicBoneData = new DynamicBoneData(
				    "EarL",
				    0.472f,
				    null,
				    0.271f,
				    null,
				    0.384f,
				    null,
				    0.360f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixEarRModification.dynamicBoneData = new DynamicBoneData(
				    "EarR",
				    0.472f,
				    null,
				    0.271f,
				    null,
				    0.384f,
				    null,
				    0.360f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // The fringe and hair parts differ from the body parts in two slots: the fourth
                // number is zero and the fifth is 0.005.
                DefMileTixFringe1Modification.dynamicBoneData = new DynamicBoneData(
				    "Fringe1",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.8f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixFringe2Modification.dynamicBoneData = new DynamicBoneData(
				    "Fringe2",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.8f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // Hair1 and Hair3 use 0.9 in the third number slot; Hair5 through Hair11 use 0.65
                // and are otherwise identical to them.
                DefMileTixHair1Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair1",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.9f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair3Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair3",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.9f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // The seven hair parts from Hair5 to Hair11 share exactly the same values.
                DefMileTixHair5Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair5",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair6Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair6",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair7Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair7",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixHair8Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair8",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair9Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair9",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair10Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair10",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
                DefMileTixHair11Modification.dynamicBoneData = new DynamicBoneData(
				    "Hair11",
				    0.2f,
				    null,
				    0.05f,
				    null,
				     0.65f,
				    null,
				    0f,
				    null,
				    0.005f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                // The four tie pieces share one set of values, with zeros in the last three number
                // slots.
                DefMileTixTieBottomLModification.dynamicBoneData = new DynamicBoneData(
				    "TieBottomL",
				    0.219f,
				    null,
				    0.05f,
				    null,
				    0.203f,
				    null,
				    0f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixTieBottomRModification.dynamicBoneData = new DynamicBoneData(
				    "TieBottomR",
				    0.219f,
				    null,
				    0.05f,
				    null,
				    0.203f,
				    null,
				    0f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixTieLModification.dynamicBoneData = new DynamicBoneData(
				    "TieL",
				    0.219f,
				    null,
				    0.05f,
				    null,
				    0.203f,
				    null,
				    0f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );

                DefMileTixTieRModification.dynamicBoneData = new DynamicBoneData(
				    "TieR",
				    0.219f,
				    null,
				    0.05f,
				    null,
				    0.203f,
				    null,
				    0f,
				    null,
				    0f,
				    null,
				    0f,
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new Vector3(0f, 0f, 0f),
				    new List<DynamicBoneColliderData>() { },  
				    new List<string>() { },
				    DynamicBone.FreezeAxis.None
			    );
            }

            /// <summary>
            /// Registers every part under the skin's name token, each with the same number it was
            /// constructed with. This runs in Start, before any SkinDef exists; the SkinDef itself
            /// reaches the manager later, through onSkinAdded. The same token is set as the
            /// SkinDef's nameToken and is given display text in LanguageLoadStrings.
            /// </summary>
            private void AddModificationsToList() {
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 111, DefMileTixButtLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 110, DefMileTixButtRModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 8, DefMileTixThighJigLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 99, DefMileTixThighJigRModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 89, DefMileTixBreastLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 86, DefMileTixBreastRModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 68, DefMileTixEarLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 64, DefMileTixEarRModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 58, DefMileTixFringe1Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 59, DefMileTixFringe2Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 60, DefMileTixHair1Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 62, DefMileTixHair3Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 72, DefMileTixHair5Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 73, DefMileTixHair6Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 75, DefMileTixHair7Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 74, DefMileTixHair8Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 77, DefMileTixHair9Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 78, DefMileTixHair10Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 76, DefMileTixHair11Modification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 85, DefMileTixTieBottomLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 83, DefMileTixTieBottomRModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 84, DefMileTixTieLModification);
                _DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMILETIX_NAME", 82, DefMileTixTieRModification);
            }

            /// <summary>
            /// Passes the SkinDef carried by the event on to the manager; the body prefab in the
            /// arguments is not passed on.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e) {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// An immutable payload for the skin-added event: the new SkinDef and the body prefab whose
        /// controller it was appended to.
        /// </summary>
        public class SkinAddedArgs : System.EventArgs {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject) {
                this.skinDef = newSkinDef;
                this.bodyPrefab = newGameObject;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Each phase has its own multicast delegate; every phase method below adds the extension's
        /// handler and then invokes the delegate in the same call.
        /// </summary>
        public delegate void VoidDelegate();
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;
        #endregion

        /// <summary>
        /// Runs before Start, so Instance and config are set by the time the phase methods and
        /// InstanceLogger are used.
        /// </summary>
        private void Awake() {
            Instance = this;
            config = Config;

            // Runs in Awake, before Start loads the skin bundle.
            CynelioVoiceAssets.Init();
        }

        /// <summary>
        /// The order matters here. The ApplyAsync detour is installed first. The bundle is loaded
        /// before ReplaceShaders and AfterStart read from it. The skin itself is built by the
        /// body-catalog callback, which may run after Start returns.
        /// </summary>
        private void Start() {
            BeforeStart();

            // The bundle is embedded in this assembly as a manifest resource; `using var` disposes
            // the resource stream when Start returns.
            using var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MileTix.miyowimiletix");
            assetBundle = AssetBundle.LoadFromStream(assetStream);

            // Runs BodyCatalogInit once the body catalog is ready, immediately if it already is,
            // so BodyCatalog.FindBodyPrefab can find the body.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Installs the language hook that supplies the skin's display name.
            On.RoR2.Language.LoadStrings += LanguageLoadStrings;

            // Has to follow the bundle load, because the material is read from assetBundle.
            ReplaceShaders();

            // Builds and registers the part modifications; it comes after the bundle load because
            // each Modification is given the bundle.
            AfterStart();
            Options.Init();
        }


        /// <summary>
        /// Start calls this once. A second call would add the handler again and run it twice,
        /// creating a second ApplyAsync detour.
        /// </summary>
        private void BeforeStart() {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();

        }

        private void AfterStart() {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }


        /// <summary>
        /// Follows the same add-then-invoke pattern. A second run would subscribe onSkinAdded
        /// twice, so one skin-added event would pass the SkinDef to the manager twice.
        /// </summary>
        private static void BeforeBodyCatalogInit() {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit() {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }
        
        /// <summary>
        /// Gives the skin material the game's HGStandard shader, loaded through Addressables. The
        /// material path matches the defaultMaterial loaded in AddSeekerBodyDefMileTixSkin.
        /// </summary>
        private static void ReplaceShaders() {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/MileTix/Skin/matMileTix.mat"
            );
        }

        /// <summary>
        /// Loads the shader synchronously with WaitForCompletion. Then, for each path, it loads the
        /// material from the bundle, sets its shader and keeps a reference to it in
        /// materialsWithRoRShader. A path missing from the bundle gives a null material, and the
        /// shader assignment then throws; the exception propagates out of Start before AfterStart
        /// and Options.Init run. With no paths, only the shader load happens.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths) {
            var shader = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths) {
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calls the original loader first so the game's strings are in place, then sets the skin's
        /// name token to "Cynelio". The same text is set for whichever language is being loaded.
        /// </summary>
        private static void LanguageLoadStrings(On.RoR2.Language.orig_LoadStrings orig, Language self) {
            orig(self);

            self.SetStringByToken("JALLANOR_SKIN_DEFMILETIX_NAME", "Cynelio");
        }


        /// <summary>
        /// Subscribes the event handler, builds and appends the skin, then runs the empty
        /// after-step. The subscription has to come first because adding the skin raises the event.
        /// </summary>
        private static void BodyCatalogInit() {
            BeforeBodyCatalogInit();
            AddSeekerBodyDefMileTixSkin();
            AfterBodyCatalogInit();
        }

        private static void SeekerBodyDefMileTixSkinAdded(SkinDef skinDef, GameObject bodyPrefab) {
            // The event is invoked without a null check, so a NullReferenceException follows if no
            // handler is subscribed; BeforeBodyCatalogInit subscribes one before
            // AddSeekerBodyDefMileTixSkin runs. That exception is caught by the general catch in
            // the caller.
            SeekerBodyDefMileTixSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Finds the SeekerBody prefab and its ModelSkinController, creates a SkinDef with a
        /// SkinDefParams, fills each field inside TryCatchThrow, appends the skin to the controller
        /// and raises the skin-added event. A missing prefab or component logs a warning and
        /// returns before anything is created. A failing field step becomes a FieldException, so
        /// the log names the field. Any other exception, including one thrown while raising the
        /// event, reaches the general catch. In every case the method returns without rethrowing.
        /// </summary>
        private static void AddSeekerBodyDefMileTixSkin() {
            var bodyName = "SeekerBody";
            var skinName = "DefMileTix";
            try {
                var _bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity objects are tested through their bool conversion, so a destroyed object
                // counts as missing, just like null.
                if (!_bodyPrefab) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist"); return;
                }

                var _modelLocator = _bodyPrefab.GetComponent<ModelLocator>();
                if (!_modelLocator) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component"); return;
                }

                // If modelTransform is null, this line throws and the general catch logs the
                // exception; a missing GameObject is handled instead by the check on the next
                // line.
                var _gameObject = _modelLocator.modelTransform.gameObject;
                var _skinController = _gameObject ? _gameObject.GetComponent<ModelSkinController>() : null;
                if (!_skinController) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component"); return;
                }

                // Passing true includes inactive renderers, so parts disabled on the prefab can
                // still be found by name below.
                var _renderers = _gameObject.GetComponentsInChildren<Renderer>(true);
                var _lights = _gameObject.GetComponentsInChildren<Light>(true);

                // SkinDef and SkinDefParams are ScriptableObjects, so they are created with
                // CreateInstance; the params object is linked to the skin before any field is
                // filled.
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams = skinParams;
                
                // A missing icon makes LoadAsset return null without throwing, so this step fails
                // only if the bundle itself is null.
                TryCatchThrow("Icon", () => {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MileTix\\Icons\\DefMileTixIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "JALLANOR_SKIN_DEFMILETIX_NAME";
                skin.rootObject = _gameObject;
                // Uses the controller's first existing skin as the base; an empty skins array
                // throws IndexOutOfRangeException, which is reported as the "Base Skins" field.
                TryCatchThrow("Base Skins", () => {
                    skin.baseSkins = new SkinDef[]
                    {
                        _skinController.skins[0]
                    };
                });
                TryCatchThrow("Unlockable Name", () => {
                    skin.unlockableDef = null;
                });

                // Turns off the objects of the cloth and glass renderers. First throws
                // InvalidOperationException if no renderer has that exact name, and this is
                // reported as "Game Object Activations".
                TryCatchThrow("Game Object Activations", () => {
                    skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[2]
                    {
                        new SkinDefParams.GameObjectActivation
                        {
                            gameObject = _renderers.First(r => r.name == "meshSeekerCloth").gameObject,
                            shouldActivate = false
                        },
                        new SkinDefParams.GameObjectActivation
                        {
                            gameObject = _renderers.First(r => r.name == "meshSeekerGlass").gameObject,
                            shouldActivate = false
                        }
                    };
                });
                // The single renderer info targets meshSeekerBody, with shadow casting turned off.
                // It uses the bundle material at the path that ReplaceShaders loaded from the
                // bundle and gave the HGStandard shader in Start.
                TryCatchThrow("Renderer Infos", () => {
                    skinParams.rendererInfos = new CharacterModel.RendererInfo[1]
                    {
                        new CharacterModel.RendererInfo {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MileTix/Skin/matMileTix.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = _renderers.First(r => r.name == "meshSeekerBody")
                        }
                    };
                });

                // Replaces the mesh on the same meshSeekerBody renderer; a missing mesh asset
                // gives null rather than an exception.
                TryCatchThrow("Mesh Replacements", () => {
                    skinParams.meshReplacements = new SkinDefParams.MeshReplacement[1]
                    {
                        new SkinDefParams.MeshReplacement {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MileTix\\Meshes\\CynelioBody.mesh"),
                            renderer = _renderers.First(r => r.name == "meshSeekerBody")
                        }
                    };
                });

                // Lights, minion skins and projectile ghosts all get empty arrays, so the skin
                // replaces none of them.
                TryCatchThrow("Light Infos", () => {
                    skinParams.lightReplacements = new CharacterModel.LightInfo[0];
                });

                TryCatchThrow("Minion Skin Replacements", () => {
                    skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () => {
                    skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                });
                // Appending happens only after every field step has succeeded, so a failure above
                // leaves the controller's array untouched. For example, with three existing skins
                // the array grows to four and the new skin lands at index 3.
                Array.Resize(ref _skinController.skins, _skinController.skins.Length + 1);
                _skinController.skins[_skinController.skins.Length - 1] = skin;

                MwSkinEvents.Init(skin);

                // Hands the finished skin to the dynamic-skin manager through onSkinAdded. The
                // skin is already appended at this point, so an exception here leaves it in the
                // array while the catch still logs a failure.
                SeekerBodyDefMileTixSkinAdded(skin, _bodyPrefab);
            }
            catch (FieldException fieldEx) {
                // Logs the field label carried by the FieldException, then its inner exception,
                // and returns.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {fieldEx.Message}");
                InstanceLogger.LogError(fieldEx.InnerException);
                return;
            }
            catch (Exception e) {
                // Catches every other exception: a null modelTransform, a failure inside the
                // skin-added event's handler, or any throw outside a labelled field step.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
                return;
            }
        }

        /// <summary>
        /// Runs the action and rethrows any exception it throws as a FieldException labelled with
        /// message; a null action is skipped without error.
        /// </summary>
        private static void TryCatchThrow(string message, Action action) {
            try {
                if (action != null) action();
            }
            catch (Exception e) {
                throw new FieldException(message, e);
            }
        }
        
        /// <summary>
        /// Adds a T component only when the object has none, so repeated calls add it at most once.
        /// </summary>
        private static void TryAddComponent<T>(GameObject obj) where T : Component {
            if (!obj.GetComponent<T>()) obj.AddComponent<T>();
        }
    }
}
