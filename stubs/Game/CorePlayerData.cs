// Stand-in for the game's save data: PlayerData (the fields the plug-in reads and writes, and
// the by-name accessors the PlayMaker actions use) and SceneData (persistent per-scene values).
using System;
using System.Collections.Generic;
using System.Reflection;
using GlobalEnums;

/// <summary>The save's player state. The by-name accessors read and write the fields and
/// properties of this class through reflection.</summary>
public class PlayerData
{
    public static PlayerData instance;

    public int health = 5, maxHealth = 5, maxHealthBase = 5;
    public int silk, silkMax = 9, silkRegenMax = 3;
    public bool IsSilkSpoolBroken;
    public string HeroCorpseScene;
    public bool disableInventory, atBench, isInvincible;
    public string respawnScene = "", respawnMarkerName = "";
    public int respawnType;
    public MapZone mapZone;
    public ExtraRestZones extraRestZone;
    public string nonLethalRespawnScene = "", nonLethalRespawnMarker = "";
    public int nonLethalRespawnType;
    public string CurrentCrestID = "";
    public bool IsCurrentCrestTemp;
    public bool HasStoredMemoryState;
    public StoredMemoryState PreMemoryState;

    /// <summary>The current health cap.</summary>
    public int CurrentMaxHealth => maxHealth;

    /// <summary>The current silk cap.</summary>
    public int CurrentSilkMax => silkMax;

    /// <summary>The values saved on entering a memory.</summary>
    public struct StoredMemoryState
    {
        public int Silk;
    }

    public void AddHealth(int amount) => health = Math.Min(health + amount, CurrentMaxHealth);

    public void TakeHealth(int amount) => health = Math.Max(health - amount, 0);

    /// <summary>Runs just before the game writes the save.</summary>
    public void OnBeforeSave() { }

    public int GetInt(string name) => GetVariable<int>(name);
    public void SetInt(string name, int value) => SetVariable(name, value);
    public bool GetBool(string name) => GetVariable<bool>(name);
    public void SetBool(string name, bool value) => SetVariable(name, value);
    public float GetFloat(string name) => GetVariable<float>(name);
    public void SetFloat(string name, float value) => SetVariable(name, value);
    public string GetString(string name) => GetVariable<string>(name);
    public void SetString(string name, string value) => SetVariable(name, value);

    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The field or property of that name, or the type's default when none exists.</summary>
    public T GetVariable<T>(string name)
    {
        object value = GetVariable(name);
        return value is T t ? t : default;
    }

    /// <summary>The field or property of that name, or null when none exists.</summary>
    public object GetVariable(string name)
    {
        FieldInfo f = typeof(PlayerData).GetField(name, Members);
        if (f != null) return f.GetValue(this);
        PropertyInfo p = typeof(PlayerData).GetProperty(name, Members);
        return p != null && p.CanRead ? p.GetValue(this) : null;
    }

    /// <summary>Writes the field or settable property of that name; unknown names are ignored.</summary>
    public void SetVariable<T>(string name, T value)
    {
        FieldInfo f = typeof(PlayerData).GetField(name, Members);
        if (f != null) { f.SetValue(this, value); return; }
        PropertyInfo p = typeof(PlayerData).GetProperty(name, Members);
        if (p != null && p.CanWrite) p.SetValue(this, value);
    }
}

/// <summary>A persistent value kept for one object of one scene.</summary>
public class PersistentItemData<T>
{
    public string ID;
    public string SceneName;
    public T Value;
    public bool IsSemiPersistent;
    public bool Mutator;
}

/// <summary>A list of persistent values keyed by scene and id.</summary>
public class PersistentItemDataCollection<T>
{
    readonly Dictionary<(string, string), PersistentItemData<T>> items = new Dictionary<(string, string), PersistentItemData<T>>();

    public void SetValue(PersistentItemData<T> item) => items[(item.SceneName, item.ID)] = item;

    public bool TryGetValue(string sceneName, string id, out PersistentItemData<T> item) => items.TryGetValue((sceneName, id), out item);

    /// <summary>The stored value, or the type's default when none is stored.</summary>
    public T GetValueOrDefault(string sceneName, string id) => items.TryGetValue((sceneName, id), out var item) ? item.Value : default;

    public IEnumerable<PersistentItemData<T>> Enumerate() => items.Values;
}

/// <summary>The save's per-scene persistent values.</summary>
public class SceneData
{
    public static SceneData instance;

    public PersistentItemDataCollection<bool> PersistentBools = new PersistentItemDataCollection<bool>();
    public PersistentItemDataCollection<int> PersistentInts = new PersistentItemDataCollection<int>();
}
