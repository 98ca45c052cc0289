// Stand-in for the rest of the ServerSync library (not served). No game server runs here to sync with, and
// its protocol would outgrow all its callers: values stay local, and ConfigSync only keeps what is registered.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    internal class ConfigSync
    {
        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;
        public readonly List<OwnConfigEntryBase> allConfigs = new();
        public ConfigEntryBase? lockedConfig;

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new(configEntry);
            allConfigs.Add(syncedEntry);
            return syncedEntry;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = lockingConfig;
    }

    internal abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public object? LocalBaseValue;
        public object? BoxedValue;
        protected bool localIsOwner = true; // no server here: the local side owns every value

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority) => Identifier = identifier;
    }
}
