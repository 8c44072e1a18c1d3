// The host's part, as the loader and the engine play it: a local player with some food, the
// plug-in started, and frames of simulated time. It prints each food whose time left jumps and
// each stack that changes.
using System;
using System.Collections.Generic;
using System.Reflection;
using CyvaNia.AutoFood;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Player player = new Player();
        // The plug-in works on Player.m_localPlayer; the first JobTests case shows that with it
        // null nothing is eaten.
        Player.m_localPlayer = player;
        ItemDrop.ItemData meat = Food(player, "CookedMeat", "Cooked meat", 60f, 3);
        ItemDrop.ItemData honey = Food(player, "Honey", "Honey", 40f, 2);

        AutoFoodPlugin plugin = new AutoFoodPlugin();
        Call(plugin, "Awake");
        // The meals come after Awake, so the plug-in is running when they happen: meat is left at
        // 60 s and a stack of 2, honey at 40 s and 1.
        player.ConsumeItem(player.GetInventory(), meat, false);
        player.ConsumeItem(player.GetInventory(), honey, false);

        // The dictionary is keyed by the Food object itself, which the stub renews in place, so a
        // rise in m_time under the same key marks a renewal.
        Dictionary<Player.Food, float> times = new Dictionary<Player.Food, float>();
        Dictionary<ItemDrop.ItemData, int> stacks = new Dictionary<ItemDrop.ItemData, int>
        {
            { meat, meat.m_stack }, { honey, honey.m_stack }
        };
        const float dt = 0.5f;
        for (int frame = 0; frame < 400; frame++)
        {
            // The clock moves before anything reads it, so the timers and the plug-in see the same
            // time within one frame.
            Time.time += dt;
            Time.deltaTime = dt;
            Time.realtimeSinceStartup = Time.time;
            // The timers tick first, so Update sees this frame's time left, including a food that
            // has just expired and been removed.
            player.UpdateFood(dt, false);
            Call(plugin, "Update");
            foreach (Player.Food food in player.GetFoods())
            {
                if (times.TryGetValue(food, out float before) && food.m_time > before)
                    Console.WriteLine("{0,6:0.0}s  {1} eaten again: {2:0.0}s -> {3:0.0}s left",
                        Time.time, food.m_item.m_shared.m_name, before, food.m_time);
                times[food] = food.m_time;
            }
            // The keys are copied first because the body writes stacks[item] inside the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(stacks.Keys))
            {
                // An item that has left the inventory counts as 0, whatever its m_stack still
                // holds.
                int stack = player.GetInventory().GetAllItems().Contains(item) ? item.m_stack : 0;
                if (stack != stacks[item])
                    Console.WriteLine("{0,6:0.0}s  {1}: {2} left in the inventory{3}", Time.time,
                        item.m_shared.m_name, stack, stack == 0 ? ", out of stock" : "");
                stacks[item] = stack;
            }
        }
        Call(plugin, "OnDestroy");
    }

    private static ItemDrop.ItemData Food(Player player, string prefab, string name, float burnTime, int stack)
    {
        // The prefab name differs from the display name, and RuleTests shows that FoodKind
        // compares prefab names when both sides have one.
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = new GameObject(prefab) };
        item.m_shared.m_name = name;
        item.m_shared.m_foodBurnTime = burnTime;
        player.GetInventory().GetAllItems().Add(item);
        return item;
    }

    private static void Call(AutoFoodPlugin plugin, string name)
    {
        // The lifecycle methods are non-public, so they are reached by reflection; a wrong name
        // leaves GetMethod null and makes Invoke throw.
        typeof(AutoFoodPlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }
}
