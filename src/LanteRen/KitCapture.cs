using System;
using System.Collections.Generic;
using System.Linq;
using SDG.Unturned;

namespace LanteRen
{
	/// <summary>
	/// Writes a player's current inventory and worn clothing out as kit entries, with each inventory
	/// item's exact position, quality, amount and state.
	/// </summary>
	internal static class KitCapture
	{
		// The order worn items are recorded in: clothes and backpack before hat, mask and glasses.
		private static readonly EItemType[] WearOrder = new[]
		{
			EItemType.SHIRT, EItemType.PANTS, EItemType.VEST, EItemType.BACKPACK,
			EItemType.HAT, EItemType.MASK, EItemType.GLASSES
		};

		/// <summary>Worn first (on the worn page), then every inventory page, each in row order.</summary>
		internal static List<KitItem> Capture(Player player)
		{
			var captured = new List<KitItem>();

			var clothing = player.clothing;
			foreach (var type in WearOrder)
			{
				// Empty slots give null and are skipped.
				var asset = KitGiver.Worn(clothing, type);
				if (asset == null) continue;

				byte quality; byte[] state;
				Worn(clothing, type, out quality, out state);

				// Worn items are recorded at full amount, so From stores their Ammo as 0.
				var worn = From(asset, quality, state, Full(asset));
				// Worn items take the Wear page name and get no grid coordinates.
				worn.Page = KitPages.Name(KitPages.Wear);
				captured.Add(worn);
			}

			var inventory = player.inventory;
			// Covers pages 0 through PlayerInventory.PANTS inclusive. Later pages are not
			// captured.
			for (byte page = 0; page < (PlayerInventory.PANTS + 1); page++)
			{
				// Sorting by row and then column makes the saved order stable regardless of the
				// inventory's internal order.
				foreach (var jar in inventory.items[page].items.OrderBy(j => j.y).ThenBy(j => j.x))
				{
					var asset = jar.GetAsset();
					// Items whose asset cannot be resolved are dropped without notice.
					if (asset == null) continue;

					var item = From(asset, jar.item.quality, jar.item.state, jar.item.amount);
					item.Page = KitPages.Name(page);

					// Grid coords only mean something on grid pages.
					if (KitPages.IsGrid(page))
					{
						item.X = jar.x;
						item.Y = jar.y;
						item.Rot = jar.rot;
					}

					captured.Add(item);
				}
			}

			return captured;
		}

		/// <summary>
		/// A 0 means "full" for Ammo and Quality. A real quality of 0 is stored as 1 so it isn't
		/// read as full: 100 gives 0, 0 gives 1, and 57 stays 57. State is copied, and an empty
		/// state becomes null.
		/// </summary>
		private static KitItem From(ItemAsset asset, byte quality, byte[] state, byte amount) => new KitItem
		{
			Id = asset.id,
			Guid = asset.GUID.ToString("N"),
			Name = asset.FriendlyName,
			Ammo = amount != Full(asset) ? amount : (byte)0,
			Quality = quality != 100 ? (byte)Math.Max((int)quality, 1) : (byte)0,
			Metadata = state != null && state.Length > 0 ? (byte[])state.Clone() : null,
			Asset = asset,
		};

		/// <summary>
		/// At least 1, so an asset with a maximum of 0 counts as full at 1.
		/// </summary>
		private static byte Full(ItemAsset asset) => Math.Max(asset.MaxAmountAsByte, (byte)1);

		private static void Worn(PlayerClothing c, EItemType type,
		                         out byte quality, out byte[] state)
		{
			switch (type)
			{
				case EItemType.HAT:      quality = c.hatQuality;      state = c.hatState;      break;
				case EItemType.MASK:     quality = c.maskQuality;     state = c.maskState;     break;
				case EItemType.GLASSES:  quality = c.glassesQuality;  state = c.glassesState;  break;
				case EItemType.VEST:     quality = c.vestQuality;     state = c.vestState;     break;
				case EItemType.BACKPACK: quality = c.backpackQuality; state = c.backpackState; break;
				case EItemType.SHIRT:    quality = c.shirtQuality;    state = c.shirtState;    break;
				// Reached only by PANTS, the one WearOrder type without its own case.
				default:                 quality = c.pantsQuality;    state = c.pantsState;    break;
			}
		}
	}
}
