// The start: plays the host's part (the game and the mod loader) that runs the plugin, then prints the
// Captain's skins as the game would show them.
using System;
using System.Collections.Generic;
using CaptainUnderglowDrip;
using RoR2;
using UnityEngine;

public static class Host
{
    public const string ShaderName = "Hopoo Games/Deferred/Standard";

    public static readonly string[] CaptainRenderers = {
        "Captain", "CaptainChestArmor", "CaptainCoat", "CaptainGunArm", "CaptainHat", "CaptainHead", "CaptainUndercoat"
    };

    // The game's CaptainBody prefab: a ModelLocator pointing at a model with a skin controller and the
    // renderers named.
    public static GameObject BuildCaptainBody(IEnumerable<string> rendererNames)
    {
        GameObject body = new GameObject("CaptainBody");
        GameObject model = new GameObject("mdlCaptain");
        model.transform.SetParent(body.transform);
        model.AddComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        foreach (string rendererName in rendererNames) {
            GameObject part = new GameObject(rendererName);
            part.AddComponent<Renderer>();
            part.transform.SetParent(model.transform);
        }
        return body;
    }

    // The game loads its shader and catalogs the bodies, the mod loader wakes the plugin, then the game
    // makes the body catalog available and loads its language.
    public static Language Run(params GameObject[] bodies)
    {
        new Shader(ShaderName);
        BodyCatalog.availability = new ResourceAvailability();
        BodyCatalog.SetBodyPrefabs(bodies);
        new GameObject("BepInEx_Manager").AddComponent<CaptainUnderglowDripPlugin>();
        BodyCatalog.availability.MakeAvailable();
        Language language = new Language();
        language.LoadStrings();
        return language;
    }

    public static void Main()
    {
        GameObject captainBody = BuildCaptainBody(CaptainRenderers);
        Language language = Run(captainBody);
        foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(captainBody)]) {
            Console.WriteLine($"{skin.name} (\"{language.GetLocalizedStringByToken(skin.nameToken)}\"), icon {skin.icon?.name}");
            foreach (CharacterModel.RendererInfo info in skin.rendererInfos)
                Console.WriteLine($"  {info.renderer.name}: {info.defaultMaterial?.name} ({info.defaultMaterial?.shader?.name})");
        }
    }
}
