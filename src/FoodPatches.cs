/*
 * Harmony prefix and postfix patches on the player's UpdateFood, ConsumeItem and OnDeath hand each
 * call to one shared FoodEngine. Install puts the engine and the error sink in static fields that
 * every hook reads, so it must run before the game calls a patched method. Each prefix takes a
 * FoodState[] from the engine and passes it out through Harmony's __state. The matching postfix
 * gets that array back after the game's own method has run.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace CyvaNia.AutoFood
{
    /// <summary>
    /// Joins the engine's hooks to the game's Player: its food timers, its eating and its death.
    /// Each hook reports an exception instead of breaking the game's method, and does nothing once
    /// Reset has forgotten the engine.
    /// </summary>
    internal static class FoodPatches
    {
        private static FoodEngine _engine;
        private static Action<Exception> _report;

        internal static void Install(Harmony harmony, Type player, FoodEngine engine, Action<Exception> report)
        {
            _engine = engine;
            _report = report;
            Type inventory = FoodApi.RequireType("Inventory");
            // ItemDrop's nested ItemData is looked up so that ConsumeItem is picked by its exact
            // parameter types, among any other overloads.
            Type item = FoodApi.RequireType("ItemDrop").GetNestedType("ItemData", BindingFlags.Public | BindingFlags.NonPublic);
            Patch(harmony, player, "UpdateFood", new[] { typeof(float), typeof(bool) }, nameof(BeforeUpdate), nameof(AfterUpdate));
            Patch(harmony, player, "ConsumeItem", new[] { inventory, item, typeof(bool) }, nameof(BeforeConsume), nameof(AfterConsume));
            // Type.EmptyTypes picks the parameterless OnDeath, and the null postfix name makes
            // Hook return null, so this method gets only a prefix.
            Patch(harmony, player, "OnDeath", Type.EmptyTypes, nameof(Death), null);
        }

        internal static void Reset()
        {
            _engine = null;
            _report = null;
        }

        private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, string prefix, string postfix)
        {
            harmony.Patch(FoodApi.Method(type, name, parameters), Hook(prefix), Hook(postfix));
        }

        private static HarmonyMethod Hook(string name)
        {
            // The hooks are found by name among FoodPatches' non-public static methods, so they
            // must stay private static. Install passes their names with nameof, so a rename stays
            // in step.
            return name == null ? null : new HarmonyMethod(typeof(FoodPatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static void Guard(Action hook)
        {
            // After Reset the hook returns at once, and a before-hook then hands the postfix a
            // null state.
            if (_engine == null) return;
            try { hook(); }
            catch (Exception exception) { _report?.Invoke(exception); }
        }

        /// <summary>
        /// Harmony fills __instance with the patched player and __0 and __1 with the first two
        /// arguments by position. The local is needed because a lambda cannot assign an out
        /// parameter.
        /// </summary>
        private static void BeforeUpdate(object __instance, float __0, bool __1, out FoodState[] __state)
        {
            FoodState[] state = null;
            Guard(() => state = _engine.BeforeFoodUpdate(__instance, __0, __1));
            __state = state;
        }

        private static void AfterUpdate(object __instance, FoodState[] __state)
        {
            Guard(() => _engine.AfterFoodUpdate(__instance, __state));
        }

        private static void BeforeConsume(object __instance, out FoodState[] __state)
        {
            FoodState[] state = null;
            Guard(() => state = _engine.BeforeManualConsumption(__instance));
            __state = state;
        }

        /// <summary>
        /// __result is ConsumeItem's return value, so the engine learns whether the meal was
        /// actually eaten; the stub gives false when CanEat refuses.
        /// </summary>
        private static void AfterConsume(object __instance, FoodState[] __state, bool __result)
        {
            Guard(() => _engine.AfterManualConsumption(__instance, __state, __result));
        }

        private static void Death(object __instance)
        {
            Guard(() => _engine.CancelFor(__instance));
        }
    }
}
