// Stand-in for the ConditionalConfigSync plug-in ("_shudnal.ConditionalConfigSync"). There is no server here,
// so a sync keeps the entries, lock and versions it is given and the local values stay in force.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public class ConditionalConfigSyncPlugin : BaseUnityPlugin { }

    public class ConditionalConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired, IsLocked;
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        public ConditionalConfigSync(string name) { Name = name; }
        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry) { Entries.Add(entry); return entry; }
    }
}
