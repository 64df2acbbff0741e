/*
 * Adds a custom skin to the game's Bandit2Body character and attaches extra physics-driven parts
 * to it. Start loads an embedded asset bundle and points two of its materials at the game's
 * HGStandard shader. It also hooks Language.LoadStrings so the skin's name token resolves, and
 * defers skin creation until BodyCatalog is available. Skin creation builds a SkinDef from the
 * bundle's icon, materials and mesh, with SkinDef.Awake suppressed, and appends it to the body's
 * ModelSkinController and BodyCatalog. The nested DynamicSkinExtension runs at four fixed points
 * around these steps: it hooks SkinDef.Apply, registers three prefab modifications with bone
 * physics, and hands the new SkinDef to the shared DynamicSkinManager through the skin-added
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Badit
{
    [BepInPlugin("com.Welrevan.Badit", "Badit", "1.0.0")]
    public class BaditPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static instances shared by the plugin and its nested extension. The extension reaches
        /// the manager only through BaditPlugin._DynamicSkinManager, so both the skin-added handler
        /// and the SkinDef.Apply hook act on this one manager.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
        /// <summary>
        /// Multicast delegates. Each Before/After method adds the extension's handler and then
        /// invokes the delegate, so calling one of those methods twice would attach the handler
        /// again and run it twice.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;

        private static VoidDelegate AfterStartDelegate;

        private static VoidDelegate BeforeBodyCatalogDelegate;

        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Set once in Start. It is read by ReplaceShaders, by the Modification constructors in
        /// AfterStart and by skin creation, so all of those must run after Start loads it.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Keeps references to every material whose shader was swapped; the shown code only appends
        /// to it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Raised by Bandit2BodyBaditSkinSkinAdded without a null check, so a subscriber must be
        /// attached first; BeforeBodyCatalogInit attaches onSkinAdded before the skin is built.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> Bandit2BodyBaditSkinSkinAddedEvent;

        internal static BaditPlugin Instance { get; private set; }

        internal static BepInEx.Logging.ManualLogSource InstanceLogger
        {
            // Null until Start assigns Instance, so logging through this property is only valid
            // after Start has begun.
            get { return Instance?.Logger; }
        }

        private void Start()
        {
            // Assigned before anything else because the extension's BeforeStart reads
            // Instance.Logger.
            Instance = this;

            BeforeStart();

            // The bundle is an embedded resource of this assembly; the stream is disposed once
            // AssetBundle.LoadFromStream returns.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Badit.nixbadit"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Skin creation needs BodyCatalog.FindBodyPrefab and BodyCatalog.skins, so it waits
            // until the catalog reports it is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // The detour receives the original LoadStrings as orig and must call it itself;
            // LanguageLoadStrings does so before adding the skin name.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();

            // Runs last because the Modification objects built in AfterStart take the now-loaded
            // assetBundle.
            AfterStart();
        }

        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            // Call event
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            // Call event
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            // Call event
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            // Call event
            AfterBodyCatalogDelegate?.Invoke();
        }

        private static void ReplaceShaders()
        {
            // Replaces the shader on variables with the RoR shader so the they look correct (and not like the glitchy Unity default shader).
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/banditinblackdress/badit.mat",
                "Assets/banditinblackdress/badit 1.mat");
        }

        /// <summary>
        /// Loads the shader synchronously through Addressables by blocking on WaitForCompletion. It
        /// then loads each named material from the bundle, assigns the shader and records the
        /// material. The paths used here are the same ones the skin's renderer infos load later, so
        /// those infos get the already-modified material objects.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);

                material.shader = shader;

                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original runs first so the language's normal strings are in place; the skin
            // token is then added with the same display text for every language.
            orig(self);
            self.SetStringByToken("WELREVAN_SKIN_BADITSKIN_NAME", "Badit");
        }

        /// <summary>
        /// Never calls orig, so while this detour is attached the hooked method's body is skipped
        /// entirely.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// The fixed order is: extension setup (event subscription), then the skin build with Awake
        /// suppressed, then the extension's after-step.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            // Awake is non-public and per-instance, hence these binding flags.
            MethodInfo awakeMethodInfo = typeof(SkinDef).GetMethod(
                "Awake",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // Removes the SkinDef awake function so it doesn't break stuff
            HookEndpointManager.Add(awakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

            // ScriptableObject.CreateInstance inside this call runs the SkinDef's Awake, which the
            // detour above turns into a no-op. The detour is removed right after, so later
            // SkinDefs run Awake normally.
            AddBandit2BodyBaditSkinSkin();

            // Restores the SkinDef awake function
            HookEndpointManager.Remove(awakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

            AfterBodyCatalogInit();
        }

        private static void Bandit2BodyBaditSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // Raises the skin-added event with the plugin instance as sender; onSkinAdded forwards
            // the SkinDef to the dynamic skin manager.
            Bandit2BodyBaditSkinSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        private static void AddBandit2BodyBaditSkinSkin()
        {
            string bodyName = "Bandit2Body";

            string skinName = "BaditSkin";

            try
            {
                // Returns no object when the body name is unknown; Unity's bool conversion then
                // sends us to the warning and early return.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" +
                        bodyName + "\" doesn't exist");

                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + 
                        "\" because it doesn't have \"ModelLocator\" component");

                    return;
                }

                // If modelTransform is null, this line throws, and the general catch below logs
                // the failure.
                GameObject model = modelLocator.modelTransform.gameObject;

                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName +
                        "\" because it doesn't have \"ModelSkinController\" component");

                    return;
                }

                // Passing true includes inactive children. The skin addresses renderers by
                // position (0, 1, 3 and 6 are hidden; 2 and 4 get new materials), so it depends on
                // this hierarchy order and needs at least seven renderers. Fewer renderers raise
                // an index error that TryCatchThrow reports under the field label.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Every field assignment is wrapped so a failure is reported with the label of the
                // field that caused it.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Badit\\Icons\\BaditSkinIcon.png"));

                skin.name = skinName;

                skin.nameToken = "WELREVAN_SKIN_BADITSKIN_NAME";

                skin.rootObject = model;

                // The body's first existing skin is used as the base the new skin builds on.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new []{ skinController.skins[0] });

                // FirstOrDefault yields null if no unlockable has that cached name, which leaves
                // the skin without an unlockable instead of throwing.
                TryCatchThrow("Unlockable Name", () =>
                    skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "BlackDress"));

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                {
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[0].gameObject,
                        shouldActivate = false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[1].gameObject,
                        shouldActivate = false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[3].gameObject,
                        shouldActivate = false
                    },
                    new SkinDef.GameObjectActivation
                    {
                        gameObject = renderers[6].gameObject,
                        shouldActivate = false
                    }
                });

                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/banditinblackdress/badit.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/banditinblackdress/badit 1.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    }
                });

                // Replaces the mesh on renderers[2], the same renderer that receives badit.mat
                // above.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new []
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Badit\\Meshes\\baddie.mesh"),
                        renderer = renderers[2]
                    }
                });

                // Empty arrays are assigned so these fields are set rather than left unassigned.
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Adds skin to skin controller
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Resize grew the array by one, so the new skin goes in the last slot; for
                // example, three existing skins become four, and the skin lands at index 3.
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Add new skindef to bodyCatalog
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // Raised only after the skin is in both the controller and the catalog, so
                // subscribers see a fully registered skin.
                Bandit2BodyBaditSkinSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // A FieldException's message is the field label passed to TryCatchThrow, and its
                // inner exception is the real error.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Failures outside the wrapped field assignments, such as the Resize or the
                // catalog update, arrive here.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Converts any exception thrown by action into a FieldException that carries message as
        /// the field label and keeps the original as the inner exception.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        public delegate void VoidDelegate();

        /// <summary>
        /// Hooks that run at the plugin's four lifecycle points to register dynamic-bone
        /// modifications for this skin with the shared DynamicSkinManager.
        /// </summary>
        public class DynamicSkinExtension
        {
            private Modification BaditSkinskirtMasterModification;

            private Modification BaditSkintailMasterModification;

            private Modification BaditSkinhairRootModification;

            internal void BeforeStart()
            {
                // The manager gets the plugin's logger before its SkinDefApply hook can run.
                BaditPlugin._DynamicSkinManager.InstanceLogger = BaditPlugin.Instance.Logger;

                // Each SkinDef.Apply call now goes through the manager's SkinDefApply, which
                // receives the original method and the target GameObject.
                new Hook(typeof(SkinDef).GetMethod("Apply"),
                    new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(BaditPlugin._DynamicSkinManager.SkinDefApply)).Apply();
            }

            internal void AfterStart()
            {
                // The order matters: the modifications must exist before their dynamicBoneData is
                // set, and both must be done before they are added to the manager.
                InitializeModifications();

                InitializeDynamicBones();

                AddModificationsToList();
            }

            internal void BeforeBodyCatalogInit()
            {
                // Subscribes before AddBandit2BodyBaditSkinSkin raises the event, since the raise
                // has no null check.
                Bandit2BodyBaditSkinSkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit()
            {
            }

            private void InitializeModifications()
            {
                // Each modification names a prefab in the bundle, a bone to parent it under, the
                // body and the skin's name token. The numeric argument is passed again to
                // AddModification below with the same value, so the two must be changed together.
                BaditSkinskirtMasterModification = new Modification(
                                "skirtMaster.prefab",
                                "stomach",
                                "Bandit2Body",
                                "WELREVAN_SKIN_BADITSKIN_NAME",
                                67,
                                true,
                                assetBundle);

                BaditSkintailMasterModification = new Modification(
                                "tailMaster.prefab",
                                "stomach",
                                "Bandit2Body",
                                "WELREVAN_SKIN_BADITSKIN_NAME",
                                116,
                                true,
                                assetBundle);

                BaditSkinhairRootModification = new Modification(
                                "hairRoot.prefab",
                                "head",
                                "Bandit2Body",
                                "WELREVAN_SKIN_BADITSKIN_NAME",
                                24,
                                true,
                                assetBundle);
            }

            private void InitializeDynamicBones()
            {
                // The first argument names the bone inside the prefab that gets physics. The
                // colliders sit on the pelvis and both thighs, with the thigh offsets mirrored on
                // x.
                BaditSkinskirtMasterModification.dynamicBoneData = new DynamicBoneData(
                                "skirtMaster",
                                0.205f,
                                null,
                                0.11100f,
                                null,
                                0.42000f,
                                null,
                                0.742f,
                                null,
                                0.05000f,
                                null,
                                0.0000f,
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new List<DynamicBoneColliderData>()
                                {
                                    new DynamicBoneColliderData("pelvis",
                                        DynamicBoneCollider.Direction.Y,
                                        new Vector3(0, 0.09000f, -0.1000f), 
                                        DynamicBoneCollider.Bound.Outside,
                                        0.1900f,
                                        0f),
                                    
                                    new DynamicBoneColliderData("thigh.l",
                                        DynamicBoneCollider.Direction.Y,
                                        new Vector3(0.0600f, 0.17000f, 0.0700f),
                                        DynamicBoneCollider.Bound.Outside,
                                        0.1700f,
                                        0.58000f),
                                    
                                    new DynamicBoneColliderData("thigh.r",
                                        DynamicBoneCollider.Direction.Y,
                                        new Vector3(-0.0600f, 0.17000f, 0.0600f),
                                        DynamicBoneCollider.Bound.Outside,
                                        0.1700f,
                                        0.58000f),
                                },
                                new List<string>(),
                                DynamicBone.FreezeAxis.None);

                // The tail gets bone physics with no colliders.
                BaditSkintailMasterModification.dynamicBoneData = new DynamicBoneData(
                                "tailMaster",
                                0.465f,
                                null,
                                0.1f,
                                null,
                                0.293f,
                                null,
                                0f,
                                null,
                                0f,
                                null,
                                0f,
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new List<DynamicBoneColliderData>(),
                                new List<string>(),
                                DynamicBone.FreezeAxis.None);

                // The hair collides with both clavicles, each using the same local offset.
                BaditSkinhairRootModification.dynamicBoneData = new DynamicBoneData(
                                "hairRoot",
                                0.394f,
                                null,
                                0.1f,
                                null,
                                0.257f,
                                null,
                                0f,
                                null,
                                0.05000f,
                                null,
                                0.0000f,
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new Vector3(0, 0, 0),
                                new List<DynamicBoneColliderData>()
                                {
                                    new DynamicBoneColliderData("clavicle.l",
                                        DynamicBoneCollider.Direction.Y,
                                        new Vector3(0, 0.11000f, 0.0600f),
                                        DynamicBoneCollider.Bound.Outside,
                                        0.1400f,
                                        0.49000f),
                                    
                                    new DynamicBoneColliderData("clavicle.r",
                                        DynamicBoneCollider.Direction.Y,
                                        new Vector3(0, 0.11000f, 0.0600f),
                                        DynamicBoneCollider.Bound.Outside,
                                        0.1400f,
                                        0.49000f)
                                },
                                new List<string>(),
                                DynamicBone.FreezeAxis.None);
            }

            /// <summary>
            /// Registers each modification under the skin's name token and the same number given to
            /// its constructor.
            /// </summary>
            private void AddModificationsToList()
            {
                BaditPlugin._DynamicSkinManager.AddModification("WELREVAN_SKIN_BADITSKIN_NAME", 67, BaditSkinskirtMasterModification);
                BaditPlugin._DynamicSkinManager.AddModification("WELREVAN_SKIN_BADITSKIN_NAME", 116, BaditSkintailMasterModification);
                BaditPlugin._DynamicSkinManager.AddModification("WELREVAN_SKIN_BADITSKIN_NAME", 24, BaditSkinhairRootModification);
            }

            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                // Gives the manager the created SkinDef.
                BaditPlugin._DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// Payload of the skin-added event: the created SkinDef and the body prefab it was added
        /// to.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Marks a failure while setting one SkinDef field, so the catch in
        /// AddBandit2BodyBaditSkinSkin can log which field failed apart from other errors.
        /// </summary>
        class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
