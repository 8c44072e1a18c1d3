using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using CyvaNia.AutoFood;
using UnityEngine;
using Xunit;

// The game's state is static (the local player, the clock, the patches): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoFood.Tests
{
    /// <summary>
    /// The host's part, as the example plays it: a local player, the plug-in started with Awake,
    /// and frames of the player's UpdateFood followed by the plug-in's Update.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal readonly Player Player = new Player();
        internal readonly AutoFoodPlugin Plugin = new AutoFoodPlugin();
        internal readonly StringWriter Log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        internal Game(Action<ConfigFile> beforeAwake = null)
        {
            Time.time = 0f;
            Time.realtimeSinceStartup = 0f;
            Player.m_localPlayer = Player;
            Console.SetOut(Log);
            beforeAwake?.Invoke(Plugin.Config);
            Call("Awake");
        }

        internal ConfigEntry<T> Setting<T>(string key, string section = "General")
        {
            return Plugin.Config.Bind(section, key, default(T), "");
        }

        internal ItemDrop.ItemData Stock(string name, float burnTime, int stack, string prefab = null, Player player = null)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            item.m_shared.m_foodBurnTime = burnTime;
            if (prefab != null) item.m_dropPrefab = new GameObject(prefab);
            (player ?? Player).GetInventory().GetAllItems().Add(item);
            return item;
        }

        internal void Eat(ItemDrop.ItemData item)
        {
            Assert.True(Player.ConsumeItem(Player.GetInventory(), item, false));
        }

        /// <summary>Runs frames of half a second until the clock reaches the given time.</summary>
        internal void RunUntil(float time, bool update = true)
        {
            while (Time.time < time)
            {
                Time.time += 0.5f;
                Time.deltaTime = 0.5f;
                Time.realtimeSinceStartup = Time.time;
                Player.UpdateFood(0.5f, false);
                if (update) Call("Update");
            }
        }

        internal float Left(ItemDrop.ItemData item)
        {
            Player.Food food = Player.GetFoods().Find(active => active.m_item.m_shared.m_name == item.m_shared.m_name);
            return food == null ? 0f : food.m_time;
        }

        internal void Call(string name)
        {
            typeof(AutoFoodPlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
        }

        public void Dispose()
        {
            Call("OnDestroy");
            Player.m_localPlayer = null;
            Console.SetOut(_console);
        }
    }
}
