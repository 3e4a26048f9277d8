/*
 * Gives each test a fresh run: the constructor sends console output to Log, loads the host, starts
 * a run (optionally with the artifact) and turns cheats on. Dispose ends the run and restores the
 * server flag, the config values, the language, both settings files with their loaded state, and
 * the console. Parallel tests are disabled because all tests share this static host and console
 * state. The static constructor deletes the BepInEx folder once per process, so the first load
 * writes fresh files.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using MonsterMetamorphosis;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test runs in a new run of the example's start, with its log captured.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// A valid tuning document that lists no monsters, used to reset tuning between tests.
        /// </summary>
        const string NoModifiers = "{\"schemaVersion\":1,\"monsters\":[]}";
        readonly TextWriter console = System.Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        static GameTest()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        }

        protected GameTest(bool artifact = false)
        {
            System.Console.SetOut(Log);
            Host.Load();
            Host.StartRun(artifact);
            Type("cheats 1");
        }

        protected static CharacterBody Body => Host.Player.GetBody();
        protected static string BodyName => Util.GetBestBodyName(Body.gameObject);
        protected static string[] PoolBodies => MonsterPoolProvider.Forms.Select(f => f.Prefab.name).ToArray();
        protected static string Folder(string file) => Path.Combine(TuningSettings.DirectoryPath, file);
        /// <summary>
        /// Counts lines that contain the text, not occurrences, so two matches on one line count
        /// once.
        /// </summary>
        protected int Count(string text) => Log.ToString().Split('\n').Count(line => line.Contains(text));
        protected static void Type(string line) => RoR2.Console.SubmitCmd(Host.Player, line);

        protected static void Restart(bool artifact)
        {
            Host.EndRun();
            Host.StartRun(artifact);
        }

        protected static void Step(float seconds)
        {
            // Runs frames until the accumulated fixed time reaches the target; if fixedDeltaTime
            // were 0.02, Step(1.1f) would run about 55 frames.
            for (float t = 0; t < seconds; t += Time.fixedDeltaTime) PlayerLoop.Step();
        }

        public void Dispose()
        {
            Host.EndRun();
            NetworkServer.active = true;
            Plugin.Reroll.Value = false;
            Plugin.ShowHUD.Value = true;
            Plugin.DropChance.Value = 0.03f;
            Plugin.BossChance.Value = 0.002f;
            Language.currentLanguageName = "en";
            // Each settings file is written and also loaded, so the file on disk and the loaded
            // state agree before any file watcher runs.
            File.WriteAllText(TuningSettings.FilePath, NoModifiers);
            TuningSettings.Load(NoModifiers);
            string text = JsonUtility.ToJson(TextSettings.Defaults(), true);
            File.WriteAllText(TextSettings.FilePath, text);
            TextSettings.Load(text);
            System.Console.SetOut(console);
        }
    }
}
