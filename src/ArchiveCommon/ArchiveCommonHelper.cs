using TorvaZa.FTAssetCentre.ArchiveCommon.Resources;

namespace TorvaZa.FTAssetCentre.ArchiveCommon
{
    public class ArchiveCommonHelper
    {
        private ArchiveCommonHelper() {}

        // The text of an ActionTypes value, or null for a number that is no action.
        public static string GetActionResourceString(int actionType)
        {
            string text;
            if (ActionResources.Texts.TryGetValue((ActionTypes)actionType, out text))
            {
                return text;
            }
            return null;
        }
    }
}
