/*
 * Checks what the plugin loads and writes on start. The first start writes its default
 * configuration and Kits.xml, and a restart reads edited files and saved cooldowns back. Items
 * resolve by GUID before id, and items that can't be resolved are skipped with a warning. It also
 * checks the time formatting and the KitPages numbering.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace LanteRen.Tests
{
    public class LoadTests
    {
        [Fact]
        public void FirstStartWritesItsFilesAndTheNextStartReadsThem()
        {
            using var server = new Server();

            // The default configuration is written on the first start.
            Assert.Equal("47308", XDocument.Parse(server.Read("Plugins/LanteRen/LanteRen.configuration.xml")).Root.Element("UIEffectId").Value);
            Assert.Contains("<KitsDatabase>", server.Read("Plugins/LanteRen/Kits.xml"));

            server.Write("Plugins/LanteRen/Kits.xml", "<KitsDatabase><Kits><Kit Name=\"food\" Cooldown=\"600\"><Items><Item Id=\"103\" /></Items></Kit></Kits></KitsDatabase>");
            server.Write("Plugins/LanteRen/LanteRen.configuration.xml", "<LanteRenConfiguration><UIEffectId>5</UIEffectId><GlobalCooldown>9</GlobalCooldown></LanteRenConfiguration>");
            // The restart makes the plugin read the edited files.
            server.Restart();

            // A global cooldown of 9 seconds blocks the second claim, and "save" writes the food
            // cooldown to Data.xml.
            Assert.Contains("seconds to claim another kit.", server.Run("join Ann 1 kit kit.food", "as Ann /kit food", "as Ann /kit food", "save"));
            Assert.Contains("Kit=\"food\"", server.Read("Plugins/LanteRen/Data.xml"));
            server.Restart();
            // The 600 second food cooldown survives the restart, with more than 9 minutes still
            // left.
            Assert.True(server.Plugin.CooldownLeft(1, "food") > TimeSpan.FromMinutes(9));
            Assert.Contains("Wait 9 minutes", server.Run("join Ann 1 kit kit.food", "as Ann /kit food"));
        }

        [Fact]
        public void ItemsResolveByGuidThenIdAndSkipUnknownAndProItems()
        {
            string kits = "<Kit Name=\"k\"><Items>"
                + "<Item Id=\"101\" Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d03\" />"   // the GUID (beans) wins over the id (rifle)
                + "<Item Id=\"104\" Guid=\"not-a-guid\" />"                       // a bad GUID falls back to the id
                + "<Item Guid=\"4b1c0d2e3f4a4b5c8d9e0f1a2b3c4d05\" />"              // the id is filled in
                + "<Item Id=\"999\" Name=\"Ghost\" /><Item Id=\"208\" />"           // unknown and pro
                + "</Items></Kit>";
            using var server = new Server(kits);
            // Kit lookup ignores case, so "K" finds k.
            var items = server.Plugin.FindKit("K").Items;

            Assert.Equal(new ushort[] { 103, 104, 105 }, new[] { items[0].Asset.id, items[1].Asset.id, items[2].Asset.id });
            // The item given only by GUID gets its id filled in from the asset.
            Assert.Equal(105, items[2].Id);
            Assert.Null(items[3].Asset);
            Assert.Null(items[4].Asset);
            // Running no commands returns the output logged so far, including the warnings written
            // while loading.
            string log = server.Run();
            Assert.Contains("[Warning] [LanteRen] Kit k: item 999 (Ghost) not found, skipped.", log);
            Assert.Contains("[Warning] [LanteRen] Kit k: item 208 () not found, skipped.", log);
            // The file was there, so it is not rewritten.
            Assert.Equal("<KitsDatabase><Kits>" + kits + "</Kits></KitsDatabase>", server.Read("Plugins/LanteRen/Kits.xml"));
        }

        [Fact]
        public void FormatTimeShowsTheTwoLargestUnits()
        {
            using var server = new Server();
            var plugin = server.Plugin;

            // Anything under a second reads "a moment".
            Assert.Equal("a moment", plugin.FormatTime(TimeSpan.FromMilliseconds(500)));
            Assert.Equal("1 minute", plugin.FormatTime(TimeSpan.FromSeconds(60)));
            // Units that are zero are skipped, so 2 hours and 5 seconds shows no minutes.
            Assert.Equal("2 hours 5 seconds", plugin.FormatTime(new TimeSpan(2, 0, 5)));
            // Only the two largest units are shown, so the 20 minutes are dropped.
            Assert.Equal("1 day 3 hours", plugin.FormatTime(new TimeSpan(1, 3, 20, 0)));
            Assert.Equal("0s", plugin.FormatTimeShort(TimeSpan.Zero));
            // The short form rounds down to whole seconds and shows 0 as "0s".
            Assert.Equal("0s", plugin.FormatTimeShort(TimeSpan.FromMilliseconds(500)));
            Assert.Equal("1m 5s", plugin.FormatTimeShort(TimeSpan.FromSeconds(65)));
            Assert.Equal("2d 4h", plugin.FormatTimeShort(new TimeSpan(2, 4, 30, 1)));
        }

        [Fact]
        public void KitPagesFollowTheInventoryNumbering()
        {
            // Names are matched ignoring case; null or an unknown name gives Auto.
            Assert.Equal(0, KitPages.Parse("primary"));
            Assert.Equal(3, KitPages.Parse("Backpack"));
            Assert.Equal(KitPages.Wear, KitPages.Parse("WEAR"));
            Assert.Equal(KitPages.Auto, KitPages.Parse(null));
            Assert.Equal(KitPages.Auto, KitPages.Parse("Backpak"));
            Assert.Equal("Pants", KitPages.Name(6));
            Assert.Null(KitPages.Name(KitPages.Auto));
            // Secondary (1) is a slot, Hands (2) is a grid, and Wear is not a grid.
            Assert.False(KitPages.IsGrid(1));
            Assert.True(KitPages.IsGrid(2));
            Assert.False(KitPages.IsGrid(KitPages.Wear));
        }
    }
}
