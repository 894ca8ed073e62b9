/*
 * Checks the kit administration commands and the saved state behind them. /createkit turns a
 * player's laid-out inventory into a kit in Kits.xml, while /deletekit, /resetkit and WipeClaims
 * clear kits, cooldowns and claim counts from Data.xml. It also checks that Data.xml drops expired
 * entries and that KitCapture encodes a player's items in page order. Each test starts a fresh
 * Server seeded with kit, configuration or data XML, runs console or "as <player>" commands, and
 * compares the returned output and the files on disk.
 */
using System;
using System.Linq;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Xunit;

namespace LanteRen.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Food is limited to 3 claims and aid has no limit, so only food ever writes a claim
        /// count; both have a 60 second cooldown.
        /// </summary>
        private const string Kits =
            "<Kit Name=\"food\" Cooldown=\"60\" MaxClaims=\"3\"><Items><Item Id=\"103\" /></Items></Kit>"
            + "<Kit Name=\"aid\" Cooldown=\"60\"><Items><Item Id=\"104\" /></Items></Kit>";

        [Fact]
        public void CreateKitSavesTheInventoryAsItIsLaidOut()
        {
            using var server = new Server();
            // Two worn items, a rifle fixed in Primary, a rotated magazine in the Backpack at 2,1
            // and beans with no page make 5 items.
            server.Run("join Ann 1 createkit", "wear Ann 201", "wear Ann 205", "give Ann 101 Primary 0 0", "give Ann 102 Backpack 2 1 1", "give Ann 103");

            // A cooldown of 60 seconds is reported as "1 minute".
            Assert.Contains("[chat -> Ann] Kit mine created with 5 items and a 1 minute cooldown.", server.Run("as Ann /createkit mine 60"));
            // Worn items come first, then the pages by number; X and Y appear only on grid pages
            // and Rot only when it is not 0. The beans were placed automatically at Hands 0,0.
            // Removing "\r" makes the check independent of the platform's line endings.
            Assert.Contains("<Kit Name=\"mine\" Cooldown=\"60\">\n      <Items>\n"
                + "        <Item Id=\"201\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d11\" Name=\"Field Pack\" Page=\"Wear\" />\n"
                + "        <Item Id=\"205\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d15\" Name=\"Cap\" Page=\"Wear\" />\n"
                + "        <Item Id=\"101\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d01\" Name=\"Hunting Rifle\" Page=\"Primary\" />\n"
                + "        <Item Id=\"103\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d03\" Name=\"Canned Beans\" Page=\"Hands\" X=\"0\" Y=\"0\" />\n"
                + "        <Item Id=\"102\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d02\" Name=\"Rifle Magazine\" Page=\"Backpack\" X=\"2\" Y=\"1\" Rot=\"1\" />\n"
                + "      </Items>\n    </Kit>", server.Read("Plugins/LanteRen/Kits.xml").Replace("\r", ""));
            // The alias works, and the cooldown argument may be left out.
            Assert.Contains("Kit mine2 created with 5 items", server.Run("as Ann /ckit mine2"));

            // Ann held nothing because her items were given directly; Bob's claim equips the
            // rifle, so only that line differs once the names are swapped.
            string ann = server.Run("inventory Ann");
            server.Restart();
            server.Run("join Bob 2 kit kit.mine", "as Bob /kit mine");
            Assert.Equal(ann.Replace("Ann", "Bob").Replace("holds nothing", "holds Hunting Rifle"), server.Run("inventory Bob"));
        }

        [Fact]
        public void CreateKitRefusesBadNamesCooldownsAndEmptyInventories()
        {
            using var server = new Server(Kits);
            server.Run("join Ann 1 createkit");

            // The checks run in a fixed order: usage first, then an empty inventory, which refuses
            // even the valid name "mine".
            Assert.Equal("[chat -> Ann] Usage: /createkit name [cooldown]\n", server.Run("as Ann /createkit"));
            Assert.Equal("[chat -> Ann] Your inventory is empty.\n", server.Run("as Ann /createkit mine"));
            server.Run("give Ann 103");
            Assert.Equal("[chat -> Ann] The name can only have letters and numbers. my-kit is invalid.\n", server.Run("as Ann /createkit my-kit"));
            // The second word is read as the cooldown, so "my kit" fails on "kit" and not on the
            // name.
            Assert.Equal("[chat -> Ann] The cooldown must be a number of seconds. kit is invalid.\n", server.Run("as Ann /createkit my kit"));
            Assert.Contains("-5 is invalid.", server.Run("as Ann /createkit mine -5"));
            // Names are compared ignoring case, and the reply echoes the name as it was typed.
            Assert.Equal("[chat -> Ann] Kit FOOD already exists.\n", server.Run("as Ann /createkit FOOD"));
            Assert.Equal("/createkit can't be called from the console.\n", server.Run("createkit mine"));
            // None of the refused calls added a kit to the two loaded ones.
            Assert.Equal(2, server.Plugin.Kits.Count);
        }

        [Fact]
        public void DeleteKitRemovesTheKitAndItsClaims()
        {
            using var server = new Server(Kits);
            // Ann's claim of food writes a cooldown and a claim count. Cid holds kits.admin, which
            // lets him delete without the deletekit permission.
            server.Run("join Ann 1 kit kit.food deletekit", "join Cid 3 kits.admin", "as Ann /kit food");

            Assert.Contains("You don't have permission to use /deletekit.", server.Run("join Bob 2 kit", "as Bob /deletekit food"));
            Assert.Equal("Kit nope doesn't exist. See yours with /kits.\n", server.Run("deletekit nope"));
            Assert.Contains("[chat -> Cid] Kit food deleted.", server.Run("as Cid /dkit food"));
            Assert.DoesNotContain("food", server.Read("Plugins/LanteRen/Kits.xml"));
            Assert.DoesNotContain("food", server.Read("Plugins/LanteRen/Data.xml"));
            // Both the claim count and the cooldown of Ann (steam id 1) are gone from memory as
            // well as from the files.
            Assert.Equal(0, server.Plugin.ClaimCount(1, "food"));
            Assert.Equal(TimeSpan.Zero, server.Plugin.CooldownLeft(1, "food"));
        }

        [Fact]
        public void ResetKitClearsOnePlayerOneKitOrEveryone()
        {
            using var server = new Server(Kits);
            // Bob leaves, so the reset of him below must work on a player who is offline.
            server.Run("join Ann 1 kit kit.food kit.aid", "join Bob 2 kit kit.food kit.aid kits.reset", "as Ann /kit food", "as Ann /kit aid", "as Bob /kit food", "as Bob /kit aid", "leave Bob");

            // 3 = Ann's two cooldowns plus her food claim count. The name "ann" is matched
            // ignoring case.
            Assert.Contains("Reset 3 cooldown(s) and claim(s) of Ann.", server.Run("resetkit ann"));
            Assert.Equal("Nothing to reset for Ann.\n", server.Run("resetkit Ann"));
            // An offline player is found by steam id. Only his aid cooldown goes, so his food
            // claim remains in Data.xml.
            Assert.Contains("Reset 1 cooldown(s) and claim(s) of 2.", server.Run("resetkit 2 aid"));
            Assert.Equal("Player Zed not found.\n", server.Run("resetkit Zed"));
            Assert.Equal("Kit nope doesn't exist. See yours with /kits.\n", server.Run("resetkit all nope"));
            Assert.Contains("<Claim SteamId=\"2\" Kit=\"food\" Count=\"1\" />", server.Read("Plugins/LanteRen/Data.xml"));
            // Bob rejoins holding kits.reset; "all" clears the 2 entries that are left, his food
            // cooldown and food claim.
            Assert.Contains("Reset 2 cooldown(s) and claim(s) of all players.", server.Run("join Bob 2 kits.reset", "as Bob /resetkit all"));
            Assert.DoesNotContain("food", server.Read("Plugins/LanteRen/Data.xml"));

            // Everyone's global cooldown goes too.
            server.Plugin.Configuration.Instance.GlobalCooldown = 60;
            // The food claim starts the 60 second global cooldown, and resetkit all clears that
            // too, so the aid claim right after succeeds.
            server.Run("as Ann /kit food", "resetkit all");
            Assert.Contains("You got kit aid.", server.Run("as Ann /kit aid"));
        }

        [Fact]
        public void WipeClaimsForgetsEverythingAndSaves()
        {
            // The second argument is configuration XML, giving a 60 second global cooldown on top
            // of food's own cooldown.
            using var server = new Server(Kits, "<GlobalCooldown>60</GlobalCooldown>");
            server.Run("join Ann 1 kit kit.food", "as Ann /kit food");

            server.Plugin.WipeClaims();
            Assert.DoesNotContain("food", server.Read("Plugins/LanteRen/Data.xml"));
            // Neither cooldown blocks the claim once the wipe has run.
            Assert.Contains("You got kit food.", server.Run("as Ann /kit food"));
        }

        [Fact]
        public void DataKeepsOnlyRunningCooldownsAndCounts()
        {
            // The end is 100 seconds ahead but written with a +2 hour offset, so the remaining
            // time must be worked out from the absolute instant.
            string end = DateTimeOffset.UtcNow.AddSeconds(100).ToOffset(TimeSpan.FromHours(2)).ToString("o");
            // The third argument is the contents of Data.xml: food has an expired cooldown and a
            // count of 0, aid has a running cooldown and a count of 2.
            using var server = new Server(Kits, null, "<Cooldowns><Cooldown SteamId=\"1\" Kit=\"food\" End=\"2020-01-01T00:00:00Z\" /><Cooldown SteamId=\"1\" Kit=\"aid\" End=\"" + end + "\" /></Cooldowns>"
                + "<Claims><Claim SteamId=\"1\" Kit=\"food\" Count=\"0\" /><Claim SteamId=\"1\" Kit=\"aid\" Count=\"2\" /></Claims>");

            // The range leaves room for the time that passes while the server starts.
            Assert.InRange(server.Plugin.CooldownLeft(1, "aid").TotalSeconds, 98, 100);
            // Saving rewrites Data.xml without the expired food cooldown and the zero food count.
            server.Run("save");
            string data = server.Read("Plugins/LanteRen/Data.xml");
            Assert.DoesNotContain("food", data);
            Assert.Contains("Kit=\"aid\" Count=\"2\"", data);
        }

        [Fact]
        public void CaptureEncodesQualityAmountAndStateInPageOrder()
        {
            using var server = new Server();
            Player ann = server.Host.Join("Ann", 1).Player;
            ItemAsset Asset(ushort id) => (ItemAsset)Assets.find(EAssetType.ITEM, id);
            // The hat is worn at quality 0 with state { 9 }, the backpack at 100 and the shirt at
            // 57.
            ann.clothing.askWearHat((ItemHatAsset)Asset(205), 0, new byte[] { 9 }, true);
            ann.clothing.askWearBackpack((ItemBackpackAsset)Asset(201), 100, new byte[0], true);
            ann.clothing.askWearShirt((ItemShirtAsset)Asset(203), 57, new byte[0], true);
            server.Run("give Ann 104 Hands 0 1", "give Ann 103 Hands 2 0", "give Ann 105 Hands 0 0", "give Ann 102 Backpack 1 1", "give Ann 101 Primary 0 0");
            // Page 3 is the Backpack, so the magazine's amount drops to 3.
            ann.inventory.items[3].items[0].item.amount = 3;

            var captured = KitCapture.Capture(ann).Select(i => i.Page + " " + i.Id + " " + i.X + "," + i.Y + " q" + i.Quality + " a" + i.Ammo + " m" + (i.Metadata == null ? "-" : string.Join(".", i.Metadata)));
            // Worn items are listed as shirt, backpack, hat, whatever order they were put on in,
            // and grid items go row by row (Hands: 0,0, then 2,0, then 0,1). Quality 100 is saved
            // as 0 and quality 0 as 1, so 0 means full. Empty state becomes null, and only the
            // magazine's lowered amount shows as ammo.
            Assert.Equal(new[] { "Wear 203 0,0 q57 a0 m-", "Wear 201 0,0 q0 a0 m-", "Wear 205 0,0 q1 a0 m9", "Primary 101 0,0 q0 a0 m-",
                "Hands 105 0,0 q0 a0 m-", "Hands 103 2,0 q0 a0 m-", "Hands 104 0,1 q0 a0 m-", "Backpack 102 1,1 q0 a3 m-" }, captured);
        }
    }
}
