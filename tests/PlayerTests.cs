/*
 * Covers the player side of the plugin: the artifact transforms the player at run start, essence
 * items transform and are used up, tuned stats and recharge rates apply to the monster body, and
 * console commands transform the player or give essence. Every transformation logs a tag such as
 * "(artifact)" or "(essence)", and tests count those lines in the captured log. Everything runs
 * through the GameTest host, so each test starts in a fresh run with cheats on.
 */
using System.Linq;
using Example;
using MonsterMetamorphosis;
using RoR2;
using Xunit;

namespace Tests
{
    public class ArtifactTests : GameTest
    {
        public ArtifactTests() : base(artifact: true) { }

        [Fact]
        public void PlayerStartsAsAStagePoolMonster()
        {
            Assert.Contains(BodyName, new[] { "LemurianBody", "BeetleBody", "GolemBody" });
            Assert.NotNull(Body.GetComponent<AdaptedMonster>());
            // The start of the run must produce exactly one artifact transformation.
            Assert.Equal(1, Count("(artifact)"));
        }

        [Fact]
        public void FormIsKeptOrRerolledPerStageAndEachRunTransformsAgain()
        {
            // Log covers the whole test, so the count grows over time. It stays at 1 after a stage
            // with reroll off, rises to 2 with reroll on, and reaches 3 when a new run starts.
            Type("next_stage");
            Assert.Equal(1, Count("(artifact)"));
            Plugin.Reroll.Value = true;
            Type("next_stage");
            Assert.Equal(2, Count("(artifact)"));
            Plugin.Reroll.Value = false;
            Restart(artifact: true);
            Assert.Equal(3, Count("(artifact)"));
        }

        [Fact]
        public void TransformKeepsHealthFractionAndAdaptsTheBody()
        {
            Body.healthComponent.health = Body.healthComponent.fullHealth / 4;
            Type("mm_transform LemurianBody");
            // The health fraction carries over: a quarter of the old full health becomes a quarter
            // of the new body's full health.
            Assert.Equal(Body.healthComponent.fullHealth / 4, Body.healthComponent.health, 3);
            var skills = Body.GetComponent<SkillLocator>();
            Assert.NotNull(skills.secondary);
            Assert.NotSame(skills.primary, skills.secondary);
            // The reach must be at least 5 plus the body's diameter; for example, a radius of 1.5
            // needs 8.
            Assert.True(Body.GetComponent<Interactor>().maxInteractionDistance >= 5 + 2 * Body.radius);
        }

        [Fact]
        public void WithoutTheArtifactThePlayerStaysASurvivor()
        {
            Restart(artifact: false);
            Assert.Equal("CommandoBody", BodyName);
            Assert.Null(Body.GetComponent<AdaptedMonster>());
        }
    }

    public class EssenceTests : GameTest
    {
        static Inventory Inventory => Host.Player.inventory;

        [Fact]
        public void EachEssenceTransformsOnceAndIsUsed()
        {
            Inventory.GiveItemPermanent(ModContent.Essence, 2);
            // Ticks come every 0.2 s: step to the first one.
            for (int frame = 0; frame < 15 && Inventory.GetItemCountPermanent(ModContent.Essence) == 2; frame++) UnityEngine.PlayerLoop.Step();
            Assert.Contains(BodyName, new[] { "LemurianBody", "BeetleBody", "GolemBody" });
            Assert.Equal(1, Inventory.GetItemCountPermanent(ModContent.Essence));
            // The next tick uses the second essence, which gives two essence transformations in
            // all.
            Step(0.25f);
            Assert.Equal(0, Inventory.GetItemCountPermanent(ModContent.Essence));
            Assert.Equal(2, Count("(essence)"));
        }

        [Fact]
        public void BossStagePicksTheStoryBoss()
        {
            Type("next_stage");
            // After next_stage and with the boss chance at 1, the essence must choose BrotherBody.
            Plugin.BossChance.Value = 1;
            Inventory.GiveItemPermanent(ModContent.Essence, 1);
            Step(0.25f);
            Assert.Equal("BrotherBody", BodyName);
        }

        [Fact]
        public void EssenceWithNoFormIsKeptUntilTheNextStage()
        {
            // An empty monster selection leaves no form to pick. The essence is kept and
            // "retained" is logged once over several ticks; the next stage restores a pool and the
            // essence is used.
            ClassicStageInfo.instance.monsterSelection = new WeightedSelection<DirectorCard>();
            Inventory.GiveItemPermanent(ModContent.Essence, 1);
            Step(1);
            Assert.Equal(1, Inventory.GetItemCountPermanent(ModContent.Essence));
            Assert.Equal(1, Count("Unstable Essence retained"));
            Type("next_stage");
            Step(0.25f);
            Assert.Equal(0, Inventory.GetItemCountPermanent(ModContent.Essence));
        }

        [Fact]
        public void TemporaryEssenceIsRefused()
        {
            Inventory.GiveItemTemp(ModContent.Essence.itemIndex, 1);
            // A temporary copy of another item is accepted, so the refusal applies to the essence
            // only.
            Inventory.GiveItemTemp(ItemIndex.None + 1, 1);
            Assert.Equal(0, Inventory.GetItemCountTemp(ModContent.Essence.itemIndex));
            Assert.Equal(1, Inventory.GetItemCountTemp(ItemIndex.None + 1));
        }
    }

    public class StatTests : GameTest
    {
        /// <summary>
        /// This tuning doubles the Lemurian's base health, multiplies its jump count by 2.6 and
        /// sets its recharge rate to 2.
        /// </summary>
        const string Tuned = "{\"schemaVersion\":1,\"monsters\":[{\"body\":\"LemurianBody\",\"rechargeRate\":2,\"stats\":[" +
            "{\"stat\":\"baseMaxHealth\",\"multiplier\":2},{\"stat\":\"baseJumpCount\",\"multiplier\":2.6}]}]}";

        static void AssertRecharge(float rate)
        {
            foreach (GenericSkill skill in Body.GetComponents<GenericSkill>())
            {
                // finalRechargeInterval must equal the base interval divided by the rate, to four
                // decimals. The stopwatch is then reset so the timing check below starts from
                // zero.
                Assert.Equal(skill.skillDef.baseRechargeInterval / rate, skill.finalRechargeInterval, 4);
                skill.rechargeStopwatch = 0;
            }
            // The shorter interval alone makes the skill rate times faster: the stopwatch runs in real time.
            Step(0.5f);
            foreach (GenericSkill skill in Body.GetComponents<GenericSkill>())
                Assert.Equal(0.5, skill.rechargeStopwatch, 0.05);
        }

        [Fact]
        public void MonsterBodyTakesTheSurvivorsTunedNumbers()
        {
            System.IO.File.WriteAllText(TuningSettings.FilePath, Tuned);
            Step(2.1f);
            Type("mm_transform LemurianBody");
            Assert.Equal(220, Body.baseMaxHealth);
            Assert.Equal(220, Body.healthComponent.fullHealth);
            Assert.Equal(3, Body.baseJumpCount);
            AssertRecharge(2);
        }

        [Fact]
        public void UnlistedBodyRechargesAtTheDefaultRateAndSurvivorsKeepTheirOwn()
        {
            AssertRecharge(1);
            Assert.Equal(110, Body.baseMaxHealth);
            Type("mm_transform GolemBody");
            Assert.Equal(110, Body.baseMaxHealth);
            // The golem is not listed in the tuning document, yet it recharges at 1.3 while
            // keeping the survivor's 110 health.
            AssertRecharge(1.3f);
        }
    }

    public class ConsoleTests : GameTest
    {
        [Fact]
        public void TransformCommandTakesTheNamedBody()
        {
            Type("mm_transform GolemBody");
            Assert.Equal("GolemBody", BodyName);
        }

        [Fact]
        public void CommandsPickFromThePoolRefuseBadBodiesAndGiveEssence()
        {
            // With cheats off, both commands do nothing: no essence is given and the survivor is
            // not transformed.
            Type("cheats 0");
            Type("mm_essence");
            Type("mm_transform GolemBody");
            Assert.Equal(0, Host.Player.inventory.GetItemCountPermanent(ModContent.Essence));
            Assert.Equal("CommandoBody", BodyName);
            Type("cheats 1");
            // With no body name, the command picks from the stage pool.
            Type("mm_transform");
            Assert.Contains(BodyName, PoolBodies);
            string before = BodyName;
            // The unknown name and the unsupported worm both leave the form unchanged; only the
            // worm produces the "Cannot transform" line.
            Type("mm_transform NoSuchBody");
            Type("mm_transform MagmaWormBody");
            Assert.Equal(before, BodyName);
            Assert.Equal(1, Count("Cannot transform to MagmaWormBody"));
            Type("mm_essence");
            Assert.Equal(1, Host.Player.inventory.GetItemCountPermanent(ModContent.Essence));
        }
    }
}
