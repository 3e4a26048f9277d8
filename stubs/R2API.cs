// Stand-in for the R2API modules (R2API.*), which can't be had here: a small working replacement of
// the language, content, item and networking calls the plugin makes. Written from the plugin's calls,
// not R2API's code.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace R2API
{
    /// <summary>Base text per language ("generic" serves every language), with overlays over it; RoR2.Language reads it.</summary>
    public static class LanguageAPI
    {
        static readonly Dictionary<string, Dictionary<string, string>> Base = new Dictionary<string, Dictionary<string, string>>();
        static readonly List<LanguageOverlay> Overlays = new List<LanguageOverlay>();

        public static void Add(string key, string value) => Add(key, value, "generic");

        public static void Add(string key, string value, string language)
        {
            if (!Base.TryGetValue(language, out var table)) Base[language] = table = new Dictionary<string, string>();
            table[key] = value;
        }

        public static LanguageOverlay AddOverlay(Dictionary<string, Dictionary<string, string>> languageDictionary)
        {
            var overlay = new LanguageOverlay(languageDictionary);
            Overlays.Add(overlay);
            return overlay;
        }

        /// <summary>The newest overlay first, then the base text; the language before "generic".</summary>
        internal static string Find(string token, string language)
        {
            foreach (var tables in Overlays.AsEnumerable().Reverse().Select(o => o.texts).Append(Base))
                foreach (string name in new[] { language, "generic" })
                    if (tables.TryGetValue(name, out var table) && table.TryGetValue(token, out string text)) return text;
            return null;
        }

        public sealed class LanguageOverlay
        {
            internal readonly Dictionary<string, Dictionary<string, string>> texts;
            internal LanguageOverlay(Dictionary<string, Dictionary<string, string>> texts) { this.texts = texts; }
            public void Remove() => Overlays.Remove(this);
        }
    }

    /// <summary>Puts content into the lists that the host's catalogs are built from.</summary>
    public static class ContentAddition
    {
        public static bool AddArtifactDef(ArtifactDef artifactDef) => Add(ContentManager.artifactDefs, artifactDef);
        public static bool AddItemTierDef(ItemTierDef itemTierDef) => Add(ContentManager.itemTierDefs, itemTierDef);

        internal static bool Add<T>(List<T> content, T def) where T : UnityEngine.Object
        {
            if (!def || content.Contains(def)) return false;
            content.Add(def);
            return true;
        }
    }

    public static class ItemAPI
    {
        public static bool Add(CustomItem item) => ContentAddition.Add(ContentManager.itemDefs, item.ItemDef);
    }

    public sealed class CustomItem
    {
        public CustomItem(ItemDef itemDef, ItemDisplayRule[] itemDisplayRules) { ItemDef = itemDef; }
        public ItemDef ItemDef { get; }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1 }

    public static class NetworkingAPI
    {
        static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterMessageType<T>() where T : INetMessage, new() => Registered.Add(typeof(T));

        /// <summary>
        /// Writes the message; the receiver reads the bytes into a new instance on its next frame and
        /// calls OnReceived. The stand-in has one peer, the host, which is also its only client, so
        /// every destination reaches it.
        /// </summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!Registered.Contains(type)) throw new ArgumentException("Message type not registered: " + type);
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            NetworkClient.incoming.Enqueue(() =>
            {
                var received = (INetMessage)Activator.CreateInstance(type);
                received.Deserialize(new NetworkReader(bytes));
                received.OnReceived();
            });
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    /// <summary>Read in a multiplayer handshake; the stand-in has no other peers to check.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
