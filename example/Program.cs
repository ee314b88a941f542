// The host's part, standing in for the mod loader and the game: loads the plug-in, loads the game,
// then runs one typed command a line (see README).
using System;
using System.IO;
using ArtifactOfEgo;
using BepInEx;
using RoR2;
using UnityEngine;

// Takes the mod folder root from the first argument, or "BepInEx" under the working directory,
// then creates the plug-in, fills the catalog and calls onLoad, in that order. The loop reads
// until standard input ends. The first word picks a command, and an optional third word is a
// count. A command that throws only prints "error: " and its message, so the loop goes on.
Paths.BepInExRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx");
Directory.CreateDirectory(Paths.BepInExRootPath);
// Must follow the root. The plug-in's base constructor builds its .cfg path from Paths.ConfigPath,
// which comes from that root.
new GameObject(EgoPlugin.PluginName).AddComponent<EgoPlugin>();
// Each inventory sizes its stack array from itemCount when it is created, so the catalog must be
// filled before any "run".
ItemCatalog.Init();
RoR2Application.onLoad?.Invoke();

CharacterBody player = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        // Parsed for every command that has a third word. "give Hoof 3" gives 3, "give Hoof" gives
        // 1, and a non-number there fails the whole line.
        int count = words.Length > 2 ? int.Parse(words[2]) : 1;
        switch (words[0])
        {
            case "seed": UnityEngine.Random.InitState(int.Parse(words[1])); break;
            case "artifact":
                ArtifactDef artifact = ArtifactCatalog.FindArtifactDef("ArtifactOfEgo");
                if (!artifact) Console.WriteLine("The lobby does not list the Artifact of Ego.");
                else RunArtifactManager.instance.SetArtifactEnabledServer(artifact, true);
                break;
            case "run": player = new Run().SpawnPlayer(); break;
            case "give": Player().inventory.GiveItem(Item(words[1]), count); break;
            case "remove": Player().inventory.RemoveItem(Item(words[1]), count); break;
            case "luck": Player().master.luck = int.Parse(words[1]); break;
            case "wait":
                // Seconds become fixed 0.02 s steps. "wait 61" runs 3050 steps, and zero or a
                // negative number runs none.
                for (int frame = (int)Math.Round(float.Parse(words[1]) / 0.02f); frame > 0; frame--) PlayerLoop.Step(0.02f);
                break;
            case "pool":
                // The name lets EgoPool's case-insensitive "cleans" check accept this object.
                var pool = new GameObject("ShrineCleanse");
                PurchaseInteraction purchase = pool.AddComponent<PurchaseInteraction>();
                pool.AddComponent<ShopTerminalBehavior>();
                purchase.OnInteractionBegin(Player().GetComponent<Interactor>());
                break;
            case "lang": Language.SetCurrentLanguage(words[1]); break;
            case "desc": Console.WriteLine(Language.currentLanguage.GetLocalizedStringByToken(ItemCatalog.GetItemDef(Item(words[1])).descriptionToken)); break;
            case "inv":
                foreach (ItemDef item in Player().inventory.itemAcquisitionOrder.ConvertAll(ItemCatalog.GetItemDef))
                    Console.WriteLine(item.name + " " + Player().inventory.GetItemCountPermanent(item));
                break;
            default: Console.WriteLine("error: unknown command " + words[0]); break;
        }
    }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}

CharacterBody Player() => player ? player : throw new InvalidOperationException("no run: type 'run' first");

ItemIndex Item(string name)
{
    ItemIndex index = ItemCatalog.FindItemIndex(name);
    return index != ItemIndex.None ? index : throw new ArgumentException("unknown item " + name);
}
