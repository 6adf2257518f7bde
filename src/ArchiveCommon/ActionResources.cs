using System.Collections.Generic;

namespace TorvaZa.FTAssetCentre.ArchiveCommon.Resources
{
    // The text of each activity-log action. "{0}" and "{1}" stand for the arguments kept in the
    // entry's ActionComments ("{0}|{1}"); the search query puts them in place of the quoted
    // placeholders, or drops ' "{0}"' and ' "{1}"' when there are none.
    internal static class ActionResources
    {
        internal static readonly Dictionary<ActionTypes, string> Texts = new Dictionary<ActionTypes, string>
        {
            { ActionTypes.Add, "Added" },
            { ActionTypes.Get, "Retrieved" },
            { ActionTypes.CheckOut, "Checked out" },
            { ActionTypes.UndoCheckOut, "Check-out undone" },
            { ActionTypes.CheckIn, "Checked in" },
            { ActionTypes.AddNewVersion, "Added new version" },
            { ActionTypes.Promote, "Promoted version \"{0}\"" },
            { ActionTypes.Copy, "Copied from \"{0}\"" },
            { ActionTypes.Move, "Moved from \"{0}\" to \"{1}\"" },
            { ActionTypes.Rename, "Renamed from \"{0}\" to \"{1}\"" },
            { ActionTypes.Delete, "Deleted" },
            { ActionTypes.Pin, "Pinned version \"{0}\"" },
            { ActionTypes.UnPin, "Unpinned" },
            { ActionTypes.AddLabel, "Added label \"{0}\"" },
            { ActionTypes.RemoveLabel, "Removed label \"{0}\"" },
            { ActionTypes.SetDescription, "Changed description" },
            { ActionTypes.StoreLatestVersionOnly, "Set to store the latest version only" },
            { ActionTypes.DeleteVersion, "Deleted version \"{0}\"" }
        };
    }
}
