// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;

namespace Mafi.Core.Mods;

/// <summary>What the game read from the mod's manifest.json.</summary>
public sealed class ModManifest {
}

/// <summary>The mod's settings: the values that the game set, by key.</summary>
public sealed class ModJsonConfig {
    private readonly Dict<string, object> m_values = new Dict<string, object>();

    public void SetValue(string key, object value) {
        m_values[key] = value;
    }

    public int GetInt(string key, int defaultValue) {
        return m_values.TryGetValue(key, out object value) ? Convert.ToInt32(value) : defaultValue;
    }
}

public abstract class DataOnlyMod {
    protected DataOnlyMod(ModManifest manifest) {
    }

    public ModJsonConfig JsonConfig { get; } = new ModJsonConfig();

    public abstract void RegisterPrototypes(ProtoRegistrator registrator);

    public virtual void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) {
    }
}

public sealed class ProtosDb {
    private readonly List<object> m_protos = new List<object>();

    public void Add(object proto) {
        m_protos.Add(proto);
    }

    public IEnumerable<T> All<T>() {
        return m_protos.OfType<T>();
    }
}

public sealed class ProtoRegistrator {
    public ProtosDb PrototypesDb { get; } = new ProtosDb();
}
