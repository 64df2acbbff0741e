/*
 * Attaches extra prefabs, each with a DynamicBone set up from stored data, to a character model
 * whenever a registered skin is applied, and takes them off on the next Apply to that model. The
 * data classes hold settings by bone name; a Modification pairs a prefab loaded from an asset
 * bundle with the bone it hangs on. DynamicSkinManager keeps modifications per name token in index
 * order plus a set of added SkinDefs, and SkinDefApply wraps SkinDef.Apply: the skin first, then
 * earlier attachments destroyed, then matching modifications attached. Modifications, skins and
 * InstanceLogger must be set up before the skin is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// Where and how to put one collider on a model bone; Attach copies each field onto a new
    /// DynamicBoneCollider.
    /// </summary>
    public class DynamicBoneColliderData
    {
        public string boneName;
        public DynamicBoneCollider.Direction direction;
        public Vector3 center;
        public DynamicBoneCollider.Bound bound;
        public float radius;
        public float height;

        public DynamicBoneColliderData(string boneName, DynamicBoneCollider.Direction direction, Vector3 center,
            DynamicBoneCollider.Bound bound, float radius, float height)
        {
            this.boneName = boneName;
            this.direction = direction;
            this.center = center;
            this.bound = bound;
            this.radius = radius;
            this.height = height;
        }
    }

    /// <summary>
    /// The settings of a DynamicBone, in the order of its fields. The bones are named: the root and the exclusions in
    /// the modification's prefab, the colliders' bones in the model.
    /// </summary>
    public class DynamicBoneData
    {
        public string rootBoneName;
        public float damping;
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 gravity;
        public Vector3 force;
        /// <summary>
        /// Each entry adds a new collider on the model, not on the prefab; one whose bone is
        /// missing is left out with a warning.
        /// </summary>
        public List<DynamicBoneColliderData> colliders;
        /// <summary>
        /// Names not found in the attached copy are dropped without a warning.
        /// </summary>
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string rootBoneName, float damping, AnimationCurve dampingDistrib, float elasticity,
            AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert,
            AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset,
            Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions,
            DynamicBone.FreezeAxis freezeAxis)
        {
            this.rootBoneName = rootBoneName;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    /// <summary>
    /// A prefab from the skin's bundle that is attached under a bone of the model while the skin is applied. The body,
    /// token and index name where it belongs; the manager keeps it under the token and index it is added with.
    /// </summary>
    public class Modification
    {
        public GameObject prefab;

        public string parentBoneName;

        /// <summary>
        /// Attach reads this without a null check and the constructor does not fill it, so it has
        /// to be assigned before the skin is applied.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabPath, string parentBoneName, string bodyName, string skinNameToken, int index,
            bool affectsBaseModel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            this.parentBoneName = parentBoneName;
        }
    }

    public class DynamicSkinManager
    {
        /// <summary>
        /// Per skin name token, the modifications keyed by index; SortedList gives Values in
        /// ascending index, so adding index 2 and then 0 still attaches 0 first.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modifications =
            new Dictionary<string, SortedList<int, Modification>>();

        /// <summary>
        /// Only SkinDefs added here get modifications, even when another SkinDef has the same name
        /// token.
        /// </summary>
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();

        // What each model has had attached, so that the next Apply on it takes it off again.
        private readonly Dictionary<GameObject, List<Object>> attached = new Dictionary<GameObject, List<Object>>();

        /// <summary>
        /// Used for the missing-bone warning, which calls it without a check.
        /// </summary>
        public ManualLogSource InstanceLogger { get; set; }

        public void AddModification(string skinNameToken, int index, Modification modification)
        {
            if (!modifications.TryGetValue(skinNameToken, out SortedList<int, Modification> skinModifications))
                modifications[skinNameToken] = skinModifications = new SortedList<int, Modification>();
            // A second modification at the same token and index replaces the first.
            skinModifications[index] = modification;
        }

        public void AddSkinDef(SkinDef skinDef) => skinDefs.Add(skinDef);

        /// <summary>
        /// The hook on every SkinDef.Apply: after the skin itself, takes off what an earlier Apply attached to the
        /// model, then attaches the modifications of a known skin.
        /// </summary>
        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The original Apply runs first, so the skin's own activations and materials are in
            // place before anything is attached.
            orig(self, modelObject);

            // Cleanup happens on every Apply, also for skins without modifications, so switching a
            // model to another skin removes what the last one attached.
            if (attached.TryGetValue(modelObject, out List<Object> previous))
            {
                previous.ForEach(Object.Destroy);
                // Removing the entry keeps the same objects from being destroyed again on a later
                // Apply.
                attached.Remove(modelObject);
            }

            // Both are needed: the SkinDef must have been added, and its token must have
            // modifications.
            if (!skinDefs.Contains(self) || !modifications.TryGetValue(self.nameToken, out SortedList<int, Modification> skinModifications))
                return;

            var added = new List<Object>();
            // The list is stored before attaching, so if an Attach throws, whatever was already
            // added to it is still taken off on the next Apply.
            attached[modelObject] = added;
            foreach (Modification modification in skinModifications.Values)
                Attach(modification, self, modelObject, added);
        }

        private void Attach(Modification modification, SkinDef skin, GameObject modelObject, List<Object> added)
        {
            Transform parent = FindModelBone(modelObject, modification.parentBoneName, skin);
            // A missing parent bone leaves out the whole modification, colliders included.
            if (!parent)
                return;

            GameObject instance = Object.Instantiate(modification.prefab, parent);
            // Named as the prefab, so that its root bone is found by the name the data gives.
            instance.name = modification.prefab.name;
            // Only the copy is tracked, not its DynamicBone; destroying the GameObject also ends
            // the components on it.
            added.Add(instance);

            DynamicBoneData data = modification.dynamicBoneData;
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            dynamicBone.m_Root = FindBone(instance, data.rootBoneName);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_FreezeAxis = data.freezeAxis;
            // Where(bone => bone) uses Object's bool conversion to drop names that FindBone did
            // not find.
            dynamicBone.m_Exclusions = data.exclusions.Select(boneName => FindBone(instance, boneName)).Where(bone => bone).ToList();
            dynamicBone.m_Colliders = new List<DynamicBoneCollider>();

            foreach (DynamicBoneColliderData colliderData in data.colliders)
            {
                // Collider bones are searched in the whole model, which by now also holds the
                // copies attached earlier in this Apply.
                Transform bone = FindModelBone(modelObject, colliderData.boneName, skin);
                if (!bone)
                    continue;

                // A new collider is added even when the bone already has one, for example from
                // another modification on the same bone.
                DynamicBoneCollider collider = bone.gameObject.AddComponent<DynamicBoneCollider>();
                collider.m_Direction = colliderData.direction;
                collider.m_Center = colliderData.center;
                collider.m_Bound = colliderData.bound;
                collider.m_Radius = colliderData.radius;
                collider.m_Height = colliderData.height;
                dynamicBone.m_Colliders.Add(collider);
                // The collider lives on a model bone, which outlives the copy, so it is tracked by
                // itself; without this, every Apply would leave one more collider on the bone.
                added.Add(collider);
            }
        }

        private Transform FindModelBone(GameObject modelObject, string boneName, SkinDef skin)
        {
            Transform bone = FindBone(modelObject, boneName);
            if (!bone)
                InstanceLogger.LogWarning("Bone \"" + boneName + "\" is missing from \"" + modelObject.name +
                    "\", so the \"" + skin.name + "\" skin leaves out what hangs on it");
            return bone;
        }

        /// <summary>
        /// Depth-first from root, root itself first and inactive objects included; the first match
        /// wins and null means none.
        /// </summary>
        private static Transform FindBone(GameObject root, string boneName) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == boneName);
    }
}
