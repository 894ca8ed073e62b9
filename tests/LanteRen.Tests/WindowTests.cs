using System;
using System.Collections;
using System.Reflection;
using Rocket.Unturned.Player;
using StandIn;
using Xunit;

namespace LanteRen.Tests
{
    public class WindowTests
    {
        // e is locked for Ann; c is at its limit and d on cooldown (and at its limit) for her.
        internal const string Kits =
            "<Kit Name=\"a\" Cooldown=\"3\" PhotoUrl=\"http://img/a.png\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"b\" PriceXp=\"1500\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"c\" MaxClaims=\"1\" PriceXp=\"5\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"d\" Cooldown=\"100\" MaxClaims=\"1\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"e\" Cooldown=\"3600\" ContentsUrl=\"http://img/e.png\"><Items><Item Id=\"104\" Amount=\"2\" /><Item Id=\"101\" Page=\"Primary\" /><Item Id=\"999\" /></Items></Kit>"
            + "<Kit Name=\"f\"><Items><Item Id=\"103\" /></Items></Kit>";

        /// <summary>
        /// Seeds saved state for one steam id: a cooldown on d ending 100 seconds after this string
        /// is built, in UTC round-trip format, and one claim each on c and d, which matches their
        /// MaxClaims of 1.
        /// </summary>
        internal static string Data(ulong steamId) =>
            "<Cooldowns><Cooldown SteamId=\"" + steamId + "\" Kit=\"d\" End=\"" + DateTime.UtcNow.AddSeconds(100).ToString("o") + "\" /></Cooldowns>"
            + "<Claims><Claim SteamId=\"" + steamId + "\" Kit=\"c\" Count=\"1\" /><Claim SteamId=\"" + steamId + "\" Kit=\"d\" Count=\"1\" /></Claims>";

        /// <summary>
        /// The permissions cover every kit but e, which is why e's card is locked; the id 1 matches
        /// Data(1), so the seeded records belong to this player.
        /// </summary>
        private const string Ann = "join Ann 1 kit kits kit.a kit.b kit.c kit.d kit.f";

        [Fact]
        public void KitsOpensTheWindowWithACardPerKit()
        {
            using var server = new Server(Kits, null, Data(1));
            string window = server.Run(Ann, "as Ann /kits");

            // Six cards need only the first rows, so rows 2 and 3 are hidden and row 1 is left
            // untouched.
            Assert.Contains("[ui -> Ann] effect 47308 (Kits window) shown, key 308\n[ui -> Ann] text Title_Text.Kits = Kits\n[ui -> Ann] hide KitRow_2.Kits\n[ui -> Ann] hide KitRow_3.Kits\n", window);
            Assert.DoesNotContain("KitRow_1", window);
            Assert.Contains("[ui -> Ann] show Photo_0.Kits\n[ui -> Ann] image Photo_0.Kits = http://img/a.png\n[ui -> Ann] text Status_0_Text.Kits = Claim\n", window);
            // The price is written with a thousands separator, so 1500 becomes "1,500 XP".
            Assert.Contains("text Status_1_Text.Kits = 1,500 XP\n", window);
            Assert.Contains("text Status_2_Text.Kits = Limit reached\n", window);
            // d's cooldown ends 100 s after Data ran; a little time has passed, and 99.x s is
            // shown rounded down as 1m 39s.
            Assert.Contains("text Status_3_Text.Kits = 1m 39s\n", window);
            // Card 4 is kit e: its claim button and status are hidden and the locked variants are
            // shown.
            Assert.Contains("[ui -> Ann] hide Kit_4_Button.Kits\n[ui -> Ann] hide Status_4_Text.Kits\n[ui -> Ann] show Locked_4_Button.Kits\n"
                + "[ui -> Ann] show LockedStatus_4.Kits\n[ui -> Ann] text Locked_4_Text.Kits = Locked\n", window);
            // The modal flag is switched on only after every card has been written.
            Assert.EndsWith("text Status_5_Text.Kits = Claim\n[ui -> Ann] widget flag Modal on\n", window);
        }

        [Fact]
        public void ButtonsShowDetailsClaimAndClose()
        {
            using var server = new Server(Kits, null, Data(1));
            server.Run(Ann, "as Ann /kits");

            // The item count is the number of item entries, not their amounts: three entries give
            // "3 items" even though one has Amount 2; 3600 s reads "1 hour".
            Assert.Equal("[ui -> Ann] text KitName_Text.Kits = e\n[ui -> Ann] text Info_Text.Kits = Cooldown: 1 hour · 3 items\n"
                + "[ui -> Ann] text DetailLocked_Text.Kits = Locked\n[ui -> Ann] text Back_Text.Kits = Back\n[ui -> Ann] hide Panel.Kits\n"
                + "[ui -> Ann] show Detail.Kits\n[ui -> Ann] show Contents.Kits\n[ui -> Ann] image Contents.Kits = http://img/e.png\n", server.Run("click Ann Locked_4_Button.Kits"));
            Assert.Equal("[ui -> Ann] hide Detail.Kits\n[ui -> Ann] show Panel.Kits\n", server.Run("click Ann Back_Button.Kits"));

            // Stale slots, a kit deleted since, malformed names and other effects' buttons do nothing.
            server.Run("deletekit f");
            // An empty transcript means that none of these six clicks logged a chat, UI or host
            // line.
            Assert.Equal("", server.Run("click Ann Kit_5_Button.Kits", "click Ann Kit_9_Button.Kits", "click Ann Kit_-1_Button.Kits", "click Ann Kit_x_Button.Kits", "click Ann Locked_4_Button.Other", "click Ann Kit_0_Text.Kits"));

            // A claim that fails keeps the window open.
            Assert.Equal("[chat -> Ann] You already claimed kit c the maximum number of times (1).\n", server.Run("click Ann Kit_2_Button.Kits"));
            // A successful claim closes the window by clearing the effect and turning the modal
            // flag off.
            Assert.Equal("[chat -> Ann] You got kit a.\n[ui -> Ann] effect 47308 cleared\n[ui -> Ann] widget flag Modal off\n", server.Run("click Ann Kit_0_Button.Kits"));
            Assert.Equal("[host] Ann sees no UI effect\n", server.Run("click Ann Close_Button.Kits"));
            // Clicking the blocker closes a reopened window the same way as a claim does.
            Assert.EndsWith("[ui -> Ann] effect 47308 cleared\n[ui -> Ann] widget flag Modal off\n", server.Run("as Ann /kits", "click Ann Blocker_Button.Kits"));
        }

        [Fact]
        public void ChangedStatusesAreRewrittenEachSecondUntilTheWindowCloses()
        {
            using var server = new Server(Kits);
            // Claiming a, which has a 3 s cooldown, before opening the window makes card 0 count
            // down.
            server.Run(Ann, "join Bob 2 kits kit.f", "as Ann /kit a", "as Ann /kits", "as Bob /kits");

            string ticks = server.Run("wait 2");
            Assert.Contains("[ui -> Ann] text Status_0_Text.Kits = 1s\n[ui -> Ann] text Status_0_Text.Kits = 0s\n", ticks);
            // The lengths match only if nothing mentions Status_1 or the second player, so
            // unchanged statuses are never rewritten.
            Assert.Equal(ticks.Length, ticks.Replace("Status_1", "").Replace("[ui -> Bob]", "").Length);

            // After the first player leaves, a tick logs nothing more for that player's window.
            Assert.Equal("[host] Ann left\n", server.Run("leave Ann", "wait 1"));
            // Bob's window, opened again as the only one, keeps one timer, not two.
            server.Run("as Bob /kits");
            var timers = typeof(Host).Assembly.GetType("StandIn.Scheduler").GetField("calls", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Single((IEnumerable)timers.GetValue(null));
            // Shutdown closes the windows that are still open; Run() with no commands returns the
            // lines logged since the last call.
            server.Host.Shutdown();
            Assert.StartsWith("[ui -> Bob] effect 47308 cleared\n[ui -> Bob] widget flag Modal off\n", server.Run());
        }

        [Fact]
        public void MenuLineNamesTheKitThatIsReadySoonest()
        {
            using var server = new Server(Kits);
            server.Run(Ann);
            var ann = UnturnedPlayer.FromName("Ann").Player;

            Assert.Equal("", LanteRenPlugin.MenuLine(ann));
            server.Run("as Ann /kit d", "as Ann /kit a");
            // a, with 3 s, is ready before d, with 100 s; the time left is rounded down to 2s.
            Assert.Equal("a in 2s", LanteRenPlugin.MenuLine(ann));
        }
    }
}
