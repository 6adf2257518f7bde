/*
 * Runs the archive stored procedures in a SQL Server database to read and write asset file
 * binaries by version, in chunks. A read has a start call that resolves the version and returns
 * its length, checksums and in-use state, then reads of chunks by offset and size, then a
 * completion call. File groups are instead read whole and packed into one zip byte array. A write
 * has a start call for one file or a group, then chunk writes at offsets, then a completion call
 * that sends the length and SHA-1 for the database to compare, or a cancel call. Most methods turn
 * an integer @Result output into success, an out flag or an AosDatabaseProblemException; the only
 * shared state is the connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;

using Xceed.Zip.ReaderWriter;

using TorvaZa.FactoryTalk.ExceptionManagement;

using FTTrace = TorvaZa.FactoryTalk.TraceDiagnostics.FTTrace;
using TorvaZa.FactoryTalk.TraceDiagnostics;

using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Common;
using AosDatabaseProblemException = TorvaZa.FTAssetCentre.AosCommon.AosDatabaseProblemException;
using AosDatabaseConnectionFailureException = TorvaZa.FTAssetCentre.AosCommon.AosDatabaseConnectionFailureException;
using AssetNotFoundInDatabaseException = TorvaZa.FTAssetCentre.AosCommon.AssetNotFoundInDatabaseException;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
// ************************************************************************
// The ArchiveSqlServer class executes the archive stored procedures
// within the archive SQL Server database.
// ************************************************************************
internal partial class ArchiveSqlServer : IArchiveDB
{
    // Trace error codes start at 1000.
    // Success trace codes start at 100.

    private const string _databaseProblemTraceMessage = "There was a problem related to the AssetCentre database.";
    private const string _assetNotFoundInDatabaseTraceMessage = "Asset not found in database.";
    private const string _checksumMismatchTraceMessage = "File source and destination checksums do not match.";

    /// <summary>
    /// Set once by the constructor. ReadFileChunk, ReadFileGroupChunk and WriteFileGroupChunkStart
    /// each open their own SqlConnection from it and dispose it within the call.
    /// </summary>
    private string _connectionString;


    // ************************************************************************
    // TraceOut  
    // ************************************************************************
    private void TraceOut(string methodName, int verbosity)
    {
        // Puts the class name before the method name, so entries read as
        // "ArchiveSqlServer.ReadFileChunk", and passes the same RA.FTAC.ArchiveDatabase string on
        // every call.
        FTTrace.TraceStack.Trace("ArchiveSqlServer." + methodName, verbosity, "RA.FTAC.ArchiveDatabase");
	}


    // ************************************************************************
    // TraceOut  
    // ************************************************************************

    private void TraceOut(string methodName, string message, int verbosity)
    {
        // Two spaces follow the colon. For example, method "WriteFileChunkStart" with message
        // "RESULT = 2" logs "ArchiveSqlServer.WriteFileChunkStart:  RESULT = 2".
        FTTrace.TraceStack.Trace("ArchiveSqlServer." + methodName + ":  " + message, verbosity, "RA.FTAC.ArchiveDatabase");
    }

    // ************************************************************************
    // Constructor
    // ************************************************************************
    public ArchiveSqlServer(string connectionString)
    {
        // The string is only stored here; no connection is opened until a method runs.
        _connectionString = connectionString;
        // Licenser.LicenseKey is set through the class rather than through this instance, so each
        // construction assigns the same process-wide value.
        Licenser.LicenseKey = "<XCEED_LICENSE_KEY>";

	}

	// ************************************************************************
	//  GetFileChecksums
	// ************************************************************************
	public bool GetFileChecksums(string fileId, string versionId, out uint checksumCRC32, out byte[] checksumSHA1)
	{
		// Returns true when the database holds at least one of the two checksums for the asset
		// version. On false, both outs hold their "absent" values: UInt32.MaxValue for CRC32 and
		// null for SHA-1.
		TraceOut("GetFileChecksums", TraceConstants.VERBOSITY_INFO_LOW);

		bool found = true;
		// A uint cannot be null, so UInt32.MaxValue stands for a missing CRC32; callers must read
		// that value as "no checksum".
		checksumCRC32 = UInt32.MaxValue;
		checksumSHA1 = null;

		// No connection is assigned to the command; it is passed as built to this class's
		// ExecuteNonQuery helper.
		SqlCommand cmd = new SqlCommand("arch_GetAssetChecksums");
		cmd.CommandType = CommandType.StoredProcedure;

		// Thirty-six characters fits a GUID in its hyphenated text form: 32 hex digits plus 4
		// hyphens.
		cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
		cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

		// BigInt rather than Int, because a CRC32 goes up to 4294967295, past SQL int's signed
		// maximum of 2147483647.
		SqlParameter prmChecksumCRC32 = cmd.Parameters.Add("@ChecksumCRC32", SqlDbType.BigInt);
		prmChecksumCRC32.Direction = ParameterDirection.Output;

		// Create parameters
		SqlParameter prmChecksumSHA1 = cmd.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40);
		// Forty characters holds a SHA-1 digest as hex: 20 bytes at two hex digits each.
		prmChecksumSHA1.Direction = ParameterDirection.Output;

		// Execute the command to retrieve the checksum values
		ExecuteNonQuery(cmd);

		// Check for DBNull
		if (DBNull.Value != prmChecksumCRC32.Value)
		{
			// Convert.ToUInt32 takes the boxed long from the BigInt output and throws
			// OverflowException for a value below 0 or above 4294967295.
			checksumCRC32 = Convert.ToUInt32(prmChecksumCRC32.Value);
		}

		// Check for DBNull for the SHA1
		if (DBNull.Value != prmChecksumSHA1.Value)
		{
			// Convert the hex string output value to a byte array
			checksumSHA1 = TorvaZa.FTAssetCentre.ArchiveCommon.SHA1Checksum.HexStringToByteArray(prmChecksumSHA1.Value.ToString());
		}

		// Return an error if neither the CRC32 or the SHA1 checksums exist
		if (checksumCRC32 == UInt32.MaxValue && checksumSHA1 == null)
		{
			// For example, if both outputs come back DBNull, the defaults stay in place and the
			// method returns false. A CRC32 of 305419896 with no SHA-1 is enough to return true.
			found = false;
			TraceOut("GetFileChecksums", "File binary not found in database.", TraceConstants.VERBOSITY_ERROR_MEDIUM);
		}

		return (found);
	}    
    
    
    // ************************************************************************
    //  ReadFileChunkStart
    // ************************************************************************
    public void ReadFileChunkStart(
        string                      fileId,
		string                      label,
		ref string                  versionId,
		out int                     versionNumber,
		out uint                    checksumCRC32,
        out byte[]                  checksumSHA1,
        out Int64                   fileLength,
		out bool                    noFileImageData,
		out bool                    inUse,
		out string                  inUseUncPath)
    {

        // Sets up a chunked read. It resolves which version to read, then fetches that version's
        // number, checksums, length and in-use details, which a caller can use to plan
        // ReadFileChunk calls.
        TraceOut("ReadFileChunkStart", TraceConstants.VERBOSITY_INFO_LOW);

		// The outs get their defaults first, so the early return and the no-data results 2 and 3
		// still leave them defined: length 0, version 0, not in use, empty path, the
		// UInt32.MaxValue CRC32 value and a null SHA-1.
		checksumCRC32 = UInt32.MaxValue;
		checksumSHA1 = null;
		fileLength = 0;
		inUse = false;
		inUseUncPath = string.Empty;
		versionNumber = 0;

		// Look up the version ID based on the supplied version label or default to the latest version if neither the label or version ID were supplied
		versionId = ResolveVersionId(fileId, label, versionId, out noFileImageData);

		// No version ID could be retrieved
		if (string.IsNullOrEmpty(versionId))
		{
			// No procedure runs here. noFileImageData keeps whatever ResolveVersionId set, and the
			// caller's versionId now holds the empty or null ID that came back.
			return;
		}

        // As in GetFileChecksums, the command carries no connection and is run through the class's
        // ExecuteNonQuery helper.
        SqlCommand cmd = new SqlCommand("arch_ReadFileChunkStart");
        cmd.CommandType = CommandType.StoredProcedure;

        cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
		cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

		SqlParameter parmVersionNumber = cmd.Parameters.Add("@VersionNumber", SqlDbType.Int);
		parmVersionNumber.Direction = ParameterDirection.Output;

		SqlParameter parmChecksumCRC32 = cmd.Parameters.Add("@ChecksumCRC32", SqlDbType.BigInt);
		parmChecksumCRC32.Direction = ParameterDirection.Output;

		// Create parameters
		SqlParameter parmChecksumSHA1 = cmd.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40);
		parmChecksumSHA1.Direction = ParameterDirection.Output;

		SqlParameter parmFileLength = cmd.Parameters.Add("@FileLength", SqlDbType.BigInt);
		parmFileLength.Direction = ParameterDirection.Output;

		SqlParameter parmInUse = cmd.Parameters.Add("@InUse", SqlDbType.Bit);
		parmInUse.Direction = ParameterDirection.Output;

		SqlParameter parmInUseUncPath = cmd.Parameters.Add("@InUseUncPath", SqlDbType.NVarChar, 1024);
		parmInUseUncPath.Direction = ParameterDirection.Output;

		SqlParameter parmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        parmResult.Direction = ParameterDirection.Output;

		ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("ReadFileChunkStart", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        // Results other than 0 to 3 are a database problem.
        switch (result)
        {   
            // Only result 1 and codes above 3 throw. Results 2 and 3 return normally with
            // noFileImageData true. For example, result 3 leaves fileLength 0 and versionNumber 0.
            case 0:     // success
				// Outputs are copied only on success; in every other case the outs keep the
				// defaults set at the top. Convert.ToInt32 throws InvalidCastException if
				// @VersionNumber comes back DBNull.
				versionNumber = Convert.ToInt32(cmd.Parameters["@VersionNumber"].Value);

				// Check for DBNull
				if (DBNull.Value == cmd.Parameters["@CheckSumCRC32"].Value)
				{
					// This is the same DBNull handling as GetFileChecksums: a missing CRC32
					// becomes UInt32.MaxValue and a missing SHA-1 becomes null.
					checksumCRC32 = UInt32.MaxValue;
				}
				else
				{
					checksumCRC32 = Convert.ToUInt32(cmd.Parameters["@CheckSumCRC32"].Value);
				}

				// Check for DBNull
				if (DBNull.Value == cmd.Parameters["@CheckSumSHA1"].Value)
				{
					checksumSHA1 = null;
				}
				else
				{
					// Convert the hex string output value to a byte array
					checksumSHA1 = TorvaZa.FTAssetCentre.ArchiveCommon.SHA1Checksum.HexStringToByteArray(cmd.Parameters["@CheckSumSHA1"].Value.ToString());
				}

				// Convert.ToInt64 and Convert.ToBoolean throw InvalidCastException on DBNull, so
				// @FileLength and @InUse must be set whenever the result is 0. Convert.ToString
				// turns a DBNull UNC path into an empty string.
				fileLength = Convert.ToInt64(cmd.Parameters["@FileLength"].Value);
				inUse = Convert.ToBoolean(cmd.Parameters["@InUse"].Value);
				inUseUncPath = Convert.ToString(cmd.Parameters["@InUseUncPath"].Value);
				break;

            case 1:     // asset not found
                // A missing asset gets its own AssetNotFoundInDatabaseException, so callers can
                // tell it apart from the general AosDatabaseProblemException.
                TraceOut("ReadFileChunkStart", _assetNotFoundInDatabaseTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AssetNotFoundInDatabaseException(Res.DatabaseResources.AssetNotFoundInDb);

			case 2:     // version does not have file data
			case 3:     // version does not have file data
			    // This sets the flag even if ResolveVersionId left it false, so it is true
			    // whenever the version resolves but the procedure reports no binary.
			    noFileImageData = true;
                TraceOut("ReadFileChunkStart", "There is no file data for this version.", TraceConstants.VERBOSITY_INFO_MEDIUM);
				break;

            default:
                TraceOut("ReadFileChunkStart", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
        }
    }

    // ************************************************************************
    //  ReadFileChunk
    // ************************************************************************
    public void ReadFileChunk(string fileId, string versionId, int offset,
        int size, out byte[] buffer)
    {
        // Copies size bytes of one version's binary, starting at offset, into a new buffer. It
        // uses a connection opened and closed inside this call.
        TraceOut("ReadFileChunk", TraceConstants.VERBOSITY_INFO_LOW);

        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            // Open the database connection
            try
            {
                // A failure to open becomes AosDatabaseConnectionFailureException, which is
                // distinct from the AosDatabaseProblemException used for failures once connected.
                conn.Open();
            }
            catch (Exception exc)
            {
                TraceOut(
                    "ReadFileChunk",
                    "Error opening connection : " + exc.Message,
                    TraceConstants.VERBOSITY_WARNING_HIGH);

                throw new AosDatabaseConnectionFailureException(Res.DatabaseResources.ErrorOpeningDbConn, exc);
            }

            using (SqlCommand cmd = new SqlCommand("arch_ReadFileChunk"))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
                cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
                // Both values are Int, so a single read can start no later than byte 2147483647
                // and ask for at most that many bytes.
                cmd.Parameters.Add("@Offset", SqlDbType.Int).Value = offset;
                cmd.Parameters.Add("@Size", SqlDbType.Int).Value = size;

                cmd.Connection = conn;
                // The command timeout reuses the connection string's connect timeout in seconds. A
                // value of 0 means no limit for the command as well.
                cmd.CommandTimeout = conn.ConnectionTimeout;

                try
                {
                    // SingleResult reads only the first result set. The chunk is taken from column
                    // 0 of its first row.
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        // If the procedure returns no row, Read returns false and GetBytes then
                        // throws InvalidOperationException, which the catch below turns into a
                        // database problem.
                        reader.Read();

                        // Read image data into buffer
                        buffer = new byte[size];
                        // GetBytes copies at most size bytes from the start of the returned column
                        // and returns how many it copied. Any other count, such as 34464 when
                        // 65536 was asked for, counts as a failure. The requested size must
                        // therefore not exceed what the procedure returns.
                        long cbSize = reader.GetBytes(0, 0, buffer, 0, size);

                        if (cbSize != size)
                        {
                            TraceOut("ReadFileChunk", "There was a problem reading a file chunk.", TraceConstants.VERBOSITY_ERROR_HIGH);

                            throw new AosDatabaseProblemException(Res.DatabaseResources.ProblemReadingFileChunk);
                        }

                        reader.Close();
                    }
                }
                catch (Exception exc)
                {
                    // Every failure inside the try, including the short-read exception thrown
                    // above, is traced, checked with the connection in CheckConnectionState,
                    // handed to ExceptionManager.SwallowException and rethrown as
                    // AosDatabaseProblemException with the original as its inner exception. If
                    // CheckConnectionState throws, the caller gets that exception instead.
                    TraceOut("ReadFileChunk", exc.Message, TraceConstants.VERBOSITY_ERROR_HIGH);

                    CheckConnectionState(conn, exc);

                    ExceptionManager.SwallowException(exc);

                    throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, exc);
                }


            }
        }
    }


    // ************************************************************************
    //  ReadChunkCompleteGet
    // ************************************************************************
    public void ReadChunkCompleteGet(string assetPath, string assetId, string versionId, string userComments, string user, bool writeActionLogEntry)
    {
        // Runs arch_ReadChunkCompleteGet with the asset path and its CRC, the IDs, the user, the
        // comments and the action-log flag. Only a result of 0 returns normally.
        TraceOut("ReadChunkCompleteGet", TraceConstants.VERBOSITY_INFO_LOW);

        SqlCommand cmd = new SqlCommand("arch_ReadChunkCompleteGet");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
        // The path is sent in full as NText and also as its GetAssetPathCRC value. Every method
        // here that sends a path sends both.
        cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
        cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
        cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
        cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
        cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;
        cmd.Parameters.Add("@WriteActionLogEntry", SqlDbType.Bit).Value = writeActionLogEntry;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

        ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("ReadChunkCompleteGet", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        switch (result)
        {   // success
            // No nonzero code is singled out; each one throws the general database problem.
            case 0:
                break;
                // database problem
            default:
                TraceOut("ReadChunkCompleteGet", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
        }
    }


    // ************************************************************************
    //  ReadFileGroupChunk
    // ************************************************************************
    public byte[] ReadFileGroupChunk(DataTable fileGroupInfo)
    {
        // Reads each file in fileGroupInfo whole over one connection, adds it to a FileGroupZip
        // and returns the zip's bytes. Each row must supply FileId, VersionId and FileLength
        // columns.
        TraceOut("ReadFileGroupChunk", TraceConstants.VERBOSITY_INFO_LOW);

        byte[] zipFile = null;
        byte[] fileBytes = null;
        int lengthToRead = 0;

        // The zip is created outside the try, so the finally disposes it on every path, after
        // ToArray has produced the bytes that are returned.
        FileGroupZip fileGroupZip = new FileGroupZip();

        try
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                using (SqlCommand cmd = new SqlCommand("arch_ReadFileChunk"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    // One command serves every row: its parameters are added once and only their
                    // values change per file. @Offset stays 0 because each file is read whole as a
                    // single chunk.
                    cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36);
                    cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36);
                    cmd.Parameters.Add("@Offset", SqlDbType.Int).Value = 0;
                    cmd.Parameters.Add("@Size", SqlDbType.Int);

                    cmd.Connection = conn;
                    cmd.CommandTimeout = conn.ConnectionTimeout;

                    // Unlike ReadFileChunk, this does not wrap an open failure; the exception from
                    // SqlConnection.Open reaches the caller as it was thrown.
                    conn.Open();

                    // An empty table runs no procedure and returns whatever ToArray gives for a
                    // FileGroupZip with no files added.
                    foreach (DataRow fileData in fileGroupInfo.Rows)
                    {
                        // Convert.ToInt32 throws OverflowException for a FileLength above
                        // 2147483647, and InvalidCastException for DBNull. Both happen outside the
                        // inner try, so they are not wrapped and leave through the finally.
                        lengthToRead = Convert.ToInt32(fileData["FileLength"]);
                        cmd.Parameters["@AssetId"].Value = fileData["FileId"].ToString();
                        cmd.Parameters["@VersionId"].Value = fileData["VersionId"].ToString();
                        cmd.Parameters["@Size"].Value = lengthToRead;

                        try
                        {
                            using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
                            {
                                reader.Read();

                                // Read image data into buffer
                                fileBytes = new byte[lengthToRead];
                                // This is the same size check as ReadFileChunk. For example, a
                                // FileLength of 4096 with 4000 bytes returned fails the whole
                                // group, and no partial zip is returned.
                                long cbSize = reader.GetBytes(0, 0, fileBytes, 0, lengthToRead);

                                if (cbSize != lengthToRead)
                                {
                                    TraceOut("ReadFileGroupChunk", "There was a problem reading a file chunk.", TraceConstants.VERBOSITY_ERROR_HIGH);

                                    throw new AosDatabaseProblemException(Res.DatabaseResources.ProblemReadingFileChunk);
                                }

                                reader.Close();

                                // The zip entry is keyed by the row's FileId text, not by a file
                                // name or a version.
                                fileGroupZip.AddFile(fileData["FileId"].ToString(), fileBytes);
                            }
                        }
                        catch (Exception exc)
                        {
                            // One failing file aborts the group. Files already added are discarded
                            // when the finally disposes the zip.
                            TraceOut("ReadFileGroupChunk", exc.Message, TraceConstants.VERBOSITY_ERROR_HIGH);

                            CheckConnectionState(conn, exc);

                            ExceptionManager.SwallowException(exc);

                            throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem, exc);
                        }
                    }
                }
            }

            // ToArray runs after the connection and command have been disposed, so building the
            // zip holds no database resources.
            zipFile = fileGroupZip.ToArray();
        }
        finally
        {
            // Cleanup the fileGroupZip object
            fileGroupZip.Dispose();
        }
		
        return(zipFile);
    }

    // ************************************************************************
    //  WriteFileChunkStart
    //
	// Makes sure the file does not yet exist. If it does, then the
	// assetNameAlreadyExists flag will be set to true.
	// ************************************************************************
	public void WriteFileChunkStart(Guid fileId, Guid versionId, string parentId,
		string fileName, bool checkIfAssetNameAlreadyExists, out bool assetNameAlreadyExists
	)
    {
        // Runs arch_WriteFileChunkStart for one file version with both IDs sent as
        // UniqueIdentifier. A name clash is reported through the out flag instead of an exception.
        TraceOut("WriteFileChunkStart", TraceConstants.VERBOSITY_INFO_LOW);

        // Initialize output parameter value
        assetNameAlreadyExists = false;

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunkStart");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = fileId;
        cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier).Value = versionId;
        cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
		cmd.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512).Value = fileName;
		cmd.Parameters.Add("@CheckIfAssetNameAlreadyExists", SqlDbType.Bit).Value = checkIfAssetNameAlreadyExists;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

        ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("WriteFileChunkStart", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        switch (result)
        {   // asset with that name already exists
			// For example, result 2 returns normally with assetNameAlreadyExists set to true.
			// Result 1, or any code other than 0 and 2, throws, because case 1 shares the default
			// branch.
			case 2:
				assetNameAlreadyExists = true;
				TraceOut("WriteFileChunkStart", "Asset with that name already exists.", TraceConstants.VERBOSITY_WARNING_MEDIUM);
                break;

            // database problem
            case 1:
            default:
                TraceOut("WriteFileChunkStart", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

            // success
            case 0:
                break;
        }
    }

    // ************************************************************************
    //  WriteFileChunk
    // ************************************************************************
    public void WriteFileChunk(Guid fileId, Guid versionId,
        int offset, byte[] buffer)
    {
        // Stores one buffer at offset within the version's binary. The whole array is sent as the
        // Image value, so its length is the chunk size.
        TraceOut("WriteFileChunk:", TraceConstants.VERBOSITY_INFO_LOW);

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunk");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = fileId;
        cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier).Value = versionId;
        cmd.Parameters.Add("@Offset", SqlDbType.Int).Value = offset;
        cmd.Parameters.Add("@Buffer", SqlDbType.Image).Value = buffer;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

        ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("WriteFileChunk:", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        switch (result)
        {   
            // problem reading buffer while writing to database file
            case 99:
                // Result 99 has its own ProblemWritingFileChunk message. A result of 0 succeeds,
                // and every other code throws the general database problem.
                TraceOut("WriteFileChunk:", "There was a problem writing a file chunk.", TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.ProblemWritingFileChunk);

            // database problem
            default:
                TraceOut("WriteFileChunk:", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

            // success
            case 0:
                break;
        }
    }


    // ************************************************************************
    //  WriteFileChunkCancel
    // ************************************************************************
    public void WriteFileChunkCancel(Guid fileId, string versionId)
    {
        // Runs arch_WriteFileChunkCancel and reads no result, so nothing here throws because of
        // what the procedure reports. The asset ID goes as a GUID, while the version ID goes as
        // text.
        TraceOut("WriteFileChunkCancel:", TraceConstants.VERBOSITY_INFO_LOW);

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCancel");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier).Value = fileId;
		cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

		ExecuteNonQuery(cmd, 0);
    }


    // ************************************************************************
    // WriteFileChunkCancelAndUndoCheckOut 
    // ************************************************************************
    public void WriteFileChunkCancelAndUndoCheckOut(string fileId, string versionId)
    {
        // Both IDs are sent as text. Any nonzero @Result throws AosDatabaseProblemException.
        TraceOut("WriteFileChunkCancelAndUndoCheckOut:", TraceConstants.VERBOSITY_INFO_LOW);

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCancelAndUndoCheckOut");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
        cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

		ExecuteNonQuery(cmd, 0);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("WriteFileChunkCancelAndUndoCheckOut:", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        // Putting default before case 0 does not change matching in a C# switch: default still
        // runs only for nonzero results.
        switch (result)
        {
            // database problem
            default:
                TraceOut("WriteFileChunkCancelAndUndoCheckOut:", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
                
            // success
            case 0:
                break;
        }
    }


    // ************************************************************************
    // WriteFileChunkCompleteAdd
	//
	// This tells the database to compare the source and destination
	// checksums. If they do not match, throw. The assetNameAlreadyExists
	// flag will be set to true if an asset with that name already exists.
    // ************************************************************************
    public void WriteFileChunkCompleteAdd(string parentAssetPath, string fileId, string versionId, string parentId,
		string fileName, string assetDesc, Int64 fileLength, byte[] fileChecksumSHA1, string user, string userComments,
		out bool assetNameAlreadyExists
	)
    {
        // Completes an add. It sends the paths with their CRCs, the IDs, the name, an optional
        // description, the length and the SHA-1 so arch_WriteFileChunkCompleteAdd can compare
        // checksums. After result 0 or 2 it runs CleanupOrphanedAssetImages for this asset.
        TraceOut("WriteFileChunkCompleteAdd", TraceConstants.VERBOSITY_INFO_LOW);

		// The parent is used as given with one "/" added. For example, "/Plant/Line1" and
		// "Recipe.xml" give "/Plant/Line1/Recipe.xml".
		string assetPath = parentAssetPath + "/" + fileName;

        // Initialize output parameter value
        assetNameAlreadyExists = false;

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCompleteAdd");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@AssetPath", SqlDbType.NText).Value = assetPath;
		cmd.Parameters.Add("@ParentAssetPath", SqlDbType.NText).Value = parentAssetPath;
		cmd.Parameters.Add("@AssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(assetPath);
		cmd.Parameters.Add("@ParentAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(parentAssetPath);
		cmd.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = fileId;
		cmd.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;
        cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
		cmd.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512).Value = fileName;

		// Only pass the description when one was supplied
        if (!string.IsNullOrEmpty(assetDesc))
        {
            // An empty or null description therefore sends no @AssetDesc parameter at all, rather
            // than an empty string or NULL.
            cmd.Parameters.Add("@AssetDesc", SqlDbType.NVarChar, 260).Value = assetDesc;
        }

		cmd.Parameters.Add("@FileLength", SqlDbType.BigInt).Value = fileLength;
        // The 20-byte digest goes as the 40-character hex string the procedure compares. This is
        // the reverse of the HexStringToByteArray conversion used by the read methods.
        cmd.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = TorvaZa.FTAssetCentre.ArchiveCommon.SHA1Checksum.ByteArrayToHexString(fileChecksumSHA1);
        cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
        cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

        ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("WriteFileChunkCompleteAdd", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        switch (result)
        {
            // checksums did not match
            case 1:
                TraceOut("WriteFileChunkCompleteAdd", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);

			// asset with that name already exists
			case 2:
            // success
            case 0:
                {
                    // Results 2 and 0 share this block and both count as a completed add; 2 also
                    // sets assetNameAlreadyExists. Either way, CleanupOrphanedAssetImages runs
                    // with a one-item list holding this file's ID.
                    if (result == 2)
                    {
                        assetNameAlreadyExists = true;
                        TraceOut("WriteFileChunkCompleteAdd", "Asset with that name already exists.", TraceConstants.VERBOSITY_WARNING_MEDIUM);
                    }

                    List<string> fileList = new List<string> { fileId };
                    CleanupOrphanedAssetImages(fileList);
                    break;
                }

			// database problem
			default:
                // Any code other than 0, 1 and 2 lands here, including negative values.
                TraceOut("WriteFileChunkCompleteAdd", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
        }
    }

	// ************************************************************************
	// WriteFileChunkCompleteCopy
	// ************************************************************************
	public void WriteFileChunkCompleteCopy(string sourceAssetPath, string destinationAssetPath,
		string sourceFileName, string destinationFileName,
		string sourceFileId, string sourceVersionId, string destinationFileId, string destinationVersionId,
		string destinationParentId, Int64 fileLength, byte[] fileChecksumSHA1, string user, string userComments,
		out bool assetNameAlreadyExists
	)
	{

		// Follows the same flow as WriteFileChunkCompleteAdd, but sends source and destination
		// paths, names and IDs, and the cleanup runs for the destination file ID.
		TraceOut("WriteFileChunkCompleteCopy", TraceConstants.VERBOSITY_INFO_LOW);

		// Initialize output parameter value
		assetNameAlreadyExists = false;

		// The destination asset path is the path of the parent plus the name of the destination file
		string destinationFileAssetPath = destinationAssetPath + "/" + destinationFileName;

        SqlCommand cmd = new SqlCommand("arch_WriteFileChunkCompleteCopy");
        cmd.CommandType = CommandType.StoredProcedure;

        // Create parameters
        cmd.Parameters.Add("@SourceAssetPath", SqlDbType.NText).Value = sourceAssetPath;
		// Three paths are sent, each with its GetAssetPathCRC value: the source path, the
		// destination parent path and the destination file path built above. For example,
		// "/Plant/Backup" with "Recipe.xml" gives "/Plant/Backup/Recipe.xml".
		cmd.Parameters.Add("@DestinationAssetPath", SqlDbType.NText).Value = destinationAssetPath;
		cmd.Parameters.Add("@DestinationFileAssetPath", SqlDbType.NText).Value = destinationFileAssetPath;
		cmd.Parameters.Add("@SourceAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(sourceAssetPath);
		cmd.Parameters.Add("@DestinationAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationAssetPath);
		cmd.Parameters.Add("@DestinationFileAssetPathChecksum", SqlDbType.BigInt).Value = GetAssetPathCRC(destinationFileAssetPath);
        // These two NVarChar parameters have no size set, so SqlClient infers the size from each
        // string's length.
        cmd.Parameters.Add("@SourceAssetName", SqlDbType.NVarChar).Value = sourceFileName;
        cmd.Parameters.Add("@DestinationAssetName", SqlDbType.NVarChar).Value = destinationFileName;
		cmd.Parameters.Add("@SourceAssetId", SqlDbType.NVarChar, 36).Value = sourceFileId;
        cmd.Parameters.Add("@SourceVersionId", SqlDbType.NVarChar, 36).Value = sourceVersionId;
        cmd.Parameters.Add("@DestinationAssetId", SqlDbType.NVarChar, 36).Value = destinationFileId;
		cmd.Parameters.Add("@DestinationVersionId", SqlDbType.NVarChar, 36).Value = destinationVersionId;
		cmd.Parameters.Add("@DestinationParentId", SqlDbType.NVarChar, 64).Value = destinationParentId;
		cmd.Parameters.Add("@FileLength", SqlDbType.BigInt).Value = fileLength;
        cmd.Parameters.Add("@ChecksumSHA1", SqlDbType.NVarChar, 40).Value = TorvaZa.FTAssetCentre.ArchiveCommon.SHA1Checksum.ByteArrayToHexString(fileChecksumSHA1);
        cmd.Parameters.Add("@User", SqlDbType.NVarChar, 260).Value = user;
        cmd.Parameters.Add("@UserComments", SqlDbType.NVarChar, 2500).Value = userComments;

        SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
        prmResult.Direction = ParameterDirection.Output;

        ExecuteNonQuery(cmd);

        // Get the result
        int result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

        TraceOut("WriteFileChunkCompleteCopy", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

        switch (result)
        {
            // checksums did not match
            case 1:
                TraceOut("WriteFileChunkCompleteCopy", _checksumMismatchTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.ChecksumMismatch);

			// asset with that name already exists
			case 2:
            // success
            case 0:
                {
                    // As with an add, result 2 is not an error: the out flag is set and the
                    // cleanup for the destination still runs.
                    if (result == 2)
                    {
                        assetNameAlreadyExists = true;
                        TraceOut("WriteFileChunkCompleteCopy", "Asset with that name already exists.", TraceConstants.VERBOSITY_WARNING_MEDIUM);
                    }

                    List<string> fileList = new List<string> { destinationFileId };
                    CleanupOrphanedAssetImages(fileList);
                    break;
                }

			// database problem
			default:
                TraceOut("WriteFileChunkCompleteCopy", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);
        }
	}


    // ************************************************************************
    //  WriteFileGroupChunkStart - starts the process of writing a file group.
    // ************************************************************************
    public void WriteFileGroupChunkStart(Dictionary<Guid, Guid> fileGroupInfo,
		string parentId, string binderName, bool checkIfAssetNameAlreadyExists,
		out bool assetNameAlreadyExists)
    {
        // Runs arch_WriteFileChunkStart once for each pair in the dictionary, using the key as the
        // asset ID and the value as the version ID. It passes the binder name as every file's
        // asset name and uses a single connection it opens itself.
        TraceOut("WriteFileGroupChunkStart", TraceConstants.VERBOSITY_INFO_LOW);

        // Initialize output parameter value
        assetNameAlreadyExists = false;

        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            // The command is bound to this method's own connection and run with
            // cmd.ExecuteNonQuery, not through the class helper that the single-file start uses.
            SqlCommand cmd = new SqlCommand("arch_WriteFileChunkStart", conn);
            cmd.CommandTimeout = conn.ConnectionTimeout;
            cmd.CommandType = CommandType.StoredProcedure;

            // Create stored procedure parameters
            cmd.Parameters.Add("@AssetId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@VersionId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@ParentId", SqlDbType.NVarChar, 64).Value = parentId;
            cmd.Parameters.Add("@AssetName", SqlDbType.NVarChar, 512).Value = binderName;
            cmd.Parameters.Add("@CheckIfAssetNameAlreadyExists", SqlDbType.Bit);

            SqlParameter prmResult = cmd.Parameters.Add("@Result", SqlDbType.Int);
            prmResult.Direction = ParameterDirection.Output;

            // A failure to open is not wrapped; it reaches the caller as SqlClient threw it.
            conn.Open();
            int result;

            // Dictionary enumeration order decides which pair counts as first, so the name check
            // applies to whichever pair is enumerated first.
            foreach (KeyValuePair<Guid, Guid> fileData in fileGroupInfo)
            {
                cmd.Parameters["@AssetId"].Value = fileData.Key;
                cmd.Parameters["@VersionId"].Value = fileData.Value;
                // The value is assigned on every pass because a parameter keeps its last value.
                // From the second pass on it carries false.
                cmd.Parameters["@CheckIfAssetNameAlreadyExists"].Value = checkIfAssetNameAlreadyExists;

                // make database API calls
                cmd.ExecuteNonQuery();

                // Get the result
                result = Convert.ToInt32(cmd.Parameters["@Result"].Value);

                TraceOut("WriteFileGroupChunkStart", "RESULT = " + result.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

                switch (result)
                {
                    // asset with that name already exists
                    case 2:
                        assetNameAlreadyExists = true;
                        TraceOut("WriteFileGroupChunkStart", "Asset with that name already exists.", TraceConstants.VERBOSITY_WARNING_MEDIUM);
                        break;

                    // database problem
                    case 1:
                    // Case 1 shares the default branch and throws. Nothing done for earlier pairs
                    // is undone here.
                    default:
                        TraceOut("WriteFileGroupChunkStart", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(Res.DatabaseResources.DatabaseProblem);

                    // success
                    case 0:
                        break;
                }

                // A name clash ends the loop at once: later pairs get no start call, and the
                // method returns normally with the flag set to true.
                if (assetNameAlreadyExists)
                {
                    break;
                }

                // Only the first file checks whether the binder name already exists
                checkIfAssetNameAlreadyExists = false;
            }
        }
    }

}
}
