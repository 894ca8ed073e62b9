// Stand-in for Unturned's assets (SDG.Unturned): items, vehicles and effects read from stubs/assets.txt
// by the stand-in host. Not the game's assets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SDG.Unturned
{
    /// <summary>
    /// Only three of the game's many asset kinds exist here.
    /// </summary>
    public enum EAssetType { ITEM, EFFECT, VEHICLE }

    /// <summary>
    /// Only eleven of the game's many item types exist here, with the clothing types first, up to
    /// PANTS. Host.Wear treats anything after PANTS as not clothing, so this order matters.
    /// </summary>
    public enum EItemType { HAT, MASK, GLASSES, VEST, BACKPACK, SHIRT, PANTS, GUN, MAGAZINE, FOOD, MEDICAL }

    public class Asset
    {
        public ushort id;
        public Guid GUID;
        internal EAssetType kind;

        public string FriendlyName { get; internal set; }
    }

    public class EffectAsset : Asset { }

    public class VehicleAsset : Asset { }

    public class ItemAsset : Asset
    {
        public EItemType type;
        public bool isPro;
        /// <summary>Width and height in the grid.</summary>
        internal byte size_x, size_y;

        public byte MaxAmountAsByte { get; internal set; }
    }

    /// <summary>Clothing that brings an inventory page of its own size.</summary>
    public class ItemBagAsset : ItemAsset
    {
        internal byte width, height;
    }

    public class ItemHatAsset : ItemAsset { }
    public class ItemMaskAsset : ItemAsset { }
    public class ItemGlassesAsset : ItemAsset { }
    public class ItemVestAsset : ItemBagAsset { }
    public class ItemBackpackAsset : ItemBagAsset { }
    public class ItemShirtAsset : ItemBagAsset { }
    public class ItemPantsAsset : ItemBagAsset { }

    public static class Assets
    {
        private static readonly List<Asset> all = new List<Asset>();

        public static Asset find(EAssetType type, ushort id) => all.FirstOrDefault(a => a.kind == type && a.id == id);

        public static Asset find(Guid guid) => all.FirstOrDefault(a => a.GUID == guid);

        /// <summary>
        /// One asset a line: "item ID GUID TYPE WxH AMOUNT PAGE(WxH or -) PRO(pro or -) NAME",
        /// "vehicle ID GUID NAME" or "effect ID GUID NAME"; # starts a comment.
        /// </summary>
        internal static void Load(string path)
        {
            // The list is cleared first, so each Host starts from the file alone. Unlike the game,
            // which reads asset folders, this reads one text file. A line with too few fields or a
            // number it can't read throws, and the lines before it stay loaded.
            all.Clear();

            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (f.Length == 0 || f[0].StartsWith("#")) continue;

                Asset asset = f[0] == "effect" ? new EffectAsset() : f[0] == "vehicle" ? new VehicleAsset() : Item(f);
                asset.kind = f[0] == "effect" ? EAssetType.EFFECT : f[0] == "vehicle" ? EAssetType.VEHICLE : EAssetType.ITEM;
                asset.id = ushort.Parse(f[1], CultureInfo.InvariantCulture);
                asset.GUID = Guid.Parse(f[2]);
                asset.FriendlyName = string.Join(" ", f.Skip(asset.kind == EAssetType.ITEM ? 8 : 3));
                all.Add(asset);
            }
        }

        private static ItemAsset Item(string[] f)
        {
            EItemType type = (EItemType)Enum.Parse(typeof(EItemType), f[3]);
            ItemAsset item;

            switch (type)
            {
                case EItemType.HAT: item = new ItemHatAsset(); break;
                case EItemType.MASK: item = new ItemMaskAsset(); break;
                case EItemType.GLASSES: item = new ItemGlassesAsset(); break;
                case EItemType.VEST: item = new ItemVestAsset(); break;
                case EItemType.BACKPACK: item = new ItemBackpackAsset(); break;
                case EItemType.SHIRT: item = new ItemShirtAsset(); break;
                case EItemType.PANTS: item = new ItemPantsAsset(); break;
                default: item = new ItemAsset(); break;
            }

            item.type = type;
            Size(f[4], out item.size_x, out item.size_y);
            item.MaxAmountAsByte = byte.Parse(f[5], CultureInfo.InvariantCulture);
            if (item is ItemBagAsset bag) Size(f[6], out bag.width, out bag.height);
            item.isPro = f[7] == "pro";

            return item;
        }

        private static void Size(string text, out byte width, out byte height)
        {
            string[] wh = text.Split('x');

            width = byte.Parse(wh[0], CultureInfo.InvariantCulture);
            height = byte.Parse(wh[1], CultureInfo.InvariantCulture);
        }
    }
}
