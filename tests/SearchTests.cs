using System;
using System.Data;
using System.Linq;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using Xunit;

namespace ArchiveService.Tests
{
    // Job 23: search. The generated text is T-SQL for SQL Server, checked as text; custom queries
    // run on the stand-in against the search views.
    public class SearchTests
    {
        private readonly ArchService _service = new ArchService();

        // The query description GenerateQueryFromDataSet reads. A condition: begin operator, field,
        // compare operator, value, end operator, quote value. A sort: field, order.
        private static DataSet Query(string[] fields, object[][] conditions, string[][] sorts)
        {
            DataSet query = new DataSet();
            DataTable include = query.Tables.Add(CStringConstants.STableNameIncludeInResults);
            include.Columns.Add("FieldName");
            foreach (string field in fields)
            {
                include.Rows.Add(field);
            }
            DataTable where = query.Tables.Add("ConditionsData");
            foreach (string column in new[] { "BeginLogicOperator", "FieldName", "CompareOperator", "FieldValue", "EndLogicOperator" })
            {
                where.Columns.Add(column);
            }
            where.Columns.Add("QuoteFieldValue", typeof(bool));
            foreach (object[] condition in conditions)
            {
                where.Rows.Add(condition);
            }
            DataTable sort = query.Tables.Add("SortByData");
            sort.Columns.Add("FieldName");
            sort.Columns.Add("SortOrderOption");
            foreach (string[] order in sorts)
            {
                sort.Rows.Add(order);
            }
            return query;
        }

        [Fact]
        public void CustomQueryReturnsLoggedAndCheckedOutRows()
        {
            string name = TestArchive.Unique("search") + ".txt";
            Guid versionId;
            Guid fileId = TestArchive.AddFile(_service, TestArchive.Root, name, TestArchive.Content("searched"), out versionId);
            bool wasCheckedOut;
            DateTime date;
            _service.ReadChunkCompleteCheckOut("/" + name, fileId.ToString(), versionId.ToString(), "editing", TestArchive.User,
                @"\\pc1\work", out wasCheckedOut, out date);

            DataTable history = _service.ExecuteCustomSearchQuery(
                "SELECT l.Action, l.User, p.AssetPath, l.VersionNumber FROM arch_ExpandedActivityLog l " +
                "JOIN arch_ActivityLogAssetPath p ON p.AssetPathId = l.AssetPathId " +
                "WHERE l.AssetId = '" + fileId + "' ORDER BY l.ActivityDate, l.Action");
            Assert.Equal(new[] { (int)ActionTypes.Add, (int)ActionTypes.CheckOut },
                history.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["Action"])));
            Assert.All(history.Rows.Cast<DataRow>(), r => Assert.EndsWith("/" + name, (string)r["AssetPath"]));

            DataTable inUse = _service.ExecuteCustomSearchQuery(
                "SELECT InUseUser, InUseUncPath, UserComments FROM arch_ExpandedInUseStatus WHERE AssetId = '" + fileId + "'");
            Assert.Equal(new object[] { TestArchive.User, @"\\pc1\work", "editing" }, inUse.Rows[0].ItemArray);
            _service.UndoCheckOut("/" + name, fileId.ToString(), null, TestArchive.User);

            Exception error = Assert.Throws<Exception>(() => _service.ExecuteCustomSearchQuery("SELECT FROM nowhere"));
            Assert.Equal(TestArchive.Resource("SearchQueryInvalid"), error.Message);
        }

        [Fact]
        public void HistoryQueryText()
        {
            DataSet query = Query(
                new[] { CStringConstants.SFieldNameAssetId, CStringConstants.SFieldNameActivityDate, "User", CStringConstants.SFieldNameAction },
                new[]
                {
                    new object[] { "", "User", "LIKE", "te_st", "", true },
                    new object[] { "AND", CStringConstants.SFieldNameActivityDate, ">=", "$NOW$1.0", "", false },
                },
                new[] { new[] { CStringConstants.SFieldNameActivityDate, "DESC" }, new[] { CStringConstants.SFieldNameLabel, "ASC" } });
            string since = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:00:00");

            string text = _service.GenerateQueryFromDataSet(query, false, CStringConstants.SDataSourceArchiveHistory, true, 100, 0);
            Assert.StartsWith(" SET NOCOUNT ON CREATE TABLE #tempActions ([Action] tinyint NOT NULL, ActionText nvarchar(128) NOT NULL) ", text);
            Assert.Contains("INSERT INTO #tempActions ([Action], ActionText) VALUES (0, '", text);
            Assert.Contains(" SET ROWCOUNT 100 SELECT 'AssetId' = (select TOP 1 CONVERT(nvarchar(4000), arch_ActivityLogAssetPath.AssetPath) ", text);
            Assert.Contains("arch_ExpandedActivityLog.ActivityDate, arch_ExpandedActivityLog.[User], 'Action' = CASE ", text);
            Assert.Contains(" FROM arch_ExpandedActivityLog LEFT OUTER JOIN #tempActions ON arch_ExpandedActivityLog.[Action] = #tempActions.[Action] WHERE  arch_ExpandedActivityLog.[User] LIKE UPPER('%te~_st%') ESCAPE '~' AND CAST( (CONVERT(nvarchar,arch_ExpandedActivityLog.ActivityDate,112)", text);
            Assert.Contains(" >= CAST( (CONVERT(nvarchar, CAST('" + since + "' AS DATETIME), 112)", text);
            Assert.EndsWith(" ORDER BY arch_ExpandedActivityLog.ActivityDate DESC  SET ROWCOUNT 0 DROP TABLE #tempActions  SET NOCOUNT OFF ", text);

            string count = _service.GenerateQueryFromDataSet(query, true, CStringConstants.SDataSourceArchiveHistory, true, 100, 0);
            Assert.Contains("')  SELECT COUNT(*)  FROM arch_ExpandedActivityLog LEFT OUTER JOIN #tempActions", count);
            Assert.DoesNotContain("ORDER BY", count);
        }

        [Fact]
        public void CheckOutQueryText()
        {
            DataSet query = Query(
                new[] { CStringConstants.SFieldNameAssetId, CStringConstants.SFieldNameUserName, CStringConstants.SFieldNameCheckOutDate },
                new[]
                {
                    new object[] { "", CStringConstants.SFieldNameUserName, "LIKE%", "tes", "", true },
                    new object[] { "AND", CStringConstants.SFieldNameCheckOutDate, "<=", "$^2024-01-31$^", "", false },
                    new object[] { "AND", CStringConstants.SFieldNameAssetId, "!=", "x", "", true },
                },
                new[] { new[] { CStringConstants.SFieldNameAssetId, "ASC" } });
            string where = " FROM arch_ExpandedInUseStatus  WHERE  arch_ExpandedInUseStatus.InUseUser LIKE UPPER('tes%') ESCAPE '~' " +
                "AND CAST(CONVERT(nvarchar,DATEADD(mi,60,arch_ExpandedInUseStatus.InUseDate),112) AS DATETIME) <= " +
                "CAST(CONVERT(char(8), '20240131', 112) AS DATETIME)  AND arch_ExpandedInUseStatus.AssetId != UPPER('x')  ";

            Assert.Equal(" SET NOCOUNT ON  SELECT 'AssetId'=arch_ExpandedInUseStatus.AssetId, 'UserName'=arch_ExpandedInUseStatus.InUseUser, " +
                "'CheckOutDate'=arch_ExpandedInUseStatus.InUseDate " + where + " ORDER BY arch_ExpandedInUseStatus.AssetId ASC  SET NOCOUNT OFF ",
                _service.GenerateQueryFromDataSet(query, false, CStringConstants.SDataSourceArchiveCheckOutStatus, false, 0, 60));
            Assert.Equal(" SET NOCOUNT ON  SELECT COUNT(*) " + where + " SET NOCOUNT OFF ",
                _service.GenerateQueryFromDataSet(query, true, CStringConstants.SDataSourceArchiveCheckOutStatus, false, 0, 60));

            query.Tables["SortByData"].Rows[0]["FieldName"] = "Label";
            Exception error = Assert.Throws<Exception>(() =>
                _service.GenerateQueryFromDataSet(query, false, CStringConstants.SDataSourceArchiveCheckOutStatus, false, 0, 60));
            Assert.Equal("Missing field = Label.", error.Message);
        }
    }
}
