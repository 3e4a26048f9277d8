/*
 * Acts as the mod's entry point: Awake binds configuration, registers content, network message
 * types and Harmony patches, and hooks the game's global events. After the game loads, catalogs
 * are prepared, and an export runs if the command line asks for one. Each stage start refreshes
 * the monster pool, and each run end resets all per-run static services. On the server,
 * FixedUpdate drives essence handling and a periodic pool broadcast to clients. Two Harmony
 * patches and three console commands route into the same services.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Utils;
using RoR2;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MonsterMetamorphosis
{
    /// <summary>
    /// Custom network messages are exchanged, so every peer must run the same mod version.
    /// </summary>
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management",
        BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(Guid, "Monster Metamorphosis", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.monstermetamorphosis";
        public const string Version = "0.3.0";

        /// <summary>
        /// Assigned in Awake; null before the plugin has woken.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Bound in Awake, so they are null until then.
        /// </summary>
        internal static ConfigEntry<bool> Reroll, ShowHUD;
        internal static ConfigEntry<float> DropChance, BossChance;
        Harmony harmony;
        /// <summary>
        /// Fixed-time deadlines that throttle FixedUpdate work; both start at 0, so the first
        /// server tick in a run also broadcasts.
        /// </summary>
        float nextTick, nextPoolBroadcast;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Must run before the Config.Bind calls below, because their descriptions are read
            // through TextSettings.Get in English.
            TextSettings.Initialize();
            Reroll = Config.Bind("Artifact", "RerollOnEachStage", false,
                TextSettings.Get("MM_CONFIG_REROLL", "en"));
            ShowHUD = Config.Bind("HUD", "ShowMonsterPool", true,
                TextSettings.Get("MM_CONFIG_HUD", "en"));
            // AcceptableValueRange keeps both chances within 0 to 1; the defaults are 3% and 0.2%.
            DropChance = Config.Bind("Loot", "EssenceDropChance", 0.03f,
                new ConfigDescription(TextSettings.Get("MM_CONFIG_DROP", "en"),
                    new AcceptableValueRange<float>(0, 1)));
            BossChance = Config.Bind("Loot", "SpecialBossChance", 0.002f,
                new ConfigDescription(TextSettings.Get("MM_CONFIG_BOSS", "en"),
                    new AcceptableValueRange<float>(0, 1)));
            TuningSettings.Initialize();

            ModContent.Register();
            // Message types are registered at startup on every peer, because the sender and the
            // receiver both need them.
            NetworkingAPI.RegisterMessageType<MonsterPoolMessage>();
            NetworkingAPI.RegisterMessageType<TuningMessage>();
            harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, including DirectorReadyPatch
            // and BeforeSpawnPatch below.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Each subscription here is removed again in OnDestroy.
            RoR2Application.onLoad += OnLoaded;
            CharacterBody.onBodyStartGlobal += OnBodyStarted;
            Stage.onStageStartGlobal += OnStage;
            Run.onRunDestroyGlobal += OnRunEnded;
            Inventory.onInventoryChangedGlobal += EssenceConsumption.OnInventoryChanged;
            Logger.LogInfo("Monster Metamorphosis registered; waiting for game catalogs.");
        }

        void OnLoaded()
        {
            // Prepares the compatibility data before the content catalog is finished; both need
            // the game catalogs, which exist only once onLoad fires.
            MonsterCompatibility.PrepareCatalog();
            ModContent.FinishCatalog();
            Logger.LogInfo("Game " + RoR2Application.GetBuildId() +
                "; Unity " + Application.unityVersion);
            // The export runs only when launched with --mm-export, and as a coroutine so its work
            // can span frames.
            if (Environment.GetCommandLineArgs().Contains("--mm-export"))
                StartCoroutine(PoolCatalogExport.Export(true));
        }

        static void OnRunEnded(Run run)
        {
            // Clears every per-run static service so the next run starts from empty state.
            PlayerTransformationService.Reset();
            EssenceConsumption.Reset();
            MonsterPoolProvider.Clear();
            SurvivorStats.Reset();
        }

        static void OnStage(Stage stage)
        {
            // The pool is refreshed first, then only the server tries an initial transform for
            // each player; Unity null checks skip destroyed controllers or masters.
            MonsterPoolProvider.Refresh();
            EssenceConsumption.OnStage();
            if (NetworkServer.active)
                foreach (var controller in PlayerCharacterMasterController.instances)
                    if (controller && controller.master)
                        PlayerTransformationService.TryInitial(controller.master);
        }

        static void OnBodyStarted(CharacterBody body)
        {
            // Runs for every body on every peer, but only player-controlled bodies pass this
            // check.
            if (!body || !body.master || !body.master.playerCharacterMasterController) return;
            MonsterCompatibility.AdaptInstance(body);
            // Stats and skills are recalculated on clients too, so local values reflect the
            // applied changes; only the server continues to transformation and essence queueing.
            if (SurvivorStats.Apply(body)) body.RecalculateStats();
            if (SurvivorStats.IsPlayerMonster(body))
                foreach (var skill in body.GetComponents<GenericSkill>())
                    if (skill.skillDef) skill.RecalculateValues();
            if (!NetworkServer.active) return;
            PlayerTransformationService.TryInitial(body.master);
            EssenceConsumption.Queue(body.master.inventory);
        }

        /// <summary>
        /// Polled every frame on all peers, outside the server-only FixedUpdate.
        /// </summary>
        void Update()
        {
            TuningSettings.Poll();
            TextSettings.Poll();
        }

        void FixedUpdate()
        {
            // Essence ticks five times per second, on the server during a run.
            if (!NetworkServer.active || !Run.instance || Time.fixedTime < nextTick) return;
            nextTick = Time.fixedTime + 0.2f;
            EssenceConsumption.Tick();
            // The broadcast is checked only on ticks, so it fires about every 3 seconds: a
            // broadcast at 10.0 sets the next to 13.0, and ticks at 10.2 through 12.8 skip it.
            if (Time.fixedTime < nextPoolBroadcast) return;
            nextPoolBroadcast = Time.fixedTime + 3;
            MonsterPoolMessage.Broadcast();
        }

        void OnDestroy()
        {
            RoR2Application.onLoad -= OnLoaded;
            CharacterBody.onBodyStartGlobal -= OnBodyStarted;
            Stage.onStageStartGlobal -= OnStage;
            Run.onRunDestroyGlobal -= OnRunEnded;
            Inventory.onInventoryChangedGlobal -= EssenceConsumption.OnInventoryChanged;
            // UnpatchAll with this Id removes only this mod's patches, leaving other mods' patches
            // in place.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
        }
    }

    [HarmonyPatch(typeof(ClassicStageInfo), "RebuildCards")]
    static class DirectorReadyPatch
    {
        /// <summary>
        /// Runs after the stage's director cards are rebuilt and tells the pool provider they can
        /// now be read.
        /// </summary>
        static void Postfix()
        {
            MonsterPoolProvider.MarkReady();
        }
    }

    [HarmonyPatch(typeof(Stage), "RespawnCharacter")]
    static class BeforeSpawnPatch
    {
        /// <summary>
        /// Runs before each respawn, so TryInitial sees the master before its body is spawned.
        /// </summary>
        static void Prefix(CharacterMaster characterMaster)
        {
            PlayerTransformationService.TryInitial(characterMaster);
        }
    }

    static class DebugCommands
    {
        [ConCommand(commandName = "mm_pool", helpText = "List the active monster pool.")]
        static void Pool(ConCommandArgs args) => Debug.Log(MonsterPoolProvider.Describe());

        [ConCommand(commandName = "mm_essence", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.Engine | ConVarFlags.Cheat,
            helpText = "Give yourself one Unstable Essence (server, cheats required).")]
        static void Essence(ConCommandArgs args)
        {
            // Executes on the server, which owns inventories; the item is granted as a permanent
            // stack of one.
            if (NetworkServer.active && args.senderMaster)
                args.senderMaster.inventory.GiveItemPermanent(ModContent.Essence, 1);
        }

        [ConCommand(commandName = "mm_transform", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.Engine | ConVarFlags.Cheat,
            helpText = "Transform yourself: mm_transform [BodyName], or random current-stage form.")]
        static void Transform(ConCommandArgs args)
        {
            if (!NetworkServer.active || !args.senderMaster) return;
            // A name argument looks the prefab up in BodyCatalog; with no arguments, a random form
            // is picked from the current pool.
            var prefab = args.Count > 0
                ? BodyCatalog.FindBodyPrefab(args.GetArgString(0))
                : MonsterPoolProvider.Pick();
            PlayerTransformationService.Transform(args.senderMaster, prefab, "console");
        }
    }
}
