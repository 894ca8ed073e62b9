// Stand-in for RocketMod (Rocket.API, Rocket.Core, Rocket.Unturned): the members LanteRen calls,
// run by the stand-in host (StandIn.Host). Not RocketMod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Rocket.API;
using Rocket.API.Collections;
using SDG.Unturned;
using StandIn;
using Steamworks;
using UnityEngine;

namespace Rocket.API
{
    /// <summary>
    /// Only the plugin's default translations are used in this stub; RocketMod also reads and
    /// writes a translation file for the plugin in its directory.
    /// </summary>
    public interface IRocketPlayer
    {
        string Id { get; }
        string DisplayName { get; }
    }

    public static class IRocketPlayerExtension
    {
        /// <summary>The console holds every permission; a player those he joined with, case ignored.</summary>
        public static bool HasPermission(this IRocketPlayer player, string permission) =>
            player is ConsolePlayer || player is Rocket.Unturned.Player.UnturnedPlayer online && online.Permissions.Contains(permission);
    }

    public class ConsolePlayer : IRocketPlayer
    {
        public string Id => "Console";
        public string DisplayName => "Console";
    }

    public enum AllowedCaller { Console, Player, Both }

    public interface IRocketCommand
    {
        AllowedCaller AllowedCaller { get; }
        string Name { get; }
        string Help { get; }
        string Syntax { get; }
        List<string> Aliases { get; }
        List<string> Permissions { get; }
        void Execute(IRocketPlayer caller, string[] command);
    }

    public interface IRocketPluginConfiguration
    {
        void LoadDefaults();
    }
}

namespace Rocket.API.Collections
{
    public class TranslationList
    {
        internal readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        public void Add(string key, string value) => Entries[key] = value;
    }
}

namespace Rocket.Core
{
    public static class Environment
    {
        public static string PluginsDirectory { get; internal set; } = "Plugins";
    }
}

namespace Rocket.Core.Logging
{
    public static class Logger
    {
        /// <summary>
        /// The color argument is ignored in this stub, whereas RocketMod's logger writes the
        /// message to the console in that color.
        /// </summary>
        public static void Log(string message, ConsoleColor color = ConsoleColor.White) => Host.Print(message);

        public static void LogWarning(string message) => Host.Print("[Warning] " + message);

        public static void LogException(Exception ex, string message = null) => Host.Print("[Error] " + message + ": " + ex.Message);
    }
}

namespace Rocket.Core.Plugins
{
    public abstract class RocketPlugin : MonoBehaviour
    {
        private TranslationList translations;

        internal string Name => GetType().Assembly.GetName().Name;

        public string Directory { get; private set; }

        public virtual TranslationList DefaultTranslations => new TranslationList();

        public string Translate(string key, params object[] args)
        {
            if (translations == null) translations = DefaultTranslations;

            return translations.Entries.TryGetValue(key, out string format) ? string.Format(format, args) : key;
        }

        protected virtual void Load() { }

        protected virtual void Unload() { }

        internal virtual void LoadConfiguration() { }

        /// <summary>Plugins/&lt;assembly name&gt;, its configuration, then Load.</summary>
        internal void Start()
        {
            Directory = Path.Combine(Core.Environment.PluginsDirectory, Name);
            System.IO.Directory.CreateDirectory(Directory);
            LoadConfiguration();
            Load();
        }

        internal void Stop() => Unload();
    }

    public class PluginConfiguration<T>
    {
        public T Instance { get; internal set; }
    }

    public class RocketPlugin<T> : RocketPlugin where T : class, IRocketPluginConfiguration, new()
    {
        public PluginConfiguration<T> Configuration { get; } = new PluginConfiguration<T>();

        /// <summary>Read from &lt;name&gt;.configuration.xml, or made with LoadDefaults and written when missing.</summary>
        internal override void LoadConfiguration()
        {
            string path = Path.Combine(Directory, Name + ".configuration.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            if (File.Exists(path))
            {
                using (StreamReader reader = File.OpenText(path)) Configuration.Instance = (T)serializer.Deserialize(reader);
                return;
            }

            Configuration.Instance = new T();
            Configuration.Instance.LoadDefaults();

            using (StreamWriter writer = File.CreateText(path)) serializer.Serialize(writer, Configuration.Instance);
        }
    }
}

namespace Rocket.Unturned.Player
{
    /// <summary>One per connected player, kept by his Player.</summary>
    public class UnturnedPlayer : IRocketPlayer
    {
        internal readonly HashSet<string> Permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal UnturnedPlayer(SDG.Unturned.Player player) { Player = player; }

        public SDG.Unturned.Player Player { get; }

        public CSteamID CSteamID => Player.channel.owner.playerID.steamID;

        public string Id => CSteamID.m_SteamID.ToString();

        public string DisplayName => Player.channel.owner.Name;

        public SteamPlayer SteamPlayer() => Player.channel.owner;

        /// <summary>A connected player by name: exact first, then prefix, case ignored.</summary>
        public static UnturnedPlayer FromName(string name)
        {
            SteamPlayer found = Provider.clients.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? Provider.clients.FirstOrDefault(c => c.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));

            return found?.player.Rocket;
        }

        public static UnturnedPlayer FromPlayer(SDG.Unturned.Player player) => player?.Rocket;

        /// <summary>
        /// Nothing is spawned in this stub: a known vehicle id only prints a line to the player and
        /// returns true, whereas RocketMod's GiveVehicle spawns the vehicle near him.
        /// </summary>
        public bool GiveVehicle(ushort id)
        {
            Asset vehicle = Assets.find(EAssetType.VEHICLE, id);

            if (vehicle == null) return false;

            Host.Tell(SteamPlayer(), "vehicle", vehicle.FriendlyName + " (" + id + ") spawned beside him");
            return true;
        }
    }
}
