/*
 * Builds one T-SQL batch string for a report over the archive, either from the activity-log view
 * or from the in-use status view, picked by the data source name. GenerateQueryFromDataSet reads
 * three tables of the passed DataSet: the include-in-results table becomes the column list,
 * ConditionsData becomes the WHERE clause, and SortByData becomes the ORDER BY. It returns a
 * pre-query part, a main SELECT and a post-query part, joined in that order, so the three parts
 * must run together in one session. FieldToFullTableFieldName turns a report field name into the
 * qualified view column that a condition filters on.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.Common;

namespace TorvaZa.FTAssetCentre.ArchiveDatabase
{
	internal partial class ArchiveSqlServer: IArchiveDB
	{
#region IArchiveDB Members

		/// <summary>
		/// Returns either a row query or a SELECT COUNT(*) over the same FROM and WHERE, depending
		/// on isCountQueryType. useRowCountLimit and maxRowsReturned cap only the row query.
		/// utcOffsetMinutes is only passed on to ConcatProcessWhereClauseSegments for each
		/// condition. Any field name that a branch does not recognise makes the method trace the
		/// error and throw, so the caller's DataSet must use the field names listed in the
		/// switches. If dataSourceName matches neither branch, every builder stays empty and the
		/// method returns an empty string.
		/// </summary>
		public string GenerateQueryFromDataSet(DataSet dsQueryData, bool isCountQueryType, string dataSourceName, bool useRowCountLimit, int maxRowsReturned, double utcOffsetMinutes)
		{
			TraceOut("GenerateQueryFromDataSet", TraceConstants.VERBOSITY_INFO_LOW);

			// Each clause is built in its own builder so the count and row queries can reuse the
			// same FROM and WHERE text, and the select list is left out of the count query.
			StringBuilder sbPreDataQuery = new StringBuilder();
			StringBuilder sbPostDataQuery = new StringBuilder();
			StringBuilder sbMainDataQuery_DataFields = new StringBuilder();
			StringBuilder sbMainDataQuery_DataSources = new StringBuilder();
			StringBuilder sbMainDataQuery_WhereClause = new StringBuilder();
			StringBuilder sbMainDataQuery_SortQuery = new StringBuilder();
            StringBuilder sbMainDataQuery = new StringBuilder();

			// For the history source, the batch sets up a temporary lookup of action texts before
			// the SELECT, and removes it afterwards.
			if (dataSourceName == CStringConstants.SDataSourceArchiveHistory) {
				// NOCOUNT ON stops the CREATE and INSERT statements below from sending row-count
				// messages ahead of the SELECT's result.
				sbPreDataQuery.Append(" SET NOCOUNT ON ");
				// #tempActions maps each numeric action id to its display text, with {0} and {1}
				// placeholders that the Action column fills in. Because it is a session temp
				// table, it exists only while this batch's connection is open.
				sbPreDataQuery.Append("CREATE TABLE #tempActions ([Action] tinyint NOT NULL, ActionText nvarchar(128) NOT NULL) ");
				sbPreDataQuery.Append("ALTER TABLE #tempActions WITH NOCHECK ADD CONSTRAINT [PK_actionsTable] PRIMARY KEY CLUSTERED ([Action]) ");
				// One INSERT is emitted per ActionTypes value. The Action column is tinyint, so
				// each enum value must lie in 0 to 255, and the clustered primary key rejects a
				// repeated id.
				foreach (int actionTypeId in System.Enum.GetValues(typeof(ActionTypes))) {
					sbPreDataQuery.Append("INSERT INTO #tempActions ([Action], ActionText) VALUES (");
					sbPreDataQuery.Append(actionTypeId.ToString());
					sbPreDataQuery.Append(", '");
					// A null resource string becomes an empty text. Single quotes are doubled so
					// the text stays a valid T-SQL string literal; for example, it's becomes
					// it''s.
					sbPreDataQuery.Append((ArchiveCommonHelper.GetActionResourceString(actionTypeId) ?? string.Empty).Replace("'", "''"));
					sbPreDataQuery.Append("') ");
				}
				TraceOut("GenerateQueryFromDataSet", "preDataQuerySql = " + sbPreDataQuery.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

				// The temp table is dropped in the post part, so it runs after the main SELECT has
				// used the join.
				sbPostDataQuery.Append(" DROP TABLE #tempActions ");
				TraceOut("GenerateQueryFromDataSet", "postDataQuerySql = " + sbPostDataQuery.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

				//main data query
				if (!isCountQueryType) {
					// Columns are emitted in the row order of the include-in-results table, so
					// that order becomes the result's column order.
					for (int nIndex = 0; nIndex <= dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows.Count - 1; nIndex++) {
						//get field name
						string sFieldName = dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows[nIndex]["FieldName"].ToString();
						switch (sFieldName) {
							case CStringConstants.SFieldNameAssetId:
								// The asset path is looked up through AssetPathId in a correlated
								// subquery. TOP 1 keeps the result to a single value even if
								// several path rows share an id.
								sbMainDataQuery_DataFields.Append("'AssetId' = (select TOP 1 CONVERT(nvarchar(4000), arch_ActivityLogAssetPath.AssetPath) ");
                                sbMainDataQuery_DataFields.Append("from arch_ActivityLogAssetPath ");
                                sbMainDataQuery_DataFields.Append("where arch_ActivityLogAssetPath.AssetPathId = arch_ExpandedActivityLog.AssetPathId)");
								break;
							case CStringConstants.SFieldNameActivityDate:
								sbMainDataQuery_DataFields.Append("arch_ExpandedActivityLog.ActivityDate");
								break;
							// User is a reserved word in T-SQL, so the column is bracketed
							// wherever it appears.
							case "User":
								sbMainDataQuery_DataFields.Append("arch_ExpandedActivityLog.[User]");
								break;
							case CStringConstants.SFieldNameAction:
                                // The Action column fills the action text's placeholders from
                                // ActionComments. Without a pipe, the whole comment replaces
                                // "{0}". With a pipe, the text before it fills "{0}" and the text
                                // after it fills "{1}". Example: for ActionComments 'a|b',
                                // CHARINDEX gives 2, SUBSTRING(...,0,2) gives 'a', and
                                // SUBSTRING(...,3,len) gives 'b'.
                                sbMainDataQuery_DataFields.Append("'Action' = CASE ");
                                sbMainDataQuery_DataFields.Append("WHEN CHARINDEX('|', arch_ExpandedActivityLog.ActionComments, 0) = 0 ");
                                sbMainDataQuery_DataFields.Append("THEN REPLACE(ActionText, '\"{0}\"', arch_ExpandedActivityLog.ActionComments) ");
                                sbMainDataQuery_DataFields.Append("WHEN CHARINDEX('|', arch_ExpandedActivityLog.ActionComments, 0) > 0 ");
                                sbMainDataQuery_DataFields.Append("THEN REPLACE ( REPLACE ( ActionText, '\"{0}\"', SUBSTRING( arch_ExpandedActivityLog.ActionComments, 0, CHARINDEX('|', arch_ExpandedActivityLog.ActionComments))), '\"{1}\"', SUBSTRING( arch_ExpandedActivityLog.ActionComments, CHARINDEX('|', arch_ExpandedActivityLog.ActionComments)+1, len(arch_ExpandedActivityLog.ActionComments) ))  ");
                                // Both WHEN tests compare a CHARINDEX result that is NULL when
                                // ActionComments is NULL, so this branch covers that case. It
                                // strips both placeholders along with their leading space.
                                sbMainDataQuery_DataFields.Append("ELSE REPLACE(REPLACE(ActionText, ' \"{0}\"', '') , ' \"{1}\"', '') ");
                                sbMainDataQuery_DataFields.Append("END");
								break;
							case "UserComments":
								sbMainDataQuery_DataFields.Append("arch_ExpandedActivityLog.UserComments");
								break;
							case CStringConstants.SFieldNameLabel:
								sbMainDataQuery_DataFields.Append("arch_ExpandedActivityLog.Label");
								break;
							case CStringConstants.SFieldNameVersionNumber:
								sbMainDataQuery_DataFields.Append("arch_ExpandedActivityLog.VersionNumber");
								break;
							// An unknown field stops query generation entirely rather than being
							// skipped.
							default:
								string strErrorMessage = string.Format("Missing field = {0}.", dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows[nIndex]["FieldName"].ToString());
								TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
								throw new Exception(strErrorMessage);
						}
						//formats the string
						if (nIndex < dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows.Count - 1) {
							sbMainDataQuery_DataFields.Append(", ");
						} else {
							sbMainDataQuery_DataFields.Append(" ");
						}
					}
				}
                // The LEFT OUTER JOIN supplies ActionText for the Action column. It also keeps log
                // rows whose action id has no entry in #tempActions.
                sbMainDataQuery_DataSources.Append(" FROM arch_ExpandedActivityLog ");
                sbMainDataQuery_DataSources.Append("LEFT OUTER JOIN #tempActions ON arch_ExpandedActivityLog.[Action] = #tempActions.[Action] ");

				//append the data query filter criteria from ConditionsData; format the where clause
				if (dsQueryData.Tables["ConditionsData"].Rows.Count > 0) {
					sbMainDataQuery_WhereClause.Append("WHERE ");
				}
				for (int nIndex = 0; nIndex <= dsQueryData.Tables["ConditionsData"].Rows.Count - 1; nIndex++) {
					// Every condition row must have all six columns. The values are read as text
					// and passed through without checks here.
					string strBeginLogicOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["BeginLogicOperator"].ToString();
					string strFieldName = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["FieldName"].ToString();
					string strCompareOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["CompareOperator"].ToString();
					string strFieldValue = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["FieldValue"].ToString();
					string strEndLogicOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["EndLogicOperator"].ToString();
					// QuoteFieldValue must hold a value Convert.ToBoolean accepts. It decides,
					// inside ConcatProcessWhereClauseSegments, whether the value is quoted.
					bool bQuoteFieldValue = Convert.ToBoolean(dsQueryData.Tables["ConditionsData"].Rows[nIndex]["QuoteFieldValue"]);

					string strWCToAppend = string.Empty;

					// Each case maps the report field to its qualified view column and appends the
					// finished segment. For AssetId, this maps to the raw AssetId column rather
					// than the path subquery used in the select list.
					switch (strFieldName) {
						case CStringConstants.SFieldNameAssetId:
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", CStringConstants.SFieldNameAssetId);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameActivityDate:
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", CStringConstants.SFieldNameActivityDate);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case "User":
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", "User");
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameAction:
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", CStringConstants.SFieldNameAction);
							// Action filters are turned into list tests: "=" becomes IN ( and "!="
							// becomes NOT IN (. Other operators are passed on unchanged.
							if (strCompareOperator == "!=") {
								strCompareOperator = " NOT IN (";
							} else if (strCompareOperator == "=") {
								strCompareOperator = " IN (";
							}
							// The closing parenthesis is put in front of the end operator, so the
							// value passed in between ends up inside the list's parentheses.
							strEndLogicOperator = ")" + strEndLogicOperator;
							// Quoting is forced off here regardless of QuoteFieldValue, so the
							// value is inserted as written inside the parentheses.
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, false, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case "UserComments":
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", "UserComments");
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameLabel:
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", CStringConstants.SFieldNameLabel);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameVersionNumber:
							strFieldName = FieldToFullTableFieldName("ArchiveHistory", CStringConstants.SFieldNameVersionNumber);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						// A condition on an unknown field throws, so no partial WHERE clause is
						// returned.
						default:
							string strErrorMessage = string.Format("Missing field = {0}.", strFieldName);
							TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
							throw new Exception(strErrorMessage);
					}
				}

				// append the data query sort criteria from SortByData
				if (dsQueryData.Tables["SortByData"].Rows.Count > 0) {
					for (int nIndex = 0; nIndex <= dsQueryData.Tables["SortByData"].Rows.Count - 1; nIndex++) {
						string sFieldName = dsQueryData.Tables["SortByData"].Rows[nIndex]["FieldName"].ToString();
                        DataRow[] foundRows;
                        // Only sort fields that also appear in the include-in-results table are
                        // used, because 'AssetId' and 'Action' exist only as select-list aliases.
                        // Sort rows for fields that are not selected are skipped without error.
                        foundRows = dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Select("FieldName='" + sFieldName + "'");
                        if (foundRows.Length > 0)
                        {
                            // Add order by statement
                            if (sbMainDataQuery_SortQuery.Length == 0)
                            {
                                sbMainDataQuery_SortQuery.Append(" ORDER BY ");
                            }

                            switch (sFieldName)
                            {
                                case CStringConstants.SFieldNameAssetId:
                                    // These two sort by the computed column's alias, so the order
                                    // follows the path text and the filled-in action text, not the
                                    // raw ids.
                                    sbMainDataQuery_SortQuery.Append("'AssetId'");
                                    break;
                                case CStringConstants.SFieldNameActivityDate:
                                    sbMainDataQuery_SortQuery.Append("arch_ExpandedActivityLog.ActivityDate");
                                    break;
                                case "User":
                                    sbMainDataQuery_SortQuery.Append("arch_ExpandedActivityLog.[User]");
                                    break;
                                case CStringConstants.SFieldNameAction:
                                    sbMainDataQuery_SortQuery.Append("'Action'");
                                    break;
                                case "UserComments":
                                    sbMainDataQuery_SortQuery.Append("arch_ExpandedActivityLog.UserComments");
                                    break;
                                case CStringConstants.SFieldNameLabel:
                                    sbMainDataQuery_SortQuery.Append("arch_ExpandedActivityLog.Label");
                                    break;
                                case CStringConstants.SFieldNameVersionNumber:
                                    sbMainDataQuery_SortQuery.Append("arch_ExpandedActivityLog.VersionNumber");
                                    break;
                                default:
                                    string strErrorMessage = string.Format("Missing field = {0}.", dsQueryData.Tables["SortByData"].Rows[nIndex]["FieldName"].ToString());
                                    TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                                    throw new Exception(strErrorMessage);
                            }

                            // SortOrderOption is appended as given, so it must be a valid ORDER BY
                            // direction or empty.
                            sbMainDataQuery_SortQuery.Append(" " + dsQueryData.Tables["SortByData"].Rows[nIndex]["SortOrderOption"].ToString());
                            //formats the string
                            if (nIndex < dsQueryData.Tables["SortByData"].Rows.Count - 1)
                            {
                                sbMainDataQuery_SortQuery.Append(", ");
                            }
                            else
                            {
                                sbMainDataQuery_SortQuery.Append(" ");
                            }
                        }
					}

					// Strip trailing comma
					if (sbMainDataQuery_SortQuery.ToString().EndsWith(", ")) {
						int index = sbMainDataQuery_SortQuery.ToString().LastIndexOf(", ");
						sbMainDataQuery_SortQuery.Replace(", ", " ", index, 2);
					}

				}
                // The row query and the count query share the same FROM and WHERE text. Only the
                // row query gets the select list and the ORDER BY.
                if (!isCountQueryType)
                {
                    if (useRowCountLimit)
                    {
                        // SET ROWCOUNT limits the following SELECT to maxRowsReturned rows.
                        sbMainDataQuery.Append(" SET ROWCOUNT " + maxRowsReturned.ToString());
                    }

	                sbMainDataQuery.Append(" SELECT ");
	                sbMainDataQuery.Append(sbMainDataQuery_DataFields.ToString());
	                sbMainDataQuery.Append(sbMainDataQuery_DataSources.ToString());
	                sbMainDataQuery.Append(sbMainDataQuery_WhereClause.ToString());
	                sbMainDataQuery.Append(sbMainDataQuery_SortQuery.ToString());

                    if (useRowCountLimit)
                    {
                        // The limit is reset to 0, meaning no limit, right after the SELECT, so
                        // the statements in the post part run unrestricted.
                        sbMainDataQuery.Append(" SET ROWCOUNT 0");
                    }
                }
                else
                {
                    // The count query drops the column list and the ORDER BY, but keeps the join
                    // and the filters.
                    sbMainDataQuery.Append(" SELECT COUNT(*) ");
                    sbMainDataQuery.Append(sbMainDataQuery_DataSources.ToString());
                    sbMainDataQuery.Append(sbMainDataQuery_WhereClause.ToString());
                }
				// NOCOUNT is turned back off after the temp table is dropped.
				sbPostDataQuery.Append(" SET NOCOUNT OFF ");

			} else if (dataSourceName == CStringConstants.SDataSourceArchiveCheckOutStatus) {

				// The in-use status source needs no lookup table, so its pre part only suppresses
				// row counts.
				sbPreDataQuery.Append(" SET NOCOUNT ON ");

				if (isCountQueryType == false) {
					// add the data query fields (columns) from IncludeInResults
					for (int nIndex = 0; nIndex <= dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows.Count - 1; nIndex++) {
						// Each report field is exposed under its report name as an alias over the
						// differently named view column, for example CheckOutDate over InUseDate.
						switch (dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows[nIndex]["FieldName"].ToString()) {
							case CStringConstants.SFieldNameAssetId:
								sbMainDataQuery_DataFields.Append("'AssetId'=arch_ExpandedInUseStatus.AssetId");
								break;
							case CStringConstants.SFieldNameCheckOutDate:
								sbMainDataQuery_DataFields.Append("'CheckOutDate'=arch_ExpandedInUseStatus.InUseDate");
								break;
							case CStringConstants.SFieldNameUserName:
								sbMainDataQuery_DataFields.Append("'UserName'=arch_ExpandedInUseStatus.InUseUser");
								break;
							case CStringConstants.SFieldNameComputerLocation:
								sbMainDataQuery_DataFields.Append("'ComputerLocation'=arch_ExpandedInUseStatus.InUseUncPath");
								break;
							case "UserComments":
								sbMainDataQuery_DataFields.Append("arch_ExpandedInUseStatus.UserComments");
								break;
							default:
								string strErrorMessage = string.Format("Missing field = {0}.", dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows[nIndex]["FieldName"].ToString());
								TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
								throw new Exception(strErrorMessage);
						}
						//formats the string
						if (nIndex < dsQueryData.Tables[CStringConstants.STableNameIncludeInResults].Rows.Count - 1) {
							sbMainDataQuery_DataFields.Append(", ");
						} else {
							sbMainDataQuery_DataFields.Append(" ");
						}
					}
				}

                // This source reads a single view with no joins.
                sbMainDataQuery_DataSources.Append(" FROM arch_ExpandedInUseStatus ");

				//append the data query filter criteria from ConditionsData; format the where clause
				if (dsQueryData.Tables["ConditionsData"].Rows.Count > 0) {
					// Unlike the history branch, WHERE here has a leading space, because FROM's
					// text already ends in a space.
					sbMainDataQuery_WhereClause.Append(" WHERE ");
				}
				for (int nIndex = 0; nIndex <= dsQueryData.Tables["ConditionsData"].Rows.Count - 1; nIndex++) {
					string strBeginLogicOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["BeginLogicOperator"].ToString();
					string strFieldName = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["FieldName"].ToString();
					string strCompareOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["CompareOperator"].ToString();
					string strFieldValue = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["FieldValue"].ToString();
					string strEndLogicOperator = dsQueryData.Tables["ConditionsData"].Rows[nIndex]["EndLogicOperator"].ToString();
					bool bQuoteFieldValue = Convert.ToBoolean(dsQueryData.Tables["ConditionsData"].Rows[nIndex]["QuoteFieldValue"]);

					string strWCToAppend = string.Empty;

					switch (strFieldName) {
						case CStringConstants.SFieldNameAssetId:
							// The AssetId filter is resolved through the "FileName" key, which
							// FieldToFullTableFieldName maps to arch_ExpandedInUseStatus.AssetId.
							strFieldName = FieldToFullTableFieldName("ArchiveCheckOutStatus", "FileName");
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameCheckOutDate:
							strFieldName = FieldToFullTableFieldName("ArchiveCheckOutStatus", CStringConstants.SFieldNameCheckOutDate);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameUserName:
							strFieldName = FieldToFullTableFieldName("ArchiveCheckOutStatus", CStringConstants.SFieldNameUserName);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case CStringConstants.SFieldNameComputerLocation:
							strFieldName = FieldToFullTableFieldName("ArchiveCheckOutStatus", CStringConstants.SFieldNameComputerLocation);
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						case "UserComments":
							strFieldName = FieldToFullTableFieldName("ArchiveCheckOutStatus", "UserComments");
							strWCToAppend = ConcatProcessWhereClauseSegments(strBeginLogicOperator, strFieldName, strCompareOperator, strFieldValue, strEndLogicOperator, bQuoteFieldValue, utcOffsetMinutes);
							sbMainDataQuery_WhereClause.Append(strWCToAppend);
							break;
						default:
							string strErrorMessage = string.Format("Missing field = {0}.", strFieldName);
							TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
							throw new Exception(strErrorMessage);
					}
				}
				// append the data query sort criteria from SortByData
				if (dsQueryData.Tables["SortByData"].Rows.Count > 0) {
					if (sbMainDataQuery_SortQuery.Length == 0) {
						sbMainDataQuery_SortQuery.Append(" ORDER BY ");
					}
					for (int nIndex = 0; nIndex <= dsQueryData.Tables["SortByData"].Rows.Count - 1; nIndex++) {
						switch (dsQueryData.Tables["SortByData"].Rows[nIndex]["FieldName"].ToString()) {
							// AssetId sorting here is keyed by "FileName", the same key the
							// condition mapping uses.
							case "FileName":
								sbMainDataQuery_SortQuery.Append("arch_ExpandedInUseStatus.AssetId");
								break;
							case CStringConstants.SFieldNameCheckOutDate:
								sbMainDataQuery_SortQuery.Append("arch_ExpandedInUseStatus.InUseDate");
								break;
							case CStringConstants.SFieldNameUserName:
								sbMainDataQuery_SortQuery.Append("arch_ExpandedInUseStatus.InUseUser");
								break;
							case CStringConstants.SFieldNameComputerLocation:
								sbMainDataQuery_SortQuery.Append("arch_ExpandedInUseStatus.InUseUncPath");
								break;
							case "UserComments":
								sbMainDataQuery_SortQuery.Append("arch_ExpandedInUseStatus.UserComments");
								break;
							default:
								string strErrorMessage = string.Format("Missing field = {0}.", dsQueryData.Tables["SortByData"].Rows[nIndex]["FieldName"].ToString());
								TraceOut("GenerateQueryFromDataSet", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
								throw new Exception(strErrorMessage);
						}
						sbMainDataQuery_SortQuery.Append(" " + dsQueryData.Tables["SortByData"].Rows[nIndex]["SortOrderOption"].ToString());
						//formats the string
						if (nIndex < dsQueryData.Tables["SortByData"].Rows.Count - 1) {
							sbMainDataQuery_SortQuery.Append(", ");
						} else {
							sbMainDataQuery_SortQuery.Append(" ");
						}
					}
				}
				// The assembly matches the history branch: the rowcount limit wraps only the row
				// SELECT, and the count query skips the ORDER BY.
				if (!isCountQueryType) {
					if (useRowCountLimit) {
						sbMainDataQuery.Append(" SET ROWCOUNT " + maxRowsReturned.ToString());
					}

					sbMainDataQuery.Append(" SELECT ");
					sbMainDataQuery.Append(sbMainDataQuery_DataFields.ToString());
					sbMainDataQuery.Append(sbMainDataQuery_DataSources.ToString());
					sbMainDataQuery.Append(sbMainDataQuery_WhereClause.ToString());
					sbMainDataQuery.Append(sbMainDataQuery_SortQuery.ToString());

					if (useRowCountLimit) {
						sbMainDataQuery.Append(" SET ROWCOUNT 0");
					}
				} else {
					sbMainDataQuery.Append(" SELECT COUNT(*) ");
					sbMainDataQuery.Append(sbMainDataQuery_DataSources.ToString());
					sbMainDataQuery.Append(sbMainDataQuery_WhereClause.ToString());
				}
				// There is no temp table to drop here, so the post part only restores row-count
				// messages.
				sbPostDataQuery.Append(" SET NOCOUNT OFF ");
			}
			TraceOut("GenerateQueryFromDataSet", "mainQuery = " + sbMainDataQuery.ToString(), TraceConstants.VERBOSITY_INFO_MEDIUM);

			TraceOut("GenerateQueryFromDataSet", sbPreDataQuery.ToString() + sbMainDataQuery.ToString() + sbPostDataQuery.ToString(), TraceConstants.VERBOSITY_INFO_LOW);

            // Pre, main and post are returned as one string, so the temp table's creation, use and
            // removal run in the same batch.
            return sbPreDataQuery.ToString() + sbMainDataQuery.ToString() + sbPostDataQuery.ToString();
		}

		/// <summary>
		/// Maps a report field to its qualified column in the view for the given source, and throws
		/// on an unknown field. If dataSourceName matches neither source, no switch runs and
		/// string.Empty is returned.
		/// </summary>
		private string FieldToFullTableFieldName(string dataSourceName, string fieldName)
		{
			string strInternalFieldName = string.Empty;

			// The two source checks are independent ifs, and each one sets strInternalFieldName
			// only for its own source's field names.
			if (dataSourceName == CStringConstants.SDataSourceArchiveHistory) {
				switch (fieldName) {
					case CStringConstants.SFieldNameAssetId:
                        strInternalFieldName = "arch_ExpandedActivityLog.AssetId";
						break;
					case CStringConstants.SFieldNameActivityDate:
						strInternalFieldName = "arch_ExpandedActivityLog.ActivityDate";
						break;
					case "User":
						// The bracketed forms of User and Action match the select-list text, so
						// filters and columns refer to the same view column.
						strInternalFieldName = "arch_ExpandedActivityLog.[User]";
						break;
					case CStringConstants.SFieldNameAction:
						strInternalFieldName = "arch_ExpandedActivityLog.[Action]";
						break;
					case "UserComments":
						strInternalFieldName = "arch_ExpandedActivityLog.UserComments";
						break;
					case CStringConstants.SFieldNameLabel:
						strInternalFieldName = "arch_ExpandedActivityLog.Label";
						break;
					case CStringConstants.SFieldNameVersionNumber:
						strInternalFieldName = "arch_ExpandedActivityLog.VersionNumber";
						break;
					default:
						string strErrorMessage = string.Format("Missing field = {0}.", fieldName);
						TraceOut("FieldToFileTableFieldName", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
						throw new Exception(strErrorMessage);
				}
			}

            // In-use status fields are keyed by report names, and the asset column is keyed by
            // "FileName" rather than by the AssetId constant.
            if (dataSourceName == CStringConstants.SDataSourceArchiveCheckOutStatus) {
                switch (fieldName) {
                    case "FileName":
                        strInternalFieldName = "arch_ExpandedInUseStatus.AssetId";
                        break;
                    case CStringConstants.SFieldNameCheckOutDate:
                        strInternalFieldName = "arch_ExpandedInUseStatus.InUseDate";
                        break;
                    case CStringConstants.SFieldNameUserName:
                        strInternalFieldName = "arch_ExpandedInUseStatus.InUseUser";
                        break;
                    case CStringConstants.SFieldNameComputerLocation:
                        strInternalFieldName = "arch_ExpandedInUseStatus.InUseUncPath";
                        break;
                    case "UserComments":
                        strInternalFieldName = "arch_ExpandedInUseStatus.UserComments";
                        break;
                    default:
                        string strErrorMessage = string.Format("Missing field = {0}.", fieldName);
                        TraceOut("FieldToFileTableFieldName", strErrorMessage, TraceConstants.VERBOSITY_ERROR_HIGH);
                        throw new Exception(strErrorMessage);
                }
            }

			// The string is returned unchanged to the caller, which puts it into the WHERE
			// segment.
			return strInternalFieldName;
		}
#endregion
	}
}
