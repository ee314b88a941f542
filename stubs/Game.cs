// Stand-in for the game's own assembly (namespace RoR2): an item catalog built from one table,
// inventories, one player, Egocentrism's behaviour, the Cleansing Pool and the game's luck rule.
// Not the game: no stages, combat or network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
        public ItemTierDef _itemTierDef;
        public string descriptionToken;

        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : ItemTier.NoTier;
    }

    public static class ItemCatalog
    {
        // Each tier and its items. NoTier holds the used/broken items and two hidden helpers.
        private const string Table =
            "Tier1: Hoof Syringe Crowbar TreasureCache FragileDamageBonus HealingPotion|" +
            "Tier2: Feather Missile RegeneratingScrap FreeChest LowerPricedChests Duplicator ResetChests ExtraEquipment CerebellumUncommon|" +
            "Tier3: ExtraLife Behemoth Clover PeaceFlower|" +
            "Lunar: LunarSun LunarTrinket LunarDagger RandomlyLunar AutoCastEquipment DreamCrucible HexLunar|" +
            "Boss: Pearl ShinyPearl Knurl NtormatPageOne NtormatPageTwo|" +
            "NoTier: ExtraLifeConsumed FragileDamageBonusConsumed HealingPotionConsumed DrizzlePlayerHelper MonsoonPlayerHelper|" +
            "VoidTier1: BearVoid TreasureCacheVoid|VoidTier2: MissileVoid OnLevelUpFreeUnlock|VoidTier3: CloverVoid|VoidBoss: VoidMegaCrabItem";

        private static readonly List<ItemDef> _itemDefs = new List<ItemDef>();

        public static int itemCount => _itemDefs.Count;

        public static void Init()
        {
            foreach (string row in Table.Split('|'))
            {
                string[] words = row.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                ItemTier tier = (ItemTier)Enum.Parse(typeof(ItemTier), words[0]);
                ItemTierDef tierDef = tier == ItemTier.NoTier ? null : ScriptableObject.CreateInstance<ItemTierDef>();
                if (tierDef) { tierDef.name = tier + "Def"; tierDef.tier = tier; }
                foreach (string name in words.Skip(1))
                {
                    ItemDef item = ScriptableObject.CreateInstance<ItemDef>();
                    item.name = name;
                    item.itemIndex = (ItemIndex)_itemDefs.Count;
                    item._itemTierDef = tierDef;
                    item.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
                    Language.languages["en"].SetStringByToken(item.descriptionToken, name + ": the item's description.");
                    Language.languages["fr"].SetStringByToken(item.descriptionToken, name + " : la description de l'objet.");
                    _itemDefs.Add(item);
                }
            }
            RoR2Content.Items.Pearl = GetItemDef(FindItemIndex("Pearl"));
            RoR2Content.Items.ShinyPearl = GetItemDef(FindItemIndex("ShinyPearl"));
            RoR2Content.Items.LunarTrinket = GetItemDef(FindItemIndex("LunarTrinket"));
            DLC1Content.Items.LunarSun = GetItemDef(FindItemIndex("LunarSun"));
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) =>
            itemIndex >= 0 && (int)itemIndex < _itemDefs.Count ? _itemDefs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string name) =>
            _itemDefs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef Pearl, ShinyPearl, LunarTrinket;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef LunarSun;
        }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public class Language
    {
        internal static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>
        {
            ["en"] = new Language(), ["fr"] = new Language(),
        };

        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static Language currentLanguage { get; private set; } = languages["en"];

        public static event Action onCurrentLanguageChanged;

        public static void SetCurrentLanguage(string name)
        {
            currentLanguage = languages.TryGetValue(name, out Language language) ? language : throw new ArgumentException("unknown language " + name);
            onCurrentLanguageChanged?.Invoke();
        }

        public bool TokenIsRegistered(string token) => _strings.ContainsKey(token);

        /// <summary>
        /// Here a token missing from the current language returns the token itself. The game first
        /// falls back to English.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => _strings.TryGetValue(token, out string text) ? text : token;

        public void SetStringByToken(string token, string text) => _strings[token] = text;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly int[] _itemStacks = new int[ItemCatalog.itemCount];
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public static event Action<Inventory> onInventoryChangedGlobal;

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (count <= 0) return;
            if (_itemStacks[(int)itemIndex] == 0) itemAcquisitionOrder.Add(itemIndex);
            _itemStacks[(int)itemIndex] += count;
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            count = Math.Min(count, _itemStacks[(int)itemIndex]);
            if (count <= 0) return;
            _itemStacks[(int)itemIndex] -= count;
            if (_itemStacks[(int)itemIndex] == 0) itemAcquisitionOrder.Remove(itemIndex);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public int GetItemCountPermanent(ItemDef itemDef) => _itemStacks[(int)itemDef.itemIndex];

        // No temporary items here, so the effective count is the permanent one.
        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountPermanent(itemDef);

        // The game's own conversion: one random tiered item, never the target, becomes the target.
        public bool TryTransformRandomItem(ItemIndex transformInto)
        {
            var candidates = new List<ItemIndex>();
            foreach (ItemIndex item in itemAcquisitionOrder)
                if (item != transformInto && ItemCatalog.GetItemDef(item).tier != ItemTier.NoTier) candidates.Add(item);
            if (candidates.Count == 0) return false;
            RemoveItem(candidates[UnityEngine.Random.Range(0, candidates.Count)]);
            GiveItem(transformInto);
            return true;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory;
        public int luck;

        private void Awake() => inventory = GetComponent<Inventory>();
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            instances.Add(this);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        private LunarSunBehavior _lunarSunBehavior;

        public Inventory inventory => master ? master.inventory : null;

        private void Awake() => Inventory.onInventoryChangedGlobal += OnInventoryChanged;

        // Holds a LunarSunBehavior exactly while the inventory holds Egocentrism.
        private void OnInventoryChanged(Inventory changed)
        {
            if (changed != inventory) return;
            bool holds = inventory.GetItemCountEffective(DLC1Content.Items.LunarSun) > 0;
            if (holds && !_lunarSunBehavior) _lunarSunBehavior = gameObject.AddComponent<LunarSunBehavior>();
            if (!holds && _lunarSunBehavior)
            {
                gameObject.components.Remove(_lunarSunBehavior);
                _lunarSunBehavior = null;
            }
        }
    }

    public class Interactor : MonoBehaviour { }

    public class LunarSunBehavior : MonoBehaviour
    {
        public static float secondsPerTransform = 60f;
        private CharacterBody body;
        private float transformTimer;

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Only the item conversion runs here. The game's behaviour also launches Egocentrism's
        /// orbiting bombs.
        /// </summary>
        private void FixedUpdate()
        {
            transformTimer += Time.fixedDeltaTime;
            if (transformTimer > secondsPerTransform)
            {
                transformTimer -= secondsPerTransform;
                body.inventory.TryTransformRandomItem(DLC1Content.Items.LunarSun.itemIndex);
            }
        }
    }

    public class Run
    {
        public static event Action<Run, PlayerCharacterMasterController> onPlayerFirstCreatedServer;

        // A player: master (inventory, luck, controller) and body (interactor).
        public CharacterBody SpawnPlayer()
        {
            var masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<CharacterMaster>();
            PlayerCharacterMasterController player = masterObject.AddComponent<PlayerCharacterMasterController>();
            var bodyObject = new GameObject("PlayerBody");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.master = player.master;
            bodyObject.AddComponent<Interactor>();
            onPlayerFirstCreatedServer?.Invoke(this, player);
            return body;
        }
    }

    public class ArtifactDef : ScriptableObject
    {
        public string cachedName, nameToken, descriptionToken;
    }

    public static class ArtifactCatalog
    {
        internal static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();

        public static ArtifactDef FindArtifactDef(string name) => artifactDefs.FirstOrDefault(a => a.cachedName == name);
    }

    public class RunArtifactManager
    {
        /// <summary>
        /// In this stub the instance exists from start-up. In the game it is set only while a run's
        /// artifact manager is active.
        /// </summary>
        public static readonly RunArtifactManager instance = new RunArtifactManager();
        private readonly HashSet<ArtifactDef> _enabled = new HashSet<ArtifactDef>();

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => _enabled.Contains(artifactDef);

        /// <summary>
        /// No events are raised here, unlike the game's onArtifactEnabledGlobal and
        /// onArtifactDisabledGlobal.
        /// </summary>
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled) _enabled.Add(artifactDef);
            else _enabled.Remove(artifactDef);
        }
    }

    public struct PickupIndex
    {
        public int value;
    }

    public static class PickupCatalog
    {
        // Here a pickup is just its item.
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new PickupIndex { value = (int)itemIndex };
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        private PickupIndex pickupIndex;

        // The Cleansing Pool's own pick, made when it is created.
        private void Awake() => SetPickupIndex(PickupCatalog.FindPickupIndex(
            (UnityEngine.Random.value < 0.2f ? RoR2Content.Items.ShinyPearl : RoR2Content.Items.Pearl).itemIndex));

        public void SetPickupIndex(PickupIndex newPickupIndex) => pickupIndex = newPickupIndex;

        public PickupIndex CurrentPickupIndex() => pickupIndex;
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        // Takes one lunar item from the buyer and gives the terminal's pickup; with none, nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            Inventory inventory = activator.GetComponent<CharacterBody>().inventory;
            foreach (ItemIndex item in inventory.itemAcquisitionOrder)
                if (ItemCatalog.GetItemDef(item).tier == ItemTier.Lunar)
                {
                    inventory.RemoveItem(item);
                    inventory.GiveItem((ItemIndex)GetComponent<ShopTerminalBehavior>().CurrentPickupIndex().value);
                    return;
                }
        }
    }

    public static class Util
    {
        // The game's luck rule: luck n > 0 rolls n + 1 times and any success wins; n < 0 rolls
        // |n| + 1 times and all must succeed.
        public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster)
        {
            int luck = effectiveMaster ? effectiveMaster.luck : 0;
            for (int i = 0; i <= Math.Abs(luck); i++)
                if ((UnityEngine.Random.value * 100f < percentChance) == luck >= 0) return luck >= 0;
            return luck < 0;
        }
    }
}

namespace RoR2.Networking
{
    // Only the namespace is used (EgoPlugin imports it).
    public static class NetworkNamespace { }
}
