/*
 * These tests check how ZChat styles chat from ZBChat.configuration.xml: the default file written
 * on first use, custom values, invalid values and an unreadable file. Forget clears the cached
 * settings by reflection, so each rewritten file is read on the next message. Raw returns output
 * that includes the colour and icon annotations.
 */
using Renreto.Chat;
using Xunit;

namespace LanteRen.Tests
{
    public class ZChatTests
    {
        private const string Kits = "<Kit Name=\"food\"><Items><Item Id=\"103\" /></Items></Kit>";

        // ZChat reads its file once for the process; each test reads it anew and leaves no settings behind.
        private static void Forget() => typeof(ZChat).GetField("_settings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void TheFileWrittenOnFirstUseThenStylesEachMessage()
        {
            // Clearing first keeps settings cached by an earlier test in this process from being
            // used here.
            Forget();
            using var server = new Server(Kits);
            try
            {
                // The defaults show values in FFC44F and bold, with F8ECE0 as the text colour.
                Assert.Contains("[chat -> Ann] You got kit <color=#FFC44F><b>food</b></color>. {colour F8ECE0}", server.Raw("join Ann 1 kit kit.food", "as Ann /kit food"));
                // The first message wrote the default file.
                Assert.Contains("<OnColor>5FDC7C</OnColor>", server.Read("ZBChat.configuration.xml"));
                Assert.Contains("Kit nope doesn't exist. See yours with /kits.\n", server.Raw("kit nope Ann"));

                server.Write("ZBChat.configuration.xml", "<ZBChat><TextColor>#102030</TextColor><ValueColor>abcdef</ValueColor><BoldHighlights>FALSE</BoldHighlights>"
                    + "<IconBaseUrl>http://icons/</IconBaseUrl><Icons><Kit>box.png</Kit><Error>https://x/err.png</Error></Icons></ZBChat>");
                Forget();
                // Colours lose their '#' and are uppercased, "FALSE" turns bold off, and a
                // relative icon name is joined to IconBaseUrl, while an absolute URL is used as
                // given.
                Assert.Contains("[chat -> Ann] You got kit <color=#ABCDEF>food</color>. {colour 102030, icon http://icons/box.png}", server.Raw("as Ann /kit food"));
                Assert.Contains("icon https://x/err.png}", server.Raw("as Ann /kit nope"));
                // Keys with no icon entry fall back to the base URL plus the key plus ".png".
                Assert.Equal("http://icons/server.png", ZChat.IconUrl("server"));
                Assert.Equal("http://icons/shop.png", ZChat.IconUrl("shop"));

                // "12" is not a valid colour, so the default text colour is kept, and bold stays
                // on with "yes".
                server.Write("ZBChat.configuration.xml", "<ZBChat><TextColor>12</TextColor><BoldHighlights>yes</BoldHighlights></ZBChat>");
                Forget();
                Assert.Equal("F8ECE0", ZChat.HexText);
                Assert.Equal("<color=#FFC44F><b>1</b></color>", ZChat.V(1));
                // With no IconBaseUrl set, no icon URL is built.
                Assert.Null(ZChat.IconUrl("kit"));

                // The root element is never closed, so the file cannot be parsed; a warning is
                // logged and the defaults are used.
                server.Write("ZBChat.configuration.xml", "<ZBChat><TextColor>102030</TextColor>");
                Forget();
                string output = server.Raw("as Ann /kit food");
                Assert.Contains("[Warning] [ZChat] ZBChat.configuration.xml ignored, using defaults", output);
                Assert.Contains("[chat -> Ann] You got kit <color=#FFC44F><b>food</b></color>. {colour F8ECE0}", output);
            }
            finally
            {
                Forget();
            }
        }
    }
}
