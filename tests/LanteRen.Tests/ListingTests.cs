/*
 * Checks the text form of /kits: which kits each caller sees, the markers after a name (claims
 * used out of the maximum, time left in short form, price with thousands separators), and how long
 * lists are split across several sends. Kits and data come from WindowTests and from inline XML.
 */
using System.Linq;
using Xunit;

namespace LanteRen.Tests
{
    public class ListingTests
    {
        /// <summary>
        /// Configuration fragment that makes players get the chat listing instead of the window, as
        /// the test names show.
        /// </summary>
        private const string NoWindow = "<UIEffectId>999</UIEffectId>";

        [Fact]
        public void TheConsoleListsEveryKitWithItsPrice()
        {
            using var server = new Server("<Kit Name=\"starter\" Cooldown=\"60\" /><Kit Name=\"vip\" PriceXp=\"12500\" MaxClaims=\"2\" />");

            // The console sees every kit; the price 12500 is shown as 12,500, and MaxClaims is not
            // shown.
            Assert.EndsWith("\nYour kits: starter, vip [12,500 XP]\n", server.Run("kits"));
            server.Run("deletekit starter", "deletekit vip");
            Assert.Equal("You don't have any kits yet.\n", server.Run("kits"));
        }

        [Fact]
        public void APlayerWithoutTheWindowGetsHisOwnKitsListed()
        {
            using var server = new Server(WindowTests.Kits, NoWindow, WindowTests.Data(1));

            // Only kits Ann holds a permission for are listed, so e is left out. Used claims show
            // as (1/1) and time left in short form.
            Assert.EndsWith("\n[chat -> Ann] Your kits: a, b [1,500 XP], c (1/1) [5 XP], d (1m 39s) (1/1), f\n", server.Run("join Ann 1 kits kit.a kit.b kit.c kit.d kit.f", "as Ann /kits"));
            Assert.EndsWith("\n[chat -> Bob] You don't have any kits yet.\n", server.Run("join Bob 2 kits", "as Bob /kits"));
        }

        [Fact]
        public void AdminsSeeNoCooldownsOrCounts()
        {
            using var server = new Server(WindowTests.Kits, NoWindow, WindowTests.Data(3));

            // The admin sees every kit, e included, with prices but without time left or claim
            // counts.
            Assert.EndsWith("\n[chat -> Cid] Your kits: a, b [1,500 XP], c [5 XP], d, e, f\n", server.Run("join Cid 3 kits kits.admin", "as Cid /kits"));
        }

        [Fact]
        public void LongListingsGoOutInSendsOfAtMost1800Bytes()
        {
            string name = new string('k', 130);
            // 25 kits, each named with 130 "k"s and a number from 10 to 34.
            using var server = new Server(string.Concat(Enumerable.Range(10, 25).Select(n => "<Kit Name=\"" + name + n + "\" />")));
            // Raw output shows one send per line; the first line is skipped and empty lines are
            // dropped.
            string[] sends = server.Raw("kits").Split('\n').Skip(1).Where(s => s.Length > 0).ToArray();

            // Each name takes 162 bytes of markup: ten and their commas make 1638, an eleventh would make 1802.
            Assert.Equal(new[] { 10, 10, 5 }, sends.Select(s => s.Split(',').Length));
            Assert.StartsWith("Your kits: " + name + "10, ", sends[0]);
            Assert.StartsWith(name + "20, ", sends[1]);
        }
    }
}
