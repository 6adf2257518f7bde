/*
 * Strips a fixed archive prefix from asset ID strings and returns other IDs unchanged, using a
 * static helper on a class that cannot be instantiated.
 */
using System;
using System.Collections.Generic;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    internal sealed class Utilities
    {
        #region PRIVATE MEMBER VARIABLES
        private const String ARCHIVE_PREFIX = "ASSETCENTRE_ARCHIVE:";
        #endregion PRIVATE MEMBER VARIABLES


        #region Constructor
        // Private constructor to prevent instantiation
        private Utilities()
        { }
        #endregion Constructor

        // Need to be aware that it is a case was"ASSETCENTRE_ARCHIVE:"in runtime
       internal static String TrimIfArchiveId(String assetId)
        {
            String assetIdNoPrefix;

            // The prefix match is case-sensitive: "ASSETCENTRE_ARCHIVE:abc" becomes "abc", while a
            // lowercase prefix leaves the ID untouched, and a null ID throws.
            if (assetId.StartsWith(ARCHIVE_PREFIX))
            {
                assetIdNoPrefix = assetId.Remove(0, ARCHIVE_PREFIX.Length);
            }
            else
            {
                assetIdNoPrefix = assetId;
            }
            return assetIdNoPrefix; 
        }
    }
}
