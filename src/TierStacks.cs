using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;

namespace ArtifactOfEgo
{
    // How many Egocentrism stacks one conversion gives, by the category of the converted item.
    internal static class TierStacks
    {
        internal enum Category { Common, Uncommon, Legendary, Boss, Lunar, Void, Untiered }

        private static readonly Dictionary<Category, ConfigEntry<int>> _stacks = new Dictionary<Category, ConfigEntry<int>>();

        internal static void Bind(ConfigFile config)
        {
            foreach (Category category in Enum.GetValues(typeof(Category)))
                _stacks[category] = config.Bind("Tier Stacks", category.ToString(), 1,
                    "Egocentrism stacks gained when a " + category + " item is converted. Only the host's value matters.");
        }

        /// <summary>
        /// True when some category gives more than one stack.
        /// </summary>
        internal static bool AnyBonus => _stacks.Values.Any(entry => entry.Value > 1);

        internal static int Stacks(ItemDef item) => _stacks[Classify(TierId(item))].Value;

        // "tier enum / tier def name", e.g. "Tier3 / Tier3Def"; untiered items have no tier def.
        internal static string TierId(ItemDef item) =>
            item.tier + " / " + (item._itemTierDef ? item._itemTierDef.name : "none");

        // Void is checked first, so void tiers (and modded void tier defs) never count as their plain tier.
        internal static Category Classify(string tierId)
        {
            string id = tierId.ToLowerInvariant();
            if (id.Contains("void")) return Category.Void;
            if (id.Contains("lunar")) return Category.Lunar;
            if (id.Contains("boss")) return Category.Boss;
            if (id.Contains("tier3")) return Category.Legendary;
            if (id.Contains("tier2")) return Category.Uncommon;
            if (id.Contains("tier1")) return Category.Common;
            return Category.Untiered;
        }
    }
}
