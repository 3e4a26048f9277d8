/*
 * Checks what the plugin leaves behind once it has loaded: its settings files and config keys, its
 * artifact and essence entries in the game catalogs, essence replacement of chest rewards, the
 * stage monster pool, the HUD panel and the pool catalog export. Each class derives from GameTest,
 * so every fact starts in a fresh run with the log captured, and Dispose resets the settings a
 * test changes. Assertions read the game catalogs and the plugin's static state directly. Time is
 * driven with Step or PlayerLoop.Step so that timed work such as file watching, HUD refresh and
 * network delivery runs before the checks.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using MonsterMetamorphosis;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoadWritesSettingsAndRegistersContent()
        {
            // Folder joins each name to TuningSettings.DirectoryPath, so all three JSON documents
            // must have been written into the plugin's settings folder during load.
            foreach (string file in new[] { "text-defaults.json", "localization.json", "monster-modifiers.json" })
                Assert.True(File.Exists(Folder(file)));
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            // Each key is matched together with the " = " that follows it, so the key has to
            // appear as an assignment in the config file.
            foreach (string key in new[] { "RerollOnEachStage", "ShowMonsterPool", "EssenceDropChance", "SpecialBossChance" })
                Assert.Contains(key + " = ", config);
            // Assert.Same compares references, so the catalog must hold the plugin's own
            // ArtifactDef object.
            Assert.Same(ModContent.Artifact, ArtifactCatalog.FindArtifactDef("MonsterMetamorphosis"));
            Assert.Same(ModContent.Essence, ItemCatalog.GetItemDef(ModContent.Essence.itemIndex));
            // Assert.Single fails unless the pickup model has exactly one MeshFilter; passing true
            // also counts filters on inactive children.
            Mesh mesh = Assert.Single(ModContent.Essence.pickupModelPrefab.GetComponentsInChildren<MeshFilter>(true)).sharedMesh;
            Assert.Equal("Essence", mesh.name);
            Assert.Equal(5, mesh.vertices.Length);
            Transform model = ModContent.Essence.pickupModelPrefab.GetComponent<ModelPanelParameters>().focusPointTransform;
            // The displayed height is the focus transform's Y scale times the mesh height, and it
            // must be 1.6 to three decimals; for example, a mesh 0.8 tall needs a localScale.y of
            // 2.
            Assert.Equal(1.6f, model.localScale.y * mesh.bounds.size.y, 3);
            Assert.Equal(ModContent.EssenceColor, PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(ModContent.Essence.itemIndex)).baseColor);
            GameObject golem = BodyCatalog.FindBodyPrefab("GolemBody"), worm = BodyCatalog.FindBodyPrefab("MagmaWormBody");
            // The golem body carries all three player components, while the magma worm, which the
            // export marks as not playable, carries none of them.
            Assert.True(golem.GetComponent<Interactor>() && golem.GetComponent<EquipmentSlot>() && golem.GetComponent<CameraTargetParams>());
            Assert.False(worm.GetComponent<Interactor>() || worm.GetComponent<EquipmentSlot>() || worm.GetComponent<CameraTargetParams>());
        }
    }

    public class DropTests : GameTest
    {
        static BasicPickupDropTable Table(string name)
        {
            // Substring(2) drops the two-letter prefix to build the folder, so "dtChest1" resolves
            // to "RoR2/Base/Chest1/dtChest1.asset". The first located key is then loaded
            // synchronously with WaitForCompletion.
            Host.Assets.Locate("RoR2/Base/" + name.Substring(2) + "/" + name + ".asset", typeof(BasicPickupDropTable), out var found);
            return Addressables.LoadAssetAsync<BasicPickupDropTable>(found[0]).WaitForCompletion();
        }

        static PickupIndex Essence => PickupCatalog.FindPickupIndex(ModContent.Essence.itemIndex);

        [Fact]
        public void ChestRewardBecomesTheEssence()
        {
            // A chance of 1 makes the replacement certain, so the fixed seed gives one
            // reproducible result.
            Plugin.DropChance.Value = 1;
            Assert.Equal(Essence, Table("dtChest1").GeneratePickupPreReplacement(new Xoroshiro128Plus(1)).pickupIndex);
        }

        [Fact]
        public void OnlyEligibleRewardsAreReplaced()
        {
            Assert.True(Run.instance.IsItemAvailable(ModContent.Essence.itemIndex));
            Plugin.DropChance.Value = 0;
            Assert.NotEqual(Essence, Table("dtShrineChance").GeneratePickupPreReplacement(new Xoroshiro128Plus(1)).pickupIndex);
            Plugin.DropChance.Value = 1;
            // This table has the same item list as dtChest2 but a different name, and it is not
            // replaced even at chance 1, so eligibility depends on which table is asking and not
            // on its contents.
            var other = new BasicPickupDropTable { name = "dtOther", items = Table("dtChest2").items };
            Assert.NotEqual(Essence, other.GeneratePickupPreReplacement(new Xoroshiro128Plus(1)).pickupIndex);
            var reward = new UniquePickup { pickupIndex = new PickupIndex(0) };
            // Eligible is called directly on dtChest2: a plain reward qualifies, a temporary item
            // does not, and a reward that is already the essence does not.
            Assert.True(EssenceDropController.Eligible(Table("dtChest2"), reward));
            Assert.False(EssenceDropController.Eligible(Table("dtChest2"), new UniquePickup { pickupIndex = new PickupIndex(0), isTempItem = true }));
            Assert.False(EssenceDropController.Eligible(Table("dtChest2"), reward.WithPickupIndex(Essence)));
        }
    }

    public class PoolTests : GameTest
    {
        [Fact]
        public void PoolHoldsTheStagesSupportedMonstersWithTheirWeights()
        {
            Assert.Equal(new[] { "LemurianBody", "BeetleBody", "GolemBody" }, PoolBodies);
            // The weights follow the order of the bodies: Lemurian 2, beetle 1, golem 1.
            Assert.Equal(new[] { 2f, 1f, 1f }, MonsterPoolProvider.Forms.Select(f => f.Weight));
        }

        [Fact]
        public void CardsOfOneBodyMergeAndExclusionsAreLoggedOnce()
        {
            var selection = ClassicStageInfo.instance.monsterSelection;
            // This adds a second card of weight 3 for the body of the first choice. After Refresh
            // the Lemurian form weighs 5 (2 + 3), which shows that cards for the same body are
            // merged by adding their weights.
            selection.AddChoice(selection.GetChoice(0).value, 3);
            MonsterPoolProvider.Refresh();
            Assert.Equal(5, MonsterPoolProvider.Forms.Single(f => f.Prefab.name == "LemurianBody").Weight);
            // The same exclusion is reported twice but must appear on only one log line.
            MonsterCompatibility.ReportExclusion("TestBody", "test");
            MonsterCompatibility.ReportExclusion("TestBody", "test");
            Assert.Equal(1, Count("Excluded TestBody"));
        }

        [Fact]
        public void ClientTakesTheHostsPoolForItsStageOnly()
        {
            // The message is sent while acting as server. The test then switches to client, clears
            // the pool and steps one frame so the message is delivered and the pool is rebuilt
            // from it.
            MonsterPoolMessage.Broadcast();
            NetworkServer.active = false;
            MonsterPoolProvider.Forms.Clear();
            PlayerLoop.Step();
            Assert.Equal(new[] { "LemurianBody", "BeetleBody", "GolemBody" }, PoolBodies);
            NetworkServer.active = true;
            MonsterPoolMessage.Broadcast();
            NetworkServer.active = false;
            MonsterPoolProvider.Forms.Clear();
            // Raising stageClearCount before delivery ties the message to an earlier stage, so the
            // client drops it and the pool stays empty.
            Run.instance.stageClearCount++;
            PlayerLoop.Step();
            Assert.Empty(PoolBodies);
        }
    }

    public class HudTests : GameTest
    {
        static EnemyInfoPanel Panel => Host.Hud.GetComponent<MonsterPoolHUD>().Panel;
        /// <summary>
        /// currentMonsterBodyIndices is private, so it is read through Harmony's AccessTools
        /// reflection.
        /// </summary>
        static BodyIndex[] Shown => (BodyIndex[])HarmonyLib.AccessTools.Field(typeof(EnemyInfoPanel), "currentMonsterBodyIndices").GetValue(Panel);

        [Fact]
        public void PanelShowsThePoolWithTooltips()
        {
            Step(1.1f);
            Assert.Equal(PoolBodies, Shown.Select(i => BodyCatalog.GetBodyPrefab(i).name));
            // The container must hold exactly one localized label, and its token must be
            // MM_MONSTERS.
            Assert.Equal("MM_MONSTERS", Panel.monsterBodiesContainer.GetComponentsInChildren<LanguageTextMeshController>(true).Single().token);
            TooltipProvider[] tips = Panel.monsterBodiesContainer.GetComponentsInChildren<TooltipProvider>(true);
            // There is one tooltip per pool body, in pool order. Each is titled with the prefab
            // name and has MM_POOL's English text as its body.
            Assert.Equal(PoolBodies, tips.Select(t => t.overrideTitleText));
            Assert.All(tips, t => Assert.Equal("STAGE FORMS", t.overrideBodyText));
        }

        [Fact]
        public void HiddenPoolLeavesThePanelAsTheGameFillsIt()
        {
            // With the HUD setting off, the same 1.1 s wait leaves the panel holding no bodies.
            Plugin.ShowHUD.Value = false;
            Step(1.1f);
            Assert.Empty(Shown);
        }
    }

    public class ExportTests : GameTest
    {
        /// <summary>
        /// Export writes an empty request file and steps 2.2 s so the request is picked up. It
        /// checks that the request file was deleted, then parses catalog.json.
        /// </summary>
        static PoolCatalogDocument Export()
        {
            File.WriteAllText(Folder("export-request.txt"), "");
            Step(2.2f);
            Assert.False(File.Exists(Folder("export-request.txt")));
            return JsonUtility.FromJson<PoolCatalogDocument>(File.ReadAllText(Folder("catalog.json")));
        }

        [Fact]
        public void RequestWritesTheCatalog()
        {
            PoolCatalogDocument catalog = Export();
            // The row is found by both pool and body, and the tuple checks six fields in one
            // assertion. The card weight of 2 matches the Lemurian's weight in the stage pool.
            PoolCatalogRow row = catalog.cards.Single(c => c.pool == "dpgolemplainsMonsters" && c.body == "LemurianBody");
            Assert.Equal(("dccsgolemplainsMonsters", "Basic Monsters", 1f, 1f, 1f, 2f),
                (row.entry, row.category, row.poolWeight, row.entryWeight, row.categoryWeight, row.cardWeight));
            BodyCatalogRow worm = catalog.bodies.Single(b => b.body == "MagmaWormBody");
            Assert.False(worm.playable);
            Assert.Contains("WormBodyPositions", worm.reason);
            Assert.Equal(new[] { "golemplains", "moon2" }, catalog.scenes.Select(s => s.scene));
            // This counts lines, so a second pass over the same request would fail the test.
            Assert.Equal(1, Count("MM_EXPORT_PASS"));
        }

        [Fact]
        public void LivePoolsKeepEveryVisitedSceneAndBrokenAssetsBecomeWarnings()
        {
            Type("next_stage");
            // Live is a private static field reached by reflection. Clearing it before RecordLive
            // shows that both visited scenes still end up in live-pools.json.
            var live = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(PoolCatalogExport), "Live").GetValue(null);
            live.Clear();
            PoolCatalogExport.RecordLive();
            var pools = JsonUtility.FromJson<LivePoolDocument>(File.ReadAllText(Folder("live-pools.json"))).pools;
            Assert.Equal(new[] { "golemplains", "moon2" }, pools.Select(p => p.scene).OrderBy(s => s));
            // The asset is registered under a path and then destroyed, which gives the exporter an
            // asset it cannot read. The export has to list that path as a warning and still log
            // one pass.
            var broken = new DccsPool { name = "dpBroken" };
            Host.Assets.Add("RoR2/Base/broken/dpBroken.asset", broken);
            Object.Destroy(broken);
            Assert.Contains(Export().warnings, w => w.StartsWith("RoR2/Base/broken/dpBroken.asset"));
            Assert.Equal(1, Count("MM_EXPORT_PASS"));
        }
    }
}
