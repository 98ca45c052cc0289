using BepInEx.Configuration;
using JetBrains.Annotations;
using System.Linq;
using UnityEngine;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
        public object? LocalBaseValue; // Used to revert a locked value

        protected OwnConfigEntryBase()
        {
        }
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>
        /// This changes the value in a way it gets restored once it is removed from the SyncedList
        /// </summary>
        /// <param name="value">value to set</param>
        public void AssignLocalValue(T value)
        {
            // With no stored base value, the config is written directly. Otherwise the stored base
            // is replaced and the live value is left as is.
            if (LocalBaseValue == null)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            // BoxedValue holds a T, set through the constructor or this setter.
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            Value = value;
        }

        /// <summary>
        /// This changes the value in a way it gets restored once it is removed from the SyncedList
        /// </summary>
        /// <param name="value">value to set</param>
        public void AssignLocalValue(T value)
        {
            // The owner writes the live value. Others only update the value restored once it
            // leaves the synced list.
            if (localIsOwner)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }

    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Entries are editable unless this is set to true.
        /// </summary>
        [UsedImplicitly] public bool? ReadOnly = false;
        [UsedImplicitly] public bool? ShowRangeAsPercent;
    }
}
