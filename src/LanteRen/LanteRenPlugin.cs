/*
 * A Rocket plugin for Unturned that keeps a list of kits read from Kits.xml and lets players claim
 * them. A claim is gated by permission and, for in-game players without the admin permission, by a
 * claim limit, a global cooldown, a per-kit cooldown and an XP price. Per-player cooldown ends and
 * claim counts are written to Data.xml, while the time of each player's last claim stays in memory
 * only. Load reads both files, hooks the game's save, button-click and disconnect events, and
 * resolves kit items against the game assets once the level is loaded. An effect window shows up
 * to twenty kit cards, and a per-player record of each open window is shared by the once-a-second
 * refresh, the click handler and the close paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Rocket.API;
using Rocket.API.Collections;
using Rocket.Core.Logging;
using Rocket.Core.Plugins;
using Rocket.Unturned.Player;
using SDG.NetTransport;
using SDG.Unturned;
using Steamworks;
using UnityEngine;
using Renreto.Chat;

namespace LanteRen
{
    /// <summary>
    /// Holds all kit, cooldown and window state for the server; Instance is set in Load and cleared
    /// in Unload, and the static MenuLine reads state through it.
    /// </summary>
    public class LanteRenPlugin : RocketPlugin<LanteRenConfiguration>
    {
        /// <summary>
        /// Passed with every effect send, so text, visibility and image updates all address the
        /// same window instance.
        /// </summary>
        private const short WindowKey = 308;
        /// <summary>
        /// Caps the number of cards, so kits past the twentieth in the list get no card in the
        /// window.
        /// </summary>
        private const int WindowSlots = 20;
        /// <summary>
        /// Cards per row; four rows of five give the twenty slots of WindowSlots.
        /// </summary>
        private const int RowSize = 5;
        /// <summary>
        /// Every button of this window has a name ending in this, and OnWindowClicked drops clicks
        /// from any other effect by checking it.
        /// </summary>
        private const string Suffix = ".Kits";

        public static LanteRenPlugin Instance { get; private set; }

        /// <summary>
        /// Both files sit in the plugin's own directory.
        /// </summary>
        private string KitsPath { get { return Path.Combine(Directory, "Kits.xml"); } }
        private string DataPath { get { return Path.Combine(Directory, "Data.xml"); } }

        /// <summary>
        /// Replaced as a whole by LoadKits when Kits.xml can be read; the Kits property hands out
        /// its list.
        /// </summary>
        private KitsFile kitsFile = new KitsFile();
        /// <summary>
        /// Keyed by the trimmed kit name, case-insensitively, and rebuilt by Reindex. FindKit only
        /// sees kits added to the list after Reindex has run.
        /// </summary>
        private readonly Dictionary<string, Kit> byName = new Dictionary<string, Kit>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Steam id to kit name to the UTC time the cooldown ends. The inner maps are made by Map,
        /// so kit names match regardless of case.
        /// </summary>
        private readonly Dictionary<ulong, Dictionary<string, DateTime>> cooldowns = new Dictionary<ulong, Dictionary<string, DateTime>>();
        /// <summary>
        /// Steam id to kit name to the number of claims. Claim only counts kits with a MaxClaims
        /// above zero.
        /// </summary>
        private readonly Dictionary<ulong, Dictionary<string, int>> claims = new Dictionary<ulong, Dictionary<string, int>>();
        /// <summary>
        /// UTC time of each player's last rule-checked claim, read for the global cooldown.
        /// SaveData does not write it, so it starts empty after every Load.
        /// </summary>
        private readonly Dictionary<ulong, DateTime> lastClaim = new Dictionary<ulong, DateTime>();

        // The kits window a player has open: its kits and the status shown on each card.
        private sealed class KitsWindow
        {
            /// <summary>
            /// The connection of the player who opened the window, kept so the timer and the click
            /// handlers can send to it.
            /// </summary>
            public ITransportConnection Tc;
            /// <summary>
            /// The kit in each slot at the time the window was sent, in the same order as the
            /// cards.
            /// </summary>
            public Kit[] Kits;
            /// <summary>
            /// The status text last sent for each slot. It stays null for locked slots, which tells
            /// TickWindows to skip them.
            /// </summary>
            public string[] Shown;
        }

        /// <summary>
        /// One entry per player with the window open. Its count starts and stops the TickWindows
        /// timer.
        /// </summary>
        private readonly Dictionary<ulong, KitsWindow> windows = new Dictionary<ulong, KitsWindow>();

        // The name of a kit whose claim is on cooldown, the least time left first, or "" when none is waiting.
        public static string MenuLine(Player player)
        {
            LanteRenPlugin kits = Instance;
            if (kits == null || player == null) return "";

            UnturnedPlayer up = UnturnedPlayer.FromPlayer(player);
            Kit waiting = null;
            TimeSpan left = TimeSpan.MaxValue;

            // Only kits the player can access are looked at. Because the test below is strict, on
            // a tie the kit earlier in the list wins.
            foreach (Kit kit in kits.Kits)
            {
                if (!kits.HasAccess(up, kit)) continue;

                TimeSpan rest = kits.CooldownLeft(up.CSteamID.m_SteamID, kit.Name);
                if (rest <= TimeSpan.Zero || rest >= left) continue;

                left = rest;
                waiting = kit;
            }

            return waiting == null ? "" : kits.Translate("MenuLineCooldown", waiting.Name, kits.FormatTimeShort(left));
        }

        // Send the window to one player.
        internal bool OpenWindow(UnturnedPlayer player)
        {
            // Without the configured effect asset nothing is sent and no window is recorded, and
            // the caller gets false.
            EffectAsset effect = Assets.find(EAssetType.EFFECT, Configuration.Instance.UIEffectId) as EffectAsset;

            if (effect == null) return false;

            ITransportConnection tc = player.Player.channel.GetOwnerTransportConnection();

            // The window only has twenty slots, so any further kits are left out.
            int count = Math.Min(Kits.Count, WindowSlots);

            KitsWindow window = new KitsWindow
            {
                Tc = tc,
                Kits = new Kit[count],
                Shown = new string[count]
            };

            // The effect is sent before any of the element updates below, which target this
            // instance through WindowKey.
            EffectManager.SendUIEffect(effect, WindowKey, tc, true);

            Text(tc, "Title_Text.Kits", Translate("UI_Title"));

            // This rounds up. For example, 7 kits give (7 + 4) / 5 = 2 rows, so rows 2 and 3 are
            // hidden, and 0 kits give 0 rows, so all four are hidden.
            int rows = (count + RowSize - 1) / RowSize;

            // The bundle ships with four rows: the ones with no kit in them stay out of the way.
            for (int row = rows; row < 4; row++)
            {
                Show(tc, string.Format("KitRow_{0}.Kits", row), false);
            }

            // Slot i holds the i-th kit of the list, so the cards follow the order of Kits.xml.
            for (int slot = 0; slot < count; slot++)
            {
                Kit kit = Kits[slot];

                window.Kits[slot] = kit;

                Show(tc, string.Format("Kit_{0}.Kits", slot), true);
                Text(tc, string.Format("Name_{0}_Text.Kits", slot), kit.Name);

                // The photo element is shown and loaded only when the kit has a URL.
                if (!string.IsNullOrEmpty(kit.PhotoUrl))
                {
                    Show(tc, string.Format("Photo_{0}.Kits", slot), true);
                    EffectManager.sendUIEffectImageURL(WindowKey, tc, true, string.Format("Photo_{0}.Kits", slot), kit.PhotoUrl, true, false);
                }

                // A card the player may claim gets its live status. A locked card swaps its claim
                // button for the locked button and leaves Shown null, so the timer never rewrites
                // it.
                if (HasAccess(player, kit))
                {
                    window.Shown[slot] = CardStatus(player.CSteamID.m_SteamID, kit);
                    Text(tc, string.Format("Status_{0}_Text.Kits", slot), window.Shown[slot]);
                }
                else
                {
                    Show(tc, string.Format("Kit_{0}_Button.Kits", slot), false);
                    Show(tc, string.Format("Status_{0}_Text.Kits", slot), false);
                    Show(tc, string.Format("Locked_{0}_Button.Kits", slot), true);
                    Show(tc, string.Format("LockedStatus_{0}.Kits", slot), true);
                    Text(tc, string.Format("Locked_{0}_Text.Kits", slot), Translate("UI_Locked"));
                }
            }

            // This replaces any earlier record for the same player, so reopening the window
            // doesn't leave a stale entry.
            windows[player.CSteamID.m_SteamID] = window;

            // CloseWindow clears this same flag.
            player.Player.setPluginWidgetFlag(EPluginWidgetFlags.Modal, true);

            // The timer starts with the first open window, and TickWindows cancels it once none
            // are left. One still running from earlier windows is cancelled first, so only one runs.
            if (windows.Count == 1)
            {
                CancelInvoke("TickWindows");
                InvokeRepeating("TickWindows", 1f, 1f);
            }

            return true;
        }

        // What the kit's card has to say now: anything on cooldown wins, then running out of uses, then the price.
        private string CardStatus(ulong steamId, Kit kit)
        {
            TimeSpan rest = CooldownLeft(steamId, kit.Name);

            if (rest > TimeSpan.Zero) return FormatTimeShort(rest);
            if (kit.MaxClaims > 0 && ClaimCount(steamId, kit.Name) >= kit.MaxClaims) return Translate("UI_LimitReached");
            if (kit.PriceXp > 0) return Translate("UI_Price", kit.PriceXp.ToString("N0"));

            return Translate("UI_Claim");
        }

        // Once a second: rewrite only the card statuses that changed.
        private void TickWindows()
        {
            // This stops the timer once every window has closed. OpenWindow restarts it when the
            // next window opens.
            if (windows.Count == 0)
            {
                CancelInvoke("TickWindows");
                return;
            }

            // Nothing in this loop adds or removes windows, so iterating the dictionary directly
            // is fine.
            foreach (KeyValuePair<ulong, KitsWindow> open in windows)
            {
                KitsWindow window = open.Value;

                for (int slot = 0; slot < window.Kits.Length; slot++)
                {
                    if (window.Shown[slot] == null) continue;

                    string status = CardStatus(open.Key, window.Kits[slot]);

                    // Only a changed status is sent. A card that reads "Claim" sends nothing tick
                    // after tick, while a cooldown card sends once a second.
                    if (status == window.Shown[slot]) continue;

                    window.Shown[slot] = status;
                    Text(window.Tc, string.Format("Status_{0}_Text.Kits", slot), status);
                }
            }
        }

        // Buttons of the kits window: claim a kit, view a locked one, back and close.
        private void OnWindowClicked(Player player, string button)
        {
            // Clicks on other plugins' effects end here.
            if (!button.EndsWith(Suffix, StringComparison.Ordinal)) return;

            // A click from a player with no recorded window, for example after the window was
            // closed, is ignored.
            ulong steamId = player.channel.owner.playerID.steamID.m_SteamID;
            KitsWindow window;

            if (!windows.TryGetValue(steamId, out window)) return;

            int slot;

            // The slot number comes from the button name, for example "Kit_7_Button.Kits" gives 7.
            // It is bounded by the open window's kits, because the list may have changed since the
            // window was sent, and a kit deleted since then can't be claimed.
            if (Slot(button, "Kit_", out slot) && slot < window.Kits.Length && Kits.Contains(window.Kits[slot]))
            {
                // The clicking player is both the caller and the target. The window closes only on
                // success, so a failed claim leaves it open with the error in chat.
                if (Claim(UnturnedPlayer.FromPlayer(player), window.Kits[slot])) CloseWindow(player);
                return;
            }

            // A locked card opens the detail page of the kit recorded in that slot.
            if (Slot(button, "Locked_", out slot) && slot < window.Kits.Length)
            {
                ShowKit(window, window.Kits[slot]);
                return;
            }

            // Both buttons swap the detail page back to the card panel.
            if (button == "Back_Button.Kits" || button == "DetailClose_Button.Kits")
            {
                Show(window.Tc, "Detail.Kits", false);
                Show(window.Tc, "Panel.Kits", true);
                return;
            }

            // The blocker button closes the window the same way as the close button.
            if (button == "Close_Button.Kits" || button == "Blocker_Button.Kits") CloseWindow(player);
        }

        /// <summary>
        /// The number sits between the prefix and "_Button.Kits". For example,
        /// "Locked_3_Button.Kits" (20 characters) with "Locked_" (7) and the 12-character suffix
        /// gives Substring(7, 1) = "3". TryParse accepts a sign, so the final test rejects values
        /// such as "-1".
        /// </summary>
        private static bool Slot(string button, string prefix, out int slot)
        {
            slot = -1;

            return button.StartsWith(prefix, StringComparison.Ordinal)
                && button.EndsWith("_Button.Kits", StringComparison.Ordinal)
                && int.TryParse(button.Substring(prefix.Length, button.Length - prefix.Length - "_Button.Kits".Length), out slot)
                && slot >= 0;
        }

        // The detail page of a kit: its name, its cooldown, how many items it holds and its contents picture.
        private void ShowKit(KitsWindow w, Kit kit)
        {
            // Each resolved item adds to this count, and the count is shown in the info text
            // below.
            int items = 0;

            foreach (KitItem kitItem in kit.Items)
            {
                // Items whose asset wasn't resolved are not counted. An item on the Auto page counts
                // its Amount, so 3 of them add 3; any other item adds 1 whatever its amount.
                if (kitItem.Asset != null) items += kitItem.PageIndex == KitPages.Auto && kitItem.Amount > 1 ? kitItem.Amount : 1;
            }

            Text(w.Tc, "KitName_Text.Kits", kit.Name);
            // Kits with a cooldown list it first. For example, a 3600 s cooldown and 5 items read
            // "Cooldown: 1 hour · 5 items"; otherwise it reads "5 items".
            Text(w.Tc, "Info_Text.Kits", kit.Cooldown > 0 ? Translate("UI_Info", FormatTime(TimeSpan.FromSeconds(kit.Cooldown)), items) : Translate("UI_InfoItems", items));
            Text(w.Tc, "DetailLocked_Text.Kits", Translate("UI_Locked"));
            Text(w.Tc, "Back_Text.Kits", Translate("UI_Back"));

            // The cards are hidden while the detail page is up. Back and DetailClose reverse this.
            Show(w.Tc, "Panel.Kits", false);
            Show(w.Tc, "Detail.Kits", true);

            bool picture = !string.IsNullOrEmpty(kit.ContentsUrl);

            // Visibility is set both ways, so a picture loaded for an earlier kit is hidden when
            // this kit has none.
            Show(w.Tc, "Contents.Kits", picture);

            if (picture) EffectManager.sendUIEffectImageURL(WindowKey, w.Tc, true, "Contents.Kits", kit.ContentsUrl, true, false);
        }

        private void CloseWindow(Player player)
        {
            // The record is removed first, so the timer and the click handler stop using this
            // window even though the effect is cleared afterwards.
            windows.Remove(player.channel.owner.playerID.steamID.m_SteamID);

            // The effect is cleared by its asset id on the player's own connection.
            EffectManager.askEffectClearByID(Configuration.Instance.UIEffectId, player.channel.owner.transportConnection);
            player.setPluginWidgetFlag(EPluginWidgetFlags.Modal, false);
        }

        private void CloseAllWindows()
        {
            // The timer is stopped up front, since every window is about to go.
            CancelInvoke("TickWindows");

            // This iterates over a copy of the keys because CloseWindow removes entries from
            // windows during the loop.
            foreach (ulong steamId in new List<ulong>(windows.Keys))
            {
                Player player = PlayerTool.getPlayer(new CSteamID(steamId));

                // Players no longer found get no clear sent, and the Clear below drops their
                // records.
                if (player != null) CloseWindow(player);
            }

            windows.Clear();
        }

        /// <summary>
        /// Only the record is dropped, which stops the timer and the click handler from sending to
        /// a connection that has gone.
        /// </summary>
        private void OnWindowPlayerLeft(SteamPlayer player) { windows.Remove(player.playerID.steamID.m_SteamID); }

        /// <summary>
        /// Sends a text value to one named element of this window, reliably.
        /// </summary>
        private static void Text(ITransportConnection tc, string name, string value) { EffectManager.sendUIEffectText(WindowKey, tc, true, name, value); }
        /// <summary>
        /// Shows or hides one named element of this window, reliably.
        /// </summary>
        private static void Show(ITransportConnection tc, string name, bool visible) { EffectManager.sendUIEffectVisibility(WindowKey, tc, true, name, visible); }

        /// <summary>
        /// Grants every kit through HasAccess, and in Claim it skips the limit, cooldown and price
        /// checks.
        /// </summary>
        public const string AdminPermission = "kits.admin";

        public const string GivePermission = "givekit";

        /// <summary>
        /// This is the live list. Code that adds or removes kits has to call Reindex for FindKit to
        /// see the change and SaveKits to keep it.
        /// </summary>
        public List<Kit> Kits { get { return kitsFile.Kits; } }

        protected override void Load()
        {
            // Set before anything else so MenuLine and other callers can reach the plugin.
            Instance = this;

            // Kits are loaded before data. The items are only resolved later, in PrepareKits.
            LoadKits();
            LoadData();

            // Cooldowns and claim counts are saved each time the game saves.
            SaveManager.onPostSave += SaveData;

            // Default effect id of the kits window.
            if (Configuration.Instance.UIEffectId == 0) Configuration.Instance.UIEffectId = 47308;

            // These two handlers keep the windows dictionary in step with clicks and disconnects.
            EffectManager.onEffectButtonClicked += OnWindowClicked;
            Provider.onEnemyDisconnected += OnWindowPlayerLeft;

            // Kit items are resolved against the assets, which are there once the level is loaded.
            if (Level.isLoaded) PrepareKits();
            else Level.onPostLevelLoaded += OnLevelLoaded;
        }

        protected override void Unload()
        {
            // Unhooked here as well, in case the level never finished loading while the plugin was
            // up.
            Level.onPostLevelLoaded -= OnLevelLoaded;
            SaveManager.onPostSave -= SaveData;
            EffectManager.onEffectButtonClicked -= OnWindowClicked;
            Provider.onEnemyDisconnected -= OnWindowPlayerLeft;

            // Windows are closed before the final save. Instance is cleared last.
            CloseAllWindows();
            SaveData();

            Instance = null;
        }

        /// <summary>
        /// Default texts for every key passed to Translate. Each {n} is filled in the order of the
        /// arguments, so for KitCooldown {0} is the time and {1} is the kit name.
        /// </summary>
        public override TranslationList DefaultTranslations
        {
            get
            {
                TranslationList list = new TranslationList();

                list.Add("KitUsage", "Choose a kit: {0}. See yours with {1}.");
                list.Add("KitConsoleUsage", "Usage: kit name player");
                list.Add("KitNotFound", "Kit {0} doesn't exist. See yours with {1}.");
                list.Add("KitNoPermission", "You don't have kit {0}. See yours with {1}.");
                list.Add("KitGlobalCooldown", "Wait {0} to claim another kit.");
                list.Add("KitCooldown", "Wait {0} to claim kit {1} again.");
                list.Add("KitMaxClaims", "You already claimed kit {0} the maximum number of times ({1}).");
                list.Add("KitNotEnoughXp", "Kit {0} costs {1} XP and you have {2}.");
                list.Add("KitDead", "You can't claim a kit while dead.");
                list.Add("KitTargetDead", "{0} is dead.");
                list.Add("KitReceived", "You got kit {0}.");
                list.Add("KitReceivedPaid", "You got kit {0} for {1} XP.");
                list.Add("KitReceivedFrom", "You got kit {0} from {1}.");
                list.Add("KitGiven", "You gave kit {0} to {1}.");
                list.Add("KitDropped", "{0} items didn't fit and fell at your feet.");
                list.Add("KitGiveNoPermission", "You can't give kits to other players.");
                list.Add("PlayerNotFound", "Player {0} not found.");
                list.Add("KitAdminBypass", "Kit cooldown skipped (admin).");
                list.Add("KitsNone", "You don't have any kits yet.");
                list.Add("KitsList", "Your kits: {0}");
                list.Add("KitsCooldownFormat", "({0})");
                list.Add("MenuLineCooldown", "{0} in {1}");
                list.Add("KitsClaimsFormat", "({0}/{1})");
                list.Add("KitsPriceFormat", "[{0} XP]");
                list.Add("CreateKitUsage", "Usage: {0} name [cooldown]");
                list.Add("CreateKitNameInvalid", "The name can only have letters and numbers. {0} is invalid.");
                list.Add("CreateKitCooldownInvalid", "The cooldown must be a number of seconds. {0} is invalid.");
                list.Add("CreateKitEmpty", "Your inventory is empty.");
                list.Add("KitAlreadyExists", "Kit {0} already exists.");
                list.Add("KitCreated", "Kit {0} created with {1} items and a {2} cooldown.");
                list.Add("DeleteKitUsage", "Usage: {0} name");
                list.Add("KitDeleted", "Kit {0} deleted.");
                list.Add("ResetKitUsage", "Usage: {0} player|steamId|all [kit]");
                list.Add("ResetKitNone", "Nothing to reset for {0}.");
                list.Add("ResetKitDone", "Reset {0} cooldown(s) and claim(s) of {1}.");
                list.Add("ResetKitEveryone", "all players");
                list.Add("UI_Title", "Kits");
                list.Add("UI_Claim", "Claim");
                list.Add("UI_Locked", "Locked");
                list.Add("UI_LimitReached", "Limit reached");
                list.Add("UI_Price", "{0} XP");
                list.Add("UI_Back", "Back");
                list.Add("UI_Info", "Cooldown: {0} · {1} items");
                list.Add("UI_InfoItems", "{0} items");
                list.Add("Day", "1 day");
                list.Add("Days", "{0} days");
                list.Add("Hour", "1 hour");
                list.Add("Hours", "{0} hours");
                list.Add("Minute", "1 minute");
                list.Add("Minutes", "{0} minutes");
                list.Add("Second", "1 second");
                list.Add("Seconds", "{0} seconds");
                list.Add("Zero", "a moment");
                list.Add("DayShort", "{0}d");
                list.Add("HourShort", "{0}h");
                list.Add("MinuteShort", "{0}m");
                list.Add("SecondShort", "{0}s");

                return list;
            }
        }

        /// <summary>
        /// Lookup trims and ignores case, so " vip " finds a kit named "VIP". A null name gives
        /// null.
        /// </summary>
        public Kit FindKit(string name)
        {
            if (name == null) return null;

            Kit kit;
            return byName.TryGetValue(name.Trim(), out kit) ? kit : null;
        }

        /// <summary>
        /// The per-kit permission uses the lower-cased name, so kit "VIP" needs "kit.vip". The
        /// admin permission opens every kit.
        /// </summary>
        public bool HasAccess(IRocketPlayer player, Kit kit) { return player.HasPermission("kit." + kit.Name.ToLowerInvariant()) || player.HasPermission(AdminPermission); }

        /// <summary>
        /// Zero when there is no record or when the end has passed. Expired records stay in memory;
        /// SaveData leaves them out of the file. Example: an end 90 s from now gives 00:01:30.
        /// </summary>
        public TimeSpan CooldownLeft(ulong steamId, string kitName)
        {
            Dictionary<string, DateTime> kits;
            DateTime end;

            if (!cooldowns.TryGetValue(steamId, out kits) || !kits.TryGetValue(kitName, out end)) return TimeSpan.Zero;

            TimeSpan left = end - DateTime.UtcNow;

            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        /// <summary>
        /// Zero when the player or the kit has no count recorded.
        /// </summary>
        public int ClaimCount(ulong steamId, string kitName)
        {
            Dictionary<string, int> kits;
            int count;

            return claims.TryGetValue(steamId, out kits) && kits.TryGetValue(kitName, out count) ? count : 0;
        }

        // A player claims a kit for himself, with all its rules.
        public bool Claim(UnturnedPlayer player, Kit kit) { return Claim(player, player, kit); }

        // Hand out the kit's items, experience and vehicle; returns how many items fell on the ground.
        public int Give(UnturnedPlayer player, Kit kit)
        {
            int dropped = KitGiver.Give(player.Player, kit);

            // The experience reward is cast to int before it is added.
            if (kit.Experience > 0) player.Player.skills.ServerModifyExperience((int)kit.Experience);

            if (kit.VehicleId > 0)
            {
                // The vehicle is given only if its asset exists; otherwise a warning is logged and
                // the items are still given.
                if (Assets.find(EAssetType.VEHICLE, kit.VehicleId) != null) player.GiveVehicle(kit.VehicleId);
                else Logger.LogWarning(string.Format("[LanteRen] Kit {0}: vehicle {1} not found.", kit.Name, kit.VehicleId));
            }

            // The player is told how many items didn't fit.
            if (dropped > 0) Fail(player, "KitDropped", ZChat.V(dropped));

            return dropped;
        }

        // Forget every cooldown and claim.
        public void WipeClaims()
        {
            cooldowns.Clear();
            claims.Clear();
            lastClaim.Clear();

            SaveData();
        }

        /// <summary>
        /// The rules apply to the caller: access, then whether the target is dead, then, unless the
        /// caller is an admin or not an in-game player, the claim limit, global cooldown, kit
        /// cooldown and XP. A player giving a kit to someone else uses up his own cooldowns and XP.
        /// </summary>
        internal bool Claim(IRocketPlayer caller, UnturnedPlayer target, Kit kit)
        {
            if (!HasAccess(caller, kit))
            {
                Fail(caller, "KitNoPermission", ZChat.V(kit.Name), ZChat.Cmd("/kits"));
                return false;
            }

            if (target.Player.life.isDead)
            {
                if (target == caller) Fail(caller, "KitDead");
                else Fail(caller, "KitTargetDead", ZChat.V(target.DisplayName));

                return false;
            }

            bool bypass = caller.HasPermission(AdminPermission);
            UnturnedPlayer sender = caller as UnturnedPlayer;
            // A caller that isn't an UnturnedPlayer, such as the console, gets 0 here and so skips
            // every limit and the price.
            ulong steamId = sender != null ? sender.CSteamID.m_SteamID : 0;
            uint price = 0;

            if (!bypass && steamId != 0)
            {
                if (kit.MaxClaims > 0 && ClaimCount(steamId, kit.Name) >= kit.MaxClaims)
                {
                    Fail(caller, "KitMaxClaims", ZChat.V(kit.Name), ZChat.V(kit.MaxClaims));
                    return false;
                }

                int globalCooldown = Configuration.Instance.GlobalCooldown;
                DateTime last;

                // Example: GlobalCooldown 60 with the last claim 45 s ago leaves 15 s, so the
                // player reads "Wait 15 seconds to claim another kit."
                if (globalCooldown > 0 && lastClaim.TryGetValue(steamId, out last))
                {
                    TimeSpan left = last.AddSeconds(globalCooldown) - DateTime.UtcNow;

                    if (left > TimeSpan.Zero)
                    {
                        Fail(caller, "KitGlobalCooldown", ZChat.V(FormatTime(left)));
                        return false;
                    }
                }

                TimeSpan kitLeft = CooldownLeft(steamId, kit.Name);

                if (kitLeft > TimeSpan.Zero)
                {
                    Fail(caller, "KitCooldown", ZChat.V(FormatTime(kitLeft)), ZChat.V(kit.Name));
                    return false;
                }

                // The price is only set in this branch, so bypassed and console claims are free.
                price = kit.PriceXp;

                // steamId is only non-zero when the caller is an UnturnedPlayer, so sender is set.
                uint xp = sender.Player.skills.experience;

                // The XP is checked here but taken only after every check has passed.
                if (price > xp)
                {
                    Fail(caller, "KitNotEnoughXp", ZChat.V(kit.Name), ZChat.V(price.ToString("N0")), ZChat.V(xp.ToString("N0")));
                    return false;
                }
            }
            else if (bypass && sender != null)
            {
                // Only in-game admins are told the rules were skipped. The console gets no notice.
                Say(caller, "KitAdminBypass");
            }

            // The XP is taken before the items are given.
            if (price > 0) sender.Player.skills.ServerModifyExperience(-(int)price);

            // State is recorded only for rule-checked claims. A bypassed claim touches no cooldown
            // or count.
            if (!bypass && steamId != 0)
            {
                lastClaim[steamId] = DateTime.UtcNow;

                if (kit.Cooldown > 0) Map(cooldowns, steamId)[kit.Name] = DateTime.UtcNow.AddSeconds(kit.Cooldown);

                if (kit.MaxClaims > 0)
                {
                    Dictionary<string, int> made = Map(claims, steamId);

                    // The count goes up from the current value, so the first limited claim stores
                    // 1.
                    made[kit.Name] = ClaimCount(steamId, kit.Name) + 1;
                    Logger.Log(string.Format("[LanteRen] {0} ({1}) claimed limited kit {2} ({3}/{4})", caller.DisplayName, steamId, kit.Name, made[kit.Name], kit.MaxClaims));
                }
            }

            // Any items that don't fit are reported to the target by Give.
            Give(target, kit);

            // A self claim gets a receipt. Any other case, including a console caller, tells the
            // target who gave the kit and tells the caller it was given.
            if (sender != null && sender.CSteamID == target.CSteamID)
            {
                if (price > 0) Say(target, "KitReceivedPaid", ZChat.V(kit.Name), ZChat.V(price.ToString("N0")));
                else Say(target, "KitReceived", ZChat.V(kit.Name));
            }
            else
            {
                Say(target, "KitReceivedFrom", ZChat.V(kit.Name), ZChat.V(caller.DisplayName));
                Say(caller, "KitGiven", ZChat.V(kit.Name), ZChat.V(target.DisplayName));
            }

            return true;
        }

        /// <summary>
        /// Gets the player's inner map, creating it case-insensitive on first use, so callers can
        /// write into it directly.
        /// </summary>
        private static Dictionary<string, T> Map<T>(Dictionary<ulong, Dictionary<string, T>> all, ulong steamId)
        {
            Dictionary<string, T> map;

            if (!all.TryGetValue(steamId, out map)) all[steamId] = map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

            return map;
        }

        /// <summary>
        /// Say and Fail both translate the key with its arguments and send the result through
        /// ZChat; Say uses the "kit" tag and Fail uses ZChat.Error.
        /// </summary>
        internal void Say(IRocketPlayer to, string key, params object[] args) { ZChat.Send(to, ZChat.Format(Translate(key, args)), "kit"); }
        internal void Fail(IRocketPlayer to, string key, params object[] args) { ZChat.Error(to, ZChat.Format(Translate(key, args))); }

        // "1 day 2 hours", "3 minutes 12 seconds": only the two largest time units.
        internal string FormatTime(TimeSpan span)
        {
            if (span < TimeSpan.FromSeconds(1)) return Translate("Zero");

            List<string> parts = new List<string>(2);

            if (span.Days > 0) parts.Add(span.Days == 1 ? Translate("Day") : Translate("Days", span.Days));
            if (span.Hours > 0) parts.Add(span.Hours == 1 ? Translate("Hour") : Translate("Hours", span.Hours));
            if (parts.Count < 2 && span.Minutes > 0) parts.Add(span.Minutes == 1 ? Translate("Minute") : Translate("Minutes", span.Minutes));
            if (parts.Count < 2 && span.Seconds > 0) parts.Add(span.Seconds == 1 ? Translate("Second") : Translate("Seconds", span.Seconds));

            return string.Join(" ", parts);
        }

        // "1d 2h", "12m 3s": the same two-unit rule as FormatTime, without the words.
        internal string FormatTimeShort(TimeSpan span)
        {
            // Anything under one second, zero or less included, reads as "0s".
            if (span < TimeSpan.FromSeconds(1)) return Translate("SecondShort", 0);

            List<string> parts = new List<string>(2);

            if (span.Days > 0) parts.Add(Translate("DayShort", span.Days));
            if (span.Hours > 0) parts.Add(Translate("HourShort", span.Hours));
            if (parts.Count < 2 && span.Minutes > 0) parts.Add(Translate("MinuteShort", span.Minutes));
            if (parts.Count < 2 && span.Seconds > 0) parts.Add(Translate("SecondShort", span.Seconds));

            return string.Join(" ", parts);
        }

        private void OnLevelLoaded(int level)
        {
            // The handler unhooks itself first, so the items are resolved only once per load.
            Level.onPostLevelLoaded -= OnLevelLoaded;
            PrepareKits();
        }

        /// <summary>
        /// A missing file keeps the current kitsFile, and an unreadable one becomes empty after
        /// Read logs the error. Kits with a null or blank name and null items are then dropped
        /// before indexing.
        /// </summary>
        private void LoadKits()
        {
            if (File.Exists(KitsPath)) kitsFile = Read<KitsFile>(KitsPath) ?? new KitsFile();

            if (kitsFile.Kits == null) kitsFile.Kits = new List<Kit>();

            kitsFile.Kits.RemoveAll(delegate(Kit k) { return k == null || string.IsNullOrWhiteSpace(k.Name); });

            foreach (Kit kit in kitsFile.Kits)
            {
                if (kit.Items == null) kit.Items = new List<KitItem>();

                kit.Items.RemoveAll(delegate(KitItem i) { return i == null; });
            }

            Reindex();
        }

        private void PrepareKits()
        {
            // Every item is resolved, including ones that were resolved before.
            foreach (Kit kit in kitsFile.Kits)
            {
                foreach (KitItem item in kit.Items) Resolve(kit, item);
            }

            // First launch: write the file with the item ids and GUIDs already filled in.
            if (!File.Exists(KitsPath)) SaveKits();
        }

        /// <summary>
        /// The GUID is tried first, then the numeric id. Pro assets are refused, and an unresolved
        /// item keeps a null Asset, which ShowKit leaves out of its item count. A resolved item
        /// gets any missing id or GUID filled in, with the GUID as 32 hex digits without hyphens.
        /// </summary>
        private static void Resolve(Kit kit, KitItem item)
        {
            ItemAsset asset = null;
            Guid guid;

            if (!string.IsNullOrEmpty(item.Guid) && Guid.TryParse(item.Guid, out guid)) asset = Assets.find(guid) as ItemAsset;
            if (asset == null && item.Id > 0) asset = Assets.find(EAssetType.ITEM, item.Id) as ItemAsset;
            if (asset != null && asset.isPro) asset = null;

            item.Asset = asset;

            if (asset == null)
            {
                Logger.LogWarning("[LanteRen] Kit " + kit.Name + ": item " + (string.IsNullOrEmpty(item.Guid) ? item.Id.ToString() : item.Guid) + " (" + item.Name + ") not found, skipped.");
                return;
            }

            if (item.Id == 0) item.Id = asset.id;
            if (string.IsNullOrEmpty(item.Guid)) item.Guid = asset.GUID.ToString("N");
        }

        /// <summary>
        /// Names are trimmed. Two kits whose names differ only in case share one key, and the later
        /// one in the list wins.
        /// </summary>
        internal void Reindex()
        {
            byName.Clear();

            foreach (Kit kit in kitsFile.Kits) byName[kit.Name.Trim()] = kit;
        }

        internal void SaveKits() { Write(KitsPath, kitsFile); }

        /// <summary>
        /// Everything in memory is dropped first, so a missing or unreadable file leaves no
        /// cooldowns or claims.
        /// </summary>
        private void LoadData()
        {
            cooldowns.Clear();
            claims.Clear();
            lastClaim.Clear();

            if (!File.Exists(DataPath)) return;

            KitData data = Read<KitData>(DataPath);

            if (data == null) return;

            foreach (CooldownEntry entry in data.Cooldowns ?? new List<CooldownEntry>())
            {
                // Stored ends are converted to UTC to match the DateTime.UtcNow comparisons in
                // CooldownLeft.
                if (entry != null && !string.IsNullOrEmpty(entry.Kit)) Map(cooldowns, entry.SteamId)[entry.Kit] = entry.End.ToUniversalTime();
            }

            foreach (ClaimEntry entry in data.Claims ?? new List<ClaimEntry>())
            {
                // Entries with no kit name or a count of zero or less are dropped.
                if (entry != null && !string.IsNullOrEmpty(entry.Kit) && entry.Count > 0) Map(claims, entry.SteamId)[entry.Kit] = entry.Count;
            }
        }

        /// <summary>
        /// Only cooldowns still running and counts above zero are written, so expired entries drop
        /// out of the file at each save.
        /// </summary>
        internal void SaveData()
        {
            KitData data = new KitData();
            DateTime now = DateTime.UtcNow;

            foreach (KeyValuePair<ulong, Dictionary<string, DateTime>> user in cooldowns)
            {
                foreach (KeyValuePair<string, DateTime> kit in user.Value)
                {
                    if (kit.Value > now) data.Cooldowns.Add(new CooldownEntry { SteamId = user.Key, Kit = kit.Key, End = kit.Value });
                }
            }

            foreach (KeyValuePair<ulong, Dictionary<string, int>> user in claims)
            {
                foreach (KeyValuePair<string, int> kit in user.Value)
                {
                    if (kit.Value > 0) data.Claims.Add(new ClaimEntry { SteamId = user.Key, Kit = kit.Key, Count = kit.Value });
                }
            }

            Write(DataPath, data);
        }

        /// <summary>
        /// Returns how many entries were removed. For example, Reset(0, "VIP") removes VIP from
        /// every player's cooldowns and counts, and the global-cooldown times stay as they are.
        /// </summary>
        internal int Reset(ulong steamId, string kitName)
        {
            int removed = ResetIn(cooldowns, steamId, kitName) + ResetIn(claims, steamId, kitName);

            // A steamId of 0 means every player and a null kitName means every kit. The global
            // cooldown time is dropped when a player, or everyone, is reset for all kits.
            if (steamId == 0 && kitName == null) lastClaim.Clear();
            else if (kitName == null) lastClaim.Remove(steamId);
            // The file is rewritten only when something was removed.
            if (removed > 0) SaveData();

            return removed;
        }

        /// <summary>
        /// A steamId of 0 matches every player. Removal by name ignores case, because every inner
        /// map comes from Map.
        /// </summary>
        private static int ResetIn<T>(Dictionary<ulong, Dictionary<string, T>> all, ulong steamId, string kitName)
        {
            int removed = 0;

            foreach (KeyValuePair<ulong, Dictionary<string, T>> user in all)
            {
                if (steamId != 0 && user.Key != steamId) continue;

                if (kitName == null)
                {
                    removed += user.Value.Count;
                    user.Value.Clear();
                }
                else if (user.Value.Remove(kitName))
                {
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// One serializer per type, built on first use and reused afterwards.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> Serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// The root element name comes from the type's XmlRoot attribute, or from the type name
        /// when the type has none.
        /// </summary>
        private static XmlSerializer Serializer(Type type)
        {
            XmlSerializer serializer;

            if (!Serializers.TryGetValue(type, out serializer)) Serializers[type] = serializer = new XmlSerializer(type, new XmlRootAttribute(((XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute)) ?? new XmlRootAttribute(type.Name)).ElementName));

            return serializer;
        }

        /// <summary>
        /// Returns null for a missing file or any read or parse error, which is logged. LoadKits
        /// and LoadData fall back on null.
        /// </summary>
        private static T Read<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;

            try
            {
                using (StreamReader reader = File.OpenText(path)) return (T)Serializer(typeof(T)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "[LanteRen] Couldn't read " + path);
                return null;
            }
        }

        /// <summary>
        /// The whole document goes to a .tmp file first, so a serialization error leaves the
        /// existing file untouched. Errors are logged, not thrown.
        /// </summary>
        private static void Write<T>(string path, T value)
        {
            try
            {
                string temp = path + ".tmp";

                // The file is indented UTF-8 without a byte order mark.
                XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };

                using (XmlWriter writer = XmlWriter.Create(temp, settings))
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

                    // The empty prefix mapping keeps the default xsi and xsd namespace
                    // declarations off the root element.
                    ns.Add(string.Empty, string.Empty);
                    Serializer(typeof(T)).Serialize(writer, value, ns);
                }

                // The old file is removed first because File.Move does not overwrite an existing
                // file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "[LanteRen] Couldn't save " + path);
            }
        }
    }
}
