/*
 * Registers a custom artifact, a custom item tier and an item whose pickup model is built at
 * runtime from a JSON mesh file. It also keeps a shared list of playable monster forms taken from
 * the current stage's Director cards. Register creates the definitions, and FinishCatalog later
 * copies visuals and colors onto them once the catalogs hold indexes. MonsterPoolProvider fills
 * its static Forms list on the server, using SpecialBossRegistry and MonsterCompatibility as
 * filters, and Pick draws a weighted body from it. The HUD patches show Forms as enemy-panel icons
 * with tooltips, and MonsterPoolMessage copies the server's list to clients that are on the same
 * stage.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MonsterMetamorphosis
{
    /// <summary>
    /// Register must run before FinishCatalog, because FinishCatalog dereferences Tier and Essence
    /// without null checks.
    /// </summary>
    internal static class ModContent
    {
        /// <summary>
        /// Shared by pickup colors and tooltips. FinishCatalog derives the dark variant by halving
        /// RGB, giving (0.365, 0.235, 0.5).
        /// </summary>
        internal static readonly Color EssenceColor = new Color(0.73f, 0.47f, 1f);
        internal static ArtifactDef Artifact;
        internal static ItemDef Essence;
        internal static ItemTierDef Tier;

        /// <summary>
        /// Recomputed on every access from the executing assembly's location, so asset files must
        /// sit in an "Assets" folder beside the DLL.
        /// </summary>
        internal static string AssetDirectory => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");

        /// <summary>
        /// Order matters: language tokens first, then the artifact, then the tier, then the item,
        /// because the item refers to Tier. A rejected registration throws, so the failure shows up
        /// at load time.
        /// </summary>
        internal static void Register()
        {
            AddLanguage();
            Artifact = ScriptableObject.CreateInstance<ArtifactDef>();
            Artifact.cachedName = "MonsterMetamorphosis";
            Artifact.nameToken = "MM_ARTIFACT_NAME";
            Artifact.descriptionToken = "MM_ARTIFACT_DESCRIPTION";
            Artifact.unlockableDef = null;
            // Both icons come from the same PNG; the deselected one is darkened to 30% brightness
            // by LoadSprite.
            Artifact.smallIconSelectedSprite = LoadSprite("artifact icon.png", false);
            Artifact.smallIconDeselectedSprite = LoadSprite("artifact icon.png", true);
            if (!ContentAddition.AddArtifactDef(Artifact))
                throw new Exception("Artifact registration rejected");

            Tier = ScriptableObject.CreateInstance<ItemTierDef>();
            Tier.name = "MetamorphicEssenceTier";
            // The tier value is an integer cast rather than a named ItemTier member; FinishCatalog
            // logs it.
            Tier.tier = (ItemTier)1000;
            Tier.isDroppable = true;
            Tier.canScrap = false;
            Tier.canRestack = false;
            Tier.canRebirth = false;
            Tier.pickupRules = ItemTierDef.PickupRules.Default;
            // These lunar color indexes cover tier-level coloring; the essence pickup's own colors
            // are replaced in FinishCatalog.
            Tier.colorIndex = ColorCatalog.ColorIndex.LunarItem;
            Tier.darkColorIndex = ColorCatalog.ColorIndex.LunarItemDark;
            ContentAddition.AddItemTierDef(Tier);

            Essence = ScriptableObject.CreateInstance<ItemDef>();
            Essence.name = "UnstableEssence";
            Essence.nameToken = "MM_ESSENCE_NAME";
            Essence.pickupToken = "MM_ESSENCE_PICKUP";
            Essence.descriptionToken = "MM_ESSENCE_DESCRIPTION";
            Essence.loreToken = "MM_ESSENCE_LORE";
            // The tier is set by reflection on the private field, so the item points at this exact
            // ItemTierDef object. If that field is ever renamed, the lookup yields nothing and
            // this line fails during registration.
            AccessTools.Field(typeof(ItemDef), "_itemTierDef").SetValue(Essence, Tier);
            Essence.pickupIconSprite = LoadSprite("item_icon.png", false);
            // The model is built synchronously, so a missing or malformed mesh file throws out of
            // Register.
            Essence.pickupModelPrefab = ModelAssets.CreateModel();
            Essence.canRemove = true;
            Essence.tags = new[] { ItemTag.Utility, (ItemTag)4, (ItemTag)13, (ItemTag)15, ItemTag.CannotSteal, (ItemTag)44, (ItemTag)27 };
            // The empty display-rule array means the item gets no attached model on character
            // bodies.
            if (!ItemAPI.Add(new CustomItem(Essence, new ItemDisplayRule[0])))
                throw new Exception("Item registration rejected");
        }

        /// <summary>
        /// Needs initialized catalogs, because both the tier lookup and the pickup index depend on
        /// assigned indexes. It borrows the uncommon (Tier2) tier's highlight, droplet and
        /// background icon, then recolors the essence's PickupDef.
        /// </summary>
        internal static void FinishCatalog()
        {
            ItemTierDef green = ItemTierCatalog.GetItemTierDef(ItemTier.Tier2);
            // If the Tier2 definition is missing, the custom tier keeps no highlight, droplet or
            // background assets.
            if (green)
            {
                Tier.highlightPrefab = green.highlightPrefab;
                Tier.dropletDisplayPrefab = green.dropletDisplayPrefab;
                Tier.bgIconTexture = green.bgIconTexture;
            }
            // The result is checked for null before use, so an unresolved pickup simply skips the
            // recoloring.
            PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(Essence.itemIndex));
            if (pickup != null)
            {
                pickup.baseColor = EssenceColor;
                pickup.darkColor = new Color(EssenceColor.r * 0.5f, EssenceColor.g * 0.5f, EssenceColor.b * 0.5f, EssenceColor.a);
                // This reads the droplet copied above, so it must come after that block; if Tier2
                // was missing it stays null.
                pickup.dropletDisplayPrefab = Tier.dropletDisplayPrefab;
            }
            Plugin.Log.LogInfo($"Content ready: artifact={Artifact.artifactIndex}, essence={Essence.itemIndex}, custom tier={Tier.tier}");
        }

        /// <summary>
        /// Starts from a 2x2 placeholder that LoadImage resizes to the PNG's real size. It throws
        /// if the file is missing or cannot be decoded. With dim set, RGB is multiplied by 0.30 and
        /// alpha is kept, so (1, 0.5, 0.2) becomes (0.3, 0.15, 0.06).
        /// </summary>
        private static Sprite LoadSprite(string name, bool dim)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(AssetDirectory, name))))
                throw new Exception("Invalid PNG: " + name);
            if (dim)
            {
                Color[] pixels = texture.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color(pixels[i].r * 0.30f, pixels[i].g * 0.30f, pixels[i].b * 0.30f, pixels[i].a);
                texture.SetPixels(pixels);
                // Apply uploads the edited pixels; without it the sprite would render the undimmed
                // image.
                texture.Apply();
            }
            // Clamping stops opposite edges bleeding into each other when the sprite is sampled at
            // its borders.
            texture.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture and has a centered pivot.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        private static void AddLanguage()
        {
            TextSettings.RegisterLanguage();
        }
    }

    /// <summary>
    /// Mirrors the JSON layout for JsonUtility, which needs [Serializable] and public fields whose
    /// names match the JSON keys.
    /// </summary>
    [Serializable]
    internal class MeshDocument
    {
        public MeshPart[] meshes;
    }

    [Serializable]
    internal class MeshPart
    {
        public string name;
        /// <summary>
        /// Flat arrays: vertices hold xyz triples; position, rotation (degrees) and scale use their
        /// first three entries; color uses the first three as RGB.
        /// </summary>
        public float[] vertices, position, rotation, scale, color;
        /// <summary>
        /// Indexes into the vertex triples, three per face.
        /// </summary>
        public int[] triangles;
    }

    internal static class ModelAssets
    {
        /// <summary>
        /// Bakes each part's transform into its vertices and gives each part its own material. The
        /// whole model is then normalized so its largest extent is 1.6 units, centered on the root,
        /// and turned -90 degrees about Y.
        /// </summary>
        internal static GameObject CreateModel()
        {
            MeshDocument document = JsonUtility.FromJson<MeshDocument>(File.ReadAllText(Path.Combine(ModContent.AssetDirectory, "item.mesh.json")));
            var root = new GameObject("UnstableEssencePickupModel");
            // The root stays inactive while it is built, and DontDestroyOnLoad keeps it alive as a
            // template across scene loads.
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            Shader shader = Shader.Find("Hopoo Games/Deferred/Standard");
            foreach (MeshPart part in document.meshes)
            {
                var child = new GameObject(part.name);
                child.transform.SetParent(model.transform, false);
                var vertices = new Vector3[part.vertices.Length / 3];
                // Rightmost factors apply first, so rotation happens about X, then Y, then Z.
                Quaternion rotation = Quaternion.AngleAxis(part.rotation[2], Vector3.forward) * Quaternion.AngleAxis(part.rotation[1], Vector3.up) * Quaternion.AngleAxis(part.rotation[0], Vector3.right);
                Matrix4x4 matrix = Matrix4x4.TRS(V(part.position), rotation, V(part.scale));
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = matrix.MultiplyPoint3x4(new Vector3(part.vertices[i * 3], part.vertices[i * 3 + 1], part.vertices[i * 3 + 2]));
                    // Negating X mirrors every vertex after the part transform.
                    vertices[i] = new Vector3(-v.x, v.y, v.z);
                }
                // Cloned so the winding swap below does not change the parsed document's arrays.
                var triangles = (int[])part.triangles.Clone();
                // A negative scale product means the transform mirrors the part, so each face
                // swaps its second and third indices. For example, scale (-1,1,1) turns (0,1,2)
                // into (0,2,1).
                if (part.scale[0] * part.scale[1] * part.scale[2] < 0f)
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        int swap = triangles[i + 1];
                        triangles[i + 1] = triangles[i + 2];
                        triangles[i + 2] = swap;
                    }
                var mesh = new Mesh { name = part.name, vertices = vertices, triangles = triangles };
                // Normals follow the final positions and winding; bounds are recalculated so the
                // renderer bounds read below are correct.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                var material = new Material(shader);
                // Alpha is forced to 1, and the RGB from the file is converted with .gamma before
                // use.
                material.color = new Color(part.color[0], part.color[1], part.color[2], 1f).gamma;
                // A white texture lets the material color show through unchanged.
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                renderer.sharedMaterial = material;
            }
            // Inactive renderers report empty bounds, so the root is activated before they are read.
            root.SetActive(true);
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            // Indexing element zero means the document must contain at least one mesh part.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers)
                bounds.Encapsulate(r.bounds);
            float size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // The largest bounds axis is scaled to 1.6; sizes (0.5, 2, 1) give scale 0.8. The
            // 0.001 floor avoids dividing by zero for flat or empty bounds.
            float scale = 1.6f / Mathf.Max(size, 0.001f);
            model.transform.localScale = Vector3.one * scale;
            // The scaled center offset places the model's center at the root origin.
            model.transform.localPosition = -bounds.center * scale;
            Quaternion turn = Quaternion.Euler(0f, -90f, 0f);
            model.transform.localRotation = turn;
            // The offset is rotated by the same turn so the model stays centered after turning.
            model.transform.localPosition = turn * model.transform.localPosition;
            root.AddComponent<ModelPanelParameters>().focusPointTransform = model.transform;
            // The template is parked far below any play space so it is never visible in the world.
            root.transform.position = new Vector3(0f, -100000f, 0f);
            Plugin.Log.LogInfo($"Loaded original FBX geometry: {document.meshes.Length} material groups; bounds={bounds.size}");
            return root;
        }

        /// <summary>
        /// Reads only the first three entries; a shorter array throws.
        /// </summary>
        private static Vector3 V(float[] v) => new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>
    /// Pairs a body prefab with the total Director weight of every card that spawns it.
    /// </summary>
    internal sealed class MonsterForm
    {
        internal GameObject Prefab;
        internal float Weight;
        /// <summary>
        /// Resolved on every access rather than stored.
        /// </summary>
        internal string Name => Util.GetBestBodyName(Prefab);
    }

    internal static class MonsterPoolProvider
    {
        /// <summary>
        /// Incremented on every rebuild, clear and client update so observers can detect changes;
        /// it is never reset.
        /// </summary>
        internal static int Revision = 0;
        internal static readonly List<MonsterForm> Forms = new List<MonsterForm>();
        /// <summary>
        /// Holds the stageClearCount value at which the pool was marked ready, or -1. Broadcast
        /// sends only while this equals the current count.
        /// </summary>
        internal static int ReadyStage = -1;
        /// <summary>
        /// Used to log and export the pool only when its text changes.
        /// </summary>
        private static string lastDescription;
        internal static void Clear()
        {
            Forms.Clear();
            Revision++;
            lastDescription = null;
            ReadyStage = -1;
        }

        internal static void MarkReady()
        {
            // Uses -1 when no run exists, so Broadcast stays blocked.
            ReadyStage = Run.instance ? Run.instance.stageClearCount : -1;
            Refresh();
        }

        /// <summary>
        /// Only the server rebuilds. Forms is cleared before the stage checks, so a missing stage
        /// or selection leaves it empty. Cards are skipped if they are null, non-positive,
        /// unavailable, not character spawns, without a master or body, a story boss, or
        /// unsupported. Duplicate bodies merge, so weights 1 and 2 give one form of weight 3.
        /// </summary>
        internal static void Refresh()
        {
            // Clients leave Forms alone here; their copy comes only from MonsterPoolMessage.
            if (!NetworkServer.active) return;
            Forms.Clear();
            Revision++;
            ClassicStageInfo stage = ClassicStageInfo.instance;
            if (!stage || stage.monsterSelection is null || !Run.instance) return;
            var selection = stage.monsterSelection;
            for (int i = 0; i < selection.Count; i++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo choice = selection.GetChoice(i);
                DirectorCard card = choice.value;
                if (card is null || choice.weight <= 0f || !card.IsAvailable()) continue;
                if (!(card.GetSpawnCard() is CharacterSpawnCard spawn) || !spawn.prefab) continue;
                CharacterMaster master = spawn.prefab.GetComponent<CharacterMaster>();
                if (!master || !master.bodyPrefab || SpecialBossRegistry.IsStoryBoss(master.bodyPrefab.name)) continue;
                if (!MonsterCompatibility.IsSupported(master.bodyPrefab, out string reason))
                {
                    MonsterCompatibility.ReportExclusion(master.bodyPrefab.name, reason);
                    continue;
                }
                MonsterForm existing = Forms.Find(f => f.Prefab == master.bodyPrefab);
                if (existing is null) Forms.Add(new MonsterForm { Prefab = master.bodyPrefab, Weight = choice.weight });
                else existing.Weight += choice.weight;
            }
            string description = Describe();
            if (description != lastDescription)
            {
                Plugin.Log.LogInfo(description);
                lastDescription = description;
                // The export runs together with the log, only when the description changed.
                PoolCatalogExport.RecordLive();
            }
        }

        /// <summary>
        /// Refreshes, then makes a weighted draw with the run RNG. It returns null on clients, with
        /// no run, or with an empty pool. With weights 3 and 1, the first body wins about 75% of
        /// the time.
        /// </summary>
        internal static GameObject Pick()
        {
            if (!Run.instance || !NetworkServer.active) return null;
            Refresh();
            if (Forms.Count == 0)
            {
                Plugin.Log.LogWarning("No eligible Director cards; current form and essence are retained.");
                return null;
            }
            var selection = new WeightedSelection<GameObject>(8);
            foreach (MonsterForm form in Forms)
                selection.AddChoice(form.Prefab, form.Weight);
            return selection.Evaluate(Run.instance.runRNG.nextNormalizedFloat);
        }

        internal static string Describe()
        {
            // Weights print with up to three decimals, for example "GolemBody [1.5]".
            return "Director forms: " + (Forms.Count == 0 ? "(empty)" : string.Join(", ", Forms.Select(f => $"{f.Prefab.name} [{f.Weight:0.###}]").ToArray()));
        }
    }

    internal static class SpecialBossRegistry
    {
        /// <summary>
        /// Maps base scene names to candidate boss bodies in order of preference.
        /// </summary>
        private static readonly Dictionary<string, string[]> Registry = new Dictionary<string, string[]>
        {
            { "moon2", new[]{"BrotherBody"} },
            { "moon", new[]{"BrotherBody"} },
            { "voidraid", new[]{"MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyBase"} },
            { "meridian", new[]{"FalseSonBossBody"} },
            { "goldshores", new[]{"TitanGoldBody"} }
        };

        /// <summary>
        /// Matches on name patterns alone, separately from the registry, and also covers the
        /// ScavLunar prefix that the registry does not list.
        /// </summary>
        internal static bool IsStoryBoss(string name)
        {
            return name.StartsWith("Brother") || name.Contains("VoidRaidCrab") ||
                name.StartsWith("FalseSonBoss") || name == "TitanGoldBody" || name.StartsWith("ScavLunar");
        }

        /// <summary>
        /// Acts only on scenes with a registry entry, and a roll against BossChance is taken first.
        /// It then returns the first candidate that exists, passes compatibility and has its
        /// expansion enabled or waived.
        /// </summary>
        internal static GameObject TryPick()
        {
            if (!Run.instance || !SceneInfo.instance || !SceneInfo.instance.sceneDef)
                return null;
            if (!Registry.TryGetValue(SceneInfo.instance.sceneDef.baseSceneName, out string[] names)) return null;
            // A roll at or above the chance skips the boss: with 0.25, a roll of 0.4 returns null,
            // and a chance of 0 never picks one.
            if (Run.instance.runRNG.nextNormalizedFloat >= Plugin.BossChance.Value) return null;
            foreach (string name in names)
            {
                GameObject body = BodyCatalog.FindBodyPrefab(name);
                if (!body || !MonsterCompatibility.IsSupported(body, out string ignored)) continue;
                RoR2.ExpansionManagement.ExpansionRequirementComponent requirement = body.GetComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();
                if (requirement && !Run.instance.IsExpansionEnabledOrWaived(requirement.requiredExpansion)) continue;
                return body;
            }
            // Returning null here is the same result as a failed roll.
            Plugin.Log.LogWarning("Boss roll selected but no controllable enabled boss body on this stage. Using normal Director pool.");
            return null;
        }
    }

    internal static class MonsterCompatibility
    {
        /// <summary>
        /// Remembers names already logged so each exclusion is reported once per process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Checks run in order and the first failure sets the reason. At least one GenericSkill
        /// with a non-empty skill family is required.
        /// </summary>
        internal static bool IsSupported(GameObject prefab, out string reason)
        {
            reason = null;
            if (!prefab || !prefab.GetComponent<CharacterBody>()) { reason = "no CharacterBody"; return false; }
            if (!prefab.GetComponent<InputBankTest>() || !prefab.GetComponent<SkillLocator>()) { reason = "no input bank or skill locator"; return false; }
            if (prefab.name.Contains("WormBody")) { reason = "WormBodyPositions uses AI navigation rather than player movement"; return false; }
            if (prefab.name == "GupBody" || prefab.name == "GeepBody") { reason = "death splits create separate AI masters, not the player's original master"; return false; }
            if (!prefab.GetComponent<CharacterMotor>() && !prefab.GetComponent<RigidbodyMotor>()) { reason = "no native player-compatible movement motor (stationary/segmented body)"; return false; }
            if (prefab.GetComponent<CharacterBody>().baseMoveSpeed <= 0f) { reason = "stationary body has zero native movement speed"; return false; }
            if (!prefab.GetComponents<GenericSkill>().Any(s => s.skillFamily && s.skillFamily.variants.Length > 0)) { reason = "no native skill family"; return false; }
            return true;
        }

        internal static void ReportExclusion(string name, string reason)
        {
            // HashSet.Add returns false for a repeated name, which suppresses the duplicate log.
            if (Reported.Add(name)) Plugin.Log.LogInfo($"Excluded {name}: {reason}");
        }

        /// <summary>
        /// Changes the catalog prefabs themselves, so every later instance of a supported body has
        /// an Interactor, an EquipmentSlot and camera parameters. Camera settings are copied from
        /// CommandoBody when it exists.
        /// </summary>
        internal static void PrepareCatalog()
        {
            int adapted = 0;
            GameObject commando = BodyCatalog.FindBodyPrefab("CommandoBody");
            CameraTargetParams commandoCamera = commando ? commando.GetComponent<CameraTargetParams>() : null;
            foreach (GameObject prefab in BodyCatalog.allBodyPrefabs)
            {
                if (!IsSupported(prefab, out string ignored)) continue;
                if (!prefab.GetComponent<Interactor>()) prefab.AddComponent<Interactor>();
                if (!prefab.GetComponent<EquipmentSlot>()) prefab.AddComponent<EquipmentSlot>();
                if (!prefab.GetComponent<CameraTargetParams>())
                {
                    CameraTargetParams camera = prefab.AddComponent<CameraTargetParams>();
                    if (commandoCamera) camera.cameraParams = commandoCamera.cameraParams;
                }
                adapted++;
            }
            Plugin.Log.LogInfo("Prepared native controls/interactions on " + adapted + " catalog bodies; MonsterMash is optional and not installed by this mod.");
        }

        /// <summary>
        /// Skips unsupported bodies and bodies that belong to a survivor. Interaction reach is
        /// raised to at least 5 + 2×radius, so radius 2 gives 9. Empty skill slots are filled from
        /// unassigned skills in component order, and if there is still no primary, the first filled
        /// slot is promoted.
        /// </summary>
        internal static void AdaptInstance(CharacterBody body)
        {
            if (!IsSupported(BodyCatalog.GetBodyPrefab(body.bodyIndex), out string ignored) ||
                SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body.bodyIndex))) return;
            if (!body.GetComponent<AdaptedMonster>()) body.gameObject.AddComponent<AdaptedMonster>();
            Interactor interactor = body.GetComponent<Interactor>();
            if (interactor) interactor.maxInteractionDistance = Mathf.Max(interactor.maxInteractionDistance, 5f + body.radius * 2f);
            SkillLocator locator = body.GetComponent<SkillLocator>();
            if (locator)
            {
                var used = new HashSet<GenericSkill> { locator.primary, locator.secondary, locator.utility, locator.special };
                // Null slots in the used set are harmless; it only excludes skills already bound.
                var unassigned = new Queue<GenericSkill>(body.GetComponents<GenericSkill>().Where(s => s.skillFamily && s.skillFamily.variants.Length > 0 && !used.Contains(s)));
                if (!locator.primary && unassigned.Count > 0) locator.primary = unassigned.Dequeue();
                if (!locator.secondary && unassigned.Count > 0) locator.secondary = unassigned.Dequeue();
                if (!locator.utility && unassigned.Count > 0) locator.utility = unassigned.Dequeue();
                if (!locator.special && unassigned.Count > 0) locator.special = unassigned.Dequeue();
                // The promoted slot is cleared so one skill is not bound to two slots.
                if (!locator.primary) { if (locator.secondary) { locator.primary = locator.secondary; locator.secondary = null; } else if (locator.utility) { locator.primary = locator.utility; locator.utility = null; } else if (locator.special) { locator.primary = locator.special; locator.special = null; } }
            }
            body.hideCrosshair = false;
        }
    }

    /// <summary>
    /// Marker component that tags bodies adapted by AdaptInstance.
    /// </summary>
    internal sealed class AdaptedMonster : MonoBehaviour { }

    [HarmonyPatch(typeof(RoR2.UI.HUD), "Awake")]
    internal static class HudCreatedPatch
    {
        /// <summary>
        /// Attaches the pool display to every HUD as it wakes.
        /// </summary>
        private static void Postfix(RoR2.UI.HUD __instance)
        {
            __instance.gameObject.AddComponent<MonsterPoolHUD>();
        }
    }

    [HarmonyPatch(typeof(RoR2.UI.EnemyInfoPanel), "SetDisplayDataForViewer")]
    internal static class NativeMonsterIconsPatch
    {
        /// <summary>
        /// Edits the list in place, adding each pool body that is not already present, so the panel
        /// shows the pool along with the bodies it was given.
        /// </summary>
        static void Prefix(List<BodyIndex> bodyIndices)
        {
            if (!Plugin.ShowHUD.Value || !Run.instance) return;
            foreach (MonsterForm form in MonsterPoolProvider.Forms)
            {
                BodyIndex index = form.Prefab.GetComponent<CharacterBody>().bodyIndex;
                if (!bodyIndices.Contains(index)) bodyIndices.Add(index);
            }
        }
    }

    /// <summary>
    /// Once per second of unscaled time, while the HUD has a target, this refreshes the pool and
    /// forces the enemy panel to redraw. It then finds this HUD's panel, relabels its header and
    /// gives each icon a tooltip.
    /// </summary>
    public sealed class MonsterPoolHUD : MonoBehaviour
    {
        private RoR2.UI.HUD hud;
        private float nextUpdate;
        internal RoR2.UI.EnemyInfoPanel Panel;
        private void Awake() { hud = GetComponent<RoR2.UI.HUD>(); }
        private void Update()
        {
            if (Time.unscaledTime < nextUpdate || !Run.instance || !hud.targetMaster) return;
            // Unscaled time keeps the update running while the game is paused.
            nextUpdate = Time.unscaledTime + 1f;
            // On clients this returns at once, so their icons reflect the last received message.
            MonsterPoolProvider.Refresh();
            // RefreshHUD is static, so it is invoked with a null target and the HUD as its
            // argument.
            AccessTools.Method(typeof(RoR2.UI.EnemyInfoPanel), "RefreshHUD").Invoke(null, new object[] { hud });
            Panel = InstanceTracker.GetInstancesList<RoR2.UI.EnemyInfoPanel>().FirstOrDefault(p => (RoR2.UI.HUD)AccessTools.Field(typeof(RoR2.UI.EnemyInfoPanel), "hud").GetValue(p) == hud);
            if (!Panel || !Panel.monsterBodiesContainer.activeInHierarchy) return;
            if (Plugin.ShowHUD.Value)
                foreach (RoR2.UI.LanguageTextMeshController label in Panel.monsterBodiesContainer.GetComponentsInChildren<RoR2.UI.LanguageTextMeshController>(true))
                    label.token = "MM_MONSTERS";
            BodyIndex[] indices = (BodyIndex[])AccessTools.Field(typeof(RoR2.UI.EnemyInfoPanel), "currentMonsterBodyIndices").GetValue(Panel);
            var allocator = (RoR2.UI.UIElementAllocator<RawImage>)AccessTools.Field(typeof(RoR2.UI.EnemyInfoPanel), "monsterBodyIconAllocator").GetValue(Panel);
            // Assumes the allocator holds at least as many elements as there are current indices.
            for (int i = 0; i < indices.Length; i++)
            {
                RawImage icon = allocator.elements[i];
                icon.raycastTarget = true;
                RoR2.UI.TooltipProvider tooltip = icon.GetComponent<RoR2.UI.TooltipProvider>() ?? icon.gameObject.AddComponent<RoR2.UI.TooltipProvider>();
                tooltip.overrideTitleText = Util.GetBestBodyName(BodyCatalog.GetBodyPrefab(indices[i]));
                tooltip.titleColor = ModContent.EssenceColor;
                // Every icon gets the same body text from the MM_POOL token.
                tooltip.overrideBodyText = Language.GetString("MM_POOL");
                tooltip.bodyColor = Color.white;
            }
        }
    }

    /// <summary>
    /// A server-to-client snapshot of Forms, tagged with stage count and scene name so clients can
    /// reject stale copies.
    /// </summary>
    public sealed class MonsterPoolMessage : INetMessage, ISerializableObject
    {
        private int stage;
        private string scene;
        private readonly List<MonsterForm> forms = new List<MonsterForm>();

        internal static void Broadcast()
        {
            // The ReadyStage match keeps the previous stage's pool from being sent after a stage
            // change.
            if (!NetworkServer.active || !Run.instance || !SceneInfo.instance || !SceneInfo.instance.sceneDef || MonsterPoolProvider.ReadyStage != Run.instance.stageClearCount) return;
            var message = new MonsterPoolMessage { stage = Run.instance.stageClearCount, scene = SceneInfo.instance.sceneDef.cachedName };
            message.forms.AddRange(MonsterPoolProvider.Forms);
            message.Send(NetworkDestination.Clients);
            // The tuning settings go out with every pool broadcast.
            new TuningMessage(TuningSettings.Json).Send(NetworkDestination.Clients);
        }
        /// <summary>
        /// Wire order: int stage, string scene, ushort count, then an int body index and a float
        /// weight per form.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(stage);
            writer.Write(scene);
            writer.Write((ushort)forms.Count);
            foreach (MonsterForm form in forms)
            {
                writer.Write((int)form.Prefab.GetComponent<CharacterBody>().bodyIndex);
                writer.Write(form.Weight);
            }
        }
        /// <summary>
        /// Reads in the same order. Entries with no prefab or a non-positive weight are dropped
        /// after being read, so the stream stays aligned.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            stage = reader.ReadInt32();
            scene = reader.ReadString();
            ushort count = reader.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                GameObject prefab = BodyCatalog.GetBodyPrefab((BodyIndex)reader.ReadInt32());
                float weight = reader.ReadSingle();
                if (prefab && weight > 0f) forms.Add(new MonsterForm { Prefab = prefab, Weight = weight });
            }
        }
        public void OnReceived()
        {
            // The host ignores its own broadcast. A client drops a message whose stage count or
            // scene differs, for example a stage 3 pool arriving after it reached stage 4.
            if (NetworkServer.active || !Run.instance || Run.instance.stageClearCount != stage || !SceneInfo.instance || !SceneInfo.instance.sceneDef || SceneInfo.instance.sceneDef.cachedName != scene) return;
            MonsterPoolProvider.Forms.Clear();
            MonsterPoolProvider.Forms.AddRange(forms);
            MonsterPoolProvider.Revision++;
        }
    }
}
