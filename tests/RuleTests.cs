/*
 * These tests check three rules: how two food kinds are matched, which remembered meals are
 * dropped once there are more than the most foods seen, and that FoodApi rejects a game type whose
 * shape does not fit.
 */
using System;
using CyvaNia.AutoFood;
using Xunit;

namespace AutoFood.Tests
{
    public sealed class RuleTests
    {
        [Theory]
        [InlineData("Meat", "Meat", "RawMeat", "Meat", false)]
        [InlineData("Meat", "Meat", "Meat", "Raw meat", true)]
        [InlineData(null, "Meat", "Meat", "Meat", true)]
        [InlineData(null, "", null, "", false)]
        public void PrefabNamesDecideOnlyWhenBothSidesHaveOneElseEqualSharedNames(
            string prefab, string name, string otherPrefab, string otherName, bool matches)
        {
            // Row by row: different prefabs decide against equal names; equal prefabs decide
            // despite different names; a missing prefab on one side falls back to equal names; and
            // the last row expects no match when both names are empty.
            FoodKind kind = new FoodKind { Prefab = prefab, SharedName = name };
            Assert.Equal(matches, kind.Matches(new FoodKind { Prefab = otherPrefab, SharedName = otherName }));
        }

        [Fact]
        public void DropsInactiveMealsBeyondTheMostFoodsSeenOutOfStockFirst()
        {
            using (Game game = new Game())
            {
                // With a 0 s lead, each meal is renewed only after it expires: honey at 8 s, bread
                // at 10 s.
                game.Setting<float>("SecondsBeforeExpiry").Value = 0f;
                ItemDrop.ItemData meat = game.Stock("Meat", 100f, 2, "Meat");
                ItemDrop.ItemData bread = game.Stock("Bread", 10f, 2, "Bread");
                ItemDrop.ItemData honey = game.Stock("Honey", 8f, 1, "Honey");
                game.Eat(meat);
                game.Eat(bread);
                game.Eat(honey);
                // Honey, then bread run out while the player attacks: honey is out of stock, bread blocked.
                // Eating fish by hand makes a fourth meal, and honey goes though bread is older.
                game.Player.m_attacking = true;
                game.RunUntil(10.5f);
                game.Eat(game.Stock("Fish", 100f, 1, "Fish"));
                honey = game.Stock("Honey", 8f, 1, "Honey");
                game.Player.m_attacking = false;
                // Meat and fish hold two slots, so the free third goes to bread. Honey was
                // dropped, so its restocked piece stays untouched.
                game.RunUntil(15f);
                Assert.Equal(0, bread.m_stack);
                Assert.Equal(1, honey.m_stack);
            }
        }

        private sealed class NoLocalPlayer
        {
        }

        /// <summary>
        /// This class has the static m_localPlayer and GetFoods, so the check gets as far as
        /// Food.m_time, whose type is double and not float.
        /// </summary>
        private sealed class WrongFoodTime
        {
            public static object m_localPlayer;
            public object GetFoods() { return null; }

            public sealed class Food
            {
                public ItemDrop.ItemData m_item;
                public double m_time;
            }
        }

        [Theory]
        [InlineData(typeof(NoLocalPlayer), typeof(MissingMemberException))]
        [InlineData(typeof(WrongFoodTime), typeof(MissingFieldException))]
        public void RefusesAGameTypeThatLacksAMemberItNeeds(Type player, Type error)
        {
            // Assert.Throws needs the exact exception type, so the first row fails if the missing
            // m_localPlayer is reported as a MissingFieldException.
            Assert.Throws(error, () => new FoodApi(player, typeof(Inventory), typeof(ItemDrop.ItemData)));
        }
    }
}
