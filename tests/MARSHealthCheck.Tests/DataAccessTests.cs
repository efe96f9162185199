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
            Assert.Equal(new[] { 1, 2 }, new[] { web01.ServerId, web02.ServerId });

            access.Update(new ServerStatus { ServerId = web02.ServerId, ServerName = "web02b", IsActive = true }, new[] { "ServerName", "IsActive" });
            ServerStatus stored = access.Get(web02.ServerId);
            Assert.Equal(("web02b", true), (stored.ServerName, stored.IsActive));

            access.Delete(web01.ServerId);
            Assert.Null(access.Get(web01.ServerId));
            Assert.Equal(new[] { web02.ServerId }, access.List(null).Select(s => s.ServerId));
        }

        [Fact]
        public void ListFiltersOnTheColumnsThatHaveAValue()
        {
            TestDatabase.Create();
            var access = new SqlStoredProcedureDataAccess<ServerStatus>();
            access.Insert(new ServerStatus { ServerName = "web01", IsActive = true });
            access.Insert(new ServerStatus { ServerName = "web02", IsActive = false });

            Assert.Equal(new[] { "web01", "web02" }, access.List(new Dictionary<string, object>()).Select(s => s.ServerName));
            Assert.Equal(new[] { "web01", "web02" }, access.List(new Dictionary<string, object> { ["ServerName"] = null, ["NotAColumn"] = "web01" }).Select(s => s.ServerName));
            Assert.Equal(new[] { "web02" }, access.List(new Dictionary<string, object> { ["ServerName"] = "web02" }).Select(s => s.ServerName));
            Assert.Equal(new[] { "web01" }, access.List(new Dictionary<string, object> { ["IsActive"] = true }).Select(s => s.ServerName));
            Assert.Empty(access.List(new Dictionary<string, object> { ["ServerName"] = "web01", ["IsActive"] = false }));
        }
    }
}
