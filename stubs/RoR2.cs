// Stand-in for the game RoR2 (RoR2.*), which can't be had here: catalogs, the run and its stages,
// bodies, masters, inventories, Director cards, drop tables, the console and the HUD's enemy panel,
// each in the plain form that the plugin and the example call. Written from those calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using UnityEngine;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3 }
    public enum ItemTag { Utility, CannotSteal }
    public enum SceneType { Stage }
    public enum BodyHandlingPresetIndex { Monster }

    public static class ColorCatalog
    {
        public enum ColorIndex { LunarItem, LunarItemDark }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        /// <summary>
        /// Returns a fixed string here; the game returns its own build identifier.
        /// </summary>
        public static string GetBuildId() => "stand-in";
    }

    /// <summary>The game's content: the host adds its own, R2API the plugin's; BuildCatalogs gives each its index.</summary>
    public static class ContentManager
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static readonly List<ItemTierDef> itemTierDefs = new List<ItemTierDef>();
        public static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();
        public static readonly List<SceneDef> sceneDefs = new List<SceneDef>();

        public static void BuildCatalogs()
        {
            for (int i = 0; i < bodyPrefabs.Count; i++) bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            for (int i = 0; i < survivorDefs.Count; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
            for (int i = 0; i < itemDefs.Count; i++) itemDefs[i].itemIndex = (ItemIndex)i;
            for (int i = 0; i < artifactDefs.Count; i++) artifactDefs[i].artifactIndex = (ArtifactIndex)i;
            PickupCatalog.pickupDefs = itemDefs.Select(item => new PickupDef { itemIndex = item.itemIndex }).ToArray();
        }

        internal static T At<T>(List<T> list, int index) where T : class => index >= 0 && index < list.Count ? list[index] : null;
    }

    public static class BodyCatalog
    {
        public static IEnumerable<GameObject> allBodyPrefabs => ContentManager.bodyPrefabs;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => ContentManager.At(ContentManager.bodyPrefabs, (int)bodyIndex);
        public static GameObject FindBodyPrefab(string bodyName) => ContentManager.bodyPrefabs.FirstOrDefault(p => p.name == bodyName);
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => ContentManager.At(ContentManager.survivorDefs, (int)survivorIndex);

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex) =>
            ContentManager.survivorDefs.FirstOrDefault(s => s.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == bodyIndex)?.survivorIndex ?? SurvivorIndex.None;
    }

    public static class ItemCatalog
    {
        public static ItemDef GetItemDef(ItemIndex itemIndex) => ContentManager.At(ContentManager.itemDefs, (int)itemIndex);
    }

    public static class ItemTierCatalog
    {
        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => ContentManager.itemTierDefs.FirstOrDefault(d => d.tier == itemTier);
    }

    public static class ArtifactCatalog
    {
        public static ArtifactDef FindArtifactDef(string artifactName) => ContentManager.artifactDefs.FirstOrDefault(a => a.cachedName == artifactName);
    }

    public static class SceneCatalog
    {
        public static IEnumerable<SceneDef> allSceneDefs => ContentManager.sceneDefs;
    }

    /// <summary>One pickup per item, at the item's index.</summary>
    public static class PickupCatalog
    {
        internal static PickupDef[] pickupDefs = new PickupDef[0];

        /// <summary>
        /// Pickup indices equal item indices only in this stub; the game's pickup catalog also
        /// lists equipment and other pickups, so the two numberings differ there.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            (int)itemIndex >= 0 && (int)itemIndex < pickupDefs.Length ? new PickupIndex((int)itemIndex) : PickupIndex.none;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Length ? pickupDefs[pickupIndex.value] : null;
    }

    public static class RuleCatalog
    {
        // The stand-in run has no rule choices, so no rule is ever found.
        public static RuleDef FindRuleDef(string ruleDefGlobalName) => null;
    }

    public class RuleDef { }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public class UnlockableDef : ScriptableObject { public string cachedName; }

    public class ArtifactDef : ScriptableObject
    {
        public string cachedName, nameToken, descriptionToken;
        public UnlockableDef unlockableDef;
        public Sprite smallIconSelectedSprite, smallIconDeselectedSprite;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
    }

    public class ItemTierDef : ScriptableObject
    {
        public enum PickupRules { Default }
        public ItemTier tier;
        public bool isDroppable, canScrap, canRestack, canRebirth;
        public PickupRules pickupRules;
        public ColorCatalog.ColorIndex colorIndex, darkColorIndex;
        public GameObject highlightPrefab, dropletDisplayPrefab;
        public Texture bgIconTexture;
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public bool canRemove;
        public ItemTag[] tags = new ItemTag[0];
        public ItemIndex itemIndex = ItemIndex.None;
        ItemTierDef _itemTierDef;
        ItemTier plainTier;

        /// <summary>The tier def's tier when the item has one.</summary>
        public ItemTier tier { get => _itemTierDef ? _itemTierDef.tier : plainTier; set => plainTier = value; }
    }

    public struct ItemDisplayRule { }

    public class PickupDef
    {
        public ItemIndex itemIndex;
        public Color baseColor, darkColor;
        public GameObject dropletDisplayPrefab;
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public bool isValid => value >= 0;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem, isRental;
        public bool isValid => pickupIndex.isValid;
        public UniquePickup WithPickupIndex(PickupIndex newPickupIndex) { UniquePickup copy = this; copy.pickupIndex = newPickupIndex; return copy; }
    }

    /// <summary>The xoroshiro128+ generator, seeded through splitmix64.</summary>
    public sealed class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed) { s0 = SplitMix(ref seed); s1 = SplitMix(ref seed); }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }

        ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = BitOperations.RotateLeft(a, 24) ^ b ^ (b << 16);
                s1 = BitOperations.RotateLeft(b, 37);
                return result;
            }
        }

        /// <summary>In [0, 1): 24 random bits over 2^24.</summary>
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1 << 24);
        internal int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    /// <summary>Picks by cumulative weight.</summary>
    public sealed class WeightedSelection<T>
    {
        public struct ChoiceInfo { public T value; public float weight; }
        readonly List<ChoiceInfo> choices;

        public WeightedSelection(int capacity = 8) { choices = new List<ChoiceInfo>(capacity); }
        public int Count => choices.Count;
        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });
        public ChoiceInfo GetChoice(int i) => choices[i];

        public T Evaluate(float normalizedIndex)
        {
            float target = normalizedIndex * choices.Sum(c => c.weight), sum = 0;
            foreach (ChoiceInfo choice in choices)
                if (target < (sum += choice.weight)) return choice.value;
            return choices[choices.Count - 1].value;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
    }

    public class CharacterSpawnCard : SpawnCard { }

    public interface IDirectorAvailability { }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public float selectionWeight;
        public int minimumStageCompletions;
        public string requiredUnlockable, forbiddenUnlockable;
        public UnlockableDef requiredUnlockableDef, forbiddenUnlockableDef;
        public SpawnCard GetSpawnCard() => spawnCard;
        /// <summary>
        /// Only stage completions are checked here; the game's check also weighs the required and
        /// forbidden unlockables.
        /// </summary>
        public bool IsAvailable() => Run.instance && Run.instance.stageClearCount >= minimumStageCompletions;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories;
    }

    public class FamilyDirectorCardCategorySelection : DirectorCardCategorySelection
    {
        int minimumStageCompletion, maximumStageCompletion;
    }

    public class DccsPool : ScriptableObject
    {
        public class Category
        {
            public string name;
            public float categoryWeight;
            public PoolEntry[] alwaysIncluded, includedIfNoConditionsMet;
            public ConditionalPoolEntry[] includedIfConditionsMet;
        }

        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight;
        }

        public class ConditionalPoolEntry : PoolEntry { public ExpansionDef[] requiredExpansions; }

        public Category[] poolCategories;
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName, baseSceneName, nameToken;
        public SceneType sceneType;
        public ExpansionDef requiredExpansion;
        /// <summary>Stands in for the scene itself: the cards its ClassicStageInfo holds.</summary>
        public DirectorCardCategorySelection monsterCategories;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public SceneDef sceneDef;
        void Awake() => instance = this;
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance;
        public DirectorCardCategorySelection monsterCategories;
        public WeightedSelection<DirectorCard> monsterSelection;
        void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildCards()
        {
            monsterSelection = new WeightedSelection<DirectorCard>();
            foreach (var category in monsterCategories.categories)
                foreach (DirectorCard card in category.cards)
                    monsterSelection.AddChoice(card, card.selectionWeight * category.selectionWeight);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static Action<Stage> onStageStartGlobal;
        void Awake() => instance = this;

        /// <summary>
        /// Every player respawns at the stage root's position with no rotation, unlike the game,
        /// which picks a spawn point on the stage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnCharacter(CharacterMaster characterMaster) => characterMaster.Respawn(transform.position, Quaternion.identity, false);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static Action<Run> onRunDestroyGlobal;
        public int stageClearCount;
        public Xoroshiro128Plus runRNG;
        public readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();

        void Awake()
        {
            instance = this;
            runRNG = new Xoroshiro128Plus((ulong)Environment.TickCount64);
            BuildDropTable();
        }

        /// <summary>Every item of tiers 1 to 3 can drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildDropTable()
        {
            foreach (ItemDef item in ContentManager.itemDefs)
                if (item.tier <= ItemTier.Tier3) availableItems.Add(item.itemIndex);
        }

        public bool IsItemAvailable(ItemIndex itemIndex) => availableItems.Contains(itemIndex);
        public bool IsExpansionEnabledOrWaived(ExpansionDef expansionDef) => true; // the stand-in has no expansions to turn off

        /// <summary>
        /// Loads a scene: the previous one goes with its bodies, the players respawn, the Director
        /// cards are rebuilt and the stage start is raised.
        /// </summary>
        public void AdvanceStage(SceneDef scene)
        {
            // Everything here happens within this one call, while the game changes stages through
            // an asynchronous network scene load.
            if (Stage.instance)
            {
                stageClearCount++;
                Destroy(Stage.instance.gameObject);
            }
            var root = new GameObject(scene.cachedName);
            root.AddComponent<SceneInfo>().sceneDef = scene;
            var stage = root.AddComponent<Stage>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
                stage.RespawnCharacter(player.master);
            var director = root.AddComponent<ClassicStageInfo>();
            director.monsterCategories = scene.monsterCategories;
            director.RebuildCards();
            Stage.onStageStartGlobal?.Invoke(stage);
        }

        void OnDestroy()
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            onRunDestroyGlobal?.Invoke(this);
        }

        [ConCommand(commandName = "next_stage", flags = ConVarFlags.ExecuteOnServer, helpText = "Move the run to the next scene.")]
        static void CCNextStage(ConCommandArgs args)
        {
            if (!instance) return;
            List<SceneDef> scenes = ContentManager.sceneDefs;
            instance.AdvanceStage(scenes[(scenes.IndexOf(SceneInfo.instance.sceneDef) + 1) % scenes.Count]);
        }
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        readonly HashSet<ArtifactDef> enabled = new HashSet<ArtifactDef>();
        void Awake() => instance = this;
        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabled.Contains(artifactDef);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled) enabled.Add(artifactDef);
            else enabled.Remove(artifactDef);
        }
    }

    public class NetworkUser : MonoBehaviour { public BodyIndex bodyIndexPreference = BodyIndex.None; }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    /// <summary>The stand-in spawns only by prefab, so the config carries nothing it reads.</summary>
    public struct BodyHandlingConfig
    {
        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex preset) { }
    }

    public class CharacterMaster : MonoBehaviour
    {
        static uint lastNetId;
        public GameObject bodyPrefab, originalBodyPrefab;
        CharacterBody body;
        GameObject nextBodyPrefab;

        public uint netId { get; } = ++lastNetId;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body ? body : null;

        /// <summary>The next spawn uses this body.</summary>
        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject bodyPrefab, bool replaceCurrent) => nextBodyPrefab = bodyPrefab;

        /// <summary>Spawns bodyPrefab in place of the current body; the new body starts at once.</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage)
        {
            if (nextBodyPrefab) bodyPrefab = nextBodyPrefab;
            nextBodyPrefab = null;
            if (body) Destroy(body.gameObject);
            GameObject instance = Instantiate(bodyPrefab);
            if (Stage.instance) instance.transform.SetParent(Stage.instance.transform, false);
            instance.transform.position = footPosition;
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            body.Begin();
            return body;
        }

        /// <summary>Swaps the body for the named one where it stands.</summary>
        public void TransformBody(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) throw new ArgumentException("No body named " + bodyName);
            bodyPrefab = prefab;
            Respawn(body ? body.footPosition : Vector3.zero, Quaternion.identity, false);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public static Action<CharacterBody> onBodyStartGlobal;
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public float radius = 1;
        public bool hideCrosshair;
        public float maxHealth;
        public float baseMaxHealth, baseRegen, baseMaxShield, baseMoveSpeed, baseAcceleration, baseJumpPower, baseDamage,
            baseAttackSpeed, baseCrit, baseArmor, baseVisionDistance, sprintingSpeedMultiplier, levelMaxHealth, levelRegen,
            levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage, levelAttackSpeed, levelCrit, levelArmor;
        public int baseJumpCount;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 footPosition => transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats() => maxHealth = baseMaxHealth; // the stand-in's bodies stay at level 1

        /// <summary>The body's start: stats, full health, skill values, then onBodyStartGlobal.</summary>
        internal void Begin()
        {
            // Begin runs from Respawn within the same call in this stub; in the game,
            // onBodyStartGlobal is raised from the body's Start, which runs later than the spawn.
            RecalculateStats();
            if (healthComponent) healthComponent.health = healthComponent.fullHealth;
            foreach (GenericSkill skill in GetComponents<GenericSkill>())
                if (skill.skillDef) skill.RecalculateValues();
            instances.Add(this);
            onBodyStartGlobal?.Invoke(this);
        }

        void OnDestroy() => instances.Remove(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body.maxHealth;
        public bool alive => health > 0;
        public float Networkhealth { get => health; set => health = value; }
    }

    public class SkillDef : ScriptableObject { public float baseRechargeInterval; }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; }
        public Variant[] variants;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;
        public float finalRechargeInterval, rechargeStopwatch;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public void RecalculateValues() => finalRechargeInterval = CalculateFinalRechargeInterval();

        [MethodImpl(MethodImplOptions.NoInlining)]
        float CalculateFinalRechargeInterval() => skillDef.baseRechargeInterval;

        void FixedUpdate()
        {
            if (skillDef) RechargeBaseSkill(Time.fixedDeltaTime);
        }

        /// <summary>The stopwatch runs up to the interval and starts over.</summary>
        void RechargeBaseSkill(float dt)
        {
            rechargeStopwatch += dt;
            // No stock is granted when the interval is reached, unlike the game's skill, which
            // adds a stock at that point.
            if (rechargeStopwatch >= finalRechargeInterval) rechargeStopwatch -= finalRechargeInterval;
        }
    }

    public class SkillLocator : MonoBehaviour { public GenericSkill primary, secondary, utility, special; }
    public class InputBankTest : MonoBehaviour { }
    public class CharacterMotor : MonoBehaviour { }
    public class RigidbodyMotor : MonoBehaviour { }
    public class Interactor : MonoBehaviour { public float maxInteractionDistance = 3; }
    public class EquipmentSlot : MonoBehaviour { }
    public class CharacterCameraParams : ScriptableObject { }
    public class CameraTargetParams : MonoBehaviour { public CharacterCameraParams cameraParams; }
    public class ModelPanelParameters : MonoBehaviour { public Transform focusPointTransform; }

    /// <summary>Counts permanent and temporary items; every change raises onInventoryChangedGlobal.</summary>
    public class Inventory : MonoBehaviour
    {
        public static Action<Inventory> onInventoryChangedGlobal;
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        readonly Dictionary<ItemIndex, float> temporary = new Dictionary<ItemIndex, float>();

        public int GetItemCountPermanent(ItemDef itemDef) => permanent.GetValueOrDefault(itemDef.itemIndex);
        public float GetItemCountTemp(ItemIndex itemIndex) => temporary.GetValueOrDefault(itemIndex);

        public void GiveItemPermanent(ItemDef itemDef, int count)
        {
            permanent[itemDef.itemIndex] = GetItemCountPermanent(itemDef) + count;
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count)
        {
            permanent[itemDef.itemIndex] = Math.Max(0, GetItemCountPermanent(itemDef) - count);
            onInventoryChangedGlobal?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemTemp(ItemIndex itemIndex, float countToAdd)
        {
            temporary[itemIndex] = GetItemCountTemp(itemIndex) + countToAdd;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class BasicPickupDropTable : ScriptableObject
    {
        public ItemDef[] items;

        /// <summary>An item passes when the catalog holds it; the stand-in's tables ban no tags.</summary>
        public bool PassesFilter(PickupIndex pickupIndex) =>
            ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None);

        /// <summary>
        /// Draws uniformly from items, while the game's table picks by the tier weights set on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) =>
            new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(items[rng.RangeInt(0, items.Length)].itemIndex) };
    }

    public static class Util
    {
        /// <summary>
        /// Only strips "(Clone)" from the object name, whereas the game's version returns the
        /// body's display name from its language token.
        /// </summary>
        public static string GetBestBodyName(GameObject bodyObject) => bodyObject ? bodyObject.name.Replace("(Clone)", "") : "???";
    }

    public static class Language
    {
        public static string currentLanguageName = "en";
        /// <summary>The text of the current language, or the token itself when there is none.</summary>
        public static string GetString(string token) => R2API.LanguageAPI.Find(token, currentLanguageName) ?? token;
    }

    public static class InstanceTracker
    {
        static class Instances<T> { internal static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() => Instances<T>.list;
    }

    [Flags]
    public enum ConVarFlags { ExecuteOnServer = 1, Engine = 2, Cheat = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName, helpText;
        public ConVarFlags flags;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public CharacterMaster senderMaster;
        public int Count => userArgs.Count;
        public string GetArgString(int index) => userArgs[index];
    }

    /// <summary>Runs a typed line: the first word names a static [ConCommand] method of the game's or a mod's assembly.</summary>
    public static class Console
    {
        /// <summary>Commands flagged Cheat run only while this is on; off at start.</summary>
        public static bool cheats;

        [ConCommand(commandName = "cheats", helpText = "Allow cheat commands: cheats 1, or cheats 0.")]
        static void CCCheats(ConCommandArgs args) => cheats = args.Count > 0 && args.GetArgString(0) == "1";

        /// <summary>
        /// Splits on spaces and runs the command at once; the game's console also understands
        /// quoted arguments and several commands on one line, and it queues what it is given.
        /// </summary>
        public static void SubmitCmd(CharacterMaster senderMaster, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string game = typeof(Console).Assembly.GetName().Name;
            MethodInfo command = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == game || a.GetReferencedAssemblies().Any(r => r.Name == game))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<ConCommandAttribute>()?.commandName == words[0]);
            if (command == null) { Debug.Log("Command \"" + words[0] + "\" not found."); return; }
            if (command.GetCustomAttribute<ConCommandAttribute>().flags.HasFlag(ConVarFlags.Cheat) && !cheats)
            { Debug.Log("Command \"" + words[0] + "\" requires cheats."); return; }
            var args = new ConCommandArgs { userArgs = words.Skip(1).ToList(), senderMaster = senderMaster };
            command.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject { }
    public class ExpansionRequirementComponent : MonoBehaviour { public ExpansionDef requiredExpansion; }
}

namespace RoR2.UI
{
    using UnityEngine.UI;

    public class HUD : MonoBehaviour
    {
        public CharacterMaster targetMaster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() { } // the stand-in HUD has nothing to build; its enemy panel comes with RefreshHUD
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
        public object[] formatArgs;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideTitleText, overrideBodyText;
        public Color titleColor, bodyColor;
    }

    /// <summary>Keeps one element per displayed entry under a container.</summary>
    public class UIElementAllocator<T> where T : Component
    {
        readonly Transform container;
        public readonly List<T> elements = new List<T>();
        public UIElementAllocator(Transform container) { this.container = container; }

        public void AllocateElements(int desiredCount)
        {
            // Elements are bare objects with only T added, while the game's allocator clones an
            // element prefab it is given.
            for (; elements.Count > desiredCount; elements.RemoveAt(elements.Count - 1)) Object.Destroy(elements[elements.Count - 1].gameObject);
            while (elements.Count < desiredCount)
            {
                var element = new GameObject(typeof(T).Name);
                element.transform.SetParent(container, false);
                elements.Add(element.AddComponent<T>());
            }
        }
    }

    public class EnemyInfoPanel : MonoBehaviour
    {
        public GameObject monsterBodiesContainer;
        HUD hud;
        BodyIndex[] currentMonsterBodyIndices = new BodyIndex[0];
        UIElementAllocator<RawImage> monsterBodyIconAllocator;

        void Awake() => InstanceTracker.GetInstancesList<EnemyInfoPanel>().Add(this);
        void OnDestroy() => InstanceTracker.GetInstancesList<EnemyInfoPanel>().Remove(this);

        // The stand-in game keeps no record of the monsters a viewer has met, so its list starts empty.
        static void RefreshHUD(HUD hud) => SetDisplayDataForViewer(hud, new List<BodyIndex>());

        /// <summary>Keeps the indices with one icon each; the monster container shows when there are any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SetDisplayDataForViewer(HUD hud, List<BodyIndex> bodyIndices)
        {
            EnemyInfoPanel panel = InstanceTracker.GetInstancesList<EnemyInfoPanel>().FirstOrDefault(p => p.hud == hud) ?? Create(hud);
            panel.currentMonsterBodyIndices = bodyIndices.ToArray();
            panel.monsterBodyIconAllocator.AllocateElements(bodyIndices.Count);
            panel.monsterBodiesContainer.SetActive(bodyIndices.Count > 0);
        }

        static EnemyInfoPanel Create(HUD hud)
        {
            var panel = new GameObject("EnemyInfoPanel");
            panel.transform.SetParent(hud.transform, false);
            var container = new GameObject("MonsterBodies");
            container.transform.SetParent(panel.transform, false);
            var label = new GameObject("Label");
            label.transform.SetParent(container.transform, false);
            label.AddComponent<LanguageTextMeshController>().token = "ENEMY_INFO_PANEL_MONSTERS";
            var icons = new GameObject("Icons");
            icons.transform.SetParent(container.transform, false);
            var result = panel.AddComponent<EnemyInfoPanel>();
            result.hud = hud;
            result.monsterBodiesContainer = container;
            result.monsterBodyIconAllocator = new UIElementAllocator<RawImage>(icons.transform);
            return result;
        }
    }
}
