using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;

namespace ArtifactOfEgo
{
    // Replaces Egocentrism's call to Inventory.TryTransformRandomItem inside LunarSunBehavior.FixedUpdate
    // with this mod's conversion: keep chance, tier stacks, used/broken items and the Beads blacklist.
    //
    // Fail safely: if the call is gone in a game update, the hook is skipped and the game's own
    // conversion runs.
    internal static class EgocentrismConversion
    {
        private const string ConvertMethodName = "TryTransformRandomItem";

        private static ILHook _hook;
        private static bool _replaced;

        internal static void Init()
        {
            MethodInfo fixedUpdate = typeof(LunarSunBehavior).GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (fixedUpdate == null)
            {
                EgoPlugin.Log.LogError("LunarSunBehavior no longer has FixedUpdate. Egocentrism conversion rules are disabled (vanilla behaviour).");
                return;
            }

            _replaced = false;
            _hook = new ILHook(fixedUpdate, Manipulate);

            if (!_replaced)
            {
                _hook.Dispose();
                _hook = null;
                EgoPlugin.Log.LogError("FixedUpdate no longer calls " + ConvertMethodName + ". Egocentrism conversion rules are disabled (vanilla behaviour).");
                return;
            }

            EgoPlugin.Log.LogInfo("Egocentrism conversion rules active.");
        }

        private static void Manipulate(ILContext il)
        {
            var cursor = new ILCursor(il);

            if (cursor.TryGotoNext(MoveType.Before, x => x.MatchCallOrCallvirt(out MethodReference method) && method.Name == ConvertMethodName))
            {
                // As in EgocentrismScaling, the call is rewritten in place (to a nop) so branches
                // into it still land. The inventory and the target item stay on the stack for
                // TryConvert, which returns the same bool.
                cursor.Next.OpCode = OpCodes.Nop;
                cursor.Next.Operand = null;
                cursor.Index++;
                cursor.EmitDelegate<Func<Inventory, ItemIndex, bool>>(TryConvert);
                _replaced = true;
            }
        }

        // Converts one random allowed item into `into` (Egocentrism). Returns whether it converted.
        private static bool TryConvert(Inventory inventory, ItemIndex into)
        {
            var candidates = new List<ItemDef>();
            foreach (ItemIndex index in inventory.itemAcquisitionOrder)
            {
                ItemDef item = ItemCatalog.GetItemDef(index);
                if (index == into || EgocentrismBlacklist.Blocks(inventory, index)) continue;
                // Untiered items only when used/broken ones are allowed, and then only the 'Consumed' ones.
                if (item.tier == ItemTier.NoTier && !(EgoPlugin.AllowUsedBroken.Value && item.name.EndsWith("Consumed", StringComparison.Ordinal))) continue;
                candidates.Add(item);
            }
            if (candidates.Count == 0) return false;

            ItemDef picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // A successful roll keeps the item; the owner's luck counts as in the game's own rolls.
            if (!Util.CheckRoll(EgoPlugin.KeepOriginalChance.Value, inventory.GetComponent<CharacterMaster>()))
                inventory.RemoveItem(picked.itemIndex);
            inventory.GiveItem(into, TierStacks.Stacks(picked));
            return true;
        }
    }
}
