/*
 * Registers a plugin that defines a Fermenting skill, binds its settings to a config file synced
 * through ServerSync, and applies the assembly's Harmony patches. Awake creates the skill first
 * and then binds each setting through config, which also registers the setting for syncing. The
 * exp gain and exp loss settings push their values into the skill at startup and again on every
 * later change. A file watcher reloads the config whenever the file changes on disk. OnDestroy
 * saves the config and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Fermenting.Utils;
using HarmonyLib;
using ServerSync;
using SkillManager;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Fermenting
{
    [BepInPlugin(modGUID, modName, modVersion)]

    public class Plugin : BaseUnityPlugin
    {
        private const string modGUID = "seltetor.Fermenting";
        public const string modName = "Fermenting";
        public const string modAuthor = "seltetor";
        public const string modVersion = "1.0.9";

        public const string modLink = "https://valheim.thunderstore.io/package/seltetor/FermenterSkill/";

        private static string configFileName = $"{modGUID}.cfg";
        /// <summary>
        /// This is the full path OnConfigChanged checks, built from the same file name the watcher
        /// filters on.
        /// </summary>
        private static string configFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + configFileName;
        public static readonly ManualLogSource FLogger = BepInEx.Logging.Logger.CreateLogSource(modName);
        private static readonly Harmony _harmony = new Harmony(modGUID);
        /// <summary>
        /// The minimum required version is set equal to the current version, so the sync check
        /// accepts nothing older than this build.
        /// </summary>
        private static readonly ConfigSync _configSync = new ConfigSync(modGUID) { DisplayName = modName, CurrentVersion = modVersion, MinimumRequiredVersion = modVersion };

        private static ConfigEntry<Toggle> _serverConfigLocked;
        public static ConfigEntry<float> _productionSpeed;
        public static ConfigEntry<int> _productOutput;
        private static ConfigEntry<float> _expGainFactor;
        public static ConfigEntry<int> _displayProductionTimeLevel;
        public static ConfigEntry<Toggle> _displayExpGained;
        private static ConfigEntry<int> _expLoss;

        private static Skill _fermenting;

        /// <summary>
        /// Adds a synced or not-synced note to the description, binds the entry in this plugin's
        /// config file and registers it with ServerSync. Entries are synced unless
        /// synchronizedConfig is passed as false.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedConfig = true)
        {
            ConfigDescription extendedDescription = new ConfigDescription(description.Description + (synchronizedConfig ? " [Synced with Server]" : " [Not Synced with Server]"), description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = base.Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = _configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedConfig;

            return configEntry;
        }
        private void ConfigWatcher()
        {
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, configFileName);
            fileSystemWatcher.Changed += OnConfigChanged;
            fileSystemWatcher.Created += OnConfigChanged;
            fileSystemWatcher.Renamed += OnConfigChanged;
            fileSystemWatcher.IncludeSubdirectories = true;
            // Events are raised through BepInEx's synchronizing object instead of directly on the
            // watcher's own thread, so Reload runs there.
            fileSystemWatcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            // A rename or delete can leave no file at the path, and then there is nothing to
            // reload.
            if (!File.Exists(configFileFullPath)) { return; }

            try
            {
                Logging.LogDebug("OnConfigChanged called..");

                base.Config.Reload();
            }
            catch
            {
                Logging.LogError($"There was an issue loading your {configFileName}");
                Logging.LogError("Please check your config entries for spelling and format!");
            }
        }

        public void Awake()
        {
            // The skill must exist before the settings below, because their SettingChanged
            // handlers write into it.
            _fermenting = new Skill(modName, "Fermenting.png");
            _fermenting.Description.English("Increase production speed and product output of Fermenters.");
            _fermenting.Configurable = false;

            _serverConfigLocked = config("1- ServerSync", "Lock Configuration", Toggle.On, new ConfigDescription("If On, the configuration is locked and can be changed by server admins only."));
            _configSync.AddLockingConfigEntry(_serverConfigLocked);

            // 2 General
            _productionSpeed = config("2- General", "Production Speed", 2400f, new ConfigDescription("Base production speed of fermenters in seconds.\n(Vanilla: 2400)", new AcceptableValueRange<float>(60f, 2400f)));

            _productOutput = config("2- General", "Product Output", 6, new ConfigDescription("Additional product amount at skill level 100.", new AcceptableValueRange<int>(1, 20)));

            _displayProductionTimeLevel = config("2- General", "Display Duration Level", 5, new ConfigDescription("Required skill level to display the production speed of fermenters.", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { ShowRangeAsPercent = false }));

            // 3 Skill Exp
            _expGainFactor = config("3- Skill Exp", "Exp Gain Factor", 1f, new ConfigDescription("Exp gain factor for Fermenting skill.", new AcceptableValueRange<float>(0.1f, 5f)));
            // SettingChanged fires only on later changes, so the next line copies the initial
            // value into the skill. Exp loss uses the same pairing.
            _expGainFactor.SettingChanged += (a, c) => _fermenting.SkillGainFactor = _expGainFactor.Value;
            _fermenting.SkillGainFactor = _expGainFactor.Value;

            _expLoss = config("3- Skill Exp", "Exp Loss", 0, new ConfigDescription("Skill exp loss on death.", new AcceptableValueRange<int>(0, 100)));
            _expLoss.SettingChanged += (a, c) => _fermenting.SkillLoss = _expLoss.Value;
            _fermenting.SkillLoss = _expLoss.Value;

            _displayExpGained = config("3- Skill Exp", "Display Exp Gained", Toggle.On, new ConfigDescription("Enable/Disables exp gain notification."));

            // Applies every Harmony patch in this assembly, after all config entries have been
            // bound.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The watcher starts last, so file changes made before this point do not trigger a
            // reload.
            ConfigWatcher();
        }
        private void OnDestroy()
        {
            // Current values are written back to the file before the patches are removed.
            Config.Save();
            _harmony.UnpatchSelf();
        }
    }
}
