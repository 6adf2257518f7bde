/*
 * Runs searches through ArchService in two ways. Hand-written SQL goes through
 * ExecuteCustomSearchQuery. Other queries are built by GenerateQueryFromDataSet from a DataSet
 * description that the Query helper assembles. The tests create activity first (adds, a rename and
 * a check-out), then check the result's columns, order, row limit, count mode, relative and
 * date-only date conditions, and time zone offset. Each test undoes the check-out it made.
 */
using System;
using System.Data;
using System.Linq;
using TorvaZa.FTAssetCentre.ArchiveCommon;
using TorvaZa.FTAssetCentre.ArchiveService;
using Xunit;

namespace ArchiveService.Tests
{
    // Search. Queries generated for SQL Server and custom queries run on the stand-in.
    public class SearchTests
    {
        private readonly ArchService _service = new ArchService();

        // The query description GenerateQueryFromDataSet reads. A condition: begin operator, field,
        // compare operator, value, end operator, quote value. A sort: field, order.
        private static DataSet Query(string[] fields, object[][] conditions, string[][] sorts)
        {
            // Rows are added by position, so condition and sort arrays must follow the column
            // order added here; the sixth element of a condition fills the bool QuoteFieldValue.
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

            // Selects the log rows for this asset only, joined to their paths. Ordering by Action
            // as well keeps the order fixed when both entries share an ActivityDate.
            DataTable history = _service.ExecuteCustomSearchQuery(
                "SELECT l.Action, l.User, p.AssetPath, l.VersionNumber FROM arch_ExpandedActivityLog l " +
                "JOIN arch_ActivityLogAssetPath p ON p.AssetPathId = l.AssetPathId " +
                "WHERE l.AssetId = '" + fileId + "' ORDER BY l.ActivityDate, l.Action");
            // There are exactly two entries, the add and then the check-out.
            Assert.Equal(new[] { (int)ActionTypes.Add, (int)ActionTypes.CheckOut },
                history.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["Action"])));
            // Every logged path ends in the file's name.
            Assert.All(history.Rows.Cast<DataRow>(), r => Assert.EndsWith("/" + name, (string)r["AssetPath"]));

            DataTable inUse = _service.ExecuteCustomSearchQuery(
                "SELECT InUseUser, InUseUncPath, UserComments FROM arch_ExpandedInUseStatus WHERE AssetId = '" + fileId + "'");
            // The in-use row carries the user, location and comment given to the check-out.
            Assert.Equal(new object[] { TestArchive.User, @"\\pc1\work", "editing" }, inUse.Rows[0].ItemArray);
            _service.UndoCheckOut("/" + name, fileId.ToString(), null, TestArchive.User);

            // Invalid SQL surfaces as a plain Exception whose message is the SearchQueryInvalid
            // resource text.
            Exception error = Assert.Throws<Exception>(() => _service.ExecuteCustomSearchQuery("SELECT FROM nowhere"));
            Assert.Equal(TestArchive.Resource("SearchQueryInvalid"), error.Message);
        }

        [Fact]
        public void GeneratedQueriesRunAsOnSqlServer()
        {
            // A unique user makes the User condition match only this test's activity.
            string user = TestArchive.Unique("searcher");
            string first = TestArchive.Unique("first") + ".txt", second = TestArchive.Unique("second") + ".txt";
            Guid firstVersion, secondVersion;
            Guid firstId = TestArchive.AddFile(_service, TestArchive.Root, first, TestArchive.Content("one"), out firstVersion, user);
            Guid secondId = TestArchive.AddFile(_service, TestArchive.Root, second, TestArchive.Content("two"), out secondVersion, user);
            // Waits over a second so the rename and check-out log a strictly later ActivityDate
            // than the two adds, which the row 1 and row 2 comparison below needs.
            System.Threading.Thread.Sleep(1100);
            Guid typeId;
            string oldName;
            bool checkedOut, exists;
            DateTime date;
            _service.Rename(firstId.ToString(), "", "renamed-" + first, user, "new name", out typeId, out oldName, out checkedOut, out exists);
            _service.ReadChunkCompleteCheckOut("/" + second, secondId.ToString(), secondVersion.ToString(), "editing", user,
                @"\\pc1\work", out checkedOut, out date);

            // Asks for four fields, for rows whose User matches the test user and whose
            // ActivityDate passes the "$NOW$" value, sorted newest first and then by Action.
            DataSet history = Query(
                new[] { CStringConstants.SFieldNameAssetId, CStringConstants.SFieldNameActivityDate, "User", CStringConstants.SFieldNameAction },
                new[]
                {
                    new object[] { "", "User", "LIKE", user, "", true },
                    new object[] { "AND", CStringConstants.SFieldNameActivityDate, ">=", "$NOW$1.0", "", false },
                },
                new[] { new[] { CStringConstants.SFieldNameActivityDate, "DESC" }, new[] { CStringConstants.SFieldNameAction, "ASC" } });
            // Not in count mode, with 3 as the row limit and an offset of 0; the columns come back
            // under the field names, in order.
            DataTable rows = _service.ExecuteCustomSearchQuery(
                _service.GenerateQueryFromDataSet(history, false, CStringConstants.SDataSourceArchiveHistory, true, 3, 0));
            Assert.Equal(new[] { "AssetId", "ActivityDate", "User", "Action" }, rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The newest two rows are the check-out and the rename; AssetId holds the path, and
            // Action holds text describing the change.
            Assert.Equal(new[]
            {
                new object[] { "/" + second, "Checked out" },
                new object[] { "/renamed-" + first, "Renamed from " + first + " to renamed-" + first },
            }, rows.Rows.Cast<DataRow>().Take(2).Select(r => new[] { r["AssetId"], r["Action"] }));
            // The limit cuts the four log entries to three, and the third row is an add, older
            // than the rename.
            Assert.Equal(3, rows.Rows.Count);
            Assert.True((DateTime)rows.Rows[1]["ActivityDate"] > (DateTime)rows.Rows[2]["ActivityDate"]);
            // Count mode ignores the limit and returns all four entries: two adds, the rename and
            // the check-out.
            Assert.Equal(4L, Convert.ToInt64(_service.ExecuteCustomSearchQuery(
                _service.GenerateQueryFromDataSet(history, true, CStringConstants.SDataSourceArchiveHistory, true, 3, 0)).Rows[0][0]));
            // With "<" instead, no entry matches the same value.
            history.Tables["ConditionsData"].Rows[1]["CompareOperator"] = "<";
            Assert.Empty(_service.ExecuteCustomSearchQuery(
                _service.GenerateQueryFromDataSet(history, false, CStringConstants.SDataSourceArchiveHistory, true, 3, 0)).Rows);
            // A date-only "today" is the caller's day, which this offset puts on another date than UTC's.
            double offset = DateTime.UtcNow.Hour < 12 ? -12 * 60 : 14 * 60;
            // For example, at 03:00 UTC the offset of -720 minutes puts the caller at 15:00 on the
            // previous date, and at 13:00 UTC +840 minutes puts the caller at 03:00 on the next
            // date. The "=" date-only condition must still match all four entries of the caller's
            // day.
            history.Tables["ConditionsData"].Rows[1]["CompareOperator"] = "=";
            history.Tables["ConditionsData"].Rows[1]["FieldValue"] = "$NOW$0.0*!";
            Assert.Equal(4L, Convert.ToInt64(_service.ExecuteCustomSearchQuery(
                _service.GenerateQueryFromDataSet(history, true, CStringConstants.SDataSourceArchiveHistory, true, 3, offset)).Rows[0][0]));

            // The check-out status query matches the user name with the "LIKE%" operator and
            // requires a check-out date from a given date onward, written between "$^" marks.
            DataSet checkOuts = Query(
                new[] { CStringConstants.SFieldNameAssetId, CStringConstants.SFieldNameUserName, CStringConstants.SFieldNameComputerLocation },
                new[]
                {
                    new object[] { "", CStringConstants.SFieldNameUserName, "LIKE%", user, "", true },
                    new object[] { "AND", CStringConstants.SFieldNameCheckOutDate, ">=", "$^" + DateTime.UtcNow.AddMinutes(60).ToString("yyyy-MM-dd") + "$^", "", false },
                },
                new[] { new[] { CStringConstants.SFieldNameAssetId, "ASC" } });
            // That date is UTC plus 60 minutes, which matches the offset of 60 passed here. Only
            // the second file is checked out, so a single row comes back, with its id, user and
            // location.
            DataTable inUse = _service.ExecuteCustomSearchQuery(
                _service.GenerateQueryFromDataSet(checkOuts, false, CStringConstants.SDataSourceArchiveCheckOutStatus, false, 0, 60));
            Assert.Equal(new object[] { secondId, user, @"\\pc1\work" }, inUse.Rows.Cast<DataRow>().Single().ItemArray);
            // Releases the check-out made earlier in this test.
            _service.UndoCheckOut("/" + second, secondId.ToString(), null, user);

            // Sorting by a field the check-out source does not have makes generation throw, and
            // the message names the field.
            checkOuts.Tables["SortByData"].Rows[0]["FieldName"] = "Label";
            Exception error = Assert.Throws<Exception>(() =>
                _service.GenerateQueryFromDataSet(checkOuts, false, CStringConstants.SDataSourceArchiveCheckOutStatus, false, 0, 60));
            Assert.Equal("Missing field = Label.", error.Message);
        }
    }
}
