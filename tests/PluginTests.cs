/*
 * Each test builds a Captain body, hands it to Host.Run and checks what the plugin leaves behind:
 * skins, materials, shader, language strings and log output. Every Run loads the shader again,
 * makes a new catalog availability, registers the given bodies and wakes a new plugin component,
 * so each test starts from its own catalog.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The plugin and the stand-in game keep static state, so these tests run one after another in one class.
public class PluginTests
{
    /// <summary>
    /// Follows the ModelLocator to the model's skin controller; a body missing either one throws
    /// here.
    /// </summary>
    private static ModelSkinController Controller(GameObject body) =>
        body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();

    [Fact]
    public void AddsBothSkinsToCaptainBody()
    {
        GameObject body = Host.BuildCaptainBody(Host.CaptainRenderers);
        Host.Run(body);

        SkinDef[] skins = Controller(body).skins;
        // The catalog row and the controller must hold the very same array, not two copies.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        Assert.Equal(new[] { "Underglow", "Underglow_NoDecal" }, skins.Select(skin => skin.name));
        Assert.Equal(new[] { "UnderglowIcon", "Underglow_NoDecalIcon" }, skins.Select(skin => skin.icon.name));
        Renderer[] renderers = body.GetComponentsInChildren<Renderer>(true);
        foreach (SkinDef skin in skins) {
            Assert.Equal(Host.CaptainRenderers, skin.rendererInfos.Select(info => info.renderer.name));
            Assert.All(skin.rendererInfos, info => Assert.Contains(info.renderer, renderers));
            string[] materials = Host.CaptainRenderers.Select(name => "mat" + name).ToArray();
            // Index 2 is CaptainCoat, the only renderer whose material differs in the no-decal
            // skin.
            if (skin.name == "Underglow_NoDecal") materials[2] = "matCaptainCoat_NoDecal";
            Assert.Equal(materials, skin.rendererInfos.Select(info => info.defaultMaterial.name));
        }
    }

    [Fact]
    public void SkinMaterialsHaveTheGameShader()
    {
        GameObject body = Host.BuildCaptainBody(Host.CaptainRenderers);
        Host.Run(body);

        Shader shader = Shader.Find(Host.ShaderName);
        Assert.NotNull(shader);
        Assert.All(Controller(body).skins.SelectMany(skin => skin.rendererInfos), info => Assert.Same(shader, info.defaultMaterial.shader));
    }

    [Fact]
    public void SkinNamesSurviveEveryLoadStrings()
    {
        Language language = Host.Run(Host.BuildCaptainBody(Host.CaptainRenderers));

        // The first pass reads the strings after Run's own LoadStrings; the second reads them
        // after another LoadStrings, which clears the table, so the tokens must be set again after
        // each reload or the token itself would come back.
        for (int load = 0; load < 2; load++) {
            Assert.Equal("Underglow", language.GetLocalizedStringByToken("PELVATOR_SKIN_UNDERGLOW_NAME"));
            Assert.Equal("Underglow OG (No Decal)", language.GetLocalizedStringByToken("PELVATOR_SKIN_UNDERGLOW_NODECAL_NAME"));
            language.LoadStrings();
        }
    }

    [Fact]
    public void MissingCaptainPartsSkipTheSkinsWithAWarning()
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // The plugin's logger writes to the console, so the log is captured here and the real
        // console is put back in finally.
        Console.SetOut(log);
        try {
            // A model without its CaptainHat renderer keeps the skins it had.
            GameObject body = Host.BuildCaptainBody(Host.CaptainRenderers.Where(name => name != "CaptainHat"));
            // A marker array, so that Assert.Same can show the controller's skins were left as
            // they were.
            SkinDef[] before = { ScriptableObject.CreateInstance<SkinDef>() };
            Controller(body).skins = before;
            Host.Run(body);
            Assert.Same(before, Controller(body).skins);
            Assert.Contains("[Warning:CaptainUnderglowDrip] Failed to add \"Underglow\" skin to \"CaptainBody\"", log.ToString());
            Assert.Contains("[Warning:CaptainUnderglowDrip] Failed to add \"Underglow_NoDecal\" skin to \"CaptainBody\"", log.ToString());

            // No CaptainBody in the catalog at all.
            log.GetStringBuilder().Clear();
            // With no bodies, the catalog is empty, and the plugin is expected to log both a
            // warning and a NullReferenceException.
            Host.Run();
            Assert.Contains("Failed to add \"Underglow\" skin to \"CaptainBody\"", log.ToString());
            Assert.Contains("[Error  :CaptainUnderglowDrip] System.NullReferenceException", log.ToString());
        } finally {
            Console.SetOut(console);
        }
    }
}
