// A plain stand-in for the game's API, not the game: what a mod is handed when the game loads it.
using System;
using System.IO;
using Mafi.Collections;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Newtonsoft.Json.Linq;

namespace Mafi.Core.Mods
{
    public sealed class ModManifest
    {
        public readonly string RootDirPath;

        public ModManifest(string rootDirPath) => RootDirPath = rootDirPath;
    }

    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public abstract class DataOnlyMod
    {
        protected DataOnlyMod(ModManifest manifest) => JsonConfig = new JsonConfig(Path.Combine(manifest.RootDirPath, "modconfigs.json"));

        public JsonConfig JsonConfig { get; }

        public virtual void EarlyInit(DependencyResolver resolver)
        {
        }

        public abstract void RegisterPrototypes(ProtoRegistrator registrator);

        public virtual void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>The values of a mod's modconfigs.json; a missing file reads as empty.</summary>
    public sealed class JsonConfig
    {
        private readonly string m_path;

        public JsonConfig(string path) => m_path = path;

        public int GetInt(string name, int fallback)
        {
            JObject values = File.Exists(m_path) ? JObject.Parse(File.ReadAllText(m_path)) : new JObject();
            JToken value = values[name];
            if (value == null)
            {
                return fallback;
            }
            if (value.Type != JTokenType.Integer)
            {
                throw new FormatException("'" + name + "' is not a whole number: " + value);
            }
            return value.Value<int>();
        }
    }

    public sealed class ProtoRegistrator
    {
        public readonly ProtosDb PrototypesDb;
        public readonly ResearchNodeProtoBuilder ResearchNodeProtoBuilder;

        public ProtoRegistrator(ProtosDb prototypesDb)
        {
            PrototypesDb = prototypesDb;
            ResearchNodeProtoBuilder = new ResearchNodeProtoBuilder(prototypesDb);
        }

        public void RegisterData<T>() where T : IModData, new() => new T().RegisterData(this);
    }
}
