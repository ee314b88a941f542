// Stand-in for R2API: its network-compatibility attribute, and its content and language modules
// writing into the game stand-in (Game.cs).
using System;
using RoR2;

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}

namespace R2API
{
    public static class ContentAddition
    {
        /// <summary>
        /// This stub adds the def at once with no checks and always returns true. R2API can reject
        /// a def and return false.
        /// </summary>
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            ArtifactCatalog.artifactDefs.Add(artifactDef);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            foreach (Language language in Language.languages.Values) language.SetStringByToken(key, value);
        }
    }
}
