/*
 * Tests the two hot-reloaded JSON documents, monster tuning and mod localization. Writing a file
 * and stepping about two seconds makes the plugin reload it. An invalid document is rejected as a
 * whole, the previous settings stay, and one rejection line is logged. Tuning also goes from host
 * to clients through TuningMessage, and only a non-server applies it.
 */
using System.IO;
using MonsterMetamorphosis;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class TuningTests : GameTest
    {
        const string Golem = "{\"schemaVersion\":1,\"monsters\":[{\"body\":\"GolemBody\",\"rechargeRate\":4,\"stats\":[]}]}";

        [Fact]
        public void EditedFileIsReloadedAndABadOneRejected()
        {
            Type("mm_transform GolemBody");
            File.WriteAllText(TuningSettings.FilePath, Golem);
            Step(2.1f);
            Assert.Equal(4, TuningSettings.RechargeRate(Body));
            Assert.Equal(1, Count("Monster modifiers reloaded from utility."));
            // A recharge rate of 0 fails validation, so the rate of 4 loaded earlier stays in
            // force.
            File.WriteAllText(TuningSettings.FilePath, "{\"schemaVersion\":1,\"monsters\":[{\"body\":\"GolemBody\",\"rechargeRate\":0}]}");
            Step(2.1f);
            Assert.Equal(4, TuningSettings.RechargeRate(Body));
            Assert.Equal(1, Count("Modifiers rejected; previous settings retained"));
        }

        [Theory]
        [InlineData(2, "")]
        [InlineData(1, "{\"stats\":[]}")]
        [InlineData(1, "{\"body\":\"GolemBody\"},{\"body\":\"GolemBody\"}")]
        [InlineData(1, "{\"body\":\"GolemBody\",\"rechargeRate\":0.01}")]
        [InlineData(1, "{\"body\":\"GolemBody\",\"stats\":[{\"stat\":\"baseLuck\"}]}")]
        [InlineData(1, "{\"body\":\"GolemBody\",\"stats\":[{\"stat\":\"baseDamage\"},{\"stat\":\"baseDamage\"}]}")]
        [InlineData(1, "{\"body\":\"GolemBody\",\"stats\":[{\"stat\":\"baseDamage\",\"multiplier\":101}]}")]
        [InlineData(1, "{\"body\":\"GolemBody\",\"stats\":[{\"stat\":\"baseMaxHealth\",\"multiplier\":0.005}]}")]
        public void InvalidDocumentIsRejectedWhole(int schemaVersion, string monsters)
        {
            string before = TuningSettings.Json;
            Assert.False(TuningSettings.Load("{\"schemaVersion\":" + schemaVersion + ",\"monsters\":[" + monsters + "]}"));
            Assert.Equal(before, TuningSettings.Json);
        }

        [Fact]
        public void HostsDocumentIsUsedByClientsAndIgnoredByTheHost()
        {
            // The first send reaches the host itself and is ignored. Once the server flag is off,
            // the same message replaces TuningSettings.Json with its exact text.
            new TuningMessage(Golem).Send(NetworkDestination.Clients);
            PlayerLoop.Step();
            Assert.NotEqual(Golem, TuningSettings.Json);
            NetworkServer.active = false;
            new TuningMessage(Golem).Send(NetworkDestination.Clients);
            PlayerLoop.Step();
            Assert.Equal(Golem, TuningSettings.Json);
        }
    }

    public class TextTests : GameTest
    {
        const string Shard = "{\"token\":\"MM_ESSENCE_NAME\",\"en\":\"Flux Shard\",\"ru\":\"Осколок\"}";
        static string Document(string texts) => "{\"schemaVersion\":1,\"texts\":[" + texts + "]}";

        [Fact]
        public void EditedTextIsServedOverTheDefaultsInEachLanguage()
        {
            // The file overrides only MM_ESSENCE_NAME, so MM_POOL keeps its default text in both
            // English and Russian.
            File.WriteAllText(TextSettings.FilePath, Document(Shard));
            Step(2.1f);
            Assert.Equal(1, Count("Mod localization reloaded."));
            Assert.Equal("Flux Shard", Language.GetString("MM_ESSENCE_NAME"));
            Assert.Equal("STAGE FORMS", Language.GetString("MM_POOL"));
            Language.currentLanguageName = "ru";
            Assert.Equal("Осколок", Language.GetString("MM_ESSENCE_NAME"));
            Assert.Equal("ФОРМЫ ЛОКАЦИИ", Language.GetString("MM_POOL"));
        }

        [Theory]
        [InlineData("{\"token\":\"ITEM_NAME\",\"en\":\"x\",\"ru\":\"x\"}")]
        [InlineData(Shard + "," + Shard)]
        [InlineData("{\"token\":\"MM_ESSENCE_NAME\",\"en\":\"x\",\"ru\":null}")]
        public void InvalidTextIsRejectedAndThePreviousKept(string texts)
        {
            Assert.False(TextSettings.Load(Document(texts)));
            Assert.Equal("Unstable Essence", Language.GetString("MM_ESSENCE_NAME"));
            Assert.Equal(1, Count("Localization rejected; previous text retained"));
        }
    }
}
