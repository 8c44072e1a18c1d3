/*
 * These tests drive the plug-in through whole simulated runs and check stack sizes and time left
 * at chosen moments. With the default 30 s lead, a 100 s food falls due at 70 s. Each test takes a
 * fresh Game in a using block.
 */
using CyvaNia.AutoFood;
using HarmonyLib;
using Xunit;

namespace AutoFood.Tests
{
    public sealed class JobTests
    {
        [Fact]
        public void StartBindsTheSettingsAndEatsNothingWithoutALocalPlayer()
        {
            // The stored SettingsVersion is seeded at 1 before start, and the plug-in moves it to
            // 2.
            using (Game game = new Game(config => config.Bind("Internal", "SettingsVersion", 1, "").Value = 1))
            {
                Assert.True(game.Setting<bool>("Enabled").Value);
                Assert.Equal(30f, game.Setting<float>("SecondsBeforeExpiry").Value);
                Assert.Equal(1f, game.Setting<float>("RetrySeconds").Value);
                Assert.Equal(2, game.Setting<int>("SettingsVersion", "Internal").Value);
                Assert.Contains("active", game.Log.ToString());

                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 3, "Meat");
                game.Eat(meat);
                Player.m_localPlayer = null;
                // The meat would fall due at 70 s, but with no local player it is never renewed,
                // and its stack stays at 2 after the hand meal.
                game.RunUntil(90f);
                Assert.Equal(2, meat.m_stack);
            }
        }

        [Fact]
        public void RenewsEachFoodFromTheInventoryBeforeItRunsOut()
        {
            using (Game game = new Game())
            {
                // The decoy shares the "Meat" shared name but has a different prefab, so it must
                // never be taken for the cooked meat.
                ItemDrop.ItemData decoy = game.Stock("Meat", 100f, 5, "RawMeat");
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 3, "CookedMeat");
                ItemDrop.ItemData bread = game.Stock("Bread", 100f, 3, "Bread");
                ItemDrop.ItemData honey = game.Stock("Honey", 40f, 4);
                game.Eat(meat);
                game.Eat(bread);
                game.Eat(honey);

                // Honey is due at half its burn time, 20 s, which is shorter than the 30 s lead; the
                // game lets it be eaten only below half, so the meal's retry a second later eats it.
                game.RunUntil(19.5f);
                Assert.Equal(3, honey.m_stack);
                game.RunUntil(21.5f);
                Assert.Equal(2, honey.m_stack);
                // More than 39 s left means the renewal came within about a second of the moment
                // honey became edible.
                Assert.True(game.Left(honey) > 39f);

                // Meat and bread are due together at 30 s left: one meal, then the other a second later.
                game.RunUntil(70.5f);
                // Only the sum is checked because the test does not pin down which of meat and
                // bread is renewed first: 4 after the hand meals, 3 after the first renewal.
                Assert.Equal(3, meat.m_stack + bread.m_stack);
                game.RunUntil(72f);
                Assert.Equal(2, meat.m_stack + bread.m_stack);
                Assert.True(game.Left(meat) > 97f && game.Left(bread) > 97f);
                Assert.Equal(5, decoy.m_stack);
            }
        }

        [Fact]
        public void RenewsARememberedFoodThatRanOutAsSoonAsASlotIsFree()
        {
            using (Game game = new Game())
            {
                game.Setting<float>("SecondsBeforeExpiry").Value = 0f;
                ItemDrop.ItemData meat = game.Stock("Meat", 20f, 2, "Meat");
                // The lead is 0 and the burn is 20 s, so nothing is eaten while the meat is
                // active. When the stub removes it at 20 s, it is renewed on that same step at the
                // full 20 s.
                game.Eat(meat);
                game.RunUntil(19.5f);
                Assert.Equal(1, meat.m_stack);
                game.RunUntil(20f);
                Assert.Equal(0, meat.m_stack);
                Assert.Equal(20f, game.Left(meat));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RetriesAMealThatIsOutOfStockOrBlockedAfterRetrySeconds(bool busy)
        {
            using (Game game = new Game())
            {
                game.Setting<float>("RetrySeconds").Value = 5f;
                // When not busy, the single piece is eaten by hand and the stock is empty at 70 s.
                // When busy, the attack blocks the meal at 70 s. Either way the next try comes 5 s
                // later, at 75 s.
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, busy ? 2 : 1, "Meat");
                game.Eat(meat);
                game.Player.m_attacking = busy;
                game.RunUntil(70f);
                // The restock is a new item object, so the later assertions follow it.
                if (!busy) meat = game.Stock("Meat", 100f, 1, "Meat");
                game.Player.m_attacking = false;
                game.RunUntil(74.5f);
                Assert.Equal(1, meat.m_stack);
                game.RunUntil(75f);
                Assert.Equal(0, meat.m_stack);
                Assert.Equal(100f, game.Left(meat));
            }
        }

        [Fact]
        public void ForgetsAFoodThatTheGameReplacedWhenThePlayerAteAnotherByHand()
        {
            using (Game game = new Game())
            {
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 2, "Meat");
                ItemDrop.ItemData bread = game.Stock("Bread", 100f, 9, "Bread");
                ItemDrop.ItemData honey = game.Stock("Honey", 100f, 1, "Honey");
                ItemDrop.ItemData fish = game.Stock("Fish", 100f, 2, "Fish");
                game.Eat(meat);
                game.RunUntil(20f);
                game.Eat(bread);
                game.Eat(honey);
                game.RunUntil(55f);
                game.Eat(fish);
                // At 55 s the meat has 45 s left, below half its burn, while bread and honey have
                // 65 s left. So the stub replaces the meat with the fish.
                Assert.Equal(0f, game.Left(meat));

                // Honey runs out of stock and its slot frees at 120 s.
                game.RunUntil(130f);
                // Meat kept its one piece when honey's slot freed, so it was forgotten. Fish,
                // eaten by hand at 55 s, fell due at 125 s and used its last piece.
                Assert.Equal(1, meat.m_stack);
                Assert.Equal(0, fish.m_stack);
            }
        }

        [Fact]
        public void AppliesChangedSettingsFromTheNextFrame()
        {
            using (Game game = new Game())
            {
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 3, "Meat");
                game.Eat(meat);
                game.Setting<bool>("Enabled").Value = false;
                // While disabled, the meat passes its 70 s due time and is not renewed.
                game.RunUntil(75f);
                Assert.Equal(2, meat.m_stack);

                game.Setting<bool>("Enabled").Value = true;
                game.RunUntil(75.5f);
                // Once re-enabled, the overdue meat is renewed within one 0.5 s step.
                Assert.Equal(1, meat.m_stack);

                game.RunUntil(135f);
                Assert.Equal(1, meat.m_stack);
                // After the renewal at 75.5 s, a 30 s lead gives a due time of 145.5 s. A 45 s
                // lead moves it to 130.5 s, already past, so the next step eats it.
                game.Setting<float>("SecondsBeforeExpiry").Value = 45f;
                game.RunUntil(135.5f);
                Assert.Equal(0, meat.m_stack);
            }
        }

        [Theory]
        [InlineData("death")]
        [InlineData("puke")]
        [InlineData("new player")]
        public void ForgetsEverythingOnDeathVomitingOrANewLocalPlayer(string cause)
        {
            using (Game game = new Game())
            {
                // The meat runs out while out of stock, and stays remembered until restocked.
                game.Eat(game.Stock("Meat", 100f, 1, "Meat"));
                game.RunUntil(101f);
                // Death goes through the patched OnDeath, a puke appears only as an SE_Puke in the
                // status list, and a new player replaces the one the meal belonged to.
                if (cause == "death") game.Player.OnDeath();
                if (cause == "puke") game.Player.GetSEMan().GetStatusEffects().Add(new SE_Puke());
                if (cause == "new player") Player.m_localPlayer = new Player();
                // The restock goes into whichever player is now local, so it would be found if the
                // meal were still remembered.
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 1, "Meat", Player.m_localPlayer);
                game.RunUntil(110f);
                Assert.Equal(1, meat.m_stack);
            }
        }

        [Fact]
        public void UnloadingRemovesTheHooks()
        {
            using (Game game = new Game())
            {
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 3, "Meat");
                game.Eat(meat);
                Assert.True(Harmony.HasAnyPatches(AutoFoodPlugin.PluginGuid));
                game.Call("OnDestroy");
                Assert.False(Harmony.HasAnyPatches(AutoFoodPlugin.PluginGuid));
                // With the hooks removed, the meat passes its 70 s due time untouched.
                game.RunUntil(90f, false);
                Assert.Equal(2, meat.m_stack);
            }
        }
    }
}
