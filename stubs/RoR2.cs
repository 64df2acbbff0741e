// Stand-in for the game, Risk of Rain 2: plain classes with the members that the plug-in, its dynamic skin manager and
// the example call, and BodyCatalog.SetBodyPrefabs for the example to fill the catalog. It runs none of the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private Action onAvailable;

        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins { get; private set; } = Array.Empty<SkinDef[]>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = new SkinDef[newBodyPrefabs.Length][];
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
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
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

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

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        private int bakedParts;

        // Like the game's, Awake bakes the skin from its fields (here it only counts them), and so throws on a skin
        // that is not filled in yet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => bakedParts = baseSkins.Length + rendererInfos.Length + gameObjectActivations.Length;

        // Applies the base skins, then the skin's own activations and materials, to the objects it names.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins)
                baseSkin.Apply(modelObject);
            foreach (GameObjectActivation activation in gameObjectActivations)
                activation.gameObject.SetActive(activation.shouldActivate);
            foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> ownStrings;

        private Dictionary<string, string> strings = new Dictionary<string, string>();

        // The strings that the game's language files would hold.
        public Language(Dictionary<string, string> ownStrings)
        {
            this.ownStrings = ownStrings;
        }

        // Resets the language to its own strings.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => strings = new Dictionary<string, string>(ownStrings);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        // As in the game, a token with no string reads as itself.
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string localizedString) ? localizedString : token;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}

// The game's dynamic bone components keep their public fields; they simulate nothing here (the physics is the engine's).
public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis
    {
        None,
        X,
        Y,
        Z
    }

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
    public List<DynamicBoneCollider> m_Colliders;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
}

public class DynamicBoneCollider : MonoBehaviour
{
    public enum Direction
    {
        X,
        Y,
        Z
    }

    public enum Bound
    {
        Outside,
        Inside
    }

    public Direction m_Direction;
    public Vector3 m_Center;
    public Bound m_Bound;
    public float m_Radius;
    public float m_Height;
}
