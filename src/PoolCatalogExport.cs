/*
 * Dumps the game's spawn-pool data to JSON files in the tuning directory. RecordLive merges the
 * current stage's monster form pool into live-pools.json, reading the existing file back only when
 * its in-memory map is empty. Export drives ExportCore as a coroutine, catches any exception it
 * throws, logs begin/pass/fail markers and can quit the application afterwards. ExportCore loads
 * every addressable DccsPool and DirectorCardCategorySelection asset, flattens each character
 * director card into a row, adds body and scene catalogs and writes catalog.json. Both outputs go
 * through Write's temp-file swap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using static RoR2.DccsPool;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using System.IO;

namespace MonsterMetamorphosis
{
    /// <summary>Writes the installed game's actual body and director-spawn pools for agent tests.</summary>
    internal static class PoolCatalogExport
    {
        /// <summary>
        /// Makes a second Export call return at once while one is in progress; cleared after
        /// success or failure.
        /// </summary>
        internal static bool Running;
        /// <summary>
        /// Keyed by scene cachedName, so each scene keeps one row and a later visit replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<string, LivePoolRow> Live = new Dictionary<string, LivePoolRow>();
        internal static void RecordLive()
        {
            if (!SceneInfo.instance || !SceneInfo.instance.sceneDef || !Run.instance) return;
            try
            {
                string path=Path.Combine(TuningSettings.DirectoryPath,"live-pools.json");
                // Only the first record of the process reads the file; later calls rewrite it from
                // memory, which still holds the rows loaded from disk.
                if(Live.Count==0 && File.Exists(path)) {
                 var doc = JsonUtility.FromJson<LivePoolDocument>(File.ReadAllText(path));
                 if(doc != null && doc.pools != null) foreach(var row in doc.pools) Live[row.scene]=row;
                }
                // stage is the run's stageClearCount; forms lists each pool form's body prefab
                // name, display name and weight.
                var s=SceneInfo.instance.sceneDef;Live[s.cachedName]=new LivePoolRow{scene=s.cachedName,name=Language.GetString(s.nameToken),stage=Run.instance.stageClearCount,exportedUtc=DateTime.UtcNow.ToString("o"),forms=MonsterPoolProvider.Forms.Select(f=>new LiveFormRow{body=f.Prefab.name,name=f.Name,weight=f.Weight}).ToArray()};var liveDoc=new LivePoolDocument{pools=Live.Values.ToArray()};Write(path,JsonUtility.ToJson(liveDoc,true));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Live pool export: " + e.Message); }
        }
        /// <summary>
        /// A yield return cannot sit inside a try block that has a catch, so this loop advances
        /// ExportCore by hand and wraps only MoveNext in the try.
        /// </summary>
        internal static IEnumerator Export(bool quit)
        {
            if (Running) yield break;
            Running = true;
            IEnumerator core = ExportCore();
            bool completed = false;
            while (true)
            {
                bool hasNext;
                try { hasNext = core.MoveNext(); }
                catch (Exception e) { Plugin.Log.LogError("MM_EXPORT_FAIL " + e); break; }
                // Only a normal end sets completed; after an exception PASS is not logged, but
                // Running is still cleared and quit still happens.
                if (!hasNext) { completed = true; break; }
                yield return core.Current;
            }
            Running = false;
            if (completed) Plugin.Log.LogInfo("MM_EXPORT_PASS " + TuningSettings.DirectoryPath);
            if (quit) Application.Quit();
        }

        private static IEnumerator ExportCore()
        {
            Plugin.Log.LogInfo("MM_EXPORT_BEGIN loading all addressable DccsPool and DCCS assets");
            var cards = new List<PoolCatalogRow>();
            var warnings = new List<string>();
            foreach (var location in Locations(typeof(DccsPool)).Values)
            {
                try
                {
                    var handle = Addressables.LoadAssetAsync<DccsPool>(location);
                    // WaitForCompletion blocks until the asset loads; the yield after each
                    // location spreads the loading over frames.
                    DccsPool pool = handle.WaitForCompletion();
                    if (pool && pool.poolCategories != null)
                        foreach (var category in pool.poolCategories)
                            if (category != null)
                            {
                                // Each category contributes its three entry lists, each tagged
                                // with a label that becomes part of the row's condition text.
                                AddEntries(cards, pool.name, location.PrimaryKey, category.name, category.categoryWeight, category.alwaysIncluded, "always");
                                AddEntries(cards, pool.name, location.PrimaryKey, category.name, category.categoryWeight, category.includedIfConditionsMet, "conditional DLC");
                                AddEntries(cards, pool.name, location.PrimaryKey, category.name, category.categoryWeight, category.includedIfNoConditionsMet, "fallback if no conditional entries match");
                            }
                }
                catch (Exception e) { warnings.Add(location.PrimaryKey + ": " + e.Message); }
                // Reached after a failed location too, since the catch does not leave the loop.
                yield return null;
            }

            foreach (var location in Locations(typeof(DirectorCardCategorySelection)).Values)
            {
                try
                {
                    var handle = Addressables.LoadAssetAsync<DirectorCardCategorySelection>(location);
                    DirectorCardCategorySelection selection = handle.WaitForCompletion();
                    // Standalone selections get pool and entry weights of 1; a load that returns
                    // null throws on selection.name and ends up as a warning instead of a row.
                    AddSelection(cards, "[DCCS] " + selection.name, location.PrimaryKey, selection.name, 1f, 1f, selection, "standalone asset; selection conditions depend on its pool");
                }
                catch (Exception e) { warnings.Add(location.PrimaryKey + ": " + e.Message); }
                yield return null;
            }

            // Body rows use the same IsSupported check as card rows; survivor is whether the body
            // index resolves to a SurvivorDef.
            var doc = new PoolCatalogDocument { game = RoR2Application.GetBuildId(), exportedUtc = DateTime.UtcNow.ToString("o"), cards = cards.ToArray(), warnings = warnings.ToArray(), bodies = BodyCatalog.allBodyPrefabs.Select(p => {
            bool ok = MonsterCompatibility.IsSupported(p, out string reason);
            return new BodyCatalogRow { body = p.name, name = Util.GetBestBodyName(p), playable = ok, reason = reason ?? "",
                storyBoss = SpecialBossRegistry.IsStoryBoss(p.name),
                survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(p.GetComponent<CharacterBody>().bodyIndex)) };
        }).ToArray(), scenes = SceneCatalog.allSceneDefs.Select(s => new SceneCatalogRow { scene = s.cachedName, name = Language.GetString(s.nameToken), type = s.sceneType.ToString(), expansion = s.requiredExpansion ? s.requiredExpansion.name : "" }).ToArray() };
            Write(Path.Combine(TuningSettings.DirectoryPath, "catalog.json"), JsonUtility.ToJson(doc, true));
            // The pools count is distinct pool names across rows, so pools without any character
            // cards are not counted.
            Plugin.Log.LogInfo("Exported bodies=" + doc.bodies.Length + " enemy cards=" + cards.Count + " pools=" + cards.Select(r => r.pool).Distinct().Count() + " warnings=" + warnings.Count);
        }
        /// <summary>
        /// Scans every locator's string keys ending in .asset and keeps locations of the requested
        /// type, deduplicated by InternalId so an asset reachable through several keys loads once.
        /// </summary>
        private static Dictionary<string, IResourceLocation> Locations(Type type)
        {
            var result = new Dictionary<string, IResourceLocation>();
            foreach (var locator in Addressables.ResourceLocators)
                foreach (string key in locator.Keys.OfType<string>().Where(k => k.EndsWith(".asset", StringComparison.OrdinalIgnoreCase)))
                    if (locator.Locate(key, type, out IList<IResourceLocation> locations))
                        foreach (var location in locations)
                            if (!result.ContainsKey(location.InternalId)) result.Add(location.InternalId, location);
            return result;
        }
        /// <summary>
        /// Expands pool entries into card rows; entries with no DCCS are skipped. For a conditional
        /// entry in category X needing expansions A and B with label "conditional DLC", the
        /// condition becomes "X; conditional DLC: A, B".
        /// </summary>
        private static void AddEntries(List<PoolCatalogRow> rows, string pool, string asset, string category, float poolWeight, DccsPool.PoolEntry[] entries, string condition)
        {
            if (entries == null) return;
            foreach (var entry in entries)
            {
                if (entry == null || !entry.dccs) continue;
                var conditional = entry as DccsPool.ConditionalPoolEntry;
                string poolCondition = category + "; " + condition;
                // The cast yields null for plain entries, which keep only the category and label.
                if (conditional != null && conditional.requiredExpansions != null)
                    poolCondition += ": " + string.Join(", ", conditional.requiredExpansions.Where(e => e).Select(e => e.name).ToArray());
                AddSelection(rows, pool, asset, entry.dccs.name, poolWeight, entry.weight, entry.dccs, poolCondition);
            }
        }
        private static void AddSelection(List<PoolCatalogRow> rows, string pool, string asset, string entry, float poolWeight, float entryWeight, DirectorCardCategorySelection selection, string condition)
        {
            if (!selection || selection.categories == null) return;
            var familySelection = selection as FamilyDirectorCardCategorySelection;
            // For family selections the private minimum and maximum stage completion fields are
            // read by reflection and appended in "[min, max)" form.
            if (familySelection)
                condition += "; family stages completed [" + AccessTools.Field(typeof(FamilyDirectorCardCategorySelection), "minimumStageCompletion").GetValue(familySelection) + ", " + AccessTools.Field(typeof(FamilyDirectorCardCategorySelection), "maximumStageCompletion").GetValue(familySelection) + ")";
            foreach (var category in selection.categories)
                foreach (var dcard in category.cards ?? new DirectorCard[0])
                {
                    if (dcard == null) continue;
                    // Spawn cards that are not character spawn cards, and masters without a body
                    // prefab, are skipped.
                    var card = dcard.GetSpawnCard() as CharacterSpawnCard;
                    var master = card && card.prefab ? card.prefab.GetComponent<CharacterMaster>() : null;
                    if (!master || !master.bodyPrefab) continue;
                    bool ok = MonsterCompatibility.IsSupported(master.bodyPrefab, out string reason);
                    var cardCondition = condition;
                    // The card prefab's expansion requirement is preferred; the body prefab's is
                    // used when the card has none.
                    var requirement = card.prefab.GetComponent<ExpansionRequirementComponent>() ?? master.bodyPrefab.GetComponent<ExpansionRequirementComponent>();
                    if (requirement && requirement.requiredExpansion)
                        cardCondition += "; body DLC: " + requirement.requiredExpansion.name;
                    // Availability components are listed only by type name, since what they decide
                    // depends on the live run.
                    var availability = card.prefab.GetComponents<IDirectorAvailability>();
                    if (availability.Length > 0) cardCondition += "; dynamic availability: " + string.Join(", ", availability.Select(a => a.GetType().Name).ToArray());
                    // Pool, entry, category and card weights are stored separately; no combined
                    // probability is computed here.
                    rows.Add(new PoolCatalogRow {
                        pool = pool, asset = asset, entry = entry, condition = cardCondition, category = category.name,
                        body = master.bodyPrefab.name, name = Util.GetBestBodyName(master.bodyPrefab), reason = reason ?? "",
                        playable = ok, storyBoss = SpecialBossRegistry.IsStoryBoss(master.bodyPrefab.name), poolWeight = poolWeight,
                        entryWeight = entryWeight, categoryWeight = category.selectionWeight, cardWeight = dcard.selectionWeight,
                        minStage = dcard.minimumStageCompletions, cost = card.directorCreditCost,
                        requiredUnlock = dcard.requiredUnlockableDef ? dcard.requiredUnlockableDef.cachedName : dcard.requiredUnlockable,
                        forbiddenUnlock = dcard.forbiddenUnlockableDef ? dcard.forbiddenUnlockableDef.cachedName : dcard.forbiddenUnlockable
                    });
                }
        }
        private static void Write(string path, string text)
        {
            // Writing to a .tmp file first means an interrupted write leaves the previous file in
            // place; File.Replace needs an existing target, hence the Move branch.
            string tmp = path + ".tmp"; File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }
}
