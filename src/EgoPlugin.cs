/*
 * Runs as a BepInEx plugin: Awake binds every config entry into static fields that the feature
 * classes read, then starts each feature in turn. Each start goes through Start, which logs and
 * skips a feature whose init throws, so the features after it still start. TierStacks.Bind runs
 * before any feature init, so its entries exist by the time the features start. Update then polls
 * about once a second of real time, driving the diagnostic pool probe and pearl watcher in
 * EgocentrismDump.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API.Utils;
using RoR2;
using RoR2.Networking;
using UnityEngine;

namespace ArtifactOfEgo
{
    /// <summary>
    /// The two hard dependencies stop the plugin from loading without those R2API modules, and
    /// NetworkCompatibility demands the same mod version on every player in a lobby.
    /// </summary>
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class EgoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Declared as constants so the BepInPlugin attribute above the class can take them as
        /// arguments.
        /// </summary>
        public const string PluginGUID = "com.selteza.artifactofego";
        public const string PluginName = "ArtifactOfEgo";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so every feature class logs through the same source; it stays null until Awake
        /// assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        // config
        internal static ConfigEntry<bool> ArtifactAvailable;
        /// <summary>
        /// Read on every FixedUpdate by EgocentrismScaling, which divides the base interval by N^P;
        /// with P = 0.5 and 4 stacks, 60 / 4^0.5 gives 30 seconds.
        /// </summary>
        internal static ConfigEntry<float> ScalingExponent;
        /// <summary>
        /// A percentage from 0 to 100; the tooltip prints it with at most two decimals and adds
        /// nothing while it is 0.
        /// </summary>
        internal static ConfigEntry<float> KeepOriginalChance;
        internal static ConfigEntry<bool> AllowUsedBroken;
        internal static ConfigEntry<bool> BeadsBlacklist;
        internal static ConfigEntry<string> ExtraBlacklist;
        internal static ConfigEntry<bool> LuckyPearls;
        internal static ConfigEntry<float> ShinyPearlChance;

        private void Awake()
        {
            // Assigned before any feature starts, because the catch in Start writes through Log.
            Log = Logger;

            ArtifactAvailable = Config.Bind("Artifact", "Artifact Of Ego Available", true,
                "Whether the Artifact of Ego shows up in the lobby's artifact list.\n" +
                "When enabled and selected: every player starts the run with one Egocentrism and cannot drop below one.\n" +
                "Takes effect on game restart. Everyone in a multiplayer lobby must use the same value.");

            // AcceptableValueRange keeps P between 0 and 1; at 0, GetInterval returns the unscaled
            // interval and the tooltip leaves out the scaling line.
            ScalingExponent = Config.Bind("Egocentrism", "Conversion Scaling Exponent (P)", 0.3f,
                new ConfigDescription(
                    "How much faster Egocentrism converts items as you stack it.\n" +
                    "Conversion speed is multiplied by (stacks ^ P).\n" +
                    "  P = 0    -> vanilla: one item every 60 seconds no matter how many stacks you have.\n" +
                    "  P = 1    -> fully linear: 2 stacks convert twice as fast, 10 stacks ten times as fast.\n" +
                    "  In between -> speeds up as you stack, with diminishing returns.\n" +
                    "\n" +
                    "Examples. Time for ONE Egocentrism, with unlimited other items to convert (each conversion\n" +
                    "adds a stack), to reach one conversion every 3 seconds:\n" +
                    "  P = 0.3  -> about 26 hours (21,700 stacks)  [default] - effectively never reaches it\n" +
                    "  P = 0.35 -> about 6.6 hours (5,200 stacks)\n" +
                    "  P = 0.4  -> about 2.5 hours (1,800 stacks)\n" +
                    "  P = 0.5  -> about 38 minutes (400 stacks)\n" +
                    "  P = 0.6  -> about 16 minutes (150 stacks)\n" +
                    "  P = 0.7  -> about 9 minutes (72 stacks)\n" +
                    "  P = 0.8  -> about 6 minutes (42 stacks)\n" +
                    "  P = 1.0  -> about 3 minutes (20 stacks)\n" +
                    "In a real run you are capped by how many items you own, so the lower values never reach 3 seconds.\n" +
                    "Only the host's value matters for conversion speed.",
                    new AcceptableValueRange<float>(0f, 1f)));

            KeepOriginalChance = Config.Bind("Egocentrism", "Keep Original Item Chance (%)", 1f,
                new ConfigDescription(
                    "Chance, in percent, that an Egocentrism conversion does NOT destroy the item it picked.\n" +
                    "When that happens you keep the item AND still gain the Egocentrism stack.\n" +
                    "0 turns the feature off. Only the host's value matters.\n" +
                    "\n" +
                    "This roll is affected by luck, like the game's own chances: positive luck (Clover etc.) gives\n" +
                    "extra attempts, negative luck (Purity) makes it worse. At the default 1%, as far as I know:\n" +
                    "  luck 0 -> 1.0%   luck 1 -> 2.0%   luck 2 -> 3.0%   luck 3 -> 3.9%   luck 5 -> 5.9%   luck 10 -> 10.5%",
                    new AcceptableValueRange<float>(0f, 100f)));

            AllowUsedBroken = Config.Bind("Egocentrism", "Convert Used And Broken Items", true,
                "Whether Egocentrism can pick used/broken items (Dio's Best Friend once used, Delicate Watch once broken,\n" +
                "Power Elixir once used, and so on) as well as normal ones. Vanilla never picks them.\n" +
                "Only items whose internal name ends in 'Consumed' are included. Hidden gameplay items with no tier\n" +
                "(difficulty helpers, survivor passives) stay excluded, since converting those would break the game.\n" +
                "Only the host's value matters.");

            BeadsBlacklist = Config.Bind("Beads Of Fealty", "Enable Egocentrism Blacklist", true,
                "While you hold Beads of Fealty, Egocentrism will not pick the items on a built-in list:\n" +
                "keys, Irradiant Pearls, items that give items (Regenerating Scrap, Sale Star, Shipping Request Form, 57 Leaf Clover,\n" +
                "Substandard Duplicator, Sonorous Whispers...), cerebellums, Functional Coupler, Eulogy Zero, Longstanding Solitude,\n" +
                "Benthic Bloom, Peace Flower, Dream Crucible, Gesture of the Drowned, Beads of Fealty, every Hex and every N'tormat page.\n" +
                "Egocentrism itself is always excluded. Without Beads of Fealty, nothing is blacklisted.\n" +
                "Only the host's value matters.");

            // Defaults to an empty string, meaning no extra names; the names are comma-separated
            // internal item names.
            ExtraBlacklist = Config.Bind("Beads Of Fealty", "Extra Blacklisted Items", string.Empty,
                "Extra items to add to the blacklist, as internal item names separated by commas, for example: Clover, TreasureCache\n" +
                "Internal names are in ArtifactOfEgo_dump.txt (untiered items) or can be listed with DebugToolkit's list_item command.\n" +
                "Takes effect on game restart.");

            LuckyPearls = Config.Bind("Cleansing Pool", "Luck Affects Irradiant Pearl", true,
                "When you buy from a Cleansing Pool, the Pearl / Irradiant Pearl roll is redone using your luck, like the game's\n" +
                "other chances: Clover etc. help, Purity hurts. Off = vanilla (the pool decides when it is created, luck ignored).\n" +
                "Takes effect on game restart. Only the host's value matters.");

            // The luck figures in this description follow 1 − (1 − p)^(luck + 1); at p = 0.2 and
            // luck 1 that is 1 − 0.8², or 36%.
            ShinyPearlChance = Config.Bind("Cleansing Pool", "Irradiant Pearl Chance (%)", 20f,
                new ConfigDescription(
                    "Base chance that a Cleansing Pool gives an Irradiant Pearl instead of a Pearl. The game's pool uses 20%.\n" +
                    "Luck example at 20%: luck 0 -> 20%, 1 -> 36%, 2 -> 48.8%, 3 -> 59%, 5 -> 73.8%, 10 -> 91.4%.\n" +
                    "Only used when 'Luck Affects Irradiant Pearl' is on.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Called before the Start calls, so whatever entries it binds already exist when a
            // feature's Init reads them.
            TierStacks.Bind(Config);

            // ArtifactAvailable is read only once, here, so changing it later in the session does
            // not register or remove the artifact.
            Start("Artifact of Ego", () =>
            {
                if (ArtifactAvailable.Value) EgoArtifact.Init();
                else Log.LogInfo("Artifact of Ego is switched off in the config, so it was not registered.");
            });
            // Each feature gets its own Start call, so a throw in one, such as the dump failing to
            // write its file, does not keep the later ones from starting.
            Start("Diagnostic dump", EgocentrismDump.Init);
            Start("Egocentrism scaling", EgocentrismScaling.Init);
            Start("Beads of Fealty blacklist", EgocentrismBlacklist.Init);
            Start("Egocentrism conversion rules", EgocentrismConversion.Init);
            Start("Egocentrism tooltip", EgocentrismTooltip.Init);
            Start("Cleansing Pool luck", EgoPool.Init);
        }

        /// <summary>
        /// Real seconds gathered since the last poll.
        /// </summary>
        private float _probeTimer;

        private void Update()
        {
            // Unscaled time keeps the polling going while the game is paused or time is slowed.
            _probeTimer += Time.unscaledDeltaTime;
            if (_probeTimer < 1f) return;
            // Reset to zero rather than reduced by one, so the leftover fraction is dropped; at 60
            // frames per second the poll runs about every 60 frames.
            _probeTimer = 0f;

            // Called on every poll whatever the scene; both methods guard themselves and return
            // early when there is nothing to do.
            EgocentrismDump.ProbeCleansingPool();
            EgocentrismDump.WatchPearls();
        }

        /// <summary>
        /// Logs the feature name with the full exception text and returns, so Awake moves on to the
        /// next feature.
        /// </summary>
        private static void Start(string feature, Action init)
        {
            try { init(); }
            catch (Exception e) { Log.LogError(feature + " failed to start and was skipped: " + e); }
        }
    }
}
