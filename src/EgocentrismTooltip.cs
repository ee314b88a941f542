using System;
using System.Globalization;
using RoR2;
using UnityEngine;

namespace ArtifactOfEgo
{
    // Makes the Egocentrism item's in-game description reflect whatever the configured rules are.
    //
    // The text is what is already there, plus one trailing line per rule that is actually switched on:
    //   "Conversion speed scales with stack count."        (Conversion Scaling Exponent (P) > 0)
    //   "Each conversion has a 5% chance to keep the item" (Keep Original Item Chance (%) > 0)
    // so a config left at the mod's defaults describes exactly what you get in-game.
    //
    // Beads of Fealty gets one line while its blacklist is on (Enable Egocentrism Blacklist).
    internal static class EgocentrismTooltip
    {
        private const string EgocentrismToken = "ITEM_LUNARSUN_DESC";

        internal static void Init()
        {
            // Reapplied whenever the current language changes and once the game has loaded.
            Language.onCurrentLanguageChanged += Apply;
            RoR2Application.onLoad += Apply;
        }

        // One trailing line per rule that is actually switched on, so a config with every rule off
        // adds nothing here and the stock item line is shown untouched.
        private static string BuildEgocentrismAddition()
        {
            string addition = string.Empty;

            if (EgoPlugin.ScalingExponent.Value > 0f)
                addition += " Conversion speed <style=cIsUtility>scales with stack count</style>.";

            float keepChance = EgoPlugin.KeepOriginalChance.Value;
            if (keepChance > 0f)
            {
                // Uses invariant culture with at most two decimals, so 2.5 becomes "2.5" and 1
                // becomes "1".
                string chance = keepChance.ToString("0.##", CultureInfo.InvariantCulture);
                addition += " Each conversion has a <style=cIsUtility>" + chance + "%</style> chance to <style=cIsUtility>keep the original item</style>.";
            }

            // Only when a category actually carries a bonus.
            if (TierStacks.AnyBonus)
                addition += " Rarer items give <style=cIsUtility>more stacks</style>.";

            if (EgoPlugin.AllowUsedBroken.Value)
                addition += " Used and broken items can be converted too.";

            return addition;
        }

        // Beads of Fealty gets this line only while its blacklist is on.
        private static string BuildBeadsAddition()
        {
            if (!EgoPlugin.BeadsBlacklist.Value) return string.Empty;
            return " <style=cIsUtility>Tempers</style> the ego.";
        }

        private static void Apply()
        {
            Language language = Language.currentLanguage;
            if (language == null) return;

            AppendTo(language, EgocentrismToken, BuildEgocentrismAddition());

            ItemDef beads = RoR2Content.Items.LunarTrinket;
            // Unity bool check, so the Beads line is skipped while that def is missing.
            if (beads) AppendTo(language, beads.descriptionToken, BuildBeadsAddition());
        }

        // Appended after whatever is already there (vanilla, or another mod's line), and skipped
        // entirely when the token is not registered or the line is already present.
        private static void AppendTo(Language language, string token, string addition)
        {
            // When there is nothing to add, the text is left as it is.
            if (addition.Length == 0 || string.IsNullOrEmpty(token)) return;
            if (!language.TokenIsRegistered(token)) return;

            string current = language.GetLocalizedStringByToken(token);
            // Apply runs on load and on every language change. This check keeps the same line from
            // being appended twice.
            if (current.Contains(addition)) return;
            language.SetStringByToken(token, current + addition);
        }
    }
}
