/*
 * Runs the MonsterMetamorphosis.dll plugin without the game, against a few bodies, scenes, items
 * and drop tables built in memory, and drives it with console commands read from standard input.
 * Main calls Load, which builds that content, adds the plugin's components, builds the catalogs
 * and raises onLoad. It then calls StartRun and loops: each pass calls PlayerLoop.Step, hands the
 * lines a background thread has queued to RoR2.Console.SubmitCmd, and sleeps 20 ms. StartRun needs
 * Load first, because it relies on the catalog indices that BuildCatalogs assigns. The loop ends
 * on a "quit" line, on Application.quitting, or five seconds after input ends, and then EndRun
 * tears the run down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Example
{
    /// <summary>
    /// The start: does the host's part (the game's content, BepInEx's loading, a run with one local
    /// player) and steps frames, handing typed lines to the game's console.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Set by StartRun; null until then.
        /// </summary>
        public static CharacterMaster Player;
        public static HUD Hud;
        /// <summary>
        /// Key-to-object map that BuildContent registers with Addressables and fills with DCCS,
        /// pool and drop-table assets under "RoR2/Base/..." keys.
        /// </summary>
        public static readonly ResourceLocationMap Assets = new ResourceLocationMap();
        /// <summary>
        /// Parent of every prefab. BuildContent deactivates it, so prefabs under it are inactive in
        /// the hierarchy and their components never Awake as templates, while copies made by
        /// Instantiate still come out active.
        /// </summary>
        static readonly GameObject Prefabs = new GameObject("Prefabs");
        static bool loaded;

        public static void Main(string[] args)
        {
            bool quit = false, inputEnded = false;
            Application.quitting += () => quit = true;
            Load();
            // Only an exact "--artifact" argument turns the artifact on; otherwise the run starts
            // with it off.
            StartRun(args.Contains("--artifact"));
            var lines = new ConcurrentQueue<string>();
            // Reads on its own thread because ReadLine blocks; IsBackground lets the process exit
            // while the thread still waits for input.
            new Thread(() =>
            {
                for (string line; (line = System.Console.ReadLine()) != null;) lines.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true }.Start();
            DateTime? stopAt = null;
            // A null stopAt means no deadline yet, so until input ends only quit stops the loop.
            while (!quit && (stopAt == null || DateTime.UtcNow < stopAt))
            {
                PlayerLoop.Step();
                // quit is checked before each dequeue, so lines queued after "quit" are dropped
                // rather than run.
                while (!quit && lines.TryDequeue(out string line))
                    if (line.Trim() == "quit") quit = true;
                    else RoR2.Console.SubmitCmd(Player, line);
                // A few seconds after input ends, so the last commands can play out.
                if (inputEnded && stopAt == null) stopAt = DateTime.UtcNow.AddSeconds(5);
                Thread.Sleep(20);
            }
            EndRun();
        }

        /// <summary>Builds the content, loads the plugin as BepInEx does, builds the catalogs and raises onLoad; once a process.</summary>
        public static void Load()
        {
            if (loaded) return;
            // Set before any work, so a Load that throws part way is not retried.
            loaded = true;
            // Must come before the plugin components are added: BaseUnityPlugin's constructor
            // combines this path with the plugin GUID, giving BepInEx/config/<GUID>.cfg under the
            // working directory.
            Paths.ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
            // Both flags are on, so code gated on either the server side or the client side runs
            // as it would on a host.
            NetworkServer.active = NetworkClient.active = true;
            // The host's content enters the ContentManager lists before anything added later, so
            // it gets the lowest catalog indices; for example, CommandoBody becomes body 0.
            BuildContent();
            var manager = new GameObject("BepInEx_Manager");
            // LoadFrom throws if the DLL is missing from the program's base directory.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MonsterMetamorphosis.dll"));
            foreach (Type type in plugin.GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin))) manager.AddComponent(type);
            // Runs after the plugin components exist, so whatever they added to the content lists
            // is indexed too.
            ContentManager.BuildCatalogs();
            RoR2Application.onLoad?.Invoke();
        }

        /// <summary>A run with one local player who chose CommandoBody and has a HUD, on stage 1.</summary>
        public static void StartRun(bool artifact)
        {
            // Run's Awake sets Run.instance, seeds runRNG and fills the available items from the
            // item defs, so it needs the indices that Load assigned.
            var run = new GameObject("Run").AddComponent<Run>();
            // The host adds no artifact of its own, so this finds a def only if loaded content
            // registered one under the cachedName "MonsterMetamorphosis".
            run.gameObject.AddComponent<RunArtifactManager>().SetArtifactEnabledServer(ArtifactCatalog.FindArtifactDef("MonsterMetamorphosis"), artifact);
            GameObject commando = BodyCatalog.FindBodyPrefab("CommandoBody");
            var player = new GameObject("PlayerMaster");
            player.transform.SetParent(run.transform, false);
            player.AddComponent<NetworkUser>().bodyIndexPreference = commando.GetComponent<CharacterBody>().bodyIndex;
            player.AddComponent<Inventory>();
            Player = player.AddComponent<CharacterMaster>();
            Player.bodyPrefab = Player.originalBodyPrefab = commando;
            // Adding this controller registers the master in
            // PlayerCharacterMasterController.instances, which AdvanceStage walks to respawn
            // players, so it must be in place before the stage advances.
            player.AddComponent<PlayerCharacterMasterController>().networkUser = player.GetComponent<NetworkUser>();
            Hud = new GameObject("HUD").AddComponent<HUD>();
            Hud.targetMaster = Player;
            // The first scene def is golemplains, the first one BuildContent added; advancing to
            // it spawns the player's Commando body.
            run.AdvanceStage(SceneCatalog.allSceneDefs.First());
        }

        public static void EndRun()
        {
            // Unity objects test false once destroyed, so EndRun still works when either object is
            // already gone.
            if (Hud) UnityEngine.Object.Destroy(Hud.gameObject);
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
        }

        static void BuildContent()
        {
            Prefabs.SetActive(false);
            // Registering the map lets Addressables lookups by key find the assets added below.
            Addressables.ResourceLocators.Add(Assets);
            GameObject commando = Body("CommandoBody", 110, 4, 4);
            commando.AddComponent<CameraTargetParams>().cameraParams = new CharacterCameraParams { name = "ccpStandard" };
            ContentManager.survivorDefs.Add(new SurvivorDef { name = "Commando", bodyPrefab = commando });
            // Lemurian has two skills but only one slot, so only its first skill becomes the
            // primary.
            GameObject lemurian = Body("LemurianBody", 80, 2, 1), beetle = Body("BeetleBody", 80, 1, 1), golem = Body("GolemBody", 480, 2, 2);
            GameObject worm = Body("MagmaWormBody", 2400, 2, 2), brother = Body("BrotherBody", 1000, 4, 4);
            // Weights are relative within a scene: here they total 6, so a lemurian is drawn with
            // weight 2 of 6.
            Scene("golemplains", Card(lemurian, 2), Card(beetle, 1), Card(golem, 1), Card(worm, 1), Card(brother, 1));
            // Each Card call builds a fresh master prefab, so beetle, golem and brother each get a
            // second master for moon2.
            Scene("moon2", Card(beetle, 1), Card(golem, 2), Card(brother, 1));
            ItemDef syringe = Item("Syringe", ItemTier.Tier1), feather = Item("Feather", ItemTier.Tier2), behemoth = Item("Behemoth", ItemTier.Tier3);
            // Substring(2) drops the "dt" prefix for the folder name: "dtChest1" gives
            // "RoR2/Base/Chest1/dtChest1.asset". Every table holds the same three items, one per
            // tier.
            foreach (string table in new[] { "dtChest1", "dtChest2", "dtShrineChance" })
                Assets.Add("RoR2/Base/" + table.Substring(2) + "/" + table + ".asset", new BasicPickupDropTable { name = table, items = new[] { syringe, feather, behemoth } });
        }

        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Prefabs.transform, false);
            return prefab;
        }

        /// <summary>A body with its skills; the skill locator's first slots hold the first skills.</summary>
        static GameObject Body(string name, float health, int skills, int slots)
        {
            GameObject prefab = Prefab(name);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            // Health per level is 30% of the base value, for example 33 for Commando's 110.
            body.levelMaxHealth = health * 0.3f;
            body.baseMoveSpeed = 7;
            body.baseDamage = 12;
            body.baseJumpCount = 1;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<CharacterMotor>();
            var locator = prefab.AddComponent<SkillLocator>();
            // Recharge intervals run 2, 4, 6 and 8 seconds for skills 0 to 3. Skills beyond the
            // slot count stay on the body without a locator slot, and at most four slots exist.
            for (int i = 0; i < skills; i++)
            {
                var skill = prefab.AddComponent<GenericSkill>();
                skill.skillDef = new SkillDef { name = name + "Skill" + i, baseRechargeInterval = 2 + 2 * i };
                skill.skillFamily = new SkillFamily { variants = new[] { new SkillFamily.Variant { skillDef = skill.skillDef } } };
                if (i == 0 && slots > 0) locator.primary = skill;
                if (i == 1 && slots > 1) locator.secondary = skill;
                if (i == 2 && slots > 2) locator.utility = skill;
                if (i == 3 && slots > 3) locator.special = skill;
            }
            // The order of this list becomes the body index order when BuildCatalogs runs.
            ContentManager.bodyPrefabs.Add(prefab);
            return prefab;
        }

        static DirectorCard Card(GameObject body, float weight)
        {
            // "LemurianBody" gives a "LemurianMaster" prefab.
            GameObject master = Prefab(body.name.Replace("Body", "Master"));
            master.AddComponent<CharacterMaster>().bodyPrefab = body;
            // Named after the body without "Body", for example "cscLemurian"; every card costs 40
            // credits.
            var spawnCard = new CharacterSpawnCard { name = "csc" + body.name.Replace("Body", ""), prefab = master, directorCreditCost = 40 };
            return new DirectorCard { spawnCard = spawnCard, selectionWeight = weight };
        }

        /// <summary>A scene with its monster DCCS and a DccsPool over it, both under keys ending .asset.</summary>
        static void Scene(string name, params DirectorCard[] cards)
        {
            var dccs = new DirectorCardCategorySelection { name = "dccs" + name + "Monsters" };
            dccs.categories = new[] { new DirectorCardCategorySelection.Category { name = "Basic Monsters", selectionWeight = 1, cards = cards } };
            // The pool always includes that DCCS at weight 1, so both assets lead to the same
            // cards.
            var pool = new DccsPool { name = "dp" + name + "Monsters" };
            pool.poolCategories = new[] { new DccsPool.Category { name = "Standard", categoryWeight = 1,
                alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = dccs, weight = 1 } } } };
            // Keys follow "RoR2/Base/<scene>/<name>.asset", for example
            // "RoR2/Base/golemplains/dpgolemplainsMonsters.asset" for the pool.
            Assets.Add("RoR2/Base/" + name + "/" + dccs.name + ".asset", dccs);
            Assets.Add("RoR2/Base/" + name + "/" + pool.name + ".asset", pool);
            // AdvanceStage reads cachedName for the stage object's name and monsterCategories for
            // its cards; the order of this list decides which scene next_stage moves to.
            ContentManager.sceneDefs.Add(new SceneDef { name = name, cachedName = name, baseSceneName = name,
                nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE", sceneType = SceneType.Stage, monsterCategories = dccs });
        }

        static ItemDef Item(string name, ItemTier tier)
        {
            // Tokens follow the pattern "ITEM_SYRINGE_NAME"; the item enters the list that
            // BuildCatalogs indexes.
            var item = new ItemDef { name = name, nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME", tier = tier };
            ContentManager.itemDefs.Add(item);
            return item;
        }
    }
}
