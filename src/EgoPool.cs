/*
 * Init does nothing unless LuckyPearls is set. Otherwise it hooks
 * PurchaseInteraction.OnInteractionBegin so that every purchase first calls Reroll with the
 * purchase and its activator. Reroll overwrites the terminal's pickup, so the purchase then hands
 * out the new pick.
 */
using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using RoR2;

namespace ArtifactOfEgo
{
    // Redoes the Cleansing Pool's Pearl / Irradiant Pearl pick with the buyer's luck, when bought.
    internal static class EgoPool
    {
        private static ILHook _hook;

        internal static void Init()
        {
            if (!EgoPlugin.LuckyPearls.Value)
            {
                EgoPlugin.Log.LogInfo("Luck Affects Irradiant Pearl is off, so the Cleansing Pool stays vanilla.");
                return;
            }

            // Arguments 0 and 1 are the purchase and the Interactor, in Reroll's parameter order.
            // A new cursor sits at index 0, so Reroll runs before the purchase reads the pickup.
            MethodInfo begin = typeof(PurchaseInteraction).GetMethod(nameof(PurchaseInteraction.OnInteractionBegin), BindingFlags.Public | BindingFlags.Instance);
            // At the start of the purchase: Reroll(this, activator).
            _hook = new ILHook(begin, il => new ILCursor(il).Emit(OpCodes.Ldarg_0).Emit(OpCodes.Ldarg_1)
                .EmitDelegate<Action<PurchaseInteraction, Interactor>>(Reroll));
            EgoPlugin.Log.LogInfo("Cleansing Pool luck active.");
        }

        private static void Reroll(PurchaseInteraction purchase, Interactor activator)
        {
            // Only the Cleansing Pool, found by name as in EgocentrismDump.
            if (purchase.gameObject.name.IndexOf("cleans", StringComparison.OrdinalIgnoreCase) < 0) return;
            ShopTerminalBehavior terminal = purchase.GetComponent<ShopTerminalBehavior>();
            if (!terminal) return;

            CharacterBody body = activator.GetComponent<CharacterBody>();
            // The chance is a percent, and a missing body counts as luck 0. At 20 with luck 1, two
            // rolls are made and the roll fails only if both miss, which gives 36%.
            bool shiny = Util.CheckRoll(EgoPlugin.ShinyPearlChance.Value, body ? body.master : null);
            ItemDef pearl = shiny ? RoR2Content.Items.ShinyPearl : RoR2Content.Items.Pearl;
            terminal.SetPickupIndex(PickupCatalog.FindPickupIndex(pearl.itemIndex));
        }
    }
}
