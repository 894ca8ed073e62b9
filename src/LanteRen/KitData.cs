using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Rocket.Unturned.Player;
using SDG.Unturned;
using UnityEngine;

namespace LanteRen
{
    /// <summary>The kits file.</summary>
    [XmlRoot("KitsDatabase")]
    public class KitsFile
    {
        /// <summary>
        /// These element names make up the file format. After a rename, existing files would load
        /// with an empty list.
        /// </summary>
        [XmlArray("Kits"), XmlArrayItem("Kit")]
        public List<Kit> Kits { get; set; } = new List<Kit>();
    }

    /// <summary>A single kit.</summary>
    public class Kit
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Cooldown { get; set; }

        /// <summary>Claim limit — 0 or less means unlimited.</summary>
        [XmlAttribute]
        public int MaxClaims { get; set; }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize* to leave defaults out of the file. A missing
        /// attribute reads back as 0 or null, so 0 and below both mean unlimited.
        /// </summary>
        public bool ShouldSerializeMaxClaims() => MaxClaims > 0;

        [XmlAttribute]
        public uint PriceXp { get; set; }

        public bool ShouldSerializePriceXp() => PriceXp != 0;

        /// <summary>Experience given with the kit.</summary>
        [XmlAttribute]
        public uint Experience { get; set; }

        public bool ShouldSerializeExperience() => Experience != 0;

        /// <summary>Vehicle given with the kit (asset id).</summary>
        [XmlAttribute]
        public ushort VehicleId { get; set; }

        public bool ShouldSerializeVehicleId() => VehicleId > 0;

        [XmlAttribute]
        public string PhotoUrl { get; set; }

        public bool ShouldSerializePhotoUrl() => !string.IsNullOrEmpty(PhotoUrl);

        [XmlAttribute]
        public string ContentsUrl { get; set; }

        public bool ShouldSerializeContentsUrl() => !string.IsNullOrEmpty(ContentsUrl);

        [XmlArray("Items"), XmlArrayItem("Item")]
        public List<KitItem> Items { get; set; } = new List<KitItem>();
    }

    /// <summary>A single item.</summary>
    public class KitItem
    {
        // resolved asset — doesn't go into the file
        [XmlIgnore]
        public ItemAsset Asset;

        /// <summary>
        /// Id and Guid are each written only when set. 0 and empty mean not given.
        /// </summary>
        [XmlAttribute]
        public ushort Id { get; set; }

        public bool ShouldSerializeId() => Id > 0;

        [XmlAttribute]
        public string Guid { get; set; }

        public bool ShouldSerializeGuid() => !string.IsNullOrEmpty(Guid);

        /// <summary>Item name.</summary>
        [XmlAttribute]
        public string Name { get; set; }

        public bool ShouldSerializeName() => !string.IsNullOrEmpty(Name);

        /// <summary>Where to put it: a page name, Wear (clothing) or empty — into a free spot.</summary>
        [XmlAttribute]
        public string Page { get; set; }

        public bool ShouldSerializePage() => !string.IsNullOrEmpty(Page);

        [XmlAttribute]
        public byte X { get; set; }

        /// <summary>
        /// X and Y are written for grid pages even when 0, so the position stays explicit. Other
        /// pages ignore them on give.
        /// </summary>
        public bool ShouldSerializeX() => KitPages.IsGrid(PageIndex);

        [XmlAttribute]
        public byte Y { get; set; }

        public bool ShouldSerializeY() => KitPages.IsGrid(PageIndex);

        [XmlAttribute]
        public byte Rot { get; set; }

        public bool ShouldSerializeRot() => KitPages.IsGrid(PageIndex) && Rot > 0;

        [XmlAttribute]
        public byte Amount { get; set; }

        /// <summary>
        /// Written only above 1, because 0 and 1 both give one copy. Pages other than Auto ignore
        /// Amount.
        /// </summary>
        public bool ShouldSerializeAmount() => Amount > 1;

        /// <summary>Ammo in the clip.</summary>
        [XmlAttribute]
        public byte Ammo { get; set; }

        /// <summary>
        /// Ammo becomes the item's amount. 0 keeps the amount the Item constructor sets.
        /// </summary>
        public bool ShouldSerializeAmmo() => Ammo > 0;

        [XmlAttribute]
        public byte Quality { get; set; }

        public bool ShouldSerializeQuality() => Quality > 0;

        /// <summary>
        /// XmlSerializer writes a byte array attribute as base64 text.
        /// </summary>
        [XmlAttribute]
        public byte[] Metadata { get; set; }

        public bool ShouldSerializeMetadata() => Metadata != null && Metadata.Length != 0;

        /// <summary>
        /// Parsed again on every read. Give reads it once per item in each pass.
        /// </summary>
        [XmlIgnore]
        public byte PageIndex => KitPages.Parse(Page);

        /// <summary>Makes a new item instance so each player gets their own.</summary>
        public Item Create()
        {
            // Asset must be resolved. Give skips items whose Asset is null before calling this.
            Item item = new Item(Asset, EItemOrigin.ADMIN);
            if (Ammo > 0)
            {
                item.amount = Ammo;
            }
            if (Quality > 0)
            {
                // Clamped, so 150 becomes 100. 0 keeps the constructor's quality.
                item.quality = Math.Min(Quality, (byte)100);
            }
            if (Metadata != null && Metadata.Length != 0)
            {
                // Cloned so a player's item never shares the kit's array, and state changes do not
                // reach the kit.
                item.state = (byte[])Metadata.Clone();
            }
            return item;
        }
    }

    /// <summary>Inventory pages as the clients see them.</summary>
    public static class KitPages
    {
        /// <summary>Put on, not in the inventory grid.</summary>
        public const byte Wear = 254;

        /// <summary>Any free spot.</summary>
        public const byte Auto = byte.MaxValue;

        /// <summary>A page by name; null empty — anywhere; an unknown name gives Auto.</summary>
        public static byte Parse(string page)
        {
            // The result is a Names index, Wear or Auto. A misspelled name silently becomes Auto.
            if (string.IsNullOrEmpty(page))
            {
                return Auto;
            }
            if (string.Equals(page, "Wear", StringComparison.OrdinalIgnoreCase))
            {
                return Wear;
            }
            // The index in Names is the inventory page number, so the loop returns it directly.
            for (byte index = 0; index < Names.Length; index++)
            {
                if (string.Equals(page, Names[index], StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return Auto;
        }

        /// <summary>Page name; null when unknown.</summary>
        public static string Name(byte page)
        {
            // Auto and any index past Names give null.
            return page == Wear ? "Wear" : page < Names.Length ? Names[page] : null;
        }

        /// <summary>The inventory grid (backpack, vest, etc.), not the holster slots.</summary>
        public static bool IsGrid(byte page)
        {
            // Grid pages run from PlayerInventory.SLOTS up to the last Names index. Wear and Auto
            // fall outside.
            return page >= PlayerInventory.SLOTS && page < Names.Length;
        }

        /// <summary>The inventory page that belongs to this clothing type. Auto when there is none.</summary>
        public static byte ClothingPage(EItemType type)
        {
            switch (type)
            {
                case EItemType.BACKPACK: return PlayerInventory.BACKPACK;
                case EItemType.VEST: return PlayerInventory.VEST;
                case EItemType.SHIRT: return PlayerInventory.SHIRT;
                case EItemType.PANTS: return PlayerInventory.PANTS;
                default: return Auto;
            }
        }

        /// <summary>Hat, mask, glasses, vest, backpack, shirt and pants.</summary>
        public static bool IsClothing(EItemType type)
        {
            switch (type)
            {
                case EItemType.HAT:
                case EItemType.MASK:
                case EItemType.GLASSES:
                case EItemType.VEST:
                case EItemType.BACKPACK:
                case EItemType.SHIRT:
                case EItemType.PANTS:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The order must follow the game's page numbering. IsGrid compares indexes with
        /// PlayerInventory.SLOTS and ClothingPage returns PlayerInventory constants, so reordering
        /// sends items to the wrong page.
        /// </summary>
        private static readonly string[] Names =
        {
            "Primary", "Secondary", "Hands", "Backpack", "Vest", "Shirt", "Pants"
        };
    }

    /// <summary>Stored cooldowns and claimed counts.</summary>
    [XmlRoot("LanteRenData")]
    public class KitData
    {
        [XmlArray("Cooldowns"), XmlArrayItem("Cooldown")]
        public List<CooldownEntry> Cooldowns { get; set; } = new List<CooldownEntry>();

        [XmlArray("Claims"), XmlArrayItem("Claim")]
        public List<ClaimEntry> Claims { get; set; } = new List<ClaimEntry>();
    }

    /// <summary>When a kit becomes available again.</summary>
    public class CooldownEntry
    {
        [XmlAttribute]
        public ulong SteamId { get; set; }

        [XmlAttribute]
        public string Kit { get; set; }

        [XmlAttribute]
        public DateTime End { get; set; }
    }

    /// <summary>How many times a player has taken the kit.</summary>
    public class ClaimEntry
    {
        [XmlAttribute]
        public ulong SteamId { get; set; }

        [XmlAttribute]
        public string Kit { get; set; }

        [XmlAttribute]
        public int Count { get; set; }
    }
}
