/*
 * Boots the mod: Awake binds the settings, resolves the game types by reflection, builds a FoodApi
 * and a FoodEngine whose clock and settings are read live through delegates, and passes the engine
 * and the throttled Report logger to FoodPatches.Install. Update then calls the engine's Tick once
 * per frame. Any failure during startup removes the patches and leaves the engine null, so Update
 * returns at once.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CyvaNia.AutoFood
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class AutoFoodPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cyvania.autofood";
        public const string PluginName = "Auto Food by CyvaNia";
        public const string PluginVersion = "1.0.3";
        private Harmony _harmony;
        private FoodEngine _engine;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _lead;
        private ConfigEntry<float> _retry;
        /// <summary>
        /// Earliest realtimeSinceStartup at which Report may log again; it starts at zero, so the
        /// first exception is always logged.
        /// </summary>
        private float _nextError;

        private void Awake()
        {
            _enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Renouveler le même aliment de l'inventaire avant la fin de son effet.");
            _lead = Config.Bind(
                "General",
                "SecondsBeforeExpiry",
                30f,
                new ConfigDescription(
                    "Commencer à remanger lorsqu'il reste ce nombre de secondes d'effet.",
                    new AcceptableValueRange<float>(0f, 600f)));
            // Bounded to 0.1 to 60 seconds here, and FoodEngine also clamps each retry delay to at
            // least 0.1 seconds.
            _retry = Config.Bind(
                "General",
                "RetrySeconds",
                1f,
                new ConfigDescription(
                    "Délai entre les nouveaux essais d'un repas bloqué ou les contrôles d'un stock vide. Une consommation à la fois, espacée d'au moins une seconde.",
                    new AcceptableValueRange<float>(0.1f, 60f)));

            ConfigEntry<int> version = Config.Bind("Internal", "SettingsVersion", 0,
                "Version interne de migration des réglages.");
            // Only raises the stored settings version to 2; no other setting is changed here.
            if (version.Value < 2)
            {
                version.Value = 2;
            }

            _harmony = new Harmony(PluginGuid);
            try
            {
                Type player = FoodApi.RequireType("Player");
                Type item = FoodApi.RequireType("ItemDrop").GetNestedType("ItemData",
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (item == null) throw new TypeLoadException("ItemDrop.ItemData");

                FoodApi api = new FoodApi(player, FoodApi.RequireType("Inventory"), item);
                // The lambdas read the config entries on every call, so edited settings take
                // effect without rebuilding the engine.
                _engine = new FoodEngine(api, () => UnityEngine.Time.time,
                    () => _lead.Value, () => _enabled.Value, () => _retry.Value);
                FoodPatches.Install(_harmony, player, _engine, Report);
                Logger.LogInfo("Auto Food " + PluginVersion + " by CyvaNia " +
                    "active. Remembers each food, renews before expiry, confirms effects and " +
                    "processes meals one at a time. Client-side installation.");
            }
            catch (Exception exception)
            {
                // Patches installed before the failure are removed and the engine is cleared, so
                // Update stops acting on a half-built setup.
                _harmony.UnpatchAll(PluginGuid);
                FoodPatches.Reset();
                _engine = null;
                Logger.LogError("Auto Food could not start: incompatible Valheim API. " + exception);
            }
        }

        private void Update()
        {
            // A zero or negative frame delta, as when Unity's time scale is zero, skips the tick.
            if (_engine == null || UnityEngine.Time.deltaTime <= 0f) return;
            // On an exception the engine drops every remembered meal and rebuilds them from the
            // next observation instead of acting on possibly inconsistent state.
            try { _engine.Tick(); }
            catch (Exception exception) { _engine.Reset(); Report(exception); }
        }

        private void Report(Exception exception)
        {
            // Update peut s'exécuter des centaines de fois par seconde : la même
            // exception n'est journalisée qu'une fois toutes les 15 secondes.
            if (UnityEngine.Time.realtimeSinceStartup < _nextError) return;
            _nextError = UnityEngine.Time.realtimeSinceStartup + 15f;
            Logger.LogWarning("Auto Food: " + exception);
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may not have reached these objects.
            _harmony?.UnpatchAll(PluginGuid);
            FoodPatches.Reset();
            _engine?.Reset();
        }
    }
}
