// Stand-in for Unturned's player (SDG.Unturned): inventory pages, clothing, equipment, skills and life
// as LanteRen calls them, run by the stand-in host (StandIn.Host). Not the game.
using System.Linq;
using System.Collections.Generic;
using Rocket.Unturned.Player;
using SDG.NetTransport;
using StandIn;
using Steamworks;
using UnityEngine;

namespace SDG.Unturned
{
    public enum EItemOrigin { ADMIN }

    [System.Flags]
    public enum EPluginWidgetFlags { None = 0, Modal = 1 }

    public class Item
    {
        internal readonly ushort id;
        public byte amount;
        public byte quality;
        public byte[] state;

        public Item(ItemAsset asset, EItemOrigin origin)
        {
            id = asset.id;
            amount = asset.MaxAmountAsByte;
            // The origin is ignored. Quality is always 100 and state is always empty, whereas the
            // game builds state from the asset for guns and the like.
            quality = 100;
            state = new byte[0];
        }
    }

    public class ItemJar
    {
        public byte x, y, rot;
        public Item item;

        public ItemAsset GetAsset() => Assets.find(EAssetType.ITEM, item.id) as ItemAsset;

        internal byte Width => rot % 2 == 1 ? GetAsset().size_y : GetAsset().size_x;
        internal byte Height => rot % 2 == 1 ? GetAsset().size_x : GetAsset().size_y;
    }

    /// <summary>One inventory page: a grid of width x height, or a slot that takes one item.</summary>
    public class Items
    {
        public readonly List<ItemJar> items = new List<ItemJar>();
        internal byte width, height;
    }

    public delegate void InventoryAdded(byte page, byte index, ItemJar jar);

    public class PlayerInventory
    {
        public const byte SLOTS = 2;
        public const byte BACKPACK = 3;
        public const byte VEST = 4;
        public const byte SHIRT = 5;
        public const byte PANTS = 6;

        /// <summary>Primary, Secondary, Hands (5x3), Backpack, Vest, Shirt, Pants (sized by the clothing worn).</summary>
        public readonly Items[] items = Enumerable.Range(0, PANTS + 1).Select(_ => new Items()).ToArray();

        public event InventoryAdded onInventoryAdded;

        internal PlayerInventory()
        {
            items[SLOTS].width = 5;
            items[SLOTS].height = 3;
        }

        /// <summary>At x, y with rot on that page; x and y of 255 take any free spot of the page.</summary>
        public bool tryAddItem(Item item, byte x, byte y, byte page, byte rot)
        {
            if (page > PANTS || rot > 3) return false;

            ItemJar jar = new ItemJar { item = item, rot = page < SLOTS ? (byte)0 : rot };

            // A slot holds one item, whatever its size.
            if (page < SLOTS) return items[page].items.Count == 0 && Add(page, jar);
            if (x == byte.MaxValue && y == byte.MaxValue) return Free(page, jar) && Add(page, jar);

            jar.x = x;
            jar.y = y;

            return Fits(page, jar) && Add(page, jar);
        }

        /// <summary>The first free spot on pages Hands to Pants.</summary>
        public bool tryAddItem(Item item, bool auto)
        {
            for (byte page = SLOTS; page <= PANTS; page++)
            {
                if (tryAddItem(item, byte.MaxValue, byte.MaxValue, page, 0)) return true;
            }

            return false;
        }

        /// <summary>
        /// autoEquipWeapon, autoEquipUseable, autoEquipClothing and playEffect are all ignored. In
        /// the game these flags can make the player equip or wear the new item.
        /// </summary>
        public bool tryAddItemAuto(Item item, bool autoEquipWeapon, bool autoEquipUseable, bool autoEquipClothing, bool playEffect) => tryAddItem(item, true);

        public byte getItemCount(byte page) => (byte)items[page].items.Count;

        public void removeItem(byte page, byte index) => items[page].items.RemoveAt(index);

        private bool Free(byte page, ItemJar jar)
        {
            for (jar.y = 0; jar.y < items[page].height; jar.y++)
            {
                for (jar.x = 0; jar.x < items[page].width; jar.x++)
                {
                    if (Fits(page, jar)) return true;
                }
            }

            return false;
        }

        private bool Fits(byte page, ItemJar jar)
        {
            Items grid = items[page];

            return jar.x + jar.Width <= grid.width && jar.y + jar.Height <= grid.height
                && grid.items.All(o => jar.x + jar.Width <= o.x || o.x + o.Width <= jar.x || jar.y + jar.Height <= o.y || o.y + o.Height <= jar.y);
        }

        private bool Add(byte page, ItemJar jar)
        {
            items[page].items.Add(jar);
            onInventoryAdded?.Invoke(page, (byte)(items[page].items.Count - 1), jar);
            return true;
        }
    }

    /// <summary>What is worn in each of the seven clothing slots.</summary>
    public class PlayerClothing
    {
        private sealed class Worn
        {
            public ItemAsset Asset;
            public byte Quality;
            public byte[] State;
        }

        private readonly Player player;
        private readonly Dictionary<EItemType, Worn> worn = new Dictionary<EItemType, Worn>();

        internal PlayerClothing(Player player) { this.player = player; }

        private Worn Slot(EItemType type) => worn.TryGetValue(type, out Worn slot) ? slot : worn[type] = new Worn { Quality = 100, State = new byte[0] };

        public ItemHatAsset hatAsset => Slot(EItemType.HAT).Asset as ItemHatAsset;
        public ItemMaskAsset maskAsset => Slot(EItemType.MASK).Asset as ItemMaskAsset;
        public ItemGlassesAsset glassesAsset => Slot(EItemType.GLASSES).Asset as ItemGlassesAsset;
        public ItemVestAsset vestAsset => Slot(EItemType.VEST).Asset as ItemVestAsset;
        public ItemBackpackAsset backpackAsset => Slot(EItemType.BACKPACK).Asset as ItemBackpackAsset;
        public ItemShirtAsset shirtAsset => Slot(EItemType.SHIRT).Asset as ItemShirtAsset;
        public ItemPantsAsset pantsAsset => Slot(EItemType.PANTS).Asset as ItemPantsAsset;

        public byte hatQuality => Slot(EItemType.HAT).Quality;
        public byte maskQuality => Slot(EItemType.MASK).Quality;
        public byte glassesQuality => Slot(EItemType.GLASSES).Quality;
        public byte vestQuality => Slot(EItemType.VEST).Quality;
        public byte backpackQuality => Slot(EItemType.BACKPACK).Quality;
        public byte shirtQuality => Slot(EItemType.SHIRT).Quality;
        public byte pantsQuality => Slot(EItemType.PANTS).Quality;

        public byte[] hatState => Slot(EItemType.HAT).State;
        public byte[] maskState => Slot(EItemType.MASK).State;
        public byte[] glassesState => Slot(EItemType.GLASSES).State;
        public byte[] vestState => Slot(EItemType.VEST).State;
        public byte[] backpackState => Slot(EItemType.BACKPACK).State;
        public byte[] shirtState => Slot(EItemType.SHIRT).State;
        public byte[] pantsState => Slot(EItemType.PANTS).State;

        public void askWearHat(ItemHatAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearMask(ItemMaskAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearGlasses(ItemGlassesAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearVest(ItemVestAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearBackpack(ItemBackpackAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearShirt(ItemShirtAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);
        public void askWearPants(ItemPantsAsset asset, byte quality, byte[] state, bool playEffect) => Wear(asset, quality, state);

        /// <summary>
        /// Puts the asset on; a bag's page takes its size. What was worn before goes into the
        /// inventory, or falls at the player's feet when it doesn't fit.
        /// </summary>
        internal void Wear(ItemAsset asset, byte quality, byte[] state)
        {
            Worn slot = Slot(asset.type);
            Item old = slot.Asset == null ? null : new Item(slot.Asset, EItemOrigin.ADMIN) { quality = slot.Quality, state = slot.State };

            slot.Asset = asset;
            slot.Quality = quality;
            slot.State = state ?? new byte[0];

            if (asset is ItemBagAsset bag)
            {
                Items page = player.inventory.items[asset.type == EItemType.BACKPACK ? PlayerInventory.BACKPACK
                    : asset.type == EItemType.VEST ? PlayerInventory.VEST : asset.type == EItemType.SHIRT ? PlayerInventory.SHIRT : PlayerInventory.PANTS];
                page.width = bag.width;
                page.height = bag.height;
            }

            if (old != null && !player.inventory.tryAddItem(old, true)) ItemManager.dropItem(old, player.transform.position, false, true, true);
        }

        /// <summary>Each worn asset with its quality, in slot order.</summary>
        internal IEnumerable<KeyValuePair<EItemType, string>> List() =>
            worn.Where(w => w.Value.Asset != null).OrderBy(w => w.Key)
                .Select(w => new KeyValuePair<EItemType, string>(w.Key, w.Value.Asset.FriendlyName + " (" + w.Value.Asset.id + ") quality " + w.Value.Quality));
    }

    public class PlayerEquipment
    {
        private readonly Player player;

        internal PlayerEquipment(Player player) { this.player = player; }

        internal ItemJar Held;

        public bool HasValidUseable => Held != null && player.inventory.items.Any(p => p.items.Contains(Held));

        public void ServerEquip(byte page, byte x, byte y)
        {
            // Whatever item sits at that x and y is held, with no check that it can be used. If
            // none is there, Held becomes null and nothing is printed.
            Held = player.inventory.items[page].items.FirstOrDefault(j => j.x == x && j.y == y);

            if (Held != null) Host.Tell(player.channel.owner, "equip", "holds " + Held.GetAsset().FriendlyName);
        }
    }

    public class PlayerSkills
    {
        public uint experience { get; internal set; }

        public void ServerModifyExperience(int delta) => experience = (uint)System.Math.Max(0L, experience + (long)delta);
    }

    public class PlayerLife
    {
        public bool isDead { get; internal set; }
    }

    public class SteamPlayerID
    {
        public CSteamID steamID;
    }

    public class SteamPlayer
    {
        internal string Name;
        public SteamPlayerID playerID = new SteamPlayerID();
        public Player player;
        public ITransportConnection transportConnection;
    }

    public class SteamChannel
    {
        public SteamPlayer owner;

        public ITransportConnection GetOwnerTransportConnection() => owner.transportConnection;
    }

    public class Player
    {
        public readonly PlayerInventory inventory = new PlayerInventory();
        public readonly PlayerClothing clothing;
        public readonly PlayerEquipment equipment;
        public readonly PlayerSkills skills = new PlayerSkills();
        public readonly PlayerLife life = new PlayerLife();
        public readonly SteamChannel channel = new SteamChannel();
        public readonly Transform transform = new Transform();
        internal readonly UnturnedPlayer Rocket;

        internal Player(SteamPlayer owner)
        {
            clothing = new PlayerClothing(this);
            equipment = new PlayerEquipment(this);
            channel.owner = owner;
            owner.player = this;
            owner.transportConnection = new Connection { Owner = owner };
            Rocket = new UnturnedPlayer(this);
        }

        public void setPluginWidgetFlag(EPluginWidgetFlags flag, bool active)
        {
            Connection connection = (Connection)channel.owner.transportConnection;

            // Unlike the game, where the flag changes what the client's UI allows, the flag is
            // only stored on the connection and printed.
            connection.Flags = active ? connection.Flags | flag : connection.Flags & ~flag;
            Host.Tell(channel.owner, "ui", "widget flag " + flag + (active ? " on" : " off"));
        }
    }
}
