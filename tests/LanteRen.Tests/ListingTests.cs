using Xunit;

namespace LanteRen.Tests
{
    public class ListingTests
    {
        [Fact]
        public void TheConsoleListsEveryKitWithItsPrice()
        {
            using var server = new Server("<Kit Name=\"starter\" Cooldown=\"60\" /><Kit Name=\"vip\" PriceXp=\"12500\" MaxClaims=\"2\" />");

            Assert.EndsWith("\nYour kits: starter, vip [12,500 XP]\n", server.Run("kits"));
            server.Run("deletekit starter", "deletekit vip");
            Assert.Equal("You don't have any kits yet.\n", server.Run("kits"));
        }
    }
}
