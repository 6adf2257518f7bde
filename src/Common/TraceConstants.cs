/*
 * Shared constants for trace calls: a subsystem name prefix and numeric verbosity levels grouped
 * by kind.
 */
namespace TorvaZa.FTAssetCentre.Common
{
	public class TraceConstants
	{
		#region Public Constants
		// Use a unique SUBSYS for each trace
		public const string SUBSYS_PREFIX	= "RA.FTAC.";

		// Trace Verbosity values.
		public const int	VERBOSITY_ERROR_HIGH	= 2300;
		/// <summary>
		/// Error levels run from 2100 to 2300, warnings from 1100 to 1300 and info from 100 to 300,
		/// each band rising by 100.
		/// </summary>
		public const int	VERBOSITY_ERROR_MEDIUM	= 2200;
		public const int	VERBOSITY_ERROR_LOW		= 2100;

		public const int	VERBOSITY_WARNING_HIGH		= 1300;
		public const int	VERBOSITY_WARNING_MEDIUM	= 1200;
		public const int	VERBOSITY_WARNING_LOW		= 1100;

		public const int	VERBOSITY_INFO_HIGH 	= 300;
		public const int	VERBOSITY_INFO_MEDIUM	= 200;
		public const int	VERBOSITY_INFO_LOW		= 100;

		/// <summary>
		/// Performance timing sits at 999, between the info and warning bands.
		/// </summary>
		public const int	VERBOSITY_INFO_PERFORMANCE_TIMING	= 999;

		#endregion
	}
}
