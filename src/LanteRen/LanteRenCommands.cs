using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rocket.API;
using Rocket.Core.Logging;
using Rocket.Unturned.Player;
using Renreto.Chat;

namespace LanteRen
{
	/// <summary>Claim a kit for yourself or, with enough rights, give one to another player.</summary>
	public class KitCommand : IRocketCommand
	{
		public AllowedCaller AllowedCaller => AllowedCaller.Both;
		public string        Name          => "kit";
		public string        Help          => "Claim a kit";
		public string        Syntax        => "<name> [player]";
		public List<string>  Aliases       => new List<string>();
		public List<string>  Permissions   => new List<string>();

		public void Execute(IRocketPlayer caller, string[] command)
		{
			var plugin = LanteRenPlugin.Instance;

			if (command.Length < 1)
			{
				plugin.Say(caller, "KitUsage", ZChat.Cmd("/kit name"), ZChat.Cmd("/kits"));
				return;
			}

			// A console has no inventory to give a kit to, so it always needs a target.
			if (caller is ConsolePlayer && command.Length < 2)
			{
				plugin.Say(caller, "KitConsoleUsage");
				return;
			}

			var kit = plugin.FindKit(command[0]);
			if (kit == null)
			{
				plugin.Fail(caller, "KitNotFound", ZChat.V(command[0]), ZChat.Cmd("/kits"));
				return;
			}

			UnturnedPlayer target;
			if (command.Length > 1)
			{
				// The right is checked only when a target is named. Claiming for yourself needs
				// none here.
				if (!caller.HasPermission(LanteRenPlugin.GivePermission))
				{
					plugin.Fail(caller, "KitGiveNoPermission");
					return;
				}

				target = UnturnedPlayer.FromName(command[1]);
				if (target == null)
				{
					plugin.Fail(caller, "PlayerNotFound", ZChat.V(command[1]));
					return;
				}
			}
			else
			{
				// Only players reach this cast, because a console without a target returned above.
				target = (UnturnedPlayer)caller;
			}

			plugin.Claim(caller, target, kit);
		}
	}

	/// <summary>
	/// "/kits" opens a player's kit management window. Console, and any player for whom the window
	/// can't be opened, gets the printed listing instead: every kit the caller may use, packed into as
	/// few chat messages as fit.
	/// </summary>
	public class KitsCommand : IRocketCommand
	{
		/// <summary>The most one chat send of the listing may carry; longer listings go out in several sends.</summary>
		private const int MaxMessageBytes = 1800;

		public AllowedCaller AllowedCaller => AllowedCaller.Both;
		public string        Name          => "kits";
		public string        Help          => "List your kits";
		public string        Syntax        => "";
		public List<string>  Aliases       => new List<string>();
		public List<string>  Permissions   => new List<string>();

		public void Execute(IRocketPlayer caller, string[] command)
		{
			var plugin = LanteRenPlugin.Instance;

			// A player gets the window when it can be opened; everyone else gets the listing below.
			if (caller is UnturnedPlayer player && plugin.OpenWindow(player)) return;

			// Admins see no cooldown or claim counts in the listing. The price is still shown.
			var admin = caller.HasPermission(LanteRenPlugin.AdminPermission);

			// Own cooldowns and claim counts need the caller's Steam id; the console has none, so in
			// the console listing everything is shown ready.
			var steamId = caller is UnturnedPlayer online ? online.CSteamID.m_SteamID : 0UL;

			// Built up here, sent below in batches.
			var lines = new List<string>();
			foreach (var kit in plugin.Kits)
			{
				if (!plugin.HasAccess(caller, kit)) continue; // locked kits stay off the list

				var line = new StringBuilder(ZChat.V(kit.Name));

				if (!admin && steamId != 0)
				{
					var wait = plugin.CooldownLeft(steamId, kit.Name);
					// Only a positive remaining wait is shown.
					if (wait > TimeSpan.Zero) line.Append(' ').Append(plugin.Translate("KitsCooldownFormat", plugin.FormatTimeShort(wait)));

					// A MaxClaims of 0 leaves the claim count off the line.
					if (kit.MaxClaims  > 0) line.Append(' ').Append(plugin.Translate("KitsClaimsFormat",   plugin.ClaimCount(steamId, kit.Name), kit.MaxClaims));
				}

				// "N0" groups thousands in the current culture, for example 12500 as "12,500".
				if (kit.PriceXp > 0) line.Append(' ').Append(plugin.Translate("KitsPriceFormat", kit.PriceXp.ToString("N0")));

				lines.Add(line.ToString());
			}

			if (lines.Count == 0)
			{
				plugin.Fail(caller, "KitsNone");
				return;
			}

			// Packed as many lines per send as MaxMessageBytes allows, not one message per kit.
			var batch = new StringBuilder();
			var first = true;
			foreach (var line in lines)
			{
				// Keeps the send under the budget - the kit name is one line of the batch either way.
				if (batch.Length > 0 && Encoding.UTF8.GetByteCount(batch.ToString())
				                     + Encoding.UTF8.GetByteCount(line) + 2 > MaxMessageBytes)
				{
					// Flushes before appending. For example, a 1790-byte batch plus a 10-byte line
					// plus the 2-byte ", " makes 1802, which exceeds 1800. A single line over the
					// budget still goes out alone, because an empty batch is never flushed. Bytes
					// are counted on the markup as built, before any translation wraps it.
					Send(plugin, caller, batch.ToString(), first);
					first = false;
					batch.Clear();
				}

				// These are the 2 bytes added in the check above.
				if (batch.Length > 0) batch.Append(", ");
				batch.Append(line);
			}

			// Never empty here, because an empty listing returned earlier.
			Send(plugin, caller, batch.ToString(), first);
		}

		// The first chunk goes out as the translated "KitsList" message; the rest as plain lines with the kit icon.
		private static void Send(LanteRenPlugin plugin, IRocketPlayer caller, string list, bool first)
		{
			if (first) plugin.Say(caller, "KitsList", list);
			else       ZChat.Send(caller, ZChat.Format(list), ZChat.Icon.Kit);
		}
	}

	/// <summary>
	/// /createkit &lt;name&gt; [cooldown] - saves the caller's current inventory as a kit. Every item is
	/// recorded with its exact grid position, and worn clothing is recorded too.
	/// </summary>
	public class CreateKitCommand : IRocketCommand
	{
		public AllowedCaller AllowedCaller => AllowedCaller.Player;
		public string        Name          => "createkit";
		public string        Help          => "Save your inventory as a kit, with the exact position of every item";
		public string        Syntax        => "<name> [cooldown]";
		public List<string>  Aliases       => new List<string> { "ckit" };
		public List<string>  Permissions   => new List<string>();

		public void Execute(IRocketPlayer caller, string[] command)
		{
			var plugin = LanteRenPlugin.Instance;

			if (command.Length < 1)
			{
				plugin.Say(caller, "CreateKitUsage", ZChat.Cmd("/createkit"));
				return;
			}

			var name = command[0];
			// Any Unicode letter or digit is allowed. Spaces, punctuation and symbols are refused.
			if (name.Any(c => !char.IsLetterOrDigit(c)))
			{
				plugin.Fail(caller, "CreateKitNameInvalid", ZChat.V(name));
				return;
			}

			if (plugin.FindKit(name) != null)
			{
				plugin.Fail(caller, "KitAlreadyExists", ZChat.V(name));
				return;
			}

			var cooldown = 0;
			if (command.Length > 1)
			{
				// Seconds, as FormatTime shows below. It defaults to 0, and negative or
				// non-numeric values are refused.
				if (!int.TryParse(command[1], out cooldown) || cooldown < 0)
				{
					plugin.Fail(caller, "CreateKitCooldownInvalid", ZChat.V(command[1]));
					return;
				}
			}

			// The cast is valid because AllowedCaller.Player keeps the console out.
			var items = KitCapture.Capture(((UnturnedPlayer)caller).Player);
			if (items.Count == 0) // worn items count - only a completely empty loadout is refused
			{
				plugin.Fail(caller, "CreateKitEmpty");
				return;
			}

			// The same order as DeleteKitCommand: change the list, then Reindex, then SaveKits.
			plugin.Kits.Add(new Kit { Name = name, Cooldown = cooldown, Items = items });
			plugin.Reindex();
			plugin.SaveKits();

			plugin.Say(caller, "KitCreated", ZChat.V(name), ZChat.V(items.Count),
			           ZChat.V(plugin.FormatTime(TimeSpan.FromSeconds(cooldown))));

			// Console copy of the change.
			Logger.Log(string.Format("[LanteRen] {0} ({1}) created kit {2} with {3} items.",
				caller.DisplayName, caller.Id, name, items.Count), ConsoleColor.White);
		}
	}

	/// <summary>/deletekit &lt;name&gt; - removes a kit and drops every player's cooldown/claim record for it.</summary>
	public class DeleteKitCommand : IRocketCommand
	{
		public AllowedCaller AllowedCaller => AllowedCaller.Both;
		public string        Name          => "deletekit";
		public string        Help          => "Delete a kit";
		public string        Syntax        => "<name>";
		public List<string>  Aliases       => new List<string> { "dkit" };
		public List<string>  Permissions   => new List<string> { LanteRenPlugin.AdminPermission };

		public void Execute(IRocketPlayer caller, string[] command)
		{
			var plugin = LanteRenPlugin.Instance;

			if (command.Length < 1)
			{
				plugin.Say(caller, "DeleteKitUsage", ZChat.Cmd("/deletekit"));
				return;
			}

			var kit = plugin.FindKit(command[0]);
			if (kit == null)
			{
				plugin.Fail(caller, "KitNotFound", ZChat.V(command[0]), ZChat.Cmd("/kits"));
				return;
			}

			plugin.Kits.Remove(kit);
			plugin.Reindex();
			plugin.SaveKits();
			// Steam id 0 stands for every player, as in ResetKitCommand. The removed kit object
			// still holds its name.
			plugin.Reset(0, kit.Name);

			plugin.Say(caller, "KitDeleted", ZChat.V(kit.Name));

			// Console copy - see CreateKitCommand above.
			Logger.Log("[LanteRen] " + caller.DisplayName + " (" + caller.Id + ") deleted kit " + kit.Name + ".", ConsoleColor.White);
		}
	}

	/// <summary>
	/// /resetkit &lt;player|steamId|all&gt; [kit] - clears cooldowns/claim counts for one player or
	/// for everyone. Without [kit] all of the target's records are cleared; with [kit] only that kit's.
	/// </summary>
	public class ResetKitCommand : IRocketCommand
	{
		public AllowedCaller AllowedCaller => AllowedCaller.Both;
		public string        Name          => "resetkit";
		public string        Help          => "Reset kit cooldowns and claim limits of a player or everyone";
		public string        Syntax        => "<player|steamId|all> [kit]";
		public List<string>  Aliases       => new List<string>();
		public List<string>  Permissions   => new List<string> { LanteRenPlugin.AdminPermission, "kits.reset" };

		public void Execute(IRocketPlayer caller, string[] command)
		{
			var plugin = LanteRenPlugin.Instance;

			if (command.Length < 1)
			{
				plugin.Say(caller, "ResetKitUsage", ZChat.Cmd("/resetkit"));
				return;
			}

			string kitFilter = null;
			if (command.Length > 1)
			{
				var kit = plugin.FindKit(command[1]);
				if (kit == null)
				{
					plugin.Fail(caller, "KitNotFound", ZChat.V(command[1]), ZChat.Cmd("/kits"));
					return;
				}

				// The stored name is used rather than the typed text, so the filter matches the
				// kit's own spelling.
				kitFilter = kit.Name;
			}

			ulong single;
			string targetName;

			// "all" is checked first, so it can never target a player named "all".
			if (command[0].Equals("all", StringComparison.OrdinalIgnoreCase))
			{
				single = 0;
				targetName = plugin.Translate("ResetKitEveryone");
			}
			else
			{
				var target = UnturnedPlayer.FromName(command[0]);
				if (target != null)
				{
					single = target.CSteamID.m_SteamID;
				}
				else if (!ulong.TryParse(command[0], out single) || single == 0)
				{
					plugin.Fail(caller, "PlayerNotFound", ZChat.V(command[0]));
					return;
				}

				// An offline target is shown by the id as typed.
				targetName = target?.DisplayName ?? command[0];
			}

			var removed = plugin.Reset(single, kitFilter);
			if (removed == 0)
			{
				plugin.Fail(caller, "ResetKitNone", ZChat.V(targetName));
				return;
			}

			plugin.Say(caller, "ResetKitDone", ZChat.V(removed), ZChat.V(targetName));

			// Console copy - see CreateKitCommand above.
			Logger.Log(string.Format("[LanteRen] {0} ({1}) reset {2} cooldown(s)/claim(s) of {3}",
				caller.DisplayName, caller.Id, removed, single == 0 ? "all players" : targetName) + (kitFilter != null ? " (kit " + kitFilter + ")" : ""), ConsoleColor.White);
		}
	}
}
