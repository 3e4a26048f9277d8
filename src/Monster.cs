/*
 * Makes a player who controls a body with no survivor entry keep the stats of the survivor form
 * they chose. Capture reads that form's base and per-level stat fields once per master and caches
 * them, and Apply copies them onto the monster body before every stat recalculation, then hands
 * the body to TuningSettings. Apply calls Capture itself, so no separate setup call is needed;
 * Reset empties the cache. Skill recharge intervals for such bodies are also divided by a tuning
 * rate.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace MonsterMetamorphosis
{
    /// <summary>Player monsters use the body's own numbers instead of survivor progression.</summary>
    internal static class SurvivorStats
    {
        /// <summary>
        /// Each array holds values in the same order as Fields; an entry is never replaced until
        /// Reset.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, object[]> Originals = new Dictionary<CharacterMaster, object[]>();
        private static readonly string[] Names = { "baseMaxHealth", "baseRegen", "baseMaxShield", "baseMoveSpeed",
            "baseAcceleration", "baseJumpPower", "baseDamage", "baseAttackSpeed", "baseCrit", "baseArmor",
            "baseVisionDistance", "baseJumpCount", "sprintingSpeedMultiplier", "levelMaxHealth", "levelRegen",
            "levelMaxShield", "levelMoveSpeed", "levelJumpPower", "levelDamage", "levelAttackSpeed", "levelCrit",
            "levelArmor" };
        /// <summary>
        /// Resolved once by name, so Fields[i] always matches Names[i] and the cached arrays.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] Fields = Array.ConvertAll(Names, n => AccessTools.Field(typeof(CharacterBody), n));
        internal static string[] StatNames { get { return Names; } }

        internal static void Reset() { Originals.Clear(); }

        internal static void Capture(CharacterMaster master)
        {
            // Masters that already have an entry return early, so the first successful capture for
            // a master wins.
            if (!master || !master.playerCharacterMasterController || Originals.ContainsKey(master)) return;
            NetworkUser networkUser = master.playerCharacterMasterController.networkUser;
            // The chosen body preference comes first, then originalBodyPrefab, then bodyPrefab.
            GameObject form = networkUser && networkUser.bodyIndexPreference != BodyIndex.None ? BodyCatalog.GetBodyPrefab(networkUser.bodyIndexPreference) : null;
            if (!form) form = master.originalBodyPrefab ? master.originalBodyPrefab : master.bodyPrefab;
            if (!form) return;
            var source = form.GetComponent<CharacterBody>();
            // Stores nothing unless the form is a survivor, and Apply then returns false for that
            // master.
            if (!source || !SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(source.bodyIndex))) return;
            Originals.Add(master, Array.ConvertAll(Fields, f => f.GetValue(source)));
        }

        /// <summary>
        /// True only for a player-controlled body whose body index has no SurvivorDef.
        /// </summary>
        internal static bool IsPlayerMonster(CharacterBody body)
        {
            return body && body.master && body.master.playerCharacterMasterController &&
                !SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body.bodyIndex));
        }

        internal static bool Apply(CharacterBody body)
        {
            // Capturing here fills the cache on the first recalculation of a player monster.
            if (!IsPlayerMonster(body)) return false; Capture(body.master);
            if (!Originals.TryGetValue(body.master, out object[] source)) return false;
            // Overwrites base and level fields so the game's own stat formulas read the survivor
            // values; TuningSettings works on top of them.
            for (int i = 0; i < Fields.Length; i++) Fields[i].SetValue(body, source[i]);
            TuningSettings.Apply(body); return true;
        }
    }

    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class SurvivorStatsPatch
    {
        /// <summary>
        /// The result of Apply is ignored, so the original RecalculateStats always runs after it.
        /// </summary>
        private static void Prefix(CharacterBody __instance) { SurvivorStats.Apply(__instance); }
    }

    [HarmonyPatch(typeof(GenericSkill), "CalculateFinalRechargeInterval")]
    internal static class MonsterRechargePatch
    {
        private static void Postfix(GenericSkill __instance, ref float __result)
        {
            // With a rate of 2, an 8 s interval becomes 4 s. Progress per tick stays real time,
            // so the skill recharges twice as fast.
            if (SurvivorStats.IsPlayerMonster(__instance.characterBody)) __result /= TuningSettings.RechargeRate(__instance.characterBody);
        }
    }
}
