using System;
using System.Collections.Generic;
using SDG.Unturned;
using UnityEngine;

namespace LanteRen
{
    /// <summary>
    /// Places kit items into a player's inventory by coordinates.
    /// Clothing (held/back/chest/shirt/pants) goes into its own slot; crate items go into grid pages.
    /// </summary>
    internal static class KitGiver
    {
        // items that could not be placed on the first attempt and go to the end
        private static readonly List<Pending> Retry = new List<Pending>();

        // clothing that was already worn — the old one falls out and is recovered later at the end
        private static readonly List<Item> Swapped = new List<Item>();

        // intercepts the new item that gets spawned when clothing/weapon is worn
        private static PlayerInventory capturing;
        private static byte capturedPage;
        private static ItemJar capturedJar;

        /// <summary>Places items and returns how many ended up on the ground.</summary>
        internal static int Give(Player player, Kit kit)
        {
            PlayerInventory inventory = player.inventory;
            // The lists are static and shared by every call, so they are emptied first. Two calls
            // to Give must not overlap.
            Retry.Clear();
            Swapped.Clear();

            // active weapon — the first slot item that was placed gets equipped
            byte equipPage = KitPages.Auto;

            // === worn clothing and weapons ===
            foreach (KitItem ki in kit.Items)
            {
                // Clothing goes first because a worn backpack, vest, shirt or pants can change the
                // grid pages the later passes fill.
                if (ki.Asset == null || ki.PageIndex != KitPages.Wear)
                {
                    continue;
                }
                Item item = ki.Create();
                // This fails for a non-clothing item on the Wear page and for clothing whose slot
                // already holds items. Both fall back to any free spot.
                if (!TryWear(player, ki.Asset, item))
                {
                    // could not be worn — retried later in any free spot
                    Retry.Add(new Pending { Item = item, Page = KitPages.Auto });
                }
            }

            // === slot items ===
            foreach (KitItem ki in kit.Items)
            {
                byte page = ki.PageIndex;
                // Only holster pages below PlayerInventory.SLOTS pass. Wear (254) and Auto (255)
                // lie above it and are skipped.
                if (ki.Asset == null || page >= PlayerInventory.SLOTS)
                {
                    continue;
                }
                Item item = ki.Create();
                // Slot items always go to 0,0 with no rotation. On failure they are retried in any
                // free spot, not in the same slot.
                if (!inventory.tryAddItem(item, 0, 0, page, 0))
                {
                    Retry.Add(new Pending { Item = item, Page = KitPages.Auto });
                    continue;
                }
                // The first slot item placed, in kit order, is the one equipped at the end.
                if (equipPage == KitPages.Auto)
                {
                    equipPage = page;
                }
            }

            // === items on specific grid coordinates ===
            foreach (KitItem ki in kit.Items)
            {
                byte page = ki.PageIndex;
                if (ki.Asset == null || !KitPages.IsGrid(page))
                {
                    continue;
                }
                Item item = ki.Create();
                // The page is kept so the retry tries this grid page again before falling back.
                if (!inventory.tryAddItem(item, ki.X, ki.Y, page, ki.Rot))
                {
                    Retry.Add(new Pending { Item = item, Page = page });
                }
            }

            // === free spots (Auto) ===
            foreach (KitItem ki in kit.Items)
            {
                byte page = ki.PageIndex;
                if (ki.Asset == null || page != KitPages.Auto)
                {
                    continue;
                }
                // Amount 0 and 1 both give one copy, and 3 gives three separate items. Only this
                // pass reads Amount.
                for (int n = 0, count = ki.Amount > 1 ? ki.Amount : 1; n < count; n++)
                {
                    Item item = ki.Create();
                    if (!inventory.tryAddItem(item, true))
                    {
                        Retry.Add(new Pending { Item = item, Page = KitPages.Auto });
                    }
                }
            }

            // === retry: when the inventory fills up, the item is dropped ===
            int dropped = 0;
            // Retries run after every first-pass placement, so items with a fixed spot claim it
            // before displaced items take what is left.
            foreach (Pending pending in Retry)
            {
                if (!AddAnywhere(player, pending.Item, pending.Page))
                {
                    dropped++;
                }
            }
            // clothing that was already worn before — leftovers that don't fit are dropped
            foreach (Item old in Swapped)
            {
                if (!AddAnywhere(player, old, KitPages.Auto))
                {
                    dropped++;
                }
            }
            // Emptied so the static lists keep no items between calls.
            Retry.Clear();
            Swapped.Clear();

            if (equipPage != KitPages.Auto)
            {
                // only equip when nothing is held already
                if (!player.equipment.HasValidUseable && inventory.getItemCount(equipPage) > 0)
                {
                    player.equipment.ServerEquip(equipPage, 0, 0);
                }
            }

            return dropped;
        }

        // if it won't fit by asking — drop it where the player stands, that's better than losing the kit
        private static bool AddAnywhere(Player player, Item item, byte page)
        {
            PlayerInventory inventory = player.inventory;
            // Only grid pages are retried on their own page. Slot and Auto items go straight to
            // automatic placement.
            if (KitPages.IsGrid(page) && inventory.tryAddItem(item, byte.MaxValue, byte.MaxValue, page, 0))
            {
                return true;
            }
            if (inventory.tryAddItemAuto(item, false, false, false, false))
            {
                return true;
            }
            // Returning false here is what Give counts as dropped.
            ItemManager.dropItem(item, player.transform.position, false, true, true);
            return false;
        }

        /// <summary>Wears clothing. The old clothing is taken out and handed back later.</summary>
        private static bool TryWear(Player player, ItemAsset asset, Item item)
        {
            PlayerClothing clothing = player.clothing;
            EItemType type = asset.type;
            // A non-clothing item on the Wear page returns false and is placed as a normal item.
            if (!KitPages.IsClothing(type))
            {
                return false;
            }

            if (Worn(clothing, type) != null)
            {
                // Hat, mask and glasses map to Auto and have no page, so they are always swapped.
                byte page = KitPages.ClothingPage(type);
                if (page != KitPages.Auto && player.inventory.getItemCount(page) > 0)
                {
                    // worn clothing and in-grid items overlap — swapping them through the grid gets too complicated
                    return false;
                }
            }

            // the old clothing goes into the grid through a generic event, not a return value
            PlayerInventory inventory = player.inventory;
            // capturing is set and capturedJar reset before subscribing, so OnAdded records only
            // the first item added during this wear call.
            capturing = inventory;
            capturedJar = null;
            inventory.onInventoryAdded += OnAdded;
            try
            {
                switch (type)
                {
                    case EItemType.HAT:
                        clothing.askWearHat(asset as ItemHatAsset, item.quality, item.state, true);
                        break;
                    case EItemType.MASK:
                        clothing.askWearMask(asset as ItemMaskAsset, item.quality, item.state, true);
                        break;
                    case EItemType.GLASSES:
                        clothing.askWearGlasses(asset as ItemGlassesAsset, item.quality, item.state, true);
                        break;
                    case EItemType.VEST:
                        clothing.askWearVest(asset as ItemVestAsset, item.quality, item.state, true);
                        break;
                    case EItemType.BACKPACK:
                        clothing.askWearBackpack(asset as ItemBackpackAsset, item.quality, item.state, true);
                        break;
                    case EItemType.SHIRT:
                        clothing.askWearShirt(asset as ItemShirtAsset, item.quality, item.state, true);
                        break;
                    case EItemType.PANTS:
                        clothing.askWearPants(asset as ItemPantsAsset, item.quality, item.state, true);
                        break;
                }
            }
            finally
            {
                // Unsubscribed in finally, so a throwing wear call does not leave OnAdded catching
                // later additions.
                inventory.onInventoryAdded -= OnAdded;
                capturing = null;
            }

            // The replaced clothing is pulled out of the grid now and re-added after the kit, so
            // it takes no space meant for kit items. An index of -1 means it is already gone.
            if (capturedJar != null)
            {
                int index = inventory.items[capturedPage].items.IndexOf(capturedJar);
                if (index >= 0)
                {
                    inventory.removeItem(capturedPage, (byte)index);
                    Swapped.Add(capturedJar.item);
                }
                capturedJar = null;
            }
            return true;
        }

        private static void OnAdded(byte page, byte index, ItemJar jar)
        {
            // Ignores events outside a wear call and every event after the first.
            if (capturing == null || capturedJar != null)
            {
                return;
            }
            capturedPage = page;
            capturedJar = jar;
        }

        /// <summary>The asset currently worn in this kind of clothing slot, or null.</summary>
        internal static ItemAsset Worn(PlayerClothing clothing, EItemType type)
        {
            switch (type)
            {
                case EItemType.HAT:
                    return clothing.hatAsset;
                case EItemType.MASK:
                    return clothing.maskAsset;
                case EItemType.GLASSES:
                    return clothing.glassesAsset;
                case EItemType.VEST:
                    return clothing.vestAsset;
                case EItemType.BACKPACK:
                    return clothing.backpackAsset;
                case EItemType.SHIRT:
                    return clothing.shirtAsset;
                case EItemType.PANTS:
                    return clothing.pantsAsset;
                default:
                    return null;
            }
        }

        // an item that couldn't be placed on the first pass
        private struct Pending
        {
            /// <summary>
            /// Auto unless the item came from a fixed grid position.
            /// </summary>
            public Item Item;
            public byte Page;
        }
    }
}
