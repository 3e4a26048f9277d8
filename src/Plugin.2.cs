/*
 * Loads the monster tuning and mod text from JSON files in the config folder and reloads them when
 * the files change. It turns player characters into monster bodies and replaces some chest and
 * shrine rewards with the essence item. On the host, TuningSettings.Poll checks the tuning file at
 * most every two seconds. Clients get the host's tuning through TuningMessage and never read their
 * own file while connected. Each Load method checks the whole document before it swaps in the new
 * state, so a rejected file leaves the last accepted settings in place. Essence pickups go through
 * Queue, then Pending, then Tick, then PlayerTransformationService.Transform, and the Busy and
 * Processing sets keep these steps from re-entering.
 */
using BepInEx;
using HarmonyLib;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace MonsterMetamorphosis
{
/// <summary>
/// Carries the tuning JSON over the network as GZip-compressed UTF-8. The empty constructor gives
/// Deserialize an instance to fill, and the internal one sets the text the host sends.
/// </summary>
public sealed class TuningMessage : INetMessage, ISerializableObject
{
    private string json;
    public TuningMessage() { }
    internal TuningMessage(string value) => json = value;
    public void Serialize(NetworkWriter writer)
    {
        using (var memory = new MemoryStream())
        {
            // leaveOpen is true so memory can still be read after the GZipStream is disposed.
            // Disposing the compressor writes the final block, so ToArray must run after this
            // inner using ends or the data would be cut short.
            using (var compression = new GZipStream(memory, CompressionMode.Compress, true))
            {
                var payload = Encoding.UTF8.GetBytes(json);
                compression.Write(payload, 0, payload.Length);
            }
            // Writes the bytes as one length-prefixed block, which matches ReadBytesAndSize in
            // Deserialize.
            writer.WriteBytesFull(memory.ToArray());
        }
    }
    public void Deserialize(NetworkReader reader)
    {
        using (var memory = new MemoryStream(reader.ReadBytesAndSize()))
        using (var compression = new GZipStream(memory, CompressionMode.Decompress))
        using (var text = new StreamReader(compression))
            json = text.ReadToEnd();
    }
    public void OnReceived()
    {
        // Only peers that are not the server apply the received JSON. The host keeps its own file
        // as the source of truth.
        if (!NetworkServer.active) TuningSettings.ReceiveFromHost(json);
    }
}
/// <summary>
/// A multiplier of 1 leaves the stat unchanged. Load accepts a stat only if it appears in
/// SurvivorStats.StatNames and is not repeated for the same monster.
/// </summary>
[Serializable] public class StatModifier { public string stat; public float multiplier = 1; }
/// <summary>
/// body is compared, case-sensitively, with the body prefab name in Apply and RechargeRate. The
/// default rechargeRate of 1.3 is the same as the fallback RechargeRate returns for unlisted
/// bodies.
/// </summary>
[Serializable] public class MonsterModifier
{
    public string body;
    public float rechargeRate = 1.3f;
    public StatModifier[] stats = new StatModifier[0];
}
/// <summary>
/// Load rejects any schemaVersion other than 1.
/// </summary>
[Serializable] public class ModifierDocument { public int schemaVersion = 1; public MonsterModifier[] monsters = new MonsterModifier[0]; }
internal static class TuningSettings
{
    /// <summary>
    /// Holds the text of the last accepted document. ReceiveFromHost compares against it so
    /// identical host data is not parsed again.
    /// </summary>
    internal static string Json = "{\"schemaVersion\":1,\"monsters\":[]}";
    internal static string DirectoryPath => Path.Combine(Paths.ConfigPath, "MonsterMetamorphosis");
    internal static string FilePath => Path.Combine(DirectoryPath, "monster-modifiers.json");
    /// <summary>
    /// Load replaces this dictionary as a whole and never edits it in place, so readers always see
    /// one complete, validated set.
    /// </summary>
    private static Dictionary<string, MonsterModifier> modifiers = new Dictionary<string, MonsterModifier>(StringComparer.Ordinal);
    private static DateTime lastWrite;
    private static float nextPoll;
    /// <summary>
    /// Set when host data arrives. Poll uses it to force a reread of the local file once this
    /// process polls as host or offline again.
    /// </summary>
    private static bool receivedFromHost;

    /// <summary>
    /// Marks the current settings as host-provided before loading, even when the JSON is unchanged
    /// and Load is skipped.
    /// </summary>
    internal static void ReceiveFromHost(string json)
    {
        receivedFromHost = true;
        if (json != Json) Load(json);
    }

    /// <summary>
    /// Creates the folder and, if the file is missing, seeds it from the bundled asset or from the
    /// default Json. It then loads the file and records its timestamp, so the first Poll does not
    /// reload an unchanged file.
    /// </summary>
    internal static void Initialize()
    {
        Directory.CreateDirectory(DirectoryPath);
        if (!File.Exists(FilePath))
        {
            var bundled = Path.Combine(ModContent.AssetDirectory, "monster-modifiers.json");
            File.WriteAllText(FilePath, File.Exists(bundled) ? File.ReadAllText(bundled) : Json);
        }
        Load(File.ReadAllText(FilePath));
        lastWrite = File.GetLastWriteTimeUtc(FilePath);
    }

    /// <summary>
    /// Rejects the whole document when any entry is invalid: the throw is caught below, an error is
    /// logged, and false is returned. For example, two entries for the same body fail the
    /// ContainsKey check.
    /// </summary>
    internal static bool Load(string json)
    {
        try
        {
            var document = JsonUtility.FromJson<ModifierDocument>(json);
            if (document == null || document.schemaVersion != 1 || document.monsters == null) throw new Exception("Unsupported modifier document");
            var next = new Dictionary<string, MonsterModifier>(StringComparer.Ordinal);
            foreach (var monster in document.monsters)
            {
                if (monster == null || string.IsNullOrEmpty(monster.body) || next.ContainsKey(monster.body) ||
                    !Valid(monster.rechargeRate, .05f, 100f) || monster.stats == null) throw new Exception("Invalid monster modifier");
                var stats = new HashSet<string>();
                foreach (var modifier in monster.stats)
                {
                    // baseMaxHealth needs a multiplier of at least 0.01 so health cannot be scaled
                    // to zero, while other stats accept 0. A stat named twice for one monster
                    // fails because stats.Add returns false.
                    if (modifier == null || !SurvivorStats.StatNames.Contains(modifier.stat) || !stats.Add(modifier.stat) ||
                        !Valid(modifier.multiplier, (modifier.stat == "baseMaxHealth") ? .01f : 0f, 100f))
                        throw new Exception("Invalid stat multiplier for " + monster.body);
                }
                next.Add(monster.body, monster);
            }
            // The dictionary is swapped before Json is set, and both change only after every entry
            // has passed.
            modifiers = next;
            Json = json;
            // Refreshes bodies that already exist so the new multipliers apply right away. Stats
            // are recalculated, and every skill with a skillDef rebuilds its values.
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (SurvivorStats.IsPlayerMonster(body))
                {
                    body.RecalculateStats();
                    foreach (var skill in body.GetComponents<GenericSkill>())
                        if (skill.skillDef) skill.RecalculateValues();
                }
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogError("Modifiers rejected; previous settings retained: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Rejects NaN and infinities and accepts only values within the inclusive range from min to
    /// max.
    /// </summary>
    private static bool Valid(float value, float min, float max) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;

    /// <summary>
    /// Uses unscaled time, so the two-second throttle keeps running while the game is paused or
    /// slowed.
    /// </summary>
    internal static void Poll()
    {
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 2f;
        if (NetworkClient.active && !NetworkServer.active) return; // remote clients accept only host-authored data
        // Resetting lastWrite makes the next timestamp check differ, so the local file replaces
        // the values that came from the host.
        if (receivedFromHost) { lastWrite = DateTime.MinValue; receivedFromHost = false; }
        try
        {
            // For a missing file this returns a fixed placeholder time instead of throwing, which
            // is why File.Exists is also checked.
            var write = File.GetLastWriteTimeUtc(FilePath);
            if (write != lastWrite && File.Exists(FilePath))
            {
                // lastWrite advances even when Load rejects the file, so a bad file is not parsed
                // again until it is saved again.
                lastWrite = write;
                if (Load(File.ReadAllText(FilePath))) Plugin.Log.LogInfo("Monster modifiers reloaded from utility.");
            }
            var request = Path.Combine(DirectoryPath, "export-request.txt");
            // Deleting the request file before starting the export means one request gives one
            // export. While an export is running, the file is left in place and picked up on a
            // later poll.
            if (File.Exists(request) && !PoolCatalogExport.Running)
            {
                File.Delete(request);
                Plugin.Instance.StartCoroutine(PoolCatalogExport.Export(false));
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning("Modifier reload/export: " + error.Message); }
    }

    /// <summary>
    /// Multiplies each listed stat on the body through reflection, looking up the name as a public
    /// instance field of CharacterBody. Integer fields are rounded after scaling: a value of 10
    /// times 1.3 becomes 13. Bodies without a prefab or without an entry are left unchanged.
    /// </summary>
    internal static void Apply(CharacterBody body)
    {
        var prefab = BodyCatalog.GetBodyPrefab(body.bodyIndex);
        if (!prefab || !modifiers.TryGetValue(prefab.name, out var modifier)) return;
        foreach (var item in modifier.stats)
        {
            var field = typeof(CharacterBody).GetField(item.stat, BindingFlags.Instance | BindingFlags.Public);
            if (field.FieldType == typeof(int)) field.SetValue(body, Mathf.RoundToInt((int)field.GetValue(body) * item.multiplier));
            else field.SetValue(body, (float)field.GetValue(body) * item.multiplier);
        }
    }
    /// <summary>
    /// Returns 1.3 when the body is null, has no prefab, or is not listed in the modifiers.
    /// </summary>
    internal static float RechargeRate(CharacterBody body)
    {
        var prefab = body ? BodyCatalog.GetBodyPrefab(body.bodyIndex) : null;
        return prefab && modifiers.TryGetValue(prefab.name, out var modifier) ? modifier.rechargeRate : 1.3f;
    }
}
/// <summary>
/// Manages the mod's text strings. The built-in Defaults are the base, and entries from
/// localization.json override them token by token. The result is installed as a LanguageAPI overlay
/// for generic, English and Russian.
/// </summary>
internal static class TextSettings
{
    internal static string Json;
    internal static string FilePath => Path.Combine(TuningSettings.DirectoryPath, "localization.json");
    private static DateTime lastWrite;
    private static float nextPoll;
    /// <summary>
    /// The overlay now installed. Load removes it only after the replacement has been added.
    /// </summary>
    private static LanguageAPI.LanguageOverlay overlay;
    /// <summary>
    /// Read by Get. Initialize sets it to the defaults before the file is loaded, so Get works even
    /// if the file is rejected.
    /// </summary>
    private static TextDocument current;
    /// <summary>
    /// Builds one entry. This class stores label but never reads it.
    /// </summary>
    private static ModText T(string token, string label, string en, string ru) => new ModText { token = token, label = label, en = en, ru = ru };

    /// <summary>
    /// Builds a new instance on every call, so callers can change the result without affecting each
    /// other.
    /// </summary>
    internal static TextDocument Defaults() => new TextDocument { texts = new[]
    {
        T("MM_ARTIFACT_NAME", "Название артефакта", "Artifact of Monster Metamorphosis", "Артефакт чудовищной метаморфозы"),
        T("MM_ARTIFACT_DESCRIPTION", "Описание артефакта", "Begin the run as a random monster from the first stage's enemy pool.", "Начните забег случайным монстром из пула врагов первой локации."),
        T("MM_ESSENCE_NAME", "Название предмета", "Unstable Essence", "Нестабильная сущность"),
        T("MM_ESSENCE_PICKUP", "Текст при подборе предмета", "Transform into a monster from this stage. Consumed on use.", "Превращает в монстра текущей локации. Расходуется при использовании."),
        T("MM_ESSENCE_DESCRIPTION", "Полное описание предмета", "On pickup, <style=cIsUtility>transform</style> into a random monster from the current stage's enemy pool. <style=cIsUtility>Consumed</style> after a successful transformation.", "При подборе <style=cIsUtility>превращает</style> вас в случайного монстра из пула врагов текущей локации. <style=cIsUtility>Расходуется</style> после успешного превращения."),
        T("MM_ESSENCE_LORE", "История предмета", "A possibility, impatient to become flesh.", "Возможность, которой не терпится обрести плоть."),
        T("MM_MONSTERS", "Заголовок панели монстров", "Monsters", "Монстры"),
        T("MM_POOL", "Подсказка пула форм", "STAGE FORMS", "ФОРМЫ ЛОКАЦИИ"),
        T("MM_EMPTY", "Сообщение о пустом пуле", "No eligible forms on this stage", "На этой локации нет доступных форм"),
        T("MM_CONFIG_REROLL", "Подсказка настройки повторного выбора", "Choose a new monster at every stage. Otherwise retain the current form.", "Выбирать нового монстра на каждом этапе. Иначе текущая форма сохраняется."),
        T("MM_CONFIG_HUD", "Подсказка настройки панели", "Display the current Director pool below the timer.", "Показывать действующий пул форм Director под таймером."),
        T("MM_CONFIG_DROP", "Подсказка вероятности предмета", "Chance per eligible normal/large chest or chance shrine reward; replaces the reward.", "Шанс замены обычной награды сундука, большого сундука или святилища удачи на сущность."),
        T("MM_CONFIG_BOSS", "Подсказка вероятности босса", "Separate roll on the matching boss stage when consuming essence.", "Отдельный шанс при расходовании сущности на соответствующей локации босса.")
    }};

    /// <summary>
    /// Rewrites text-defaults.json on every start as a copy of the built-in strings.
    /// localization.json is only seeded when it does not exist.
    /// </summary>
    internal static void Initialize()
    {
        Directory.CreateDirectory(TuningSettings.DirectoryPath);
        File.WriteAllText(Path.Combine(TuningSettings.DirectoryPath, "text-defaults.json"), JsonUtility.ToJson(Defaults(), true));
        if (!File.Exists(FilePath))
        {
            var bundled = Path.Combine(ModContent.AssetDirectory, "localization.json");
            File.WriteAllText(FilePath, File.Exists(bundled) ? File.ReadAllText(bundled) : JsonUtility.ToJson(Defaults(), true));
        }
        current = Defaults();
        Json = JsonUtility.ToJson(current, true);
        Load(File.ReadAllText(FilePath));
        lastWrite = File.GetLastWriteTimeUtc(FilePath);
    }

    /// <summary>
    /// Each entry needs a token that starts with MM_ and is not repeated, plus English and Russian
    /// texts that are not null and are at most 16000 characters. File entries override defaults by
    /// token, and tokens the file leaves out keep their default. For example, a file with only
    /// MM_EMPTY gives 13 entries, one of them taken from the file. Unknown MM_ tokens are added as
    /// well.
    /// </summary>
    internal static bool Load(string json)
    {
        try
        {
            var document = JsonUtility.FromJson<TextDocument>(json);
            if (document == null || document.schemaVersion != 1 || document.texts == null) throw new Exception("Invalid localization document");
            var defaults = Defaults().texts.ToDictionary(text => text.token);
            var seen = new HashSet<string>();
            foreach (var text in document.texts)
            {
                if (text == null || string.IsNullOrEmpty(text.token) || !text.token.StartsWith("MM_", StringComparison.Ordinal) ||
                    !seen.Add(text.token) || text.en == null || text.ru == null || text.en.Length > 16000 || text.ru.Length > 16000) throw new Exception("Invalid localization entry");
                defaults[text.token] = text;
            }
            var normalized = new TextDocument { texts = defaults.Values.ToArray() };

            // The generic table uses the English text, so any language other than Russian shows
            // English.
            var languages = new Dictionary<string, Dictionary<string, string>>
            {
                { "generic", normalized.texts.ToDictionary(text => text.token, text => text.en) },
                { "en", normalized.texts.ToDictionary(text => text.token, text => text.en) },
                { "ru", normalized.texts.ToDictionary(text => text.token, text => text.ru) }
            };
            // The new overlay is added before the old one is removed, so the text is never
            // missing. If AddOverlay throws, the old overlay stays active.
            var next = LanguageAPI.AddOverlay(languages);
            if (overlay != null) overlay.Remove();
            overlay = next;
            current = normalized;
            Json = JsonUtility.ToJson(normalized, true);
            // Assigning formatArgs to itself goes through the property setter. This is used to
            // make every open controller showing an MM_ token display the updated text.
            foreach (var display in Object.FindObjectsOfType<LanguageTextMeshController>())
                if (display.token != null && display.token.StartsWith("MM_", StringComparison.Ordinal)) display.formatArgs = display.formatArgs;
            return true;
        }
        catch (Exception error) { Plugin.Log.LogError("Localization rejected; previous text retained: " + error.Message); return false; }
    }

    /// <summary>
    /// Registers the built-in strings directly. Overlays installed by Load sit on top of these.
    /// </summary>
    internal static void RegisterLanguage()
    {
        foreach (var text in Defaults().texts)
        {
            LanguageAPI.Add(text.token, text.en);
            LanguageAPI.Add(text.token, text.en, "en");
            LanguageAPI.Add(text.token, text.ru, "ru");
        }
    }
    /// <summary>
    /// First throws if the token is not in current. The language "ru" returns Russian, and any
    /// other value returns English.
    /// </summary>
    internal static string Get(string token, string language)
    {
        var text = current.texts.First(v => v.token == token);
        return language == "ru" ? text.ru : text.en;
    }

    /// <summary>
    /// There is no client check here, unlike tuning: each machine reloads its own localization
    /// file.
    /// </summary>
    internal static void Poll()
    {
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 2f;
        try
        {
            var write = File.GetLastWriteTimeUtc(FilePath);
            if (write != lastWrite && File.Exists(FilePath))
            {
                lastWrite = write;
                if (Load(File.ReadAllText(FilePath))) Plugin.Log.LogInfo("Mod localization reloaded.");
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning("Localization reload: " + error.Message); }
    }
}

/// <summary>
/// Replaces a living player's body with a monster body, keeping the current health fraction.
/// </summary>
internal static class PlayerTransformationService
{
    /// <summary>
    /// Busy blocks a second Transform for a master while one is in progress. InitialStages stores
    /// the stageClearCount at which each master last got the artifact transformation.
    /// </summary>
    private static readonly HashSet<CharacterMaster> Busy = new HashSet<CharacterMaster>();
    private static readonly Dictionary<CharacterMaster, int> InitialStages = new Dictionary<CharacterMaster, int>();

    internal static void Reset() { Busy.Clear(); InitialStages.Clear(); }
    internal static bool IsBusy(CharacterMaster master) => Busy.Contains(master);

    internal static void TryInitial(CharacterMaster master)
    {
        if (!NetworkServer.active || !master || !master.playerCharacterMasterController || !Run.instance || !Stage.instance ||
            !RunArtifactManager.instance || !RunArtifactManager.instance.IsArtifactEnabled(ModContent.Artifact)) return;
        int stage = Run.instance.stageClearCount;
        // Waits until MonsterPoolProvider reports it is ready for the current stage.
        if (MonsterPoolProvider.ReadyStage != stage) return;
        // Without Reroll a master is transformed once per run. With Reroll it is transformed once
        // per stage: a previous value of 0 and a current stage of 1 goes ahead only when Reroll is
        // on.
        if (InitialStages.TryGetValue(master, out var previous) && (!Plugin.Reroll.Value || previous == stage)) return;
        if (!ClassicStageInfo.instance || ClassicStageInfo.instance.monsterSelection == null) return;
        var prefab = MonsterPoolProvider.Pick();
        if (!prefab) return;
        // The stage is recorded before Transform, so a failed transformation is not tried again on
        // this stage.
        InitialStages[master] = stage;
        Transform(master, prefab, "artifact");
    }

    internal static bool Transform(CharacterMaster master, GameObject prefab, string source)
    {
        // Busy is taken only after these checks and always released in the finally block below.
        if (!NetworkServer.active || !master || !master.playerCharacterMasterController || !prefab || Busy.Contains(master)) return false;
        if (!MonsterCompatibility.IsSupported(prefab, out var reason)) { Plugin.Log.LogWarning("Cannot transform to " + prefab.name + ": " + reason); return false; }
        Busy.Add(master);
        try
        {
            SurvivorStats.Capture(master);
            var body = master.GetBody();
            // A body that exists but is dead is never transformed.
            if (body && body.healthComponent && !body.healthComponent.alive) return false;
            if (!body)
            {
                // With no body, the monster prefab is pushed as the body configuration for the
                // master. This counts as success even though no body exists yet.
                master.PushBodyHandlingConfig(new BodyHandlingConfig(prefab.GetComponent<CharacterBody>().bodyIndex, BodyHandlingPresetIndex.Monster), prefab, true);
                return true;
            }
            // Max(1) avoids dividing by zero. A body at 150 of 300 health gives 0.5, so a new body
            // with 800 full health starts at 400.
            float healthFraction = body.healthComponent ? body.healthComponent.health / Mathf.Max(1, body.healthComponent.fullHealth) : 1f;
            var oldPrefab = master.bodyPrefab;
            try { master.TransformBody(prefab.name); }
            catch (Exception error)
            {
                Plugin.Log.LogError("TransformBody failed: " + error);
                // If the failed transform left the master without a body, the old prefab is
                // restored and respawned at the old foot position.
                if (!master.GetBody() && oldPrefab) { master.bodyPrefab = oldPrefab; master.Respawn(body ? body.footPosition : Vector3.zero, Quaternion.identity, false); }
                return false;
            }
            var next = master.GetBody();
            // Counts as a failure unless the master now has a body of exactly the requested
            // prefab.
            if (!next || next.bodyIndex != prefab.GetComponent<CharacterBody>().bodyIndex) return false;
            next.RecalculateStats();
            // Stats are recalculated first so fullHealth is correct. The clamp keeps the fraction
            // between 0 and 1, and Max(1) leaves the new body alive with at least 1 health.
            if (next.healthComponent) next.healthComponent.Networkhealth = Mathf.Max(1, next.healthComponent.fullHealth * Mathf.Clamp01(healthFraction));
            MonsterCompatibility.AdaptInstance(next);
            Plugin.Log.LogInfo("Transformed master " + master.netId + " -> " + prefab.name + " (" + source + ") health=" + healthFraction.ToString("P0"));
            return true;
        }
        finally { Busy.Remove(master); }
    }
}

/// <summary>
/// Pending holds inventories for the next Tick, and Processing holds those being transformed, which
/// inventory-change events ignore. Failed holds inventories whose roll failed. They are not queued
/// again until a new essence shows up in OnInventoryChanged or OnStage clears the set.
/// </summary>
internal static class EssenceConsumption
{
    private static readonly HashSet<Inventory> Pending = new HashSet<Inventory>();
    private static readonly HashSet<Inventory> Processing = new HashSet<Inventory>();
    private static readonly HashSet<Inventory> Failed = new HashSet<Inventory>();

    internal static void Reset() { Pending.Clear(); Processing.Clear(); Failed.Clear(); }
    internal static void OnStage()
    {
        if (!NetworkServer.active) return;
        Failed.Clear();
        foreach (var controller in PlayerCharacterMasterController.instances)
            if (controller && controller.master) Queue(controller.master.inventory);
    }
    internal static void OnInventoryChanged(Inventory inventory)
    {
        if (!NetworkServer.active || !inventory || !ModContent.Essence || Processing.Contains(inventory)) return;
        if (inventory.GetItemCountPermanent(ModContent.Essence) > 0) { Failed.Remove(inventory); Queue(inventory); }
    }
    internal static void Queue(Inventory inventory)
    {
        if (NetworkServer.active && inventory && inventory.GetItemCountPermanent(ModContent.Essence) > 0 &&
            !Processing.Contains(inventory) && !Failed.Contains(inventory)) Pending.Add(inventory);
    }

    // Processes one stack at most once per inventory change, so a failed invalid-body roll cannot freeze the stage.
    internal static void Tick()
    {
        // Pending is copied and cleared before the loop so entries can be queued again during it
        // for the next Tick.
        var inventories = new List<Inventory>(Pending);
        Pending.Clear();
        foreach (var inventory in inventories)
        {
            if (!inventory || inventory.GetItemCountPermanent(ModContent.Essence) <= 0) continue;
            var master = inventory.GetComponent<CharacterMaster>();
            if (!master || !master.playerCharacterMasterController) continue;
            var body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            // A master that is mid-transformation is put back in the queue for the next Tick
            // instead of being dropped.
            if (PlayerTransformationService.IsBusy(master)) { Pending.Add(inventory); continue; }
            Processing.Add(inventory);
            try
            {
                // A pick from SpecialBossRegistry comes first, and the stage pool is used when it
                // gives null.
                var prefab = SpecialBossRegistry.TryPick() ?? MonsterPoolProvider.Pick();
                if (prefab && PlayerTransformationService.Transform(master, prefab, "essence"))
                {
                    // Only one essence is used per success. The rest of the stack is queued again,
                    // so a stack of three takes three Ticks.
                    inventory.RemoveItemPermanent(ModContent.Essence, 1);
                    if (inventory.GetItemCountPermanent(ModContent.Essence) > 0) Pending.Add(inventory);
                }
                else
                {
                    // The essence stays in the inventory and Queue skips it until the Failed entry
                    // is cleared.
                    Failed.Add(inventory);
                    Plugin.Log.LogWarning("Unstable Essence retained: no valid transformation. Retrying only on a later inventory/body/stage event.");
                }
            }
            finally { Processing.Remove(inventory); }
        }
    }
}

/// <summary>
/// Replaces eligible white, green or red rewards from normal chests, large chests and chance shrines with the essence.
/// </summary>
[HarmonyPatch(typeof(BasicPickupDropTable), "GeneratePickupPreReplacement")]
internal static class EssenceDropController
{
    /// <summary>
    /// Keys are compared with the drop table's name. This class never reads the address values.
    /// </summary>
    internal static readonly Dictionary<string, string> TableAddresses = new Dictionary<string, string>
    {
        { "dtChest1", "RoR2/Base/Chest1/dtChest1.asset" },
        { "dtChest2", "RoR2/Base/Chest2/dtChest2.asset" },
        { "dtShrineChance", "RoR2/Base/ShrineChance/dtShrineChance.asset" }
    };

    /// <summary>
    /// Needs a listed table, a pickup that is valid, not temporary and not rented, and a table
    /// filter that accepts the essence. The original reward must also be a tier 1, 2 or 3 item, so
    /// equipment and other tiers stay unchanged.
    /// </summary>
    internal static bool Eligible(BasicPickupDropTable table, UniquePickup pickup)
    {
        if (!table || !TableAddresses.ContainsKey(table.name) || !pickup.isValid || pickup.isTempItem || pickup.isRental ||
            !table.PassesFilter(PickupCatalog.FindPickupIndex(ModContent.Essence.itemIndex)))
            return false;
        var definition = PickupCatalog.GetPickupDef(pickup.pickupIndex);
        var item = definition == null ? null : ItemCatalog.GetItemDef(definition.itemIndex);
        return item && (item.tier == ItemTier.Tier1 || item.tier == ItemTier.Tier2 || item.tier == ItemTier.Tier3);
    }

    /// <summary>
    /// Runs after the original pickup is generated. The table's rng is only advanced when the
    /// essence is available. With a DropChance of 0.05, a roll below 0.05, about 5 percent, swaps
    /// in the essence.
    /// </summary>
    private static void Postfix(BasicPickupDropTable __instance, Xoroshiro128Plus rng, ref UniquePickup __result)
    {
        if (!NetworkServer.active || !Run.instance || !Eligible(__instance, __result)) return;
        if (Run.instance.IsItemAvailable(ModContent.Essence.itemIndex) && rng.nextNormalizedFloat < Plugin.DropChance.Value)
            __result = __result.WithPickupIndex(PickupCatalog.FindPickupIndex(ModContent.Essence.itemIndex));
    }
}

[HarmonyPatch(typeof(Run), "BuildDropTable")]
internal static class EssenceAvailability
{
    /// <summary>
    /// When RuleCatalog has no rule named Items.UnstableEssence, the essence is added to
    /// availableItems before the drop tables are built. This lets the IsItemAvailable check in the
    /// drop postfix pass.
    /// </summary>
    private static void Prefix(Run __instance)
    {
        if (ModContent.Essence && ModContent.Essence.itemIndex != ItemIndex.None && RuleCatalog.FindRuleDef("Items.UnstableEssence") == null)
            __instance.availableItems.Add(ModContent.Essence.itemIndex);
    }
}

/// <summary>Blocks granting the essence as a temporary item.</summary>
[HarmonyPatch(typeof(Inventory), "GiveItemTemp", new[] { typeof(ItemIndex), typeof(float) })]
internal static class TemporaryEssenceGuard
{
    // Returning false skips GiveItemTemp only when a positive count of the essence is being given.
    // Zero and negative counts, and all other items, run as normal.
    private static bool Prefix(ItemIndex itemIndex, float countToAdd) =>
        !ModContent.Essence || itemIndex != ModContent.Essence.itemIndex || countToAdd <= 0f;
}
}
