/*
 * Exercises the generated stored procedures and the generic data access over them; every test
 * first calls TestDatabase.Create, then either has SqlManagement.CreateStoredProcedures write
 * procedures for a table or drives SqlStoredProcedureDataAccess<T> with an entity type. The first
 * test reads each procedure's declared parameters back through SqlCommandBuilder.DeriveParameters.
 * The others round-trip rows through Insert, Get, Update, List and Delete and check keys, values
 * and filters. The nested classes are entity types named after the tables they read, one of them
 * lacking the key property.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MARSHealthCheck.DataAccess;
using MARSHealthCheck.Entity;
using Xunit;

namespace MARSHealthCheck.Tests
{
    public class DataAccessTests
    {
        [Fact]
        public void CreateStoredProceduresWritesTheFiveProceduresFromTheColumnsReplacingOlderOnes()
        {
            TestDatabase.Create();
            new SqlManagement { ConnectionString = TestDatabase.ConnectionString }.CreateStoredProcedures("HealthCheck", "ServerStatus", "Config");

            // Each value lists the input parameters in order: the key alone for the by-id get and
            // the delete, the other columns for the list and the insert, and all columns, key
            // first, for the update.
            var expected = new Dictionary<string, string>
            {
                ["Config.GetServerStatusById_v1"] = "@ServerId",
                ["Config.GetServerStatus_v1"] = "@ServerName @IsActive",
                ["Config.DeleteServerStatus_v1"] = "@ServerId",
                ["Config.InsertServerStatus_v1"] = "@ServerName @IsActive",
                ["Config.UpdateServerStatus_v1"] = "@ServerId @ServerName @IsActive",
            };
            using (SqlConnection conn = new SqlConnection(TestDatabase.ConnectionString))
            {
                conn.Open();
                foreach (KeyValuePair<string, string> procedure in expected)
                {
                    SqlCommand cmd = new SqlCommand(procedure.Key, conn) { CommandType = CommandType.StoredProcedure };
                    SqlCommandBuilder.DeriveParameters(cmd);
                    // Filtering on Input drops the @RETURN_VALUE entry that DeriveParameters puts
                    // first, so only the declared parameters are joined.
                    Assert.Equal(procedure.Value, string.Join(" ", cmd.Parameters.Where(p => p.Direction == ParameterDirection.Input).Select(p => p.ParameterName)));
                }
            }
        }

        [Fact]
        public void DataAccessInsertsGetsUpdatesListsAndDeletesThroughTheProcedures()
        {
            TestDatabase.Create();
            var access = new SqlStoredProcedureDataAccess<ServerStatus>();

            ServerStatus web01 = access.Insert(new ServerStatus { ServerName = "web01", IsActive = true });
            ServerStatus web02 = access.Insert(new ServerStatus { ServerName = "web02", IsActive = false });
            // Insert hands back the row with its generated key, and the test expects the first two
            // inserts to get ids 1 and 2.
            Assert.Equal(new[] { 1, 2 }, new[] { web01.ServerId, web02.ServerId });

            // The second argument names the properties to write, and ServerId picks the row that
            // changes, as the Get below confirms.
            access.Update(new ServerStatus { ServerId = web02.ServerId, ServerName = "web02b", IsActive = true }, new[] { "ServerName", "IsActive" });
            ServerStatus stored = access.Get(web02.ServerId);
            Assert.Equal(("web02b", true), (stored.ServerName, stored.IsActive));

            access.Delete(web01.ServerId);
            // Get of a deleted id gives null rather than throwing, and List(null) applies no
            // filter, so only web02 is left.
            Assert.Null(access.Get(web01.ServerId));
            Assert.Equal(new[] { web02.ServerId }, access.List(null).Select(s => s.ServerId));

            // This type has no ServerId property, yet Insert and Get by id still work on the same
            // table, reading back the web02b row written through the other type.
            var withoutKey = new SqlStoredProcedureDataAccess<WithoutKey.ServerStatus>();
            Assert.Equal("web03", withoutKey.Insert(new WithoutKey.ServerStatus { ServerName = "web03" }).ServerName);
            Assert.Equal("web02b", withoutKey.Get(web02.ServerId).ServerName);
        }

        [Fact]
        public void CreateStoredProceduresServesTablesWithTheKeyLastAMaxLengthOrNoKey()
        {
            TestDatabase.Create();
            using (SqlConnection conn = new SqlConnection(TestDatabase.ConnectionString))
            {
                conn.Open();
                // Here the key column comes after a varchar(max) column, and ServerTag has no key
                // at all, so the generator runs on column layouts that ServerStatus lacks.
                new SqlCommand("CREATE TABLE [Config].[ServerNote] (Note varchar(max), NoteId int IDENTITY(1,1) PRIMARY KEY)", conn).ExecuteNonQuery();
                new SqlCommand("CREATE TABLE [Config].[ServerTag] (Tag varchar(20))", conn).ExecuteNonQuery();
            }

            var management = new SqlManagement { ConnectionString = TestDatabase.ConnectionString };
            management.CreateStoredProcedures("HealthCheck", "ServerNote", "Config");
            management.CreateStoredProcedures("HealthCheck", "ServerTag", "Config");

            var notes = new SqlStoredProcedureDataAccess<ServerNote>();
            ServerNote note = notes.Insert(new ServerNote { Note = "disk" });
            notes.Update(new ServerNote { NoteId = note.NoteId, Note = "disk full" }, new[] { "Note" });
            Assert.Equal("disk full", notes.List(new Dictionary<string, object> { ["Note"] = "disk full" }).Single().Note);
            // No rows were inserted into ServerTag, so its list is empty; the call shows that the
            // list procedure generated for a keyless table runs.
            Assert.Empty(new SqlStoredProcedureDataAccess<ServerTag>().List(null));
        }

        [Fact]
        public void ListFiltersOnTheColumnsThatHaveAValue()
        {
            TestDatabase.Create();
            var access = new SqlStoredProcedureDataAccess<ServerStatus>();
            access.Insert(new ServerStatus { ServerName = "web01", IsActive = true });
            access.Insert(new ServerStatus { ServerName = "web02", IsActive = false });

            Assert.Equal(new[] { "web01", "web02" }, access.List(new Dictionary<string, object>()).Select(s => s.ServerName));
            // A null value and a name that is not a column are both dropped from the filter, so
            // both rows come back, just as with an empty dictionary.
            Assert.Equal(new[] { "web01", "web02" }, access.List(new Dictionary<string, object> { ["ServerName"] = null, ["NotAColumn"] = "web01" }).Select(s => s.ServerName));
            Assert.Equal(new[] { "web02" }, access.List(new Dictionary<string, object> { ["ServerName"] = "web02" }).Select(s => s.ServerName));
            Assert.Equal(new[] { "web01" }, access.List(new Dictionary<string, object> { ["IsActive"] = true }).Select(s => s.ServerName));
            // Filters combine: web01 is active, so asking for web01 and inactive matches no row.
            Assert.Empty(access.List(new Dictionary<string, object> { ["ServerName"] = "web01", ["IsActive"] = false }));
        }

        public class ServerNote
        {
            public string Note { get; set; }

            public int NoteId { get; set; }
        }

        public class ServerTag
        {
            public string Tag { get; set; }
        }

        public static class WithoutKey
        {
            public class ServerStatus
            {
                public string ServerName { get; set; }

                public bool IsActive { get; set; }
            }
        }
    }
}
