using Xunit;

namespace AutoFood.Tests
{
    public sealed class JobTests
    {
        [Fact]
        public void RenewsEachFoodFromTheInventoryBeforeItRunsOut()
        {
            using (Game game = new Game())
            {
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
                Assert.True(game.Left(honey) > 39f);

                // Meat and bread are due together at 30 s left: one meal, then the other a second later.
                game.RunUntil(70.5f);
                Assert.Equal(3, meat.m_stack + bread.m_stack);
                game.RunUntil(72f);
                Assert.Equal(2, meat.m_stack + bread.m_stack);
                Assert.True(game.Left(meat) > 97f && game.Left(bread) > 97f);
                Assert.Equal(5, decoy.m_stack);
            }
        }
    }
}
