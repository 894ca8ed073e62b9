// The stand-in host's own part, not the game: it loads plug-ins, connects players, runs their commands,
// presses UI buttons, lets time pass, saves the world and shuts down. The console (stubs/Server) and the
// tests both drive it; everything that reaches a player is printed with his name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rocket.API;
using Rocket.Core.Logging;
using Rocket.Core.Plugins;
using Rocket.Unturned.Player;
using SDG.NetTransport;
using SDG.Unturned;
using Steamworks;
using UnityEngine;

namespace StandIn
{
    /// <summary>MonoBehaviour.InvokeRepeating's calls, run once a second while time passes.</summary>
    internal static class Scheduler
    {
        private sealed class Call
        {
            public MonoBehaviour Target;
            public string Method;
            public double Next, Rate;
        }

        private static readonly List<Call> calls = new List<Call>();
        private static double now;

        /// <summary>
        /// In Unity, InvokeRepeating runs on game time. Here calls run only inside Wait, and they
        /// are checked once per whole second. A rate under one second still fires at most once a
        /// second, and a time of 0.5 first fires after the first second passes.
        /// </summary>
        internal static void Add(MonoBehaviour target, string method, float time, float rate) =>
            calls.Add(new Call { Target = target, Method = method, Next = now + time, Rate = rate });

        internal static void Cancel(MonoBehaviour target, string method) => calls.RemoveAll(c => c.Target == target && c.Method == method);

        internal static void Reset()
        {
            calls.Clear();
            now = 0;
        }

        /// <summary>Real seconds pass, so cooldowns on the real clock run down too.</summary>
        internal static void Wait(int seconds)
        {
            for (int second = 0; second < seconds; second++)
            {
                Thread.Sleep(1000);
                now += 1;

                foreach (Call call in calls.ToArray())
                {
                    // The loop walks a copy of the list. A call cancelled by another call earlier
                    // in the same second is skipped rather than run.
                    if (call.Next > now || !calls.Contains(call)) continue;

                    call.Next = now + call.Rate;

                    try
                    {
                        call.Target.GetType().GetMethod(call.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(call.Target, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Logger.LogException(e.InnerException, call.Method + " failed");
                    }
                }
            }
        }
    }

    public class Host
    {
        private static readonly string[] PageNames = { "Primary", "Secondary", "Hands", "Backpack", "Vest", "Shirt", "Pants" };
        private static TextWriter output = Console.Out;

        private readonly ConsolePlayer console = new ConsolePlayer();
        private readonly List<RocketPlugin> plugins = new List<RocketPlugin>();
        private readonly List<IRocketCommand> commands = new List<IRocketCommand>();
        private int joined;

        /// <summary>A server whose files (Plugins/, ZBChat.configuration.xml) go under root; it prints to output.</summary>
        public Host(string root, TextWriter output)
        {
            Host.output = output;
            Provider.Reset();
            Level.Reset();
            SaveManager.Reset();
            EffectManager.Reset();
            Scheduler.Reset();
            Rocket.Core.Environment.PluginsDirectory = Path.Combine(Path.GetFullPath(root), "Plugins");
            Assets.Load(Path.Combine(AppContext.BaseDirectory, "assets.txt"));
        }

        internal static void Print(string line) => output.WriteLine(line);

        internal static void Tell(SteamPlayer to, string what, string text) => Print("[" + what + " -> " + to.Name + "] " + text);

        /// <summary>As with a DLL in Plugins/: every command registered, every plug-in created and loaded.</summary>
        public void Load(Assembly assembly)
        {
            Type[] types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();

            commands.AddRange(types.Where(typeof(IRocketCommand).IsAssignableFrom).Select(t => (IRocketCommand)Activator.CreateInstance(t)));

            foreach (Type type in types.Where(typeof(RocketPlugin).IsAssignableFrom))
            {
                RocketPlugin plugin = (RocketPlugin)Activator.CreateInstance(type);

                plugins.Add(plugin);
                plugin.Start();
                Print("[host] loaded " + type.Name);
            }
        }

        public void LoadLevel() => Level.Loaded(2);

        public UnturnedPlayer Join(string name, ulong steamId, params string[] permissions)
        {
            SteamPlayer owner = new SteamPlayer { Name = name };
            owner.playerID.steamID = new CSteamID(steamId);

            Player player = new Player(owner);
            // Players stand in a row ten units apart along x, not at the level's spawn points.
            // That gives each player a spot of his own, which ItemManager.dropItem needs to match
            // a drop to him.
            player.transform.position = new Vector3(10 * ++joined, 0, 0);
            player.Rocket.Permissions.UnionWith(permissions);
            Provider.clients.Add(owner);

            Print("[host] " + name + " (" + steamId + ") joined");
            return player.Rocket;
        }

        public void Leave(string name)
        {
            SteamPlayer owner = Find(name).SteamPlayer();

            Provider.clients.Remove(owner);
            Provider.Disconnected(owner);
            Print("[host] " + owner.Name + " left");
        }

        /// <summary>A command line as a caller types it, without the slash: found by name or alias, case ignored.</summary>
        public void Execute(IRocketPlayer caller, string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0) return;

            IRocketCommand command = commands.FirstOrDefault(c => c.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase)
                || c.Aliases.Any(a => a.Equals(words[0], StringComparison.OrdinalIgnoreCase)));

            if (command == null) Refuse(caller, "Unknown command: " + words[0]);
            else if (caller is ConsolePlayer && command.AllowedCaller == AllowedCaller.Player) Refuse(caller, "/" + command.Name + " can't be called from the console.");
            else if (!(caller is ConsolePlayer) && command.AllowedCaller == AllowedCaller.Console) Refuse(caller, "/" + command.Name + " can only be called from the console.");
            else if (!caller.HasPermission(command.Name) && !command.Permissions.Any(caller.HasPermission)) Refuse(caller, "You don't have permission to use /" + command.Name + ".");
            else
            {
                try
                {
                    command.Execute(caller, words.Skip(1).ToArray());
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "/" + command.Name + " failed");
                }
            }
        }

        /// <summary>The player presses a button on the UI effect he sees.</summary>
        public void Click(string name, string button)
        {
            Player player = Find(name).Player;

            // Once any effect is shown, any button name is passed on. Nothing checks that the
            // effect has such a button.
            if (((Connection)player.channel.owner.transportConnection).Effect == 0) Print("[host] " + name + " sees no UI effect");
            else EffectManager.Clicked(player, button);
        }

        public void Wait(int seconds) => Scheduler.Wait(seconds);

        public void Save()
        {
            SaveManager.Save();
            Print("[host] world saved");
        }

        public void Shutdown()
        {
            foreach (RocketPlugin plugin in plugins) plugin.Stop();

            if (plugins.Count > 0) Print("[host] server stopped");
            plugins.Clear();
        }

        /// <summary>One console line (see STANDIN.md); false once the server is to stop.</summary>
        public bool Run(string line)
        {
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (w.Length == 0) return true;

            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "join": Join(w[1], ulong.Parse(w[2]), w.Skip(3).ToArray()); break;
                    case "leave": Leave(w[1]); break;
                    case "as": Say(Find(w[1]), string.Join(" ", w.Skip(2))); break;
                    case "click": Click(w[1], w[2]); break;
                    case "give": Give(Find(w[1]).Player, ushort.Parse(w[2]), w.Skip(3).ToArray()); break;
                    case "wear": Wear(Find(w[1]).Player, ushort.Parse(w[2])); break;
                    case "experience": Find(w[1]).Player.skills.experience = uint.Parse(w[2]); break;
                    case "kill": Find(w[1]).Player.life.isDead = true; break;
                    case "revive": Find(w[1]).Player.life.isDead = false; break;
                    case "inventory": Inventory(Find(w[1]).Player); break;
                    case "wait": Wait(int.Parse(w[1])); break;
                    case "save": Save(); break;
                    case "shutdown": return false;
                    default: Execute(console, line.Trim()); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Print("[host] can't read \"" + line.Trim() + "\": " + e.Message);
            }

            return true;
        }

        private static UnturnedPlayer Find(string name) => UnturnedPlayer.FromName(name) ?? throw new ArgumentException("no player " + name);

        private void Say(UnturnedPlayer player, string text)
        {
            if (text.StartsWith("/")) Execute(player, text.Substring(1));
            else ChatManager.serverSendMessage(player.DisplayName + ": " + text, new Color(1, 1, 1, 1), player.SteamPlayer(), null, EChatMode.SAY, null, false);
        }

        private static void Refuse(IRocketPlayer caller, string message)
        {
            if (caller is UnturnedPlayer player) ChatManager.serverSendMessage(message, new Color(1, 0, 0, 1), null, player.SteamPlayer(), EChatMode.SAY, null, false);
            else Print(message);
        }

        private static void Give(Player player, ushort id, string[] at)
        {
            ItemAsset asset = Assets.find(EAssetType.ITEM, id) as ItemAsset ?? throw new ArgumentException("no item " + id);
            Item item = new Item(asset, EItemOrigin.ADMIN);
            int page = at.Length == 0 ? -1 : Array.FindIndex(PageNames, n => n.Equals(at[0], StringComparison.OrdinalIgnoreCase));

            if (at.Length > 0 && page < 0) page = byte.Parse(at[0]);

            bool added = page < 0 ? player.inventory.tryAddItem(item, true)
                : player.inventory.tryAddItem(item, byte.Parse(at[1]), byte.Parse(at[2]), (byte)page, at.Length > 3 ? byte.Parse(at[3]) : (byte)0);

            Tell(player.channel.owner, "host", asset.FriendlyName + (added ? " added" : " doesn't fit there"));
        }

        private static void Wear(Player player, ushort id)
        {
            ItemAsset asset = Assets.find(EAssetType.ITEM, id) as ItemAsset;

            if (asset == null || asset.type > EItemType.PANTS) throw new ArgumentException("no clothing " + id);

            player.clothing.Wear(asset, 100, new byte[0]);
            Tell(player.channel.owner, "host", "wears " + asset.FriendlyName);
        }

        private static void Inventory(Player player)
        {
            string who = "[inventory " + player.channel.owner.Name + "] ";

            foreach (KeyValuePair<EItemType, string> worn in player.clothing.List()) Print(who + "wears " + worn.Key + ": " + worn.Value);

            for (int page = 0; page < PageNames.Length; page++)
            {
                Items items = player.inventory.items[page];

                Print(who + PageNames[page] + (page < PlayerInventory.SLOTS ? "" : " " + items.width + "x" + items.height) + (items.items.Count == 0 ? ": empty" : ":"));

                foreach (ItemJar jar in items.items)
                {
                    Print(who + "  " + jar.GetAsset().id + " " + jar.GetAsset().FriendlyName + " at " + jar.x + "," + jar.y + " rot " + jar.rot
                        + ", amount " + jar.item.amount + ", quality " + jar.item.quality);
                }
            }

            Print(who + "holds " + (player.equipment.HasValidUseable ? player.equipment.Held.GetAsset().FriendlyName : "nothing"));
            Print(who + "experience " + player.skills.experience);
        }
    }
}
