// The start: does the mod loader's (BepInEx's) and the game's part for the plug-in, with the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Linq;
using Badit;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

// The body is built first because Host.Start puts this very object into the body catalog before
// the plug-in is added.
GameObject body = Host.BuildBandit2Body();
Host.Start(body);

// LoadStrings replaces every string with a copy of this one-entry dictionary, so a string set with
// SetStringByToken before the call would be lost; the call comes after Host.Start, once the
// plug-in exists.
var language = new Language(new Dictionary<string, string> { ["BANDIT2_BODY_NAME"] = "Bandit" });
language.LoadStrings();

GameObject model = Host.Model(body);
SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
// Last is whichever skin follows the game's default; if the array held only skinBandit2Default,
// Last would give that default skin.
SkinDef badit = skins.Last();
Console.WriteLine("Bundle materials: " + string.Join(", ", badit.rendererInfos.Select(info => $"\"{info.defaultMaterial.name}\" with shader {info.defaultMaterial.shader.name}")));
Console.WriteLine("Skin name in the language: " + language.GetLocalizedStringByToken(badit.nameToken));
Console.WriteLine("Bandit2Body skins: " + string.Join(", ", skins.Select(skin => skin.name)) + $" ({badit.name} unlocked by {badit.unlockableDef.cachedName})");
// An activation with shouldActivate false switches its object off when the skin applies, so these
// are the hidden renderers.
Console.WriteLine("Renderers it hides: " + string.Join(", ", badit.gameObjectActivations.Where(activation => !activation.shouldActivate).Select(activation => activation.gameObject.name)));
Console.WriteLine("Renderers it gives materials: " + string.Join(", ", badit.rendererInfos.Select(info => $"{info.renderer.name} gets \"{info.defaultMaterial.name}\"")));
// The custom skin goes first and the default second, to show the bones after switching back. The
// default's arrays are all empty, so its own Apply changes nothing; any difference after it comes
// from code run around Apply.
foreach (SkinDef skin in new[] { badit, skins[0] })
{
    skin.Apply(model);
    Console.WriteLine($"After applying {skin.name}:");
    foreach (string boneName in Host.Bones)
        Console.WriteLine($"  {boneName}: {Describe(Host.Bone(model, boneName))}");
}

// Lists what hangs on one bone: every child is read as carrying a DynamicBone, then a collider on
// the bone itself is added if there is one.
static string Describe(Transform bone)
{
    var hanging = bone.Cast<Transform>().Select(child => child.gameObject.GetComponent<DynamicBone>()).Select(dynamicBone =>
        $"{dynamicBone.name} (DynamicBone from {dynamicBone.m_Root.name}: damping {dynamicBone.m_Damping}, elasticity {dynamicBone.m_Elasticity}, " +
        $"stiffness {dynamicBone.m_Stiffness}, inert {dynamicBone.m_Inert}, radius {dynamicBone.m_Radius}, {dynamicBone.m_Colliders.Count} colliders)");
    DynamicBoneCollider collider = bone.gameObject.GetComponent<DynamicBoneCollider>();
    // Object's bool conversion makes both a missing component and one marked destroyed count as
    // none.
    if (collider)
        hanging = hanging.Append($"collider {collider.m_Direction} {collider.m_Bound} at {collider.m_Center}, radius {collider.m_Radius}, height {collider.m_Height}");
    return hanging.Any() ? string.Join("; ", hanging) : "nothing";
}

public static class Host
{
    public static readonly string[] Bones = { "stomach", "head", "pelvis", "thigh.l", "thigh.r", "clavicle.l", "clavicle.r" };

    /// <summary>
    /// Bandit2Body as the game holds it: a ModelLocator whose model has a ModelSkinController with the default skin,
    /// seven renderers and the bones.
    /// </summary>
    public static GameObject BuildBandit2Body()
    {
        var body = new GameObject("Bandit2Body");
        var model = new GameObject("mdlBandit2");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        foreach (string name in Enumerable.Range(0, 7).Select(index => "renderer" + index).Concat(Bones))
            new GameObject(name).transform.SetParent(model.transform);
        // Take(7) picks the renderer objects only because they were parented first and children
        // enumerate in the order they were added.
        foreach (Transform child in model.transform.Cast<Transform>().Take(7))
            child.gameObject.AddComponent<Renderer>();
        // Made with new rather than ScriptableObject.CreateInstance, so the stub's Awake never
        // runs on this skin.
        model.AddComponent<ModelSkinController>().skins = new[]
        {
            new SkinDef
            {
                name = "skinBandit2Default",
                rootObject = model,
                baseSkins = new SkinDef[0],
                gameObjectActivations = new SkinDef.GameObjectActivation[0],
                rendererInfos = new CharacterModel.RendererInfo[0]
            }
        };
        return body;
    }

    /// <summary>
    /// First throws when no bone has the name; inactive objects are searched too.
    /// </summary>
    public static Transform Bone(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(bone => bone.name == name);

    public static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    /// <summary>
    /// As the game, the unlockable and the body catalog; as BepInEx, the plug-in, which starts on being added; as the
    /// game again, the catalog made available.
    /// </summary>
    public static void Start(GameObject bandit2Body)
    {
        // The unlockable and the catalog are filled before the plug-in is added, since adding it
        // starts it at once; MakeAvailable comes last and runs every callback queued with
        // CallWhenAvailable until then.
        ContentManager.unlockableDefs = new[] { new UnlockableDef { name = "BlackDress", cachedName = "BlackDress" } };
        BodyCatalog.SetBodyPrefabs(new[] { bandit2Body });
        new GameObject("BepInEx_Manager").AddComponent<BaditPlugin>();
        BodyCatalog.availability.MakeAvailable();
    }
}
