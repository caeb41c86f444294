using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class BalanceTests
    {
        [Fact]
        public void PriceUsesTheClampedTierRate()
        {
            var s = new BalanceSettings();
            Assert.Equal(15000, Balance.Price(0.5, 2, s));
            Assert.Equal(Balance.Price(1, 7, s), Balance.Price(1, 12, s));
        }
    }
}
