using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace ArtifactOfEgo
{
    // While the inventory holds Beads of Fealty, Egocentrism does not pick the items listed here.
    internal static class EgocentrismBlacklist
    {
        private static readonly string[] BuiltInNames =
        {
            "TreasureCache", "TreasureCacheVoid", "ShinyPearl", "RegeneratingScrap", "LowerPricedChests", "FreeChest",
            "Clover", "Duplicator", "ResetChests", "ExtraEquipment", "RandomlyLunar", "OnLevelUpFreeUnlock", "CloverVoid",
            "AutoCastEquipment", "LunarTrinket", "PeaceFlower", "DreamCrucible",
        };

        /// <summary>
        /// Every item whose internal name starts with one of these is listed too.
        /// </summary>
        private static readonly string[] BuiltInPrefixes = { "Cerebellum", "Hex", "NtormatPage" };

        private static readonly HashSet<ItemIndex> _blacklisted = new HashSet<ItemIndex>();

        internal static void Init()
        {
            // Item indexes exist only once the catalog has loaded.
            RoR2Application.onLoad += Build;
        }

        private static void Build()
        {
            _blacklisted.Clear();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                if (item && (BuiltInNames.Contains(item.name) || BuiltInPrefixes.Any(prefix => item.name.StartsWith(prefix, StringComparison.Ordinal))))
                    _blacklisted.Add(item.itemIndex);
            }

            foreach (string name in EgoPlugin.ExtraBlacklist.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                ItemIndex index = ItemCatalog.FindItemIndex(name);
                if (index == ItemIndex.None) EgoPlugin.Log.LogWarning("Extra Blacklisted Items: no item is named '" + name + "', so it was skipped.");
                else _blacklisted.Add(index);
            }
        }

        // Blocks only while the blacklist is on and the inventory holds Beads of Fealty.
        internal static bool Blocks(Inventory inventory, ItemIndex item)
        {
            ItemDef beads = RoR2Content.Items.LunarTrinket;
            return EgoPlugin.BeadsBlacklist.Value && beads && inventory.GetItemCountPermanent(beads) > 0 && _blacklisted.Contains(item);
        }
    }
}
