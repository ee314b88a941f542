using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace ArtifactOfEgo
{
    // The Artifact of Ego: while it is enabled in the run, every player starts with one Egocentrism
    // and never drops below one.
    internal static class EgoArtifact
    {
        private static ArtifactDef _artifact;

        internal static void Init()
        {
            _artifact = ScriptableObject.CreateInstance<ArtifactDef>();
            _artifact.cachedName = "ArtifactOfEgo";
            _artifact.nameToken = "ARTIFACT_ARTIFACTOFEGO_NAME";
            _artifact.descriptionToken = "ARTIFACT_ARTIFACTOFEGO_DESC";
            LanguageAPI.Add(_artifact.nameToken, "Artifact of Ego");
            LanguageAPI.Add(_artifact.descriptionToken, "Every player starts with one Egocentrism and can never have fewer than one.");
            ContentAddition.AddArtifactDef(_artifact);

            Run.onPlayerFirstCreatedServer += (run, player) => KeepOne(player.master.inventory);
            Inventory.onInventoryChangedGlobal += KeepOne;
        }

        // Gives a player's inventory one Egocentrism back whenever it holds none.
        private static void KeepOne(Inventory inventory)
        {
            if (RunArtifactManager.instance == null || !RunArtifactManager.instance.IsArtifactEnabled(_artifact)) return;
            if (!PlayerCharacterMasterController.instances.Any(player => player.master && player.master.inventory == inventory)) return;
            if (inventory.GetItemCountPermanent(DLC1Content.Items.LunarSun) == 0)
                inventory.GiveItem(DLC1Content.Items.LunarSun.itemIndex);
        }
    }
}
