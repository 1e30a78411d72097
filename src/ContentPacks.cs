/*
 * Registers a content pack provider with the game's content manager and fills the pack with the
 * network sound event definitions collected in a static list. Initialize hooks
 * collectContentPackProviders, and the handler adds this instance. The loader then calls
 * LoadStaticContentAsync, GenerateContentPackAsync and FinalizeAsync. Definitions must be in the
 * list before LoadStaticContentAsync runs, because the list is read only there.
 */
using RoR2.ContentManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MileTix
{
    internal class ContentPacks : IContentPackProvider
    {
        internal ContentPack contentPack = new ContentPack();
        public string identifier => "com.Jallanor.MileTix";

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = this.identifier;

            // Copies the whole static list as one array, so later additions to the list do not
            // reach the pack.
            contentPack.networkSoundEventDefs.Add(networkSoundEventDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Hands the loader a copy of the pack filled during static loading.
            ContentPack.Copy(contentPack, args.output);

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
        public static List<RoR2.NetworkSoundEventDef> networkSoundEventDefs = new List<RoR2.NetworkSoundEventDef>();
    }

}
