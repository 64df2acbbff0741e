/*
 * Tests a plug-in that adds a second skin to a Bandit2 body and its body catalog, started once in
 * the static constructor against a body built by Host. The tests check the bundle materials, the
 * loaded name string, the skin's activations, renderers and mesh, and the dynamic bones and
 * colliders that applying the skin attaches and that applying another skin takes off. They also
 * check that a body, component, renderer or bone that is missing gives warnings while the existing
 * skins stay. All console output goes into one shared writer, and each test reads only the text
 * added while its own action ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Badit;
using RoR2;
using UnityEngine;
using Xunit;
using static DynamicBoneCollider.Bound;
using static DynamicBoneCollider.Direction;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test for each job, then the error paths that they rest on. The plug-in and its hooks hold static state, so it is
/// started once, as the example starts it, and the tests run one at a time.
/// </summary>
public class BaditTests
{
    /// <summary>
    /// Every test shares this writer. Written measures its current length first, so text from
    /// startup or from earlier tests never shows up in a test's slice.
    /// </summary>
    private static readonly StringWriter Output = new StringWriter();

    private static readonly GameObject Body;

    private static readonly string StartOutput;

    private static readonly SkinDef[] CatalogSkins;

    static BaditTests()
    {
        // Console output must be redirected before Host.Start, so that startup warnings and errors
        // land in StartOutput, which BaditSkinIsAddedToBandit2Body checks for "[Error".
        Console.SetOut(Output);
        Body = Host.BuildBandit2Body();
        Host.Start(Body);
        StartOutput = Output.ToString();
        // This is captured before any test calls InitAgainst, which replaces the catalog's
        // prefabs. The skin test can then check with Assert.Same that the catalog holds the very
        // array the controller uses.
        CatalogSkins = BodyCatalog.skins[0];
    }

    /// <summary>
    /// Looked up again through Host on each access rather than kept in a field.
    /// </summary>
    private static GameObject Model => Host.Model(Body);

    private static SkinDef[] Skins => Model.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void BundleMaterialsCarryTheGameShader()
    {
        // The field is private and static, so it is read by reflection with a null target.
        var materials = (List<Material>)typeof(BaditPlugin).GetField("materialsWithRoRShader", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        Assert.Equal(new[] { "badit", "badit 1" }, materials.Select(material => material.name));
        Assert.All(materials, material => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name));
        // The added skin's renderer infos must use these same materials, in the same order.
        Assert.Equal(materials, Skins.Last().rendererInfos.Select(info => info.defaultMaterial));
    }

    [Fact]
    public void LoadedStringsNameTheSkin()
    {
        // The language starts with only the body token. LoadStrings must add the skin token and
        // leave "Bandit" as it was.
        var language = new Language(new Dictionary<string, string> { ["BANDIT2_BODY_NAME"] = "Bandit" });
        language.LoadStrings();

        Assert.Equal(("Badit", "Bandit"), (language.GetLocalizedStringByToken("WELREVAN_SKIN_BADITSKIN_NAME"), language.GetLocalizedStringByToken("BANDIT2_BODY_NAME")));
    }

    [Fact]
    public void BaditSkinIsAddedToBandit2Body()
    {
        // Inactive renderers are included, so the indices used below stay fixed whether or not an
        // activation has already hidden an object.
        Renderer[] renderers = Model.GetComponentsInChildren<Renderer>(true);
        SkinDef skin = Skins.Last();

        Assert.Equal(2, Skins.Length);
        Assert.Equal(("BaditSkin", "WELREVAN_SKIN_BADITSKIN_NAME", "BaditSkinIcon", "BlackDress", Model),
            (skin.name, skin.nameToken, skin.icon.name, skin.unlockableDef.cachedName, skin.rootObject));
        Assert.Equal(new[] { Skins[0] }, skin.baseSkins);
        // Renderers 0, 1, 3 and 6 are switched off. Renderers 2 and 4 get materials, and only
        // renderer 2 gets the "baddie" mesh.
        Assert.Equal(new[] { 0, 1, 3, 6 }.Select(index => (renderers[index].gameObject, false)),
            skin.gameObjectActivations.Select(activation => (activation.gameObject, activation.shouldActivate)));
        Assert.Equal(new[] { renderers[2], renderers[4] }, skin.rendererInfos.Select(info => info.renderer));
        Assert.Equal((renderers[2], "baddie"), (skin.meshReplacements.Single().renderer, skin.meshReplacements.Single().mesh.name));
        Assert.Same(Skins, CatalogSkins);
        Assert.DoesNotContain("[Error", StartOutput);
    }

    [Fact]
    public void BaditSkinAttachesDynamicBonesThatOtherSkinsTakeOff()
    {
        Skins[1].Apply(Model);
        // Applying the skin a second time must not attach the child objects again, or Hanging
        // would list their names twice.
        Skins[1].Apply(Model);

        Assert.Equal(new[] { "skirtMaster", "tailMaster", "hairRoot", "pelvis collider", "thigh.l collider", "thigh.r collider", "clavicle.l collider", "clavicle.r collider" }, Hanging(Model));
        // The tuple holds damping, elasticity, stiffness, inert, radius and the names of the
        // colliders, joined with spaces.
        Assert.Equal((0.205f, 0.111f, 0.42f, 0.742f, 0.05f, "pelvis thigh.l thigh.r"), Settings(Model, "skirtMaster"));
        Assert.Equal((0.465f, 0.1f, 0.293f, 0f, 0f, ""), Settings(Model, "tailMaster"));
        Assert.Equal((0.394f, 0.1f, 0.257f, 0f, 0.05f, "clavicle.l clavicle.r"), Settings(Model, "hairRoot"));
        Assert.Equal(new[]
            {
                ("pelvis", Y, Outside, new Vector3(0, 0.09f, -0.1f), 0.19f, 0f),
                ("thigh.l", Y, Outside, new Vector3(0.06f, 0.17f, 0.07f), 0.17f, 0.58f),
                ("thigh.r", Y, Outside, new Vector3(-0.06f, 0.17f, 0.06f), 0.17f, 0.58f),
                ("clavicle.l", Y, Outside, new Vector3(0, 0.11f, 0.06f), 0.14f, 0.49f),
                ("clavicle.r", Y, Outside, new Vector3(0, 0.11f, 0.06f), 0.14f, 0.49f)
            },
            Host.Bones.Select(name => Host.Bone(Model, name).gameObject.GetComponent<DynamicBoneCollider>()).Where(collider => collider)
                .Select(collider => (collider.name, collider.m_Direction, collider.m_Bound, collider.m_Center, collider.m_Radius, collider.m_Height)));

        // The base skin takes off everything the added skin attached.
        Skins[0].Apply(Model);

        Assert.Empty(Hanging(Model));
    }

    [Fact]
    public void OnlyASkinThatWasAddedGetsTheModifications()
    {
        Skins[1].Apply(Model);
        // This skin carries the same name token but is not in the controller's skin array. It gets
        // none of the additions, and applying it takes off what Skins[1] attached, as any other
        // skin would.
        new SkinDef
        {
            nameToken = Skins[1].nameToken,
            baseSkins = new SkinDef[0],
            gameObjectActivations = new SkinDef.GameObjectActivation[0],
            rendererInfos = new CharacterModel.RendererInfo[0]
        }.Apply(Model);

        Assert.Empty(Hanging(Model));
    }

    [Fact]
    public void BodiesThatCannotTakeTheSkinKeepTheirSkins()
    {
        // Each case runs the catalog init again against a catalog holding only that body, then
        // checks the warning it logs.
        Assert.Contains("[Warning:Badit] Failed to add \"BaditSkin\" skin because \"Bandit2Body\" doesn't exist", InitAgainst(new GameObject("CommandoBody")));

        GameObject noLocator = Host.BuildBandit2Body();
        GameObject.Destroy(noLocator.GetComponent<ModelLocator>());
        Assert.Contains("[Warning:Badit] Failed to add \"BaditSkin\" skin to \"Bandit2Body\" because it doesn't have \"ModelLocator\" component", InitAgainst(noLocator));

        GameObject noController = Host.BuildBandit2Body();
        GameObject.Destroy(Host.Model(noController).GetComponent<ModelSkinController>());
        Assert.Contains("[Warning:Badit] Failed to add \"BaditSkin\" skin to \"Bandit2Body\" because it doesn't have \"ModelSkinController\" component", InitAgainst(noController));

        GameObject fewRenderers = Host.BuildBandit2Body();
        // With the renderer at index 6 gone, the activation that uses index 6 goes out of range.
        // The plug-in logs the field and the exception, and the controller keeps its single skin.
        GameObject.Destroy(Host.Model(fewRenderers).GetComponentsInChildren<Renderer>(true)[6].gameObject);
        string output = InitAgainst(fewRenderers);
        Assert.Contains("[Warning:Badit] Field causing issue: Game Object Activations", output);
        Assert.Contains("[Error:Badit] System.IndexOutOfRangeException", output);
        Assert.Single(Host.Model(fewRenderers).GetComponent<ModelSkinController>().skins);
    }

    [Fact]
    public void AModelLackingBonesGetsTheRestAndAWarning()
    {
        // A fresh body is used, so the shared Model keeps all its bones.
        GameObject model = Host.Model(Host.BuildBandit2Body());
        GameObject.Destroy(Host.Bone(model, "head").gameObject);
        GameObject.Destroy(Host.Bone(model, "thigh.l").gameObject);

        string output = Written(() => Skins[1].Apply(model));

        Assert.Contains("[Warning:Badit] Bone \"head\" is missing from \"mdlBandit2\", so the \"BaditSkin\" skin leaves out what hangs on it", output);
        Assert.Contains("Bone \"thigh.l\" is missing", output);
        // With thigh.l gone, the skirt keeps only its pelvis and thigh.r colliders. With head
        // gone, hairRoot and both clavicle colliders are left out.
        Assert.Equal("pelvis thigh.r", Settings(model, "skirtMaster").Item6);
        Assert.Equal(new[] { "skirtMaster", "tailMaster", "pelvis collider", "thigh.r collider" }, Hanging(model));
    }

    // What hangs on the model's bones: the objects under them, then the colliders on them.
    private static IEnumerable<string> Hanging(GameObject model)
    {
        // Cast<Transform> walks only the model's direct children, so bones that are not direct
        // children of the model are not checked.
        Transform[] bones = model.transform.Cast<Transform>().Where(bone => Host.Bones.Contains(bone.name)).ToArray();
        return bones.SelectMany(bone => bone.Cast<Transform>().Select(child => child.name))
            .Concat(bones.Where(bone => bone.gameObject.GetComponent<DynamicBoneCollider>()).Select(bone => bone.name + " collider"));
    }

    private static (float, float, float, float, float, string) Settings(GameObject model, string name)
    {
        DynamicBone dynamicBone = Host.Bone(model, name).gameObject.GetComponent<DynamicBone>();
        // The bone that carries the component must also be its root.
        Assert.Same(Host.Bone(model, name), dynamicBone.m_Root);
        return (dynamicBone.m_Damping, dynamicBone.m_Elasticity, dynamicBone.m_Stiffness, dynamicBone.m_Inert, dynamicBone.m_Radius,
            string.Join(" ", dynamicBone.m_Colliders.Select(collider => collider.name)));
    }

    private static string Written(Action action)
    {
        // Taking the builder's length before the action lets Substring return only the text the
        // action wrote.
        int start = Output.GetStringBuilder().Length;
        action();
        return Output.ToString().Substring(start);
    }

    // Runs BodyCatalogInit again against a catalog of the given body alone.
    private static string InitAgainst(GameObject body) => Written(() =>
    {
        // This replaces the catalog's prefabs for later reads. CatalogSkins still holds the array
        // it captured at startup.
        BodyCatalog.SetBodyPrefabs(new[] { body });
        // BodyCatalogInit is private and static, so it is invoked by reflection with no target and
        // no arguments.
        typeof(BaditPlugin).GetMethod("BodyCatalogInit", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
    });
}
