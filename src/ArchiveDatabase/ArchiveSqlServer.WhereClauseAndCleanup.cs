/*
 * Builds SQL WHERE-clause fragments from filter segments and runs the archive's cleanup, binder
 * and statistics stored procedures on SQL Server. ConcatProcessWhereClauseSegments rewrites one
 * segment's value (resolving relative $NOW$ dates, escaping LIKE patterns, turning $^ markers into
 * quotes) and then emits a plain comparison, a minute-precision date/time comparison, or a
 * day-precision comparison shifted by the UTC offset. The procedure wrappers read an @Result
 * output parameter in which 0 means success, and they throw for unexpected codes. Both
 * GetDeleteAssetVersionsInfo overloads rename the returned tables to StateVersions and Versions
 * before MarkVersionsNotToDelete, which looks them up by those names and flags the versions that
 * must be kept.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using TorvaZa.FactoryTalk.TraceDiagnostics;
using TorvaZa.FactoryTalk.ExceptionManagement;
using TorvaZa.FTAssetCentre.AosCommon;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.DataSourceConfiguration;
using TorvaZa.FTAssetCentre.Common;
using TorvaZa.FTAssetCentre.Res;

#endregion Using Directives

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
    internal partial class ArchiveSqlServer : IArchiveDB
    {
        /// <summary>
        /// Returns one clause fragment in the form "begin field operator value end ", followed by a
        /// trailing space so fragments can be concatenated. Which of the three final shapes is
        /// built depends on whether the value carried $NOW$ or $^ markers and, if so, whether it
        /// contains a ':' (a time part).
        /// </summary>
        private static string ConcatProcessWhereClauseSegments(
            string beginLogicOperator, 
            string fieldName, 
            string compareOperator, 
            string fieldValue, 
            string endLogicOperator, 
            bool quoteFieldValue,
            double utcOffsetMinutes)
        {
            // True for any value marked as a date, either relative ($NOW$) or explicit ($^...$^).
            // When it stays false the value is treated as a plain literal at the end.
            bool fieldValuesHasColon = false;
            // Set only for $NOW$ values. Later it makes the endpoint's minute come from the field
            // itself, so a relative range is bounded by date and hour only.
            bool dateWithTimeAsRangeEndpoint = false;
            // The "m" standard format prints MonthDayPattern, so overriding that pattern makes
            // ToString("m", SqlFormat) emit the custom layout. A new DateTimeFormatInfo is
            // culture-independent, so the separators do not vary with the machine's culture.
            System.Globalization.DateTimeFormatInfo SqlFormat = new System.Globalization.DateTimeFormatInfo();
            SqlFormat.MonthDayPattern = "yyyy-MM-dd";
            System.Globalization.DateTimeFormatInfo SqlFormatWithTime = new System.Globalization.DateTimeFormatInfo();
            SqlFormatWithTime.MonthDayPattern = "yyyy-MM-ddTHH:mm:ss";
            if (fieldValue.Contains("$NOW$") || fieldValue.Contains("$^"))
            {
                fieldValuesHasColon = true;
            }

            #region RelativeDateL&D

            if (fieldValue.Contains("$NOW$"))
            {
                dateWithTimeAsRangeEndpoint = true;
                double dayOffsetL = 0.0;
                double dayOffsetD = 0.0;
                double hourOffsetL = 0.0;
                double hourOffsetD = 0.0;
                bool areTwoRanges = false;
                bool isDateOnlyRange = false;

                if (fieldValue.Contains("*!"))
                {
                    // $NOW$.0.0.0 may be used with the "*!" extensions for Date Only ranges
                    // the backend knows that Date Only ranges should return the full day so it will
                    // ignore hours, minutes, and seconds
                    isDateOnlyRange = true;
                }

                // compareOperator should not have tilde characters (~) in it at this point, but it's needed
                // to construct the where clause that the backend knows can handle all of these conditions
                // together "*!", "~", $^dd MMM, yyyy HH:mm$^
                compareOperator = compareOperator.Replace("~", "");

                // After the token is removed, the '.'-separated parts are read as day and hour
                // counts; index 1 is skipped for date-only ranges, and a four-part value supplies
                // a second endpoint from indexes 2 and 3.
                string[] x = fieldValue.Replace("$NOW$", "").Split(Convert.ToChar("."));
                // Counts are negated so positive numbers move back in time: day part "2" and hour
                // part "3" give now minus 2 days minus 3 hours.
                dayOffsetL = Convert.ToDouble(x[0]) * -1;
                if(!isDateOnlyRange)
                {
                    hourOffsetL = Convert.ToDouble(x[1]) * -1;
                }

                if (x.Length == 4)
                {
                    dayOffsetD = Convert.ToDouble(x[2]) * -1;
                    if (!isDateOnlyRange)
                    {
                        hourOffsetD = Convert.ToDouble(x[3]) * -1;
                    }

                    areTwoRanges = true;
                }

                // A date-only range counts its days from the caller's local date, as the field it is
                // compared with is shifted by utcOffsetMinutes.
                DateTime dateL = isDateOnlyRange ? DateTime.UtcNow.AddMinutes(utcOffsetMinutes) : DateTime.UtcNow;
                // Both endpoints start from the same base instant, which is the local-shifted time
                // for date-only ranges and UTC otherwise.
                DateTime dateD = dateL;

                // AddDays/AddHours throw ArgumentOutOfRangeException when the result leaves the
                // DateTime range; the endpoint is then clamped to DateTime.MaxValue instead of
                // failing the query.
                try
                {
                    dateL = dateL.AddDays(dayOffsetL);
                    if(!isDateOnlyRange)
                    {
                        dateL = dateL.AddHours(hourOffsetL);
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    dateL = DateTime.MaxValue;
                }

                // snap the date to the beginning of the hour/minute
                dateL = dateL.AddMinutes(-1 * dateL.Minute);
                // Together with the minute step above, this zeroes minutes, seconds and
                // milliseconds, so 14:37:22.500 becomes 14:00:00.000. This also applies to
                // date-only values, although only their date part is printed.
                dateL = dateL.AddSeconds(-1 * dateL.Second);
                dateL = dateL.AddMilliseconds(-1 * dateL.Millisecond);

                if (areTwoRanges)
                {                    
                    try
                    {
                        dateD = dateD.AddDays(dayOffsetD);
                        if(!isDateOnlyRange)
                        {
                            dateD = dateD.AddHours(hourOffsetD);
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        dateD = DateTime.MaxValue;
                    }
                    // snap the date to the beginning of the hour/minute
                    dateD = dateD.AddMinutes(-1 * dateD.Minute);
                    dateD = dateD.AddSeconds(-1 * dateD.Second);
                    dateD = dateD.AddMilliseconds(-1 * dateD.Millisecond);

                    // Swapping keeps the earlier instant first, because the value is later used as
                    // "low AND high" for BETWEEN, whatever order the offsets were given in.
                    if (dateL > dateD)
                    {
                        DateTime temp = dateL;
                        dateL = dateD;
                        dateD = temp;
                    }
                }
                
                // since the AND logic operator already exists in the where clause, we can just set the fieldValue accordingly
                // and we know that the where clause will have an AND condition between the two ranges

                if(!isDateOnlyRange)
                {
                    // The $^ markers become single quotes only after the quote-doubling at the end
                    // of the LIKE handling. A time-bearing value contains ':' and takes the
                    // minute-precision branch, while a date-only value has no ':' and takes the
                    // day-precision branch.
                    fieldValue = " $^" + dateL.ToString("m", SqlFormatWithTime) + "$^";
                }
                else
                {
                    fieldValue = " $^" + dateL.ToString("m", SqlFormat) + "$^";
                }

                if (areTwoRanges)
                {
                    if (!isDateOnlyRange)
                    {
                        // The " AND " between the two quoted endpoints is what the BETWEEN
                        // branches later split on to recover both dates.
                        fieldValue = fieldValue + " AND $^" + dateD.ToString("m", SqlFormatWithTime) + "$^";
                    }
                    else
                    {
                        fieldValue = fieldValue + " AND $^" + dateD.ToString("m", SqlFormat) + "$^";
                    }
                }
            }

            #endregion

            #region LIKE

            // Matches every operator containing LIKE, so the escaping and the ESCAPE clause apply
            // to all of them, but only the three exact forms below get wildcards added.
            if (compareOperator.Contains("LIKE"))
            {
                string t = "~";
                if (fieldValue.Contains(t))
                {
                    // Existing '~' characters are doubled first; otherwise the escape characters
                    // added by the following replacements would themselves be doubled.
                    fieldValue = fieldValue.Replace(t, t + t);
                }
                fieldValue = fieldValue.Replace("%", t + "%");
                fieldValue = fieldValue.Replace("_", t + "_");
                fieldValue = fieldValue.Replace("[", t + "[");
                fieldValue = fieldValue.Replace("]", t + "]");
                fieldValue = fieldValue.Replace("^", t + "^");

                // Prepending to endLogicOperator puts "ESCAPE '~'" directly after the value in the
                // final clause.
                endLogicOperator = "ESCAPE '" + t + "'" + endLogicOperator;

                // turn the LIKE variants into wildcard patterns
                if (compareOperator == "LIKE")
                {
                    // Example: value "50%_a" with LIKE becomes "%50~%~_a%", a contains-match in
                    // which '%' and '_' are literal; "LIKE%" yields a starts-with match and
                    // "%LIKE" an ends-with match, both rewritten to LIKE.
                    fieldValue = "%" + fieldValue + "%";
                }
                else if (compareOperator == "LIKE%")
                {
                    compareOperator = "LIKE";
                    fieldValue = fieldValue + "%";
                }
                else if (compareOperator == "%LIKE")
                {
                    compareOperator = "LIKE";
                    fieldValue = "%" + fieldValue;
                }
            }

            #endregion

            // Embedded quotes are doubled before the $^ markers are turned into quotes, so the
            // delimiters produced by the second replacement are not doubled themselves.
            fieldValue = fieldValue.Replace("'", "''");
            fieldValue = fieldValue.Replace("$^", "'");

            // Callers pass false for values that are already SQL expressions or quoted by marker;
            // quoting those again would break the clause.
            if (quoteFieldValue)
            {
                fieldValue = "'" + fieldValue + "'";
            }

            // create the where clause
            string whereClause = "";
            string fieldValueWithoutYear;
            string fieldValueWithYear;

            // Plain branch: a quoted, non-blank value is wrapped in UPPER(...), while the field
            // name is emitted as given. An unquoted or blank value is inserted trimmed as is.
            if (!fieldValuesHasColon)
            {
                fieldValueWithoutYear = string.Empty;
                // if needed convert the fieldValue to uppercase
                if (fieldValue.Trim().Length > 0 && quoteFieldValue != false)
                {
                    fieldValueWithoutYear = "UPPER(" + fieldValue.Trim() + ")";
                }
                else
                {
                    fieldValueWithoutYear = fieldValue.Trim();
                }
                whereClause = beginLogicOperator + " " + fieldName + " " + compareOperator + " " +
                    fieldValueWithoutYear + " " + endLogicOperator + " ";
            }
            else if (fieldValue.Contains(":"))
            {
                // Time-bearing BETWEEN: both endpoints are parsed back into DateTime, ordered, and
                // reformatted so SQL Server receives a fixed yyyy-MM-ddTHH:mm:ss layout.
                if (compareOperator.Trim() == "BETWEEN")
                {
                    // Splitting on "AND" or "and" with empty entries removed leaves the two quoted
                    // endpoints; their spaces and quotes are trimmed before parsing.
                    string[] splitDates = fieldValue.Split(new string[] { "AND", "and" }, StringSplitOptions.RemoveEmptyEntries);
                    DateTime dateTime1 = Convert.ToDateTime(splitDates[0].Trim().Trim(Convert.ToChar("'")));
                    DateTime dateTime2 = Convert.ToDateTime(splitDates[1].Trim().Trim(Convert.ToChar("'")));

                    // Explicit $^ endpoints may arrive reversed. They are swapped so the earlier
                    // one is the BETWEEN lower bound; $NOW$ endpoints are already ordered.
                    if (dateTime1.CompareTo(dateTime2) > 0)
                    {
                        string dateTimeHolder = splitDates[0];
                        splitDates[0] = splitDates[1];
                        splitDates[1] = dateTimeHolder;
                        dateTime1 = Convert.ToDateTime(splitDates[0].Trim().Trim(Convert.ToChar("'")));
                        dateTime2 = Convert.ToDateTime(splitDates[1].Trim().Trim(Convert.ToChar("'")));
                    }

                    // Despite their names, both strings include the year: the first holds the
                    // earlier endpoint and the second the later one.
                    fieldValueWithoutYear = dateTime1.ToString("m", SqlFormatWithTime);
                    fieldValueWithYear = dateTime2.ToString("m", SqlFormatWithTime);

                    whereClause = beginLogicOperator;

                    // The field is rebuilt from its style-112 date (yyyymmdd) plus its hour and
                    // minute, so seconds and fractions are dropped and the comparison works at
                    // minute precision.
                    whereClause = whereClause + " CAST( (CONVERT(nvarchar," + fieldName + ",112) + ' ' + " +
                              "CONVERT(nvarchar,DATEPART(hh," + fieldName + ")) + ':' + " +
                              "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";
                    whereClause += " BETWEEN ";

                    // For $NOW$ endpoints, the minute part uses DATEPART(mi, field) instead of the
                    // endpoint's minute. Each row is thus compared against the endpoint's date and
                    // hour with its own minute, which makes the bound whole-hour granular.
                    if (dateWithTimeAsRangeEndpoint)
                    {
                        whereClause = whereClause + "CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithoutYear + "' AS DATETIME), 112) + ' ' + " +
                                 "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithoutYear + "')) + ':' + " +
                                 "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";
                        whereClause += " AND ";
                        whereClause = whereClause + "CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithYear + "' AS DATETIME), 112) + ' ' + " +
                         "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithYear + "')) + ':' + " +
                         "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";
                    }
                    else
                    {
                        // Explicit date/time endpoints keep their own minute, so the range is
                        // exact to the minute.
                        whereClause = whereClause + "CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithoutYear + "' AS DATETIME), 112) + ' ' + " +
                                 "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithoutYear + "')) + ':' + " +
                                 "CONVERT(nvarchar,DATEPART(mi,'" + fieldValueWithoutYear + "')) ) AS DATETIME)";
                        whereClause += " AND ";
                        whereClause = whereClause + "CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithYear + "' AS DATETIME), 112) + ' ' + " +
                         "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithYear + "')) + ':' + " +
                         "CONVERT(nvarchar,DATEPART(mi,'" + fieldValueWithYear + "')) ) AS DATETIME)";
                    }

                    whereClause = whereClause + " " + endLogicOperator + " ";
                }
                else // Not BETWEEN
                {
                    whereClause = beginLogicOperator;

                    // Single time-bearing value: the same minute-truncated field expression is
                    // compared against the one endpoint with the given operator.
                    DateTime dt = Convert.ToDateTime(fieldValue.Trim().Trim(Convert.ToChar("'")));
                    fieldValueWithoutYear = dt.ToString("m", SqlFormatWithTime);

                    if (dateWithTimeAsRangeEndpoint)
                    {
                        whereClause = whereClause + " CAST( (CONVERT(nvarchar," + fieldName + ",112) + ' ' + " +
                                "CONVERT(nvarchar,DATEPART(hh," + fieldName + ")) + ':' + " +
                                "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";
                        whereClause = whereClause + " " + compareOperator;
                        whereClause = whereClause + " CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithoutYear + "' AS DATETIME), 112) + ' ' + " +
                                "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithoutYear + "')) + ':' + " +
                                "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";

                    }
                    else
                    {
                        whereClause = whereClause + " CAST( (CONVERT(nvarchar," + fieldName + ",112) + ' ' + " +
                                "CONVERT(nvarchar,DATEPART(hh," + fieldName + ")) + ':' + " +
                                "CONVERT(nvarchar,DATEPART(mi," + fieldName + ")) ) AS DATETIME)";
                        whereClause = whereClause + " " + compareOperator;
                        whereClause = whereClause + " CAST( (CONVERT(nvarchar, CAST('" + fieldValueWithoutYear + "' AS DATETIME), 112) + ' ' + " +
                                "CONVERT(nvarchar,DATEPART(hh,'" + fieldValueWithoutYear + "')) + ':' + " +
                                "CONVERT(nvarchar,DATEPART(mi,'" + fieldValueWithoutYear + "')) ) AS DATETIME)";
                    }

                    whereClause = whereClause + " " + endLogicOperator + " ";
                }
            }
            else
            {
                // Date-only values (markers but no ':') are compared by calendar day after
                // shifting the stored field by utcOffsetMinutes.
                if (compareOperator.Trim() == "BETWEEN")
                {
                    // Quotes are stripped and the text is split on " AND " into the two dates.
                    // Unlike the time branch, this branch does not reorder them.
                    string[] ds = fieldValue.Trim().Replace("'","").Split(new string[] { " AND " }, StringSplitOptions.RemoveEmptyEntries);
                    DateTime d1 = Convert.ToDateTime(ds[0]);
                    DateTime d2 = Convert.ToDateTime(ds[1]);

                    string d1WithMonth, d2WithMonth;

                    int dYear;
                    // Builds a yyyymmdd string; month 3 and day 5 become "03" and "05", matching
                    // SQL Server style 112.
                    dYear = d1.Year;
                    string d1Year = dYear.ToString();
                    string d1Month = d1.Month.ToString().PadLeft(2, '0');
                    dYear = d1.Day;
                    d1WithMonth = d1Year + d1Month + dYear.ToString().PadLeft(2, '0');

                    dYear = d2.Year;
                    string d2Year = dYear.ToString();
                    dYear = d2.Month;
                    string d2Month = dYear.ToString().PadLeft(2, '0');
                    dYear = d2.Day;
                    d2WithMonth = d2Year + d2Month + dYear.ToString().PadLeft(2, '0');

                    // DATEADD shifts the stored value into the caller's offset before style 112
                    // drops the time. With an offset of -300, a value stored at 03:00 falls on the
                    // previous day's date.
                    whereClause = beginLogicOperator + " CAST(CONVERT(nvarchar,DATEADD(mi," +
                        utcOffsetMinutes.ToString() + "," + fieldName + "),112) AS DATETIME) " 
                        + "BETWEEN CAST(CONVERT(char(8), '" + d1WithMonth + "', 112) AS DATETIME) " 
                        + " AND " + " CAST(CONVERT(char(8), '" + d2WithMonth + "', 112) AS DATETIME) "
                        + endLogicOperator + " ";
                }
                else
                {
                    // Single date-only value: it is reduced to yyyymmdd and compared with the
                    // operator against the offset-shifted day of the field.
                    DateTime d = Convert.ToDateTime(fieldValue.Replace("'", "").Trim());

                    int dYear;
                    dYear = d.Year;
                    string year = dYear.ToString();
                    dYear = d.Month;
                    string month = dYear.ToString().PadLeft(2, '0');
                    dYear = d.Day;
                    string dateWithMonth = year + month + dYear.ToString().PadLeft(2, '0');

                    whereClause = beginLogicOperator + " CAST(CONVERT(nvarchar,DATEADD(mi," +
                        utcOffsetMinutes.ToString() + "," + fieldName + "),112) AS DATETIME) " 
                        + compareOperator + " CAST(CONVERT(char(8), '" + dateWithMonth + "', 112) AS DATETIME) " 
                        + endLogicOperator + " ";
                }
            }

            return whereClause;
        }

        #region IArchiveDB Members

        /// <summary>
        /// The out values are assigned only when every read succeeds; any failure leaves through
        /// the exception below instead.
        /// </summary>
        public void GetDatabaseInformationStatistics(out string databaseVersion, out double databaseSize, 
            out double databaseUnallocatedSpace, out double fileImageTableSize, out double activityLogSize)
        {
            TraceOut("GetDatabaseInformationStatistics", TraceConstants.VERBOSITY_INFO_LOW);
            try
            {
                SqlCommand sqlCom = new SqlCommand("arch_GetDatabaseInformationStatistics");
                sqlCom.CommandType = CommandType.StoredProcedure;
                // Values are read by fixed table, row and column positions from the procedure's
                // result sets. Result set 2 is not read.
                DataSet ds = this.GetDataSet(sqlCom);

                //Parse out the appropriate values
                string s = ds.Tables[0].Rows[0][0].ToString();
                databaseVersion = ds.Tables[0].Rows[0][0].ToString();

                // db size stored as size in MB appended with "MB"
                string dbSize = ds.Tables[1].Rows[0][1].ToString();
                // TrimEnd removes every trailing 'M' and 'B' character, so "512.00MB" parses as
                // 512.00, in megabytes.
                databaseSize = Convert.ToDouble(dbSize.TrimEnd('M', 'B'));

                // allocated space available in MB appended with "MB"
                string allocatedSpace = ds.Tables[1].Rows[0][2].ToString();
                databaseUnallocatedSpace = Convert.ToDouble(allocatedSpace.TrimEnd('M', 'B'));

                // fileImage table size in KB appended with "KB"
                string fitSize = ds.Tables[3].Rows[0][3].ToString();
                // The file-image size is in kilobytes, unlike the two megabyte values above.
                fileImageTableSize = Convert.ToDouble(fitSize.TrimEnd('K', 'B'));

                // size of the activity log tables in KB appended with "KB"
                string aud_at_Size = ds.Tables[4].Rows[0][3].ToString();
                double aud_atSize = Convert.ToDouble(aud_at_Size.TrimEnd('K', 'B'));

                string aud_ac_Size = ds.Tables[5].Rows[0][3].ToString();
                double aud_acSize = Convert.ToDouble(aud_ac_Size.TrimEnd('K', 'B'));

                // The activity-log size is the sum of two tables' kilobyte sizes, from result sets
                // 4 and 5.
                activityLogSize = aud_atSize + aud_acSize;            
            }
            catch (Exception err)
            {
                // Missing tables or rows, parse errors and procedure failures all end here. They
                // are traced, passed to SwallowException, and rethrown wrapped in
                // AosDatabaseProblemException with the original as inner exception.
                TraceOut("GetDatabaseInformationStatistics", err.Message, TraceConstants.VERBOSITY_ERROR_HIGH);
                ExceptionManager.SwallowException(err);
                throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem, err);
            }
        }

        public DataTable GetValidCleanupAssetVersionInfo(string assetId, bool deleteLabels, out int deletableLabels)
        {
            TraceOut("GetValidCleanupAssetVersionInfo", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand sqc = new SqlCommand("arch_GetValidCleanupAssetVersionInfo");
            sqc.CommandType = CommandType.StoredProcedure;

            sqc.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            sqc.Parameters.Add("@DeleteLabels", SqlDbType.Bit).Value = deleteLabels;
            SqlParameter isLabeledSqlParameter = sqc.Parameters.Add("@DeletableLabels", SqlDbType.Int);
            // Output parameter values are available only after the command has run, so they are
            // read after GetDataTable.
            isLabeledSqlParameter.Direction = ParameterDirection.Output;

            SqlParameter result = sqc.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            DataTable dt = GetDataTable(sqc);
            deletableLabels = Convert.ToInt32(isLabeledSqlParameter.Value);

            int opResult = Convert.ToInt32(sqc.Parameters["@Result"].Value);
            TraceOut("GetValidCleanupAssetVersionInfo", "RESULT = " + opResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            // In C#, the position of the default label does not matter: only 0 returns the table,
            // and 1 and any other code throw different exceptions.
            switch (opResult)
            {
                case 1:
                    {
                        string msg = _assetNotFoundInDatabaseTraceMessage + assetId;
                        TraceOut("GetValidCleanupAssetVersionInfo", msg, TraceConstants.VERBOSITY_WARNING_HIGH);
                        throw new AssetNotFoundInDatabaseException(DatabaseResources.AssetNotFoundInDb);
                    }
                default:
                    {
                        TraceOut("GetValidCleanupAssetVersionInfo", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
                case 0:
                    {
                        // The time-zone offset is applied only on success, just before the table
                        // is handed back.
                        DataSetHelper.SetDataTableTimeZoneOffset(dt);
                        return dt;
                    }
            }
        }

        /// <summary>
        /// Version-number range cleanup: deleteLabels is not sent to the procedure and is used only
        /// by MarkVersionsNotToDelete.
        /// </summary>
        public DataTable GetDeleteAssetVersionsInfo(string assetId, int beginVersionNumber, int endVersionNumber, bool deleteLabels)
        {
            TraceOut("GetDeleteAssetVersionsInfo", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand sqc = new SqlCommand("arch_GetCleanupAssetVersionInfoVersionRange");
            sqc.CommandType = CommandType.StoredProcedure;

            sqc.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            sqc.Parameters.Add("@BeginVersionNumber", SqlDbType.Int).Value = beginVersionNumber;
            sqc.Parameters.Add("@EndVersionNumber", SqlDbType.Int).Value = endVersionNumber;

            SqlParameter result = sqc.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            DataSet dsVersionInfo = GetDataSet(sqc, 0);
            // MarkVersionsNotToDelete finds these tables by name, so the renaming must happen
            // before it is called; the procedure is expected to return at least two result sets.
            dsVersionInfo.Tables[0].TableName = "StateVersions";
            dsVersionInfo.Tables[1].TableName = "Versions";

            int opResult = Convert.ToInt32((sqc.Parameters["@Result"].Value));
            TraceOut("GetDeleteAssetVersionsInfo", "RESULT = " + opResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (opResult)
            {
                case 1:
                    {
                        TraceOut("GetDeleteAssetVersionsInfo", "Asset not found in database. " + assetId, TraceConstants.VERBOSITY_WARNING_HIGH);
                        throw new AssetNotFoundInDatabaseException(DatabaseResources.AssetNotFoundInDb);
                    }
                default:
                    {
                        TraceOut("GetDeleteAssetVersionsInfo", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
                case 0:
                    {
                        // No minimum-to-keep rule applies to a version-number range: the minimum
                        // and the preceding count are 0 and isDateCriteria is false.
                        DataTable dt = MarkVersionsNotToDelete(assetId, dsVersionInfo, 0, 0, false, deleteLabels);
                        DataSetHelper.SetDataTableTimeZoneOffset(dt);
                        return dt;
                    }
            }
        }

        /// <summary>
        /// Date-range cleanup that also enforces a minimum number of versions to keep, counting
        /// versions newer than the range reported by the procedure.
        /// </summary>
        public DataTable GetDeleteAssetVersionsInfo(string assetId, DateTime beginCreateDate,
            DateTime endCreateDate, int minNumberVersionsToKeep, bool deleteLabels)
        {
            TraceOut("GetDeleteAssetVersionsInfo", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand sqc = new SqlCommand("arch_GetCleanupAssetVersionInfoDateRange");
            sqc.CommandType = CommandType.StoredProcedure;

            sqc.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            sqc.Parameters.Add("@BeginCreateDate", SqlDbType.DateTime).Value = beginCreateDate;
            //add a day and subtract 1 millisecond to capture the whole end date
            endCreateDate = endCreateDate.AddDays(1); 
            // Any time of day on endCreateDate is carried along; a midnight input ends just before
            // the next midnight.
            endCreateDate = endCreateDate.AddMilliseconds(-1);
            sqc.Parameters.Add("@EndCreateDate", SqlDbType.DateTime).Value = endCreateDate;

            // The procedure reports how many versions precede the range. That count seeds the
            // position counter in MarkVersionsNotToDelete.
            SqlParameter pvc = sqc.Parameters.Add("@PreceedingVersionCount", SqlDbType.Int);
            pvc.Direction = ParameterDirection.Output;

            SqlParameter result = sqc.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            DataSet dsVersionInfo = GetDataSet(sqc, 0);
            dsVersionInfo.Tables[0].TableName = "StateVersions";
            dsVersionInfo.Tables[1].TableName = "Versions";

            int opResult = Convert.ToInt32((sqc.Parameters["@Result"].Value));
            TraceOut("GetDeleteAssetVersionsInfo", "RESULT = " + opResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (opResult)
            {
                case 1:
                    {
                        TraceOut("GetDeleteAssetVersionsInfo", "Asset not found in database. " + assetId, TraceConstants.VERBOSITY_WARNING_HIGH);
                        throw new AssetNotFoundInDatabaseException(DatabaseResources.AssetNotFoundInDb);
                    }
                default:
                    {
                        TraceOut("GetDeleteAssetVersionsInfo", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
                case 0:
                    {
                        // pvc.Value is read only after GetDataSet has run the command, when the
                        // output value has been filled in.
                        DataTable dt = MarkVersionsNotToDelete(assetId, dsVersionInfo, 
                            minNumberVersionsToKeep, Convert.ToInt32(pvc.Value), true, deleteLabels);
                        DataSetHelper.SetDataTableTimeZoneOffset(dt);
                        return dt;
                    }
            }
        }

        /// <summary>
        /// Flags, in place, each Versions row that must not be deleted by setting Successful to
        /// false and recording a FailedReason. Rows left with both columns unset are the deletion
        /// candidates.
        /// </summary>
        private DataTable MarkVersionsNotToDelete(string assetId, DataSet dsVersionInfo, int minNumberVersionsToKeep,
            int preceedingVersionCount, bool isDateCriteria, bool deleteLabels)
        {
            TraceOut("MarkVersionsNotToDelete", TraceConstants.VERBOSITY_INFO_LOW);

            // The two result columns are added to the table itself, so the returned table is the
            // same DataTable that stays in dsVersionInfo.
            dsVersionInfo.Tables["Versions"].Columns.Add("Successful", typeof(bool));
            dsVersionInfo.Tables["Versions"].Columns.Add("FailedReason", typeof(FileCleanupFailedReason));
            dsVersionInfo.AcceptChanges();

            // Rows are walked newest first and count is each row's position from the newest,
            // starting after the preceding versions. Example: with 2 preceding and a minimum of 3,
            // the first row has count 3 and is kept, while the second has count 4 and stays
            // eligible.
            int count = preceedingVersionCount;
            foreach (DataRow dr in dsVersionInfo.Tables["Versions"].Select("", "VersionNumber DESC"))
            {
                count++;

                // Each row takes the first matching rule in this chain. Version 1 is never
                // deletable.
                if (Convert.ToInt32(dr["VersionNumber"]) == 1)
                {
                    dr["Successful"] = false;
                    dr["FailedReason"] = FileCleanupFailedReason.InvalidAssetVersion;
                }
                //skip the state's current version
                else if (dr["VersionId"].ToString() == dsVersionInfo.Tables["StateVersions"].Rows[0]["CurrentVersionId"].ToString())
                {
                    dr["Successful"] = false;
                    dr["FailedReason"] = FileCleanupFailedReason.IsCurrentVersion;

                    // if we skip the current version because it is a match increase the minimum to keep counter
                    // this means we would still be keeping the number requested in addition to the currently active version
                    minNumberVersionsToKeep++;
                }
                // skip the state's pinned version
                else if (dr["VersionId"].ToString() == dsVersionInfo.Tables["StateVersions"].Rows[0]["PinVersionId"].ToString())
                {
                    dr["Successful"] = false;
                    dr["FailedReason"] = FileCleanupFailedReason.IsPinVersion;
                }
                // if the asset version in the archive has already been deleted, can't delete it again                
                else if(Convert.ToBoolean(dr["IsBinaryDeleted"])) 
                {
                    dr["Successful"] = false;
                    dr["FailedReason"] = FileCleanupFailedReason.LocationMigrated;
                }
                // if the asset version was labeled
                else if (Convert.ToInt32(dr["Labeled"]) > 0)
                {
                    // Labeled rows under date criteria are checked against the minimum first. The
                    // continue stops the label checks below from replacing the
                    // SkippedDueToMinVersionsRemain reason.
                    if (isDateCriteria)
                    {
                        // if remaining number of version is less than the minimum to keep, stop cleanup
                        // date range criteria only
                        if (count <= minNumberVersionsToKeep)
                        {
                            dr["Successful"] = false;
                            dr["FailedReason"] = FileCleanupFailedReason.SkippedDueToMinVersionsRemain;

                            continue;
                        }
                    }
                    if (deleteLabels == false)
                    {
                        dr["Successful"] = false;
                        dr["FailedReason"] = FileCleanupFailedReason.IsLabeledAndDeleteLabelFalse;
                    }
                    else if (Convert.ToInt32(dr["LabelAutoGenerated"]) > 0)
                    {
                        dr["Successful"] = false;
                        dr["FailedReason"] = FileCleanupFailedReason.IsAutoLabeled;
                    }
                }
                else
                {
                    // Unlabeled rows are kept only by the minimum rule, and only for date-range
                    // requests.
                    if (isDateCriteria)
                    {
                        // if remaining number of version is less than the minimum to keep, stop cleanup
                        // date range criteria only
                        if (count <= minNumberVersionsToKeep)
                        {
                            dr["Successful"] = false;
                            dr["FailedReason"] = FileCleanupFailedReason.SkippedDueToMinVersionsRemain;
                        }
                    }
                }
            }


            // These helper columns are dropped so that callers see only the version data and the
            // two result columns.
            dsVersionInfo.Tables["Versions"].Columns.Remove("IsBinaryDeleted");
            dsVersionInfo.Tables["Versions"].Columns.Remove("LabelAutoGenerated");
            // AcceptChanges leaves every row Unchanged, so the flags set above are not reported as
            // pending modifications.
            dsVersionInfo.AcceptChanges();

            return dsVersionInfo.Tables["Versions"];
        }

        public FileCleanupFailedReason DeleteAssetVersion(string assetId, string versionId)
        {
            TraceOut("DeleteAssetVersion", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand sqc = new SqlCommand("arch_DeleteAssetVersion");
            sqc.CommandType = CommandType.StoredProcedure;

            sqc.Parameters.Add("@AssetId", SqlDbType.NVarChar, 36).Value = assetId;
            sqc.Parameters.Add("@VersionId", SqlDbType.NVarChar, 36).Value = versionId;

            SqlParameter result = sqc.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            // @Result is read only after execution, because it is an output parameter.
            ExecuteNonQuery(sqc, 0);

            int opResult = Convert.ToInt32(sqc.Parameters["@Result"].Value);
            TraceOut("DeleteAssetVersion", "RESULT = " + opResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

            switch (opResult)
            {
                case 0:
                    {
                        return FileCleanupFailedReason.Success;
                    }
                case 1:
                    {
                        return FileCleanupFailedReason.DeleteFailure;
                    }
                default:
                    {
                        TraceOut("DeleteAssetVersion", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }

            }
        }

        public DataTable GetContainItemBinders(string contentItemId, string contentItemVersionId)
        {
            TraceOut("GetContainItemBinders", TraceConstants.VERBOSITY_INFO_LOW);

            SqlCommand sqc = new SqlCommand("arch_GetContainItemBinders");
            sqc.CommandType = CommandType.StoredProcedure;

            sqc.Parameters.Add("@ContentItemId", SqlDbType.NVarChar, 36).Value = contentItemId;
            sqc.Parameters.Add("@ContentItemVersionId", SqlDbType.NVarChar, 36).Value = contentItemVersionId;

            SqlParameter result = sqc.Parameters.Add("@Result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;

            DataSet dsVersionInfo = GetDataSet(sqc, 0);
            // The first result set is named BinderVersions and is the table returned on success.
            dsVersionInfo.Tables[0].TableName = "BinderVersions";

            int opResult = Convert.ToInt32((sqc.Parameters["@Result"].Value));
            TraceOut("GetContainItemBinders", "RESULT = " + opResult.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);
            switch (opResult)
            {
                case 1:
                    {
                        // Result 1 is reported as asset not found, and the content item id is
                        // written to the trace.
                        TraceOut("GetContainItemBinders", "Asset not found in database. " + contentItemId, TraceConstants.VERBOSITY_WARNING_HIGH);
                        throw new AssetNotFoundInDatabaseException(DatabaseResources.AssetNotFoundInDb);
                    }
                default:
                    {
                        TraceOut("GetContainItemBinders", _databaseProblemTraceMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new AosDatabaseProblemException(DatabaseResources.DatabaseProblem);
                    }
                case 0:
                    {
                        DataTable dt = dsVersionInfo.Tables[0];
                        DataSetHelper.SetDataTableTimeZoneOffset(dt);
                        return dt;
                    }
            }
        }

        #endregion
    }
}
