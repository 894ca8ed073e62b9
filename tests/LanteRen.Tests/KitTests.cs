/*
 * Checks claiming and giving kits end to end. It covers where each item lands and what is
 * equipped, the refusals (permission, limit, price, death and both cooldowns), the admin bypass,
 * items that don't fit and are dropped, and clothing that is swapped out. It also checks the
 * public Claim and Give calls and KitItem.Create. Every test seeds the same kits, runs commands,
 * and reads the output, the inventory listing or the player state.
 */
using Rocket.Unturned.Player;
using SDG.Unturned;
using Xunit;

namespace LanteRen.Tests
{
    public class KitTests
    {
        /// <summary>
        /// Soldier mixes worn, slot and fixed Backpack items with Amount 3 of a medkit. Food has a
        /// 1 second cooldown, once allows one claim and paid costs 30 XP. Order mixes fixed and
        /// automatic spots, rifle names an unknown vehicle, hat gives quality 50, and bag wears
        /// 209.
        /// </summary>
        private const string Kits =
            "<Kit Name=\"soldier\" Cooldown=\"60\" Experience=\"50\" VehicleId=\"301\"><Items>"
            + "<Item Id=\"201\" Page=\"Wear\" /><Item Id=\"205\" Page=\"Wear\" /><Item Id=\"101\" Page=\"Primary\" />"
            + "<Item Id=\"102\" Page=\"Backpack\" X=\"0\" Y=\"0\" /><Item Id=\"102\" Page=\"Backpack\" X=\"2\" Y=\"1\" Rot=\"1\" /><Item Id=\"104\" Amount=\"3\" />"
            + "</Items></Kit>"
            + "<Kit Name=\"food\" Cooldown=\"1\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"once\" MaxClaims=\"1\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"paid\" PriceXp=\"30\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"order\"><Items><Item Id=\"103\" Amount=\"2\" /><Item Id=\"104\" Page=\"Hands\" X=\"0\" Y=\"0\" />"
            + "<Item Id=\"104\" Page=\"Hands\" X=\"0\" Y=\"0\" /><Item Id=\"105\" Page=\"Secondary\" /><Item Id=\"101\" Page=\"Primary\" /></Items></Kit>"
            + "<Kit Name=\"rifle\" VehicleId=\"999\"><Items><Item Id=\"101\" Page=\"Primary\" /></Items></Kit>"
            + "<Kit Name=\"hat\"><Items><Item Id=\"205\" Page=\"Wear\" Quality=\"50\" /><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"bag\"><Items><Item Id=\"209\" Page=\"Wear\" /></Items></Kit>";

        /// <summary>
        /// Counts the items on page 2, which is Hands in the listing order (Primary 0, Secondary
        /// 1).
        /// </summary>
        private static int Items(string name) => UnturnedPlayer.FromName(name).Player.inventory.items[2].items.Count;

        [Fact]
        public void ClaimingPutsEachItemWhereTheKitSays()
        {
            using var server = new Server(Kits);
            string claim = server.Run("join Ann 1 kit kit.soldier", "as Ann /kit soldier");

            // The Primary rifle is equipped and the vehicle is given before the chat line.
            Assert.Contains("[equip -> Ann] holds Hunting Rifle\n[vehicle -> Ann] Offroader (301) spawned beside him\n[chat -> Ann] You got kit soldier.", claim);
            // Amount 3 gives three separate medkits, laid left to right at 0,0, 1,0 and 2,0.
            // Magazines come full (8), quality defaults to 100, and the kit's 50 experience is
            // added.
            Assert.Equal(
                "[inventory Ann] wears HAT: Cap (205) quality 100\n[inventory Ann] wears BACKPACK: Field Pack (201) quality 100\n"
                + "[inventory Ann] Primary:\n[inventory Ann]   101 Hunting Rifle at 0,0 rot 0, amount 1, quality 100\n[inventory Ann] Secondary: empty\n"
                + "[inventory Ann] Hands 5x3:\n[inventory Ann]   104 Medkit at 0,0 rot 0, amount 1, quality 100\n"
                + "[inventory Ann]   104 Medkit at 1,0 rot 0, amount 1, quality 100\n[inventory Ann]   104 Medkit at 2,0 rot 0, amount 1, quality 100\n"
                + "[inventory Ann] Backpack 6x4:\n[inventory Ann]   102 Rifle Magazine at 0,0 rot 0, amount 8, quality 100\n"
                + "[inventory Ann]   102 Rifle Magazine at 2,1 rot 1, amount 8, quality 100\n[inventory Ann] Vest 0x0: empty\n"
                + "[inventory Ann] Shirt 0x0: empty\n[inventory Ann] Pants 0x0: empty\n[inventory Ann] holds Hunting Rifle\n[inventory Ann] experience 50\n",
                server.Run("inventory Ann"));
        }

        [Fact]
        public void GivingAKitNeedsTheRightAndChargesTheGiver()
        {
            using var server = new Server(Kits);
            // Only Ann holds givekit, and she starts with 100 XP.
            server.Run("join Ann 1 kit kit.paid givekit", "join Bob 2 kit", "experience Ann 100");

            // The price is taken from the giver, so Ann drops to 100 - 30 = 70 while the beans go
            // to Bob.
            Assert.Equal("[chat -> Bob] You got kit paid from Ann.\n[chat -> Ann] You gave kit paid to Bob.\n", server.Run("as Ann /kit paid Bob"));
            Assert.Equal(70u, UnturnedPlayer.FromName("Ann").Player.skills.experience);
            Assert.Equal(1, Items("Bob"));
            Assert.Equal(0, Items("Ann"));
            Assert.Contains("[chat -> Ann] Player Zed not found.", server.Run("as Ann /kit paid Zed"));
            Assert.Contains("[chat -> Bob] You can't give kits to other players.", server.Run("as Bob /kit paid Ann"));
            // The console has no inventory, so it must name a player.
            Assert.Equal("Usage: kit name player\n", server.Run("kit paid"));
            // The console pays nothing, and its own confirmation has no chat prefix.
            Assert.Equal("[chat -> Bob] You got kit paid from Console.\nYou gave kit paid to Bob.\n", server.Run("kit paid Bob"));
            Assert.Equal("Kit nope doesn't exist. See yours with /kits.\n", server.Run("kit nope Bob"));
        }

        [Fact]
        public void EachRefusalGivesNothing()
        {
            using var server = new Server(Kits);
            // Ann has used her one claim of once and holds 10 XP, less than the 30 that paid
            // costs.
            server.Run("join Ann 1 kit kit.food kit.once kit.paid", "as Ann /kit once", "experience Ann 10");

            Assert.Contains("You don't have kit soldier. See yours with /kits.", server.Run("as Ann /kit soldier"));
            Assert.Contains("You already claimed kit once the maximum number of times (1).", server.Run("as Ann /kit once"));
            Assert.Contains("Kit paid costs 30 XP and you have 10.", server.Run("as Ann /kit paid"));
            Assert.Contains("You can't claim a kit while dead.", server.Run("kill Ann", "as Ann /kit food"));
            // Only the beans from once arrived; every refusal gave nothing.
            Assert.Equal(1, Items("Ann"));

            Assert.Contains("You got kit paid for 30 XP.", server.Run("revive Ann", "experience Ann 100", "as Ann /kit paid"));
            Assert.Equal(70u, UnturnedPlayer.FromName("Ann").Player.skills.experience);
            Assert.Contains("You got kit food.", server.Run("as Ann /kit food"));
            // Food's 1 second cooldown blocks an immediate second claim, and "wait 1" lets it
            // through.
            Assert.Contains("to claim kit food again.", server.Run("as Ann /kit food"));
            Assert.Contains("You got kit food.", server.Run("wait 1", "as Ann /kit food"));

            server.Plugin.Configuration.Instance.GlobalCooldown = 60;
            // The global cooldown set now counts from the food claim just made, and it blocks a
            // different kit.
            Assert.Contains("Wait 59 seconds to claim another kit.", server.Run("as Ann /kit paid"));
            // 4 = once, paid and food twice.
            Assert.Equal(4, Items("Ann"));
        }

        [Fact]
        public void AnAdminSkipsEveryRuleAndPaysNothing()
        {
            // Cid has no XP and a 60 second global cooldown applies, yet nothing stops him.
            using var server = new Server(Kits, "<GlobalCooldown>60</GlobalCooldown>");
            server.Run("join Cid 3 kit kits.admin");

            Assert.Equal("[chat -> Cid] Kit cooldown skipped (admin).\n[chat -> Cid] You got kit once.\n", server.Run("as Cid /kit once"));
            // The second claim of once passes its limit of 1, and paid costs him nothing.
            Assert.Contains("You got kit paid.", server.Run("as Cid /kit once", "as Cid /kit paid"));
            Assert.Equal(3, Items("Cid"));
            // Admin claims are not counted.
            Assert.Equal(0, server.Plugin.ClaimCount(3, "once"));
        }

        [Fact]
        public void FixedSpotsComeFirstThenRetriesThenDrops()
        {
            using var server = new Server(Kits);

            // In kit order the Secondary pistol is the first slot item, so it is equipped rather
            // than the Primary rifle.
            Assert.Contains("[equip -> Ann] holds Pistol", server.Run("join Ann 1 kit kit.order", "as Ann /kit order"));
            // Fixed spots are placed first: the first medkit takes 0,0. The two beans (Amount 2)
            // then fill 1,0 and 2,0, and the second medkit, whose 0,0 is taken, is retried and
            // lands at 3,0.
            Assert.Contains("Hands 5x3:\n[inventory Ann]   104 Medkit at 0,0 rot 0, amount 1, quality 100\n[inventory Ann]   103 Canned Beans at 1,0 rot 0, amount 1, quality 100\n"
                + "[inventory Ann]   103 Canned Beans at 2,0 rot 0, amount 1, quality 100\n[inventory Ann]   104 Medkit at 3,0 rot 0, amount 1, quality 100\n", server.Run("inventory Ann"));

            // Both slots are now full. The pistol falls back into Hands (9 = 4 + 4 + 1), the rifle
            // finds no room and is dropped, and nothing is equipped because a pistol is already
            // held.
            string again = server.Run("as Ann /kit order");
            Assert.Contains("[drop -> Ann] Hunting Rifle x1 falls at (10, 0, 0)\n[chat -> Ann] 1 items didn't fit and fell at your feet.\n[chat -> Ann] You got kit order.", again);
            Assert.DoesNotContain("equip", again);
            Assert.Equal(9, Items("Ann"));
        }

        [Fact]
        public void TheFirstSlotItemIsEquippedOnlyWhenNothingIsHeld()
        {
            using var server = new Server(Kits);

            Assert.Contains("holds Pistol", server.Run("join Ann 1 kit kit.order kit.rifle", "as Ann /kit order"));
            // Ann is still holding the pistol, so the rifle is stored without being equipped.
            Assert.DoesNotContain("equip", server.Run("give Ann 105 Hands 0 2", "join Bob 2 kit kit.rifle", "as Ann /kit rifle"));
            // Bob's hands are empty, so the rifle is equipped. The unknown vehicle only logs a
            // warning and the claim goes on.
            Assert.Contains("[equip -> Bob] holds Hunting Rifle\n[Warning] [LanteRen] Kit rifle: vehicle 999 not found.", server.Run("as Bob /kit rifle"));
        }

        [Fact]
        public void WornClothingComesBackUnlessItsPageHoldsItems()
        {
            using var server = new Server(Kits);
            // Ann wears a Cap and a Field Pack that holds a magazine.
            server.Run("join Ann 1 kit kit.hat kit.bag", "wear Ann 205", "wear Ann 201", "give Ann 102 Backpack 0 0");

            // The kit's Cap at quality 50 replaces the worn one, which goes into Hands at 1,0
            // after the beans.
            Assert.Contains("[inventory Ann] wears HAT: Cap (205) quality 50\n", server.Run("as Ann /kit hat", "as Ann /kit bag", "inventory Ann"));
            // The School Bag is not worn because the Field Pack still holds items; it goes into
            // Hands instead.
            Assert.Contains("Hands 5x3:\n[inventory Ann]   103 Canned Beans at 0,0 rot 0, amount 1, quality 100\n"
                + "[inventory Ann]   205 Cap at 1,0 rot 0, amount 1, quality 100\n[inventory Ann]   209 School Bag at 3,0", server.Run("inventory Ann"));
            Assert.Equal("Field Pack", UnturnedPlayer.FromName("Ann").Player.clothing.backpackAsset.FriendlyName);
        }

        [Fact]
        public void PublicCallsClaimWithTheRulesAndGiveWithout()
        {
            using var server = new Server(Kits);
            // Ann is dead and has no permission for once.
            server.Run("join Ann 1 kit.food", "kill Ann");
            var ann = UnturnedPlayer.FromName("Ann");

            // Claim applies the rules, so being dead refuses food.
            Assert.False(server.Plugin.Claim(ann, server.Plugin.FindKit("food")));
            // Give skips the rules: it returns 0 here while the beans still reach her Hands, and
            // no claim is counted.
            Assert.Equal(0, server.Plugin.Give(ann, server.Plugin.FindKit("once")));
            Assert.Equal(1, Items("Ann"));
            Assert.Equal(0, server.Plugin.ClaimCount(1, "once"));
        }

        [Fact]
        public void CreateClampsQualityAndCopiesState()
        {
            using var server = new Server();
            // Quality is out of range, Ammo sets the amount and Metadata becomes the item state.
            var kit = new KitItem { Asset = (ItemAsset)Assets.find(EAssetType.ITEM, 102), Quality = 150, Ammo = 5, Metadata = new byte[] { 1, 2 } };
            Item item = kit.Create();

            // 150 is clamped to 100.
            Assert.Equal(100, item.quality);
            Assert.Equal(5, item.amount);
            Assert.Equal(new byte[] { 1, 2 }, item.state);
            // The state is a copy, so changing the kit's bytes later can't change an item already
            // made.
            Assert.NotSame(kit.Metadata, item.state);
            kit.Quality = 40;
            kit.Ammo = 0;
            Assert.Equal(40, kit.Create().quality);
            // Ammo 0 gives the magazine's full amount of 8.
            Assert.Equal(8, kit.Create().amount);
        }
    }
}
