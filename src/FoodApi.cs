/*
 * Adapts the game's player, inventory and item objects for FoodEngine through reflection alone.
 * The constructor resolves each member once and throws if a required field or method is missing or
 * has an unexpected type. Optional members (burn time, drop prefab, status-effect manager, busy
 * checks) are stored as null or left out. The public methods then read active foods as FoodState
 * entries, identify items by FoodKind, detect the purge effect, and eat the first inventory stack
 * of a given kind after a series of gating checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CyvaNia.AutoFood
{
    internal sealed class FoodApi : IFoodApi
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so lookups succeed whatever access
        /// level the game declares.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Holds either a FieldInfo or a PropertyInfo; LocalPlayer checks which one it is.
        /// </summary>
        private readonly MemberInfo _local;
        private readonly MethodInfo _foods;
        private readonly FieldInfo _foodItem;
        private readonly FieldInfo _time;
        private readonly FieldInfo _shared;
        private readonly FieldInfo _sharedName;
        private readonly FieldInfo _duration;
        private readonly FieldInfo _prefab;
        private readonly PropertyInfo _prefabName;
        private readonly FieldInfo _stack;
        private readonly MethodInfo _inventory;
        private readonly MethodInfo _allItems;
        private readonly MethodInfo _canEat;
        private readonly MethodInfo _consume;
        private readonly MethodInfo _isDead;
        private readonly MethodInfo _seMan;
        private readonly MethodInfo _statusEffects;
        /// <summary>
        /// Player predicates returning bool; any of them returning true makes ConsumeSame report
        /// Blocked.
        /// </summary>
        private readonly List<MethodInfo> _busy = new List<MethodInfo>();

        internal FoodApi(Type player, Type inventory, Type item)
        {
            // A field is preferred, and the property is looked up only when no field of that name
            // exists.
            _local = (MemberInfo)player.GetField("m_localPlayer", All) ??
                     player.GetProperty("m_localPlayer", All);
            if (_local == null) throw new MissingMemberException("Player.m_localPlayer");
            Type food = player.GetNestedType("Food", BindingFlags.Public | BindingFlags.NonPublic);
            if (food == null) throw new TypeLoadException("Player.Food");
            // Field and Method throw on a missing member or an exact type mismatch, which aborts
            // construction and lets the plugin's catch disable the mod.
            _foods = Method(player, "GetFoods", Type.EmptyTypes);
            _foodItem = Field(food, "m_item", item);
            _time = Field(food, "m_time", typeof(float));
            _shared = Field(item, "m_shared");
            _sharedName = Field(_shared.FieldType, "m_name", typeof(string));
            // The lookup is tolerant, and the logic falls back to the active
            // status when this optional balancing field is unavailable.
            _duration = _shared.FieldType.GetField("m_foodBurnTime", All);
            // A burn-time field of any type other than float is ignored, so Foods reports a zero
            // duration instead of failing the cast.
            if (_duration != null && _duration.FieldType != typeof(float)) _duration = null;
            _prefab = item.GetField("m_dropPrefab", All);
            // The drop prefab's name, when reachable, becomes the preferred identity in FoodKind;
            // without it items are identified by shared name only.
            _prefabName = _prefab?.FieldType.GetProperty("name", All);
            _stack = Field(item, "m_stack", typeof(int));
            _inventory = Method(player, "GetInventory", Type.EmptyTypes);
            _allItems = Method(inventory, "GetAllItems", Type.EmptyTypes);
            // Resolved with the exact parameter lists that ConsumeSame passes, so the argument
            // arrays there must keep this order.
            _canEat = Method(player, "CanEat", new[] { item, typeof(bool) }, typeof(bool));
            _consume = Method(player, "ConsumeItem", new[] { inventory, item, typeof(bool) }, typeof(bool));
            _isDead = Method(player, "IsDead", Type.EmptyTypes, typeof(bool));
            _seMan = player.GetMethod("GetSEMan", All, null, Type.EmptyTypes, null);
            _statusEffects = _seMan?.ReturnType.GetMethod("GetStatusEffects", All, null, Type.EmptyTypes, null);

            // Only the predicates present on this Player type with a bool return are kept; absent
            // ones are skipped.
            foreach (string name in new[] { "IsTeleporting", "IsSleeping", "InCutscene", "IsRunning",
                                            "InAttack", "InDodge", "IsStaggering", "InMinorAction" })
            {
                MethodInfo method = player.GetMethod(name, All, null, Type.EmptyTypes, null);
                if (method != null && method.ReturnType == typeof(bool)) _busy.Add(method);
            }
        }

        public object LocalPlayer
        {
            get
            {
                FieldInfo field = _local as FieldInfo;
                return field != null ? field.GetValue(null) : ((PropertyInfo)_local).GetValue(null, null);
            }
        }

        public bool IsAlive(object player)
        {
            return player != null && !(bool)_isDead.Invoke(player, null);
        }

        /// <summary>
        /// Reads the food's m_time as its remaining effect time; FoodEngine treats values at or
        /// below zero as expired.
        /// </summary>
        public float Remaining(object token)
        {
            return (float)_time.GetValue(token);
        }

        public bool IsPurging(object player)
        {
            // Without the status-effect members the purge check reports false.
            if (_seMan == null || _statusEffects == null) return false;
            object manager = _seMan.Invoke(player, null);
            IEnumerable effects = manager == null ? null : _statusEffects.Invoke(manager, null) as IEnumerable;
            if (effects == null) return false;
            foreach (object effect in effects)
            {
                // Walks up the base types, so any effect deriving from SE_Puke also counts.
                for (Type type = effect?.GetType(); type != null; type = type.BaseType)
                {
                    if (type.Name == "SE_Puke") return true;
                }
            }
            return false;
        }

        public List<FoodState> Foods(object player)
        {
            List<FoodState> result = new List<FoodState>();
            // Null entries and items with neither a prefab nor a shared name are skipped, so the
            // result can be shorter than the game's list.
            IEnumerable foods = _foods.Invoke(player, null) as IEnumerable;
            if (foods == null) return result;
            foreach (object food in foods)
            {
                if (food == null) continue;
                object item = _foodItem.GetValue(food);
                FoodKind kind = Kind(item);
                if (kind == null) continue;
                object shared = _shared.GetValue(item);
                // Zero marks an unknown duration; NeedsRenewal then applies the configured lead
                // without the half-duration cap.
                float duration = _duration == null || shared == null ? 0f : (float)_duration.GetValue(shared);
                result.Add(new FoodState { Token = food, Kind = kind, Duration = duration });
            }
            return result;
        }

        /// <summary>
        /// Returns null when the item, its shared data, or both names are missing; an empty prefab
        /// name still yields a kind identified by shared name.
        /// </summary>
        private FoodKind Kind(object item)
        {
            if (item == null) return null;
            object shared = _shared.GetValue(item);
            if (shared == null) return null;
            string sharedName = (string)_sharedName.GetValue(shared);
            object prefab = _prefab?.GetValue(item);
            string prefabName = prefab == null || _prefabName == null
                ? null : _prefabName.GetValue(prefab, null) as string;
            if (string.IsNullOrEmpty(prefabName) && string.IsNullOrEmpty(sharedName)) return null;
            return new FoodKind { Prefab = prefabName, SharedName = sharedName };
        }

        /// <summary>
        /// Returns Blocked when the player is not the current local player or is dead, Missing when
        /// there is no inventory or no stack with a positive count matching kind, and otherwise
        /// Blocked if any busy predicate, CanEat or ConsumeItem refuses. The stock search runs
        /// before the busy checks, so an empty stock is reported as Missing even while the player
        /// is busy.
        /// </summary>
        public ConsumeResult ConsumeSame(object player, FoodKind kind)
        {
            // Ne jamais choisir dynamiquement un autre prefab comme « l'aliment suivant ».
            // Chaque Meal possède sa propre identité, ses propres essais et sa propre confirmation.
            if (player != LocalPlayer || !IsAlive(player)) return ConsumeResult.Blocked;
            object inventory = _inventory.Invoke(player, null);
            if (inventory == null) return ConsumeResult.Missing;
            IEnumerable items = _allItems.Invoke(inventory, null) as IEnumerable;
            if (items == null) return ConsumeResult.Missing;
            object item = null;
            foreach (object candidate in items)
            {
                // The first matching stack in inventory enumeration order is used.
                if (candidate != null && (int)_stack.GetValue(candidate) > 0 &&
                    kind.Matches(Kind(candidate)))
                {
                    item = candidate;
                    break;
                }
            }
            if (item == null) return ConsumeResult.Missing;
            foreach (MethodInfo busy in _busy) if ((bool)busy.Invoke(player, null)) return ConsumeResult.Blocked;
            if (!(bool)_canEat.Invoke(player, new[] { item, false })) return ConsumeResult.Blocked;
            // Eaten only means ConsumeItem returned true; FoodEngine still waits for the effect
            // time to rise before treating the meal as confirmed.
            if (!(bool)_consume.Invoke(player, new[] { inventory, item, true })) return ConsumeResult.Blocked;
            return ConsumeResult.Eaten;
        }

        /// <summary>
        /// Searches each loaded assembly and returns the first type with this exact full name,
        /// throwing TypeLoadException when none has it.
        /// </summary>
        internal static Type RequireType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            throw new TypeLoadException("Valheim type not found: " + name);
        }

        private static FieldInfo Field(Type type, string name, Type expected = null)
        {
            FieldInfo result = type.GetField(name, All);
            // The type check is exact equality, so a field of a derived or assignable type is
            // rejected as well.
            if (result == null || (expected != null && result.FieldType != expected))
                throw new MissingFieldException(type.FullName, name);
            return result;
        }

        internal static MethodInfo Method(Type type, string name, Type[] parameters, Type expected = null)
        {
            MethodInfo result = type.GetMethod(name, All, null, parameters, null);
            if (result == null || (expected != null && result.ReturnType != expected))
                throw new MissingMethodException(type.FullName, name);
            return result;
        }
    }
}
