// Stand-in for the ServerSync library (config syncing between server and clients), without a network:
// it keeps the synced entries and the lock, which comes from the locking entry unless set directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }

    public class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> m_entries = new List<OwnConfigEntryBase>();
        private OwnConfigEntryBase m_lockingEntry;
        private bool? m_forcedLock;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        public ConfigSync(string name) { Name = name; }


        /// <summary>Set directly, the lock stays at that value; otherwise it follows the locking entry (non-zero is locked).</summary>
        public bool IsLocked
        {
            get => m_forcedLock ?? (m_lockingEntry != null && ((IConvertible)m_lockingEntry.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0);
            set => m_forcedLock = value;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            foreach (OwnConfigEntryBase existing in m_entries)
                if (existing.BaseConfig == configEntry) return (SyncedConfigEntry<T>)existing;
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
            m_entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (m_lockingEntry != null && m_lockingEntry.BaseConfig != lockingConfig)
                throw new Exception("Cannot initialize locking ConfigEntry twice");
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            m_lockingEntry = synced;
            return synced;
        }
    }
}
