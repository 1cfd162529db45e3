/*
 * Adds two extra Captain skins, built from an asset bundle embedded in the assembly. Awake loads
 * the bundle into a static field that every later step reads. It then hooks the language loader so
 * the two skin name tokens get set, and points the bundled materials at the game's shader. Skin
 * creation waits until the body catalog is available. BodyCatalogInit then blocks SkinDef.Awake
 * while both skins are built, and each skin is appended to the Captain model's skin controller and
 * to the catalog's skin array. The two builders differ only in name, token, icon and coat
 * material.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EnigmaticThunder;

namespace CaptainUnderglowDrip
{
    /// <summary>
    /// BepInEx finds and instantiates this component from the plugin metadata given here; Awake
    /// below is where all setup starts.
    /// </summary>
    [BepInPlugin("com.PELVATOR.CaptainUnderglowDrip", "CaptainUnderglowDrip", "1.1.0")]
    public class CaptainUnderglowDripPlugin : BaseUnityPlugin {
        /// <summary>
        /// Static so the static hook and catalog callbacks can reach the plugin's logger; assigned
        /// once, first thing in Awake.
        /// </summary>
        internal static CaptainUnderglowDripPlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null until Awake assigns Instance; it is only used from callbacks that are
        /// registered after that assignment.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        // Assets
        private static AssetBundle assetBundle;
        /// <summary>
        /// Filled once by ReplaceShaders with eight bundle materials after each has had its shader
        /// swapped.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Order matters: Instance is set before anything can log, and the bundle is loaded before
        /// ReplaceShaders and the catalog callback, because both read assetBundle.
        /// </summary>
        private void Awake() {
            Instance = this;

            // Load the asset bundle
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaptainUnderglowDrip.mavricaptainunderglowdrip")) {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Defers skin creation until the catalog is ready, since the builders rely on
            // FindBodyPrefab, FindBodyIndex and BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // I think hooking LoadStrings over SetStringByToken is needed since LoadStrings seems to reset the tokens.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), new Action<Action<Language>, Language>(LanguageLoadStrings));

            // Must come after the bundle load above, because every material is read from
            // assetBundle.
            ReplaceShaders();
        }

        /// <summary>
        /// Each entry loads one bundle material and assigns it the shader the game provides under
        /// that name. The coat has two entries, one with a decal and one without, matching the coat
        /// materials used by the two skins.
        /// </summary>
        private static void ReplaceShaders(){
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/Captain/matCaptain.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainChestArmor/matCaptainChestArmor.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainCoat/matCaptainCoat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainGunArm/matCaptainGunArm.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHat/matCaptainHat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHead/matCaptainHead.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainUndercoat/matCaptainUndercoat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainCoat/matCaptainCoat_NoDecal.mat", "Hopoo Games/Deferred/Standard"));
        }
        
        /// <summary>
        /// Looks the material up by its full bundle path, overwrites its shader with whatever
        /// Shader.Find returns for shaderName, and hands the same material back for the caller to
        /// keep.
        /// </summary>
        private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName){
            Material material = assetBundle.LoadAsset<Material>(materialPath);
            material.shader = Shader.Find(shaderName);
            return material;
        }

        // Tokens seems to be reset by game's LoadStrings so need to SetStringByToken here.
        private static void LanguageLoadStrings(Action<Language> orig, Language self) {
            // The original loader runs first, so the two tokens below are written after it and are
            // in place once this load finishes.
            orig(self);

            // These keys match the nameToken values assigned by the two skin builders.
            self.SetStringByToken("PELVATOR_SKIN_UNDERGLOW_NAME", "Underglow");
            self.SetStringByToken("PELVATOR_SKIN_UNDERGLOW_NODECAL_NAME", "Underglow OG (No Decal)");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake without calling orig, so the original Awake body is skipped
        /// entirely while this hook is installed.
        /// </summary>
        private static void Nothing(Action<RoR2.SkinDef> orig, RoR2.SkinDef self){}
        /// <summary>
        /// ScriptableObject.CreateInstance runs Awake on each new object. Hooking SkinDef.Awake
        /// here keeps the game's Awake from running on the new skins before the builders assign
        /// their fields, and the hook is removed once both are built.
        /// </summary>
        private static void BodyCatalogInit() {
            MethodInfo skinDefAwakeOriginal = typeof(RoR2.SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // The removal below passes a new delegate over the same static method. Delegates over
            // the same static method compare equal, so that call detaches this same hook.
            HookEndpointManager.Add(skinDefAwakeOriginal, new Action<Action<RoR2.SkinDef>, RoR2.SkinDef>(Nothing));

            // Each builder has its own try/catch, so a failure in the first still lets the second
            // run before the hook is removed.
            AddCaptainBodyUnderglowSkin();
            AddCaptainBodyUnderglow_NoDecalSkin();

            // Restore default skin def
            HookEndpointManager.Remove(skinDefAwakeOriginal, new Action<Action<RoR2.SkinDef>, RoR2.SkinDef>(Nothing));
        }

        /// <summary>
        /// Builds the "Underglow" skin. Any exception, such as a missing component or a renderer
        /// name that First cannot find, is caught and logged. If the failure happens before the
        /// resize, the controller's skins stay as they were.
        /// </summary>
        private static void AddCaptainBodyUnderglowSkin() {
            string bodyName = "CaptainBody";
            string newSkinName = "Underglow";

            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                // Each lookup here assumes the component exists; a missing one ends up as an
                // exception handled by the catch below.
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController controller = modelObject.GetComponent<ModelSkinController>();

                // Get Renderers and their names
                Renderer[] baseRenderInfos = modelObject.GetComponentsInChildren<Renderer>(true);    

                // Copy data
                SkinDef skin = ScriptableObject.CreateInstance<RoR2.SkinDef>();
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\CaptainUnderglowDrip\Icons\UnderglowIcon.png");
                skin.name = newSkinName;
                // Resolved through the string that LanguageLoadStrings sets for this key.
                skin.nameToken = "PELVATOR_SKIN_UNDERGLOW_NAME";
                skin.rootObject = modelObject;
                // List fields get empty arrays rather than null: no base skins, activations, or
                // mesh, minion or projectile replacements, so this skin changes only materials.
                skin.baseSkins = Array.Empty<RoR2.SkinDef>();
                skin.unlockableDef = null;
                skin.gameObjectActivations = Array.Empty<RoR2.SkinDef.GameObjectActivation>();
                // Seven entries each pair a child renderer, matched by exact object name with
                // inactive children included, with a bundle material. First throws if any name is
                // absent, which sends this skin into the catch.
                skin.rendererInfos = new CharacterModel.RendererInfo[] {
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/Captain/matCaptain.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "Captain")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainChestArmor/matCaptainChestArmor.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainChestArmor")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainCoat/matCaptainCoat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainCoat")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainGunArm/matCaptainGunArm.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainGunArm")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHat/matCaptainHat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainHat")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHead/matCaptainHead.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainHead")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainUndercoat/matCaptainUndercoat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainUndercoat")
                    }
                };
                skin.meshReplacements = Array.Empty<RoR2.SkinDef.MeshReplacement>();
                skin.minionSkinReplacements = Array.Empty<RoR2.SkinDef.MinionSkinReplacement>();
                skin.projectileGhostReplacements = Array.Empty<RoR2.SkinDef.ProjectileGhostReplacement>();
                
                // Apply changes
                Array.Resize(ref controller.skins, controller.skins.Length + 1);
                // Resize grows the array by one slot for the new skin. For example, with 2
                // existing skins the length becomes 3 and this skin sits at index 2; the second
                // builder then makes it 4 with its skin at index 3.
                controller.skins[controller.skins.Length - 1] = skin;
                // Resize creates a new array, so the catalog entry for this body index is set to
                // the array the controller now holds.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = controller.skins;

            } catch (Exception e) {
                // The warning names the skin and the body; the following error logs the exception
                // itself.
                InstanceLogger.LogWarning($"Failed to add \"{newSkinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        // Used a lot of hard coding because lazy.
        private static void AddCaptainBodyUnderglow_NoDecalSkin() {
            string bodyName = "CaptainBody";
            string newSkinName = "Underglow_NoDecal";

            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController controller = modelObject.GetComponent<ModelSkinController>();

                // Get Renderers and their names
                Renderer[] baseRenderInfos = modelObject.GetComponentsInChildren<Renderer>(true);

                // Copy data
                SkinDef skin = ScriptableObject.CreateInstance<RoR2.SkinDef>();
                // Uses its own icon, separate from the first skin's.
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\CaptainUnderglowDrip\Icons\Underglow_NoDecalIcon.png");
                skin.name = newSkinName;
                skin.nameToken = "PELVATOR_SKIN_UNDERGLOW_NODECAL_NAME";
                skin.rootObject = modelObject;
                skin.baseSkins = Array.Empty<RoR2.SkinDef>();
                skin.unlockableDef = null;
                skin.gameObjectActivations = Array.Empty<RoR2.SkinDef.GameObjectActivation>();
                // Same seven renderer entries as the first skin, except that CaptainCoat gets the
                // _NoDecal coat material.
                skin.rendererInfos = new CharacterModel.RendererInfo[] {
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/Captain/matCaptain.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "Captain")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainChestArmor/matCaptainChestArmor.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainChestArmor")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainCoat/matCaptainCoat_NoDecal.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainCoat")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainGunArm/matCaptainGunArm.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainGunArm")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHat/matCaptainHat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainHat")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainHead/matCaptainHead.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainHead")
                    },
                    new CharacterModel.RendererInfo{
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/CaptainUnderglowDrip/Underglow/CaptainUndercoat/matCaptainUndercoat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = baseRenderInfos.First(r => r.name == "CaptainUndercoat")
                    }
                };
                skin.meshReplacements = Array.Empty<RoR2.SkinDef.MeshReplacement>();
                skin.minionSkinReplacements = Array.Empty<RoR2.SkinDef.MinionSkinReplacement>();
                skin.projectileGhostReplacements = Array.Empty<RoR2.SkinDef.ProjectileGhostReplacement>();
                
                // Apply changes
                Array.Resize(ref controller.skins, controller.skins.Length + 1);
                controller.skins[controller.skins.Length - 1] = skin;
                // Replaces the catalog entry written by the first builder with the array that is
                // now one longer.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = controller.skins;

            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{newSkinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
    }
}
