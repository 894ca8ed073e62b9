// Stand-in for Unturned's managers (SDG.Unturned): players, chat, UI effects, drops, the level and saves
// as LanteRen calls them, run by the stand-in host (StandIn.Host). Not the game.
using System.Collections.Generic;
using System.Linq;
using SDG.NetTransport;
using StandIn;
using Steamworks;
using UnityEngine;

namespace SDG.Unturned
{
    public enum EChatMode { SAY }

    public delegate void EnemyDisconnected(SteamPlayer player);

    public delegate void LevelLoaded(int level);

    public delegate void PostSave();

    public delegate void EffectButtonClicked(Player player, string buttonName);

    public static class Provider
    {
        public static List<SteamPlayer> clients { get; } = new List<SteamPlayer>();

        public static event EnemyDisconnected onEnemyDisconnected;

        internal static void Disconnected(SteamPlayer player) => onEnemyDisconnected?.Invoke(player);

        internal static void Reset()
        {
            clients.Clear();
            onEnemyDisconnected = null;
        }
    }

    public static class PlayerTool
    {
        public static SteamPlayer getSteamPlayer(CSteamID id) => Provider.clients.FirstOrDefault(c => c.playerID.steamID == id);

        public static SteamPlayer getSteamPlayer(ulong id) => getSteamPlayer(new CSteamID(id));

        public static Player getPlayer(CSteamID id) => getSteamPlayer(id)?.player;
    }

    public static class Level
    {
        public static bool isLoaded { get; internal set; }

        public static event LevelLoaded onPostLevelLoaded;

        internal static void Loaded(int level)
        {
            isLoaded = true;
            onPostLevelLoaded?.Invoke(level);
        }

        internal static void Reset()
        {
            isLoaded = false;
            onPostLevelLoaded = null;
        }
    }

    public static class SaveManager
    {
        public static event PostSave onPostSave;

        internal static void Save() => onPostSave?.Invoke();

        internal static void Reset() => onPostSave = null;
    }

    public static class ChatManager
    {
        /// <summary>To one player, or to all when none is named.</summary>
        public static void serverSendMessage(string text, Color color, SteamPlayer fromPlayer, SteamPlayer toPlayer, EChatMode mode, string iconURL, bool useRichTextFormatting)
        {
            // fromPlayer, mode and useRichTextFormatting are ignored, although the game uses them
            // for how the message is shown. The colour and icon are only printed.
            string line = text + " {colour " + Hex(color) + (iconURL == null ? "" : ", icon " + iconURL) + "}";

            if (toPlayer != null) Host.Tell(toPlayer, "chat", line);
            else Host.Print("[chat -> all] " + line);
        }

        private static string Hex(Color c) => ((int)System.Math.Round(c.r * 255)).ToString("X2") + ((int)System.Math.Round(c.g * 255)).ToString("X2") + ((int)System.Math.Round(c.b * 255)).ToString("X2");
    }

    public static class ItemManager
    {
        /// <summary>Falls at that point; printed for the player standing there.</summary>
        public static void dropItem(Item item, Vector3 point, bool playEffect, bool isDropped, bool wideSpread)
        {
            // Unlike the game, nothing is spawned in the world: the drop is only printed, and
            // playEffect, isDropped and wideSpread are ignored.
            SteamPlayer near = Provider.clients.FirstOrDefault(c => c.player.transform.position.x == point.x && c.player.transform.position.z == point.z);
            string what = Assets.find(EAssetType.ITEM, item.id).FriendlyName + " x" + item.amount + " falls at " + point;

            if (near != null) Host.Tell(near, "drop", what);
            else Host.Print("[drop] " + what);
        }
    }

    public static class EffectManager
    {
        public static event EffectButtonClicked onEffectButtonClicked;

        public static void SendUIEffect(EffectAsset asset, short key, ITransportConnection transportConnection, bool reliable)
        {
            ((Connection)transportConnection).Effect = asset.id;
            UI(transportConnection, "effect " + asset.id + " (" + asset.FriendlyName + ") shown, key " + key);
        }

        public static void sendUIEffectText(short key, ITransportConnection transportConnection, bool reliable, string childName, string text) =>
            UI(transportConnection, "text " + childName + " = " + text);

        public static void sendUIEffectVisibility(short key, ITransportConnection transportConnection, bool reliable, string childName, bool visible) =>
            UI(transportConnection, (visible ? "show " : "hide ") + childName);

        public static void sendUIEffectImageURL(short key, ITransportConnection transportConnection, bool reliable, string childName, string url, bool shouldCache, bool forceRefresh) =>
            UI(transportConnection, "image " + childName + " = " + url);

        public static void askEffectClearByID(ushort id, ITransportConnection transportConnection)
        {
            Connection connection = (Connection)transportConnection;

            if (connection.Effect == id) connection.Effect = 0;
            UI(transportConnection, "effect " + id + " cleared");
        }

        internal static void Clicked(Player player, string button) => onEffectButtonClicked?.Invoke(player, button);

        internal static void Reset() => onEffectButtonClicked = null;

        private static void UI(ITransportConnection transportConnection, string what) => Host.Tell(((Connection)transportConnection).Owner, "ui", what);
    }
}
