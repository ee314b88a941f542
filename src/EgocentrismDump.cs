/*
 * Writes a diagnostic text file into the BepInEx root folder. Init overwrites it with a header and
 * subscribes two onLoad handlers, which append the item catalog grouped by tier and a reflection
 * listing of Inventory, including the IL of its conversion method. The plugin's Update calls
 * ProbeCleansingPool and WatchPearls each second. The probe dumps the fields of the first
 * Cleansing Pool object it finds, only once, walking objects through DumpMembers and DumpChildren
 * under a depth cap and a shared line budget. WatchPearls logs pearl count increases together with
 * the player's luck.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using RoR2;
using UnityEngine;

namespace ArtifactOfEgo
{
    // Diagnostic dump of the running game: full item list with tiers, and the Inventory API surface.
    internal static class EgocentrismDump
    {
        /// <summary>
        /// Recomputed on each access; every section writes to this one file.
        /// </summary>
        private static string FilePath => System.IO.Path.Combine(Paths.BepInExRootPath, "ArtifactOfEgo_dump.txt");

        /// <summary>
        /// WriteAllText truncates the file, so each launch starts fresh; if it throws, the handlers
        /// below are never subscribed and the plugin's Start logs the failure.
        /// </summary>
        internal static void Init()
        {
            // Fresh file every launch.
            System.IO.File.WriteAllText(FilePath, "ArtifactOfEgo diagnostic dump " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + Environment.NewLine);

            // Delegates run in subscription order, so the item section lands in the file before
            // the Inventory section.
            RoR2Application.onLoad += DumpItems;
            RoR2Application.onLoad += DumpInventoryApi;
        }

        /// <summary>
        /// Silently drops any IO error, so a locked or missing file never interrupts the caller.
        /// </summary>
        internal static void Append(string text)
        {
            try { System.IO.File.AppendAllText(FilePath, text); } catch (Exception) { }
        }

        private static void DumpInventoryApi()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("== Inventory: methods about temporary items, transforms, giving, removing, counting");
                // AnyMember includes DeclaredOnly, so only Inventory's own methods are listed,
                // sorted by name so overloads sit together.
                foreach (var method in typeof(Inventory).GetMethods(AnyMember).OrderBy(m => m.Name))
                {
                    string name = method.Name;
                    // A method is kept if its name contains "temp" or "transform" in any case, or
                    // starts with GiveItem, RemoveItem or GetItemCount in exact case;
                    // GetItemCountPermanent passes, giveItem would not.
                    if (name.IndexOf("temp", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("transform", StringComparison.OrdinalIgnoreCase) < 0
                        && !name.StartsWith("GiveItem", StringComparison.Ordinal)
                        && !name.StartsWith("RemoveItem", StringComparison.Ordinal)
                        && !name.StartsWith("GetItemCount", StringComparison.Ordinal))
                        continue;

                    // Short type names only, for example "ItemIndex itemIndex".
                    string parameters = string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name).ToArray());
                    bool obsolete = method.GetCustomAttributes(typeof(ObsoleteAttribute), false).Length > 0;
                    sb.AppendLine("  " + (method.IsStatic ? "static " : "") + method.ReturnType.Name + " " + name + "(" + parameters + ")" + (obsolete ? "  [obsolete]" : ""));
                }

                sb.AppendLine();
                sb.AppendLine("== Inventory: fields with 'temp' in the name");
                foreach (var field in typeof(Inventory).GetFields(AnyMember))
                    if (field.Name.IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0)
                        sb.AppendLine("  " + field.FieldType.Name + " " + field.Name);

                // Unlike the top-level fields, nested types list every field without a name
                // filter.
                foreach (var nested in typeof(Inventory).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    sb.AppendLine();
                    sb.AppendLine("== Inventory nested type " + nested.Name);
                    foreach (var field in nested.GetFields(AnyMember))
                        sb.AppendLine("  " + field.FieldType.Name + " " + field.Name);
                }

                // The conversion methods themselves, instruction by instruction.
                foreach (var method in typeof(Inventory).GetMethods(AnyMember).Where(m => m.Name == "TryTransformRandomItem"))
                {
                    sb.AppendLine();
                    sb.AppendLine("-- Inventory::" + method.Name + " (code)");
                    try
                    {
                        using (var dmd = new DynamicMethodDefinition(method))
                            foreach (Instruction instruction in dmd.Definition.Body.Instructions)
                                sb.AppendLine("  " + instruction);
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine("  (could not read this method's code: " + e.Message + ")");
                    }
                }

                // The whole section is written in one append, so an exception before this point
                // leaves nothing of it in the file.
                Append(sb.ToString());
            }
            catch (Exception e)
            {
                EgoPlugin.Log.LogError("Could not write the inventory part of the dump: " + e.Message);
            }
        }

        private static void DumpItems()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("== ItemTier enum");
                foreach (ItemTier tier in Enum.GetValues(typeof(ItemTier)))
                    sb.AppendLine("  " + ((int)tier) + " " + tier.ToString());

                sb.AppendLine();
                sb.AppendLine("== Items grouped by tier (tier enum / tier def name) [category this mod counts it as]");

                // Sorted by tier key, so the groups appear in a stable order between launches.
                var groups = new SortedDictionary<string, List<string>>();
                for (int i = 0; i < ItemCatalog.itemCount; i++)
                {
                    ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                    // Unity's bool conversion skips indices with no ItemDef.
                    if (!item) continue;
                    string key = TierStacks.TierId(item);

                    if (!groups.TryGetValue(key, out List<string> names)) { names = new List<string>(); groups[key] = names; }
                    names.Add(item.name);
                }

                foreach (var group in groups)
                {
                    sb.AppendLine("  " + group.Key + "  [" + TierStacks.Classify(group.Key) + "]  count=" + group.Value.Count);
                    // Untiered groups and any group of 20 or fewer are printed in full; a group of
                    // 40 shows its first 6 names followed by ", ...".
                    bool keepAll = group.Key.ToLowerInvariant().Contains("notier") || group.Value.Count <= 20;
                    var shown = keepAll ? group.Value : group.Value.Take(6);
                    sb.AppendLine("      " + string.Join(", ", shown.ToArray()) + (keepAll ? "" : ", ..."));
                }

                // Writes directly instead of through Append, so an IO error reaches the catch
                // below and is logged.
                System.IO.File.AppendAllText(FilePath, sb.ToString());
                EgoPlugin.Log.LogInfo("Wrote item tiers to " + FilePath);
            }
            catch (Exception e)
            {
                EgoPlugin.Log.LogError("Could not write the item part of the dump: " + e.Message);
            }
        }

        private static BindingFlags AnyMember => BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Set after the first successful dump or the first failure; from then on every probe
        /// returns at once.
        /// </summary>
        private static bool _poolDumped = false;

        // Writes the components of the first Cleansing Pool found in a scene, once per launch.
        internal static void ProbeCleansingPool()
        {
            if (_poolDumped) return;

            try
            {
                var components = new List<Component>();

                // 1) By component type, wherever it lives.
                Type cleanseType = typeof(CharacterBody).Assembly.GetType("RoR2.ShrineCleanseBehavior");
                if (cleanseType != null)
                    foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsOfType(cleanseType))
                        if (found is Component component)
                            components.Add(component);

                // 2) By GameObject name, in case the component type is named differently in this build.
                foreach (PurchaseInteraction purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                    if (purchase.gameObject.name.IndexOf("cleans", StringComparison.OrdinalIgnoreCase) >= 0)
                        components.Add(purchase);

                foreach (ShopTerminalBehavior shop in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                    if (shop.gameObject.name.IndexOf("cleans", StringComparison.OrdinalIgnoreCase) >= 0)
                        components.Add(shop);

                // The flag is not set on this path, so the search repeats on the next poll until a
                // pool scene loads.
                if (components.Count == 0) return;   // not in the pool's scene yet: look again next second

                // Keeps one component per GameObject, so the reported count is of pool objects
                // rather than of matching components.
                Component[] pools = components.GroupBy(c => c.gameObject).Select(g => g.First()).ToArray();

                // Set before writing, so an error further down cannot cause another attempt; the
                // catch sets it as well.
                _poolDumped = true;

                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("== Cleansing Pool found in the current scene (" + pools.Length + " of them)");
                var first = pools[0];
                // Unity's overloaded comparison also treats a destroyed component as null here.
                if (first != null)
                {
                    sb.AppendLine("GameObject: " + first.gameObject.name);
                    // One budget of 600 lines is shared by all components on the object; each
                    // field line and each collection element spends one.
                    int budget = 600;
                    foreach (Component component in first.gameObject.GetComponents<Component>())
                    {
                        if (component == null) continue;
                        sb.AppendLine("-- component " + component.GetType().FullName);
                        DumpMembers(sb, component, 1, ref budget);
                    }
                }

                System.IO.File.AppendAllText(FilePath, sb.ToString());
                EgoPlugin.Log.LogInfo("Wrote the Cleansing Pool's components to " + FilePath);
            }
            catch (Exception e)
            {
                _poolDumped = true;
                EgoPlugin.Log.LogError("Could not inspect the Cleansing Pool: " + e.Message);
            }
        }

        // Logs each player's Pearl / Irradiant Pearl gains together with their luck at that moment.
        private static readonly Dictionary<CharacterMaster, int[]> _pearlCounts = new Dictionary<CharacterMaster, int[]>();

        internal static void WatchPearls()
        {
            try
            {
                // A count of zero means the catalog has not loaded yet, so the item lookups below
                // are skipped.
                if (ItemCatalog.itemCount == 0) return;
                foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances)
                {
                    CharacterMaster master = controller ? controller.master : null;
                    if (!master || !master.inventory) continue;

                    int pearls = master.inventory.GetItemCountPermanent(RoR2Content.Items.Pearl);
                    int shinies = master.inventory.GetItemCountPermanent(RoR2Content.Items.ShinyPearl);

                    // The first sighting of a master only records its counts; afterwards a rise
                    // such as 2 -> 3 is logged with the current luck, while a drop is only
                    // recorded.
                    if (_pearlCounts.TryGetValue(master, out int[] previous))
                    {
                        if (pearls > previous[0])
                            EgoPlugin.Log.LogInfo("Pearl gained (" + previous[0] + " -> " + pearls + "). Luck now: " + master.luck);
                        if (shinies > previous[1])
                            EgoPlugin.Log.LogInfo("IRRADIANT Pearl gained (" + previous[1] + " -> " + shinies + "). Luck now: " + master.luck);
                    }
                    _pearlCounts[master] = new[] { pearls, shinies };
                }
            }
            catch (Exception) { }
        }

        // Descends into collections and plain objects; of Unity objects only RoR2 ScriptableObjects are followed.
        private static void DumpChildren(StringBuilder sb, object value, int depth, ref int budget)
        {
            // Trace from the probe: DumpMembers at depth 1 hands each field value here at depth 1,
            // a plain object recurses to depth 2 and then 3, and depth 3 stops, so fields print at
            // three levels at most.
            if (value == null || depth >= 3 || budget <= 0) return;

            Type t = value.GetType();
            // Strings are excluded here as well, or they would match IEnumerable below and be
            // walked character by character; these values are already fully shown by Describe.
            if (t.IsPrimitive || t.IsEnum || value is string) return;

            // Other Unity objects, such as GameObjects and components, are named but not entered,
            // which keeps the walk from spreading across the scene.
            if ((value as UnityEngine.Object) != null)
            {
                // ScriptableObjects are where the knobs actually live.
                if (value is ScriptableObject && t.Namespace != null && t.Namespace.StartsWith("RoR2"))
                    DumpMembers(sb, value, depth + 1, ref budget);
                return;
            }

            // At most 12 elements are printed, each costing one unit of budget, and each element
            // is then descended one level deeper.
            if (value is IEnumerable enumerable)
            {
                int count = 0;
                foreach (object element in enumerable)
                {
                    if (count >= 12 || budget <= 0) break;
                    budget--;
                    sb.AppendLine(new string(' ', (depth + 1) * 2) + "[" + count + "] " + Describe(element));
                    count++;
                    DumpChildren(sb, element, depth + 1, ref budget);
                }
                return;
            }

            // Any other reference or struct value has its own fields listed one level deeper.
            DumpMembers(sb, value, depth + 1, ref budget);
        }

        private static void DumpMembers(StringBuilder sb, object target, int depth, ref int budget)
        {
            string indent = new string(' ', depth * 2);

            // A field whose GetValue throws is skipped without spending budget; every printed
            // field costs one unit.
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (budget <= 0) return;
                object value;
                try { value = field.GetValue(target); } catch (Exception) { continue; }
                budget--;
                sb.AppendLine(indent + field.FieldType.Name + " " + field.Name + " = " + Describe(value));
                // Passed the same depth, because DumpChildren adds the extra level itself.
                DumpChildren(sb, value, depth, ref budget);
            }
        }

        private static string Describe(object value)
        {
            if (value == null) return "null";
            UnityEngine.Object unityObject = value as UnityEngine.Object;
            // Checked before the primitive test so that Unity objects show their type and object
            // name instead of their ToString.
            if (unityObject != null) return value.GetType().Name + " '" + unityObject.name + "'";
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value.ToString();
            // Collections show only their element count here; DumpChildren prints the elements
            // themselves.
            if (value is ICollection collection) return t.Name + " (" + collection.Count + " items)";

            string text = value.ToString();
            // When ToString returns the full type name, as the default object.ToString does, only
            // the short name is printed, e.g. "Foo" rather than "Foo Namespace.Foo".
            return text == t.FullName ? t.Name : t.Name + " " + text;
        }
    }
}
