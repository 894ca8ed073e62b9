using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Rocket.API;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;
using UnityEngine;
using Logger = Rocket.Core.Logging.Logger;

namespace Renreto.Chat
{
    // Chat-message styling shared by the plugins: text colour, highlight colours and a per-message icon.
    // The settings are read once from ZBChat.configuration.xml, next to the Plugins folder. A missing file
    // is written with the defaults. An unreadable or malformed file is ignored, and the defaults are used.
    //     ZChat.Send(player, msg, ZChat.Icon.Kit);
    internal static class ZChat
    {
        public const string ConfigFileName = "ZBChat.configuration.xml";

        private static Settings _settings;
        /// <summary>
        /// The settings are loaded on first use and then kept for the life of the process, so edits
        /// to the file take effect only after a restart. The file sits in the parent of the Plugins
        /// directory, not inside it.
        /// </summary>
        private static Settings S =>
            _settings ?? (_settings = Load(Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(Rocket.Core.Environment.PluginsDirectory)),
                ConfigFileName)));

        /// <summary>
        /// Six hex digits, upper case, without '#'. Hex() guarantees this for every colour read
        /// from the file.
        /// </summary>
        public static string HexText => S.HexText;
        // Makes the few words that need to read as data stand out: a number, a kit name, a player's name.
        public static string HexValue => S.HexValue;
        // Command examples ("/home", "/tpa").
        public static string HexCommand => S.HexCommand;
        // Plain confirmation: the action is done.
        public static string HexOk => S.HexOk;
        public static string HexError => S.HexError;
        /// <summary>
        /// The prefix for icon file names. When it is empty, any icon not given as a full URL is
        /// left out.
        /// </summary>
        public static string IconBase => S.IconBase;
        /// <summary>
        /// Built from HexText in Load, with full alpha.
        /// </summary>
        public static Color Text => S.Text;

        // Element name in the <Icons> section of the configuration file, and the icon key it sets.
        private static readonly string[,] IconElements =
        {
            { "Server", "server" }, { "Error", "error" }, { "Ok", "ok" }, { "Kit", "kit" },
            { "Home", "home" }, { "Teleport", "teleport" }, { "Base", "base" }, { "Raid", "raid" },
            { "Decay", "decay" }, { "Koth", "koth" }, { "Ranking", "ranking" }, { "Xp", "xp" },
            { "Death", "death" }, { "Join", "join" }, { "Leave", "leave" }, { "Clear", "clear" },
            { "Vote", "vote" }, { "Vault", "vault" }, { "Punish", "punish" }, { "Anticheat", "anticheat" },
            { "Warning", "warning" }, { "Admin", "admin" }, { "Discord", "discord" }, { "Vip", "vip" },
            { "Wipe", "wipe" }, { "Cosmetic", "cosmetic" }, { "Bag", "bag" }, { "Airdrop", "airdrop" }
        };

        /// <summary>
        /// Only the Hex*, Bold and IconBase fields come from the file. The *Open/Close markup and
        /// Text are derived from them at the end of Load.
        /// </summary>
        private sealed class Settings
        {
            public Color Text;
            public string ValueOpen;
            public string CommandOpen;
            public string OkOpen;
            public string ErrorOpen;
            public string ErrorPlainOpen;
            public string Close;
            public string HexText = "F8ECE0";
            public string HexValue = "FFC44F";
            public string HexCommand = "FF9C41";
            public string HexOk = "5FDC7C";
            public string HexError = "FF5C7A";
            public bool Bold = true;
            public string IconBase = "";
            /// <summary>
            /// Keys are matched ordinally, so case matters. A value can be null, which means that
            /// icon has no URL.
            /// </summary>
            public readonly Dictionary<string, string> IconUrls = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // The icon keys, mirroring the <Icons> elements in ZBChat.configuration.xml. Use the constant so a
        // typo can't silently fall through to no icon.
        public static class Icon
        {
            public const string Server = "server";
            public const string Error = "error";

            // Success / done
            public const string Ok = "ok";

            // Kits
            public const string Kit = "kit";

            // Home
            public const string Home = "home";

            // TP
            public const string Teleport = "teleport";

            // Bases / raids
            public const string Base = "base";
            public const string Raid = "raid";

            // Decay
            public const string Decay = "decay";

            // Events
            public const string Koth = "koth";

            // Ranking
            public const string Ranking = "ranking";
            public const string Xp = "xp";

            // Deaths
            public const string Death = "death";

            // Players
            public const string Join = "join";
            public const string Leave = "leave";
            public const string Clear = "clear";

            // Votes
            public const string Vote = "vote";

            // Balance / economy
            public const string Vault = "vault";

            // Moderation
            public const string Punish = "punish";
            public const string Anticheat = "anticheat";
            public const string Warning = "warning";
            public const string Admin = "admin";

            // Discord
            public const string Discord = "discord";

            // VIP
            public const string Vip = "vip";

            // Wipe
            public const string Wipe = "wipe";

            // Cosmetics
            public const string Cosmetic = "cosmetic";

            // Bags
            public const string Bag = "bag";

            // Airdrops
            public const string Airdrop = "airdrop";
        }

        /// <summary>
        /// Never returns a partial result. Any failure while reading or writing the file falls back
        /// to a fresh default Settings, and the derived fields are built afterwards either way.
        /// </summary>
        private static Settings Load(string path)
        {
            var settings = new Settings();
            var icons = new Dictionary<string, string>(StringComparer.Ordinal);

            try
            {
                if (File.Exists(path))
                {
                    // With no resolver, no DTD or external entity is fetched while the file loads.
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.Load(path);
                    var root = doc.DocumentElement;

                    settings.HexText = Hex(root, "TextColor", settings.HexText);
                    settings.HexValue = Hex(root, "ValueColor", settings.HexValue);
                    settings.HexCommand = Hex(root, "CommandColor", settings.HexCommand);
                    // The element is named "OnColor" but feeds HexOk. WriteDefaults writes the
                    // same name, so the two must change together.
                    settings.HexOk = Hex(root, "OnColor", settings.HexOk);
                    settings.HexError = Hex(root, "ErrorColor", settings.HexError);
                    // Only the literal "false" (any case) turns bold off. A missing element, or
                    // any other value, keeps it on.
                    settings.Bold = !string.Equals(Value(root, "BoldHighlights"), "false", StringComparison.OrdinalIgnoreCase);
                    settings.IconBase = Value(root, "IconBaseUrl") ?? settings.IconBase;

                    if (root["Icons"] != null)
                    {
                        for (var i = 0; i < IconElements.GetLength(0); i++)
                        {
                            var file = Value(root["Icons"], IconElements[i, 0]);
                            // Only non-blank entries are taken. A missing icon falls back to
                            // "<key>.png" in the loop below.
                            if (file != null) icons[IconElements[i, 1]] = file;
                        }
                    }
                }
                else
                {
                    // The written defaults hold the same values the fresh Settings already has, so
                    // a first run behaves as if the file had been read. A failed write goes to the
                    // catch below.
                    WriteDefaults(path, settings);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("[ZChat] ZBChat.configuration.xml ignored, using defaults: " + e.Message);
                // Values parsed before the exception may already be set, so both the settings and
                // the icons start over.
                settings = new Settings();
                icons.Clear();
            }

            // An icon starting with "http" is used as is; anything else is appended to the base URL, and with
            // no base URL the icon is left out.
            for (var i = 0; i < IconElements.GetLength(0); i++)
            {
                var key = IconElements[i, 1];
                string file;
                // For example, key "kit" with no entry becomes "kit.png".
                if (!icons.TryGetValue(key, out file)) file = key + ".png";
                // With IconBase "icons/", the default "kit.png" becomes "icons/kit.png". With an
                // empty base it becomes null, and the message is sent without an icon.
                settings.IconUrls[key] = IsUrl(file) ? file : settings.IconBase.Length > 0 ? settings.IconBase + file : null;
            }

            // HexText is always six hex digits here, so Substring and ToByte cannot fail. For
            // example, "F8ECE0" gives (248, 236, 224, 255).
            settings.Text = new Color32(
                Convert.ToByte(settings.HexText.Substring(0, 2), 16),
                Convert.ToByte(settings.HexText.Substring(2, 2), 16),
                Convert.ToByte(settings.HexText.Substring(4, 2), 16),
                255);

            var bold = settings.Bold ? "<b>" : "";
            // Bold opens inside the colour tag, so it must close first, giving "</b></color>".
            settings.Close = settings.Bold ? "</b></color>" : "</color>";
            settings.ValueOpen = "<color=#" + settings.HexValue + ">" + bold;
            settings.CommandOpen = "<color=#" + settings.HexCommand + ">" + bold;
            settings.OkOpen = "<color=#" + settings.HexOk + ">" + bold;
            settings.ErrorOpen = "<color=#" + settings.HexError + ">" + bold;
            // Never bold. AsError pairs it with a bare "</color>" instead of Close.
            settings.ErrorPlainOpen = "<color=#" + settings.HexError + ">";
            return settings;
        }

        /// <summary>
        /// Returns null for a missing, empty or whitespace-only element, and the trimmed text
        /// otherwise.
        /// </summary>
        private static string Value(XmlElement parent, string name)
        {
            var text = parent[name]?.InnerText.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string Hex(XmlElement root, string name, string fallback)
        {
            // Accepts "#FFC44F" or "ffc44f". Three-digit or eight-digit forms fail the pattern and
            // keep the fallback.
            var hex = Value(root, name)?.TrimStart('#');
            if (hex == null || !Regex.IsMatch(hex, "^[0-9A-Fa-f]{6}$")) return fallback;
            return hex.ToUpperInvariant();
        }

        /// <summary>
        /// Writes each icon as "&lt;key&gt;.png", which is also what Load assumes for a missing
        /// entry. An empty IconBase becomes an empty element, which Load reads back as null.
        /// </summary>
        private static void WriteDefaults(string path, Settings s)
        {
            var xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<ZBChat>\r\n")
               .Append("  <TextColor>").Append(s.HexText).Append("</TextColor>\r\n")
               .Append("  <ValueColor>").Append(s.HexValue).Append("</ValueColor>\r\n")
               .Append("  <CommandColor>").Append(s.HexCommand).Append("</CommandColor>\r\n")
               .Append("  <OnColor>").Append(s.HexOk).Append("</OnColor>\r\n")
               .Append("  <ErrorColor>").Append(s.HexError).Append("</ErrorColor>\r\n")
               .Append("  <BoldHighlights>true</BoldHighlights>\r\n")
               .Append("  <IconBaseUrl>").Append(s.IconBase).Append("</IconBaseUrl>\r\n  <Icons>\r\n");

            for (var i = 0; i < IconElements.GetLength(0); i++)
            {
                xml.Append("    <").Append(IconElements[i, 0]).Append('>')
                   .Append(IconElements[i, 1]).Append(".png</")
                   .Append(IconElements[i, 0]).Append(">\r\n");
            }

            xml.Append("  </Icons>\r\n</ZBChat>\r\n");
            File.WriteAllText(path, xml.ToString());
        }

        /// <summary>
        /// Case-insensitive prefix check, so "https" counts too.
        /// </summary>
        private static bool IsUrl(string s) => s.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        // A known key gives its configured URL; any other key is treated as a URL or a file under the base URL.
        public static string IconUrl(string icon)
        {
            if (string.IsNullOrEmpty(icon)) return null;

            string url;
            // A known key whose URL is null returns null here, without trying the fallbacks below.
            if (S.IconUrls.TryGetValue(icon, out url)) return url;

            if (IsUrl(icon)) return icon;
            // An unknown key such as "shop" becomes IconBase + "shop.png". Without a base it is
            // null.
            return S.IconBase.Length > 0 ? S.IconBase + icon + ".png" : null;
        }

        /// <summary>
        /// The value is concatenated, so null shows as an empty highlight.
        /// </summary>
        public static string V(object x) => S.ValueOpen + x + S.Close;
        // Something a player types verbatim ("/home", "/con 2"), in the command colour.
        public static string Cmd(string x) => S.CommandOpen + x + S.Close;
        public static string Green(object x) => S.OkOpen + x + S.Close;
        public static string Red(object x) => S.ErrorOpen + x + S.Close;

        // A complete error message, in the error colour without bold.
        public static string AsError(string msg) => S.ErrorPlainOpen + msg + "</color>";

        // "[[" / "]]" become angle brackets for markup.
        public static string Format(string msg) => (msg ?? "").Replace("[[", "<").Replace("]]", ">");

        /// <summary>
        /// Format runs first, so "[[b]]" is stripped along with "&lt;b&gt;". The lazy match removes
        /// each tag on its own and keeps the text between tags.
        /// </summary>
        public static string Strip(string msg) => Regex.Replace(Format(msg), "<.*?>", string.Empty);

        // ---- Sending --------------------------------------------------------------------------------
        //
        // 'icon' picks which chat icon renders; the default is the generic server icon.

        public static void Send(SteamPlayer to, string msg, string icon = Icon.Server)
        {
            // Null recipients and empty messages are dropped quietly. Every single-player overload
            // ends here.
            if (to == null || string.IsNullOrEmpty(msg)) return;
            Deliver(msg, to, icon);
        }

        public static void Send(UnturnedPlayer to, string msg, string icon = Icon.Server)
        {
            if (to?.Player != null) Send(to.SteamPlayer(), msg, icon);
        }

        public static void Send(Player to, string msg, string icon = Icon.Server)
        {
            if (to != null) Send(to.channel.owner, msg, icon);
        }

        public static void Send(ulong steamId, string msg, string icon = Icon.Server)
        {
            // Id 0 is skipped. An id that resolves to no player is dropped by the null check
            // above.
            if (steamId != 0) Send(PlayerTool.getSteamPlayer(steamId), msg, icon);
        }

        public static void Send(CSteamID id, string msg, string icon = Icon.Server)
        {
            Send(PlayerTool.getSteamPlayer(id), msg, icon);
        }

        // A command's caller: a player gets chat, anyone else (the console) a plain log line without markup.
        public static void Send(IRocketPlayer caller, string msg, string icon = Icon.Server)
        {
            if (caller is UnturnedPlayer player) Send(player, msg, icon);
            else if (!string.IsNullOrEmpty(msg)) Logger.Log(Strip(msg), ConsoleColor.White);
        }

        // Error in the Error icon - the case every "X does not exist" / "You can't do that" message is.
        public static void Error(IRocketPlayer caller, string msg) => Send(caller, AsError(msg), Icon.Error);
        public static void Error(UnturnedPlayer to, string msg) => Send(to, AsError(msg), Icon.Error);
        public static void Error(SteamPlayer to, string msg) => Send(to, AsError(msg), Icon.Error);
        public static void Error(ulong to, string msg) => Send(to, AsError(msg), Icon.Error);

        // One message to every connected player, with an explicit icon (the default is the generic one).
        public static void All(string msg, string icon = Icon.Server)
        {
            // A null recipient in Deliver means every connected player.
            if (!string.IsNullOrEmpty(msg)) Deliver(msg, null, icon);
        }

        private static void Deliver(string msg, SteamPlayer to, string icon)
        {
            try
            {
                // The [[ ]] conversion happens here for every path. A null sender sends the
                // message as the server, and the final argument turns rich text on so the colour
                // tags render.
                ChatManager.serverSendMessage(Format(msg), Text,
                    null, to, EChatMode.SAY, IconUrl(icon), true);
            }
            catch (Exception e)
            {
                // A failed send is logged and swallowed, so chat errors never reach the calling
                // command.
                Logger.LogWarning("[ZChat] chat message not sent: " + e.Message);
            }
        }

        // A clearly red colour is sent as an error; anything else as a normal message.
        public static void ByColor(IRocketPlayer caller, string msg, Color oldColor, string icon = Icon.Server)
        {
            // For example, (1, 0, 0) is sent as an error, while orange (1, 0.5, 0) is not because
            // green is above 0.4.
            if (oldColor.r > 0.8f && oldColor.g < 0.4f && oldColor.b < 0.4f) Error(caller, msg);
            else Send(caller, msg, icon);
        }
    }
}
