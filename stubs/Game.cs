// Stand-in for the game's own types, which are not served here. It plays the game's food rules
// only where the plug-in meets them: up to three foods, their timers, eating and death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name;
            public float m_foodBurnTime;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return _items;
    }
}

public class StatusEffect
{
}

public class SE_Puke : StatusEffect
{
}

public class SEMan
{
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return _effects;
    }
}

public class Player
{
    public const int MaxFoods = 3;
    public static Player m_localPlayer;
    private readonly List<Food> _foods = new List<Food>();
    private readonly Inventory _inventory = new Inventory();
    private readonly SEMan _seMan = new SEMan();
    private bool _dead;
    /// <summary>Set by the host while the player attacks.</summary>
    public bool m_attacking;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public List<Food> GetFoods() { return _foods; }
    public Inventory GetInventory() { return _inventory; }
    public SEMan GetSEMan() { return _seMan; }
    public bool IsDead() { return _dead; }
    public bool InAttack() { return m_attacking; }

    /// <summary>
    /// This stub ignores quiet, while the game's CanEat uses that flag to decide whether to show
    /// the player a message when a food can't be eaten.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool quiet)
    {
        Food same = Active(item);
        if (same != null) return IsLow(same);
        return _foods.Count < MaxFoods || _foods.Exists(IsLow);
    }

    // The hooked methods are never inlined, so that a caller compiled before the patches still
    // runs through them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool automatic)
    {
        if (!CanEat(item, false)) return false;
        Food food = Active(item);
        if (food == null)
        {
            if (_foods.Count >= MaxFoods) _foods.Remove(_foods.Find(IsLow));
            food = new Food { m_item = item };
            _foods.Add(food);
        }
        food.m_time = item.m_shared.m_foodBurnTime;
        if (--item.m_stack <= 0) inventory.GetAllItems().Remove(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in _foods) food.m_time -= dt;
        _foods.RemoveAll(food => food.m_time <= 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        _dead = true;
        _foods.Clear();
    }

    private Food Active(ItemDrop.ItemData item)
    {
        return _foods.Find(food => food.m_item.m_shared.m_name == item.m_shared.m_name);
    }

    private static bool IsLow(Food food)
    {
        return food.m_time < food.m_item.m_shared.m_foodBurnTime * 0.5f;
    }
}
