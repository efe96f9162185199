using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MARSHealthCheck.DataAccess;
using MarsFramework.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MARSHealthCheck.Tests
{
    /// <summary>
    /// The database that the config file's CommerceFulfillment entry names, made anew for each test.
    /// </summary>
    internal static class TestDatabase
    {
        public static string ConnectionString
        {
            get { return AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString)); }
        }

        /// <summary>
        /// Makes a fresh database from the schema file, and with <paramref name="withProcedures"/> writes ServerStatus's procedures.
        /// </summary>
        public static void Create(bool withProcedures)
        {
            File.Delete((string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"]);
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "ServerStatus.sql"));
                foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
                {
                    using (SqlCommand cmd = new SqlCommand(batch, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            if (withProcedures)
            {
                new SqlManagement { ConnectionString = ConnectionString }.CreateStoredProcedures("HealthCheck", "ServerStatus", "Config");
            }
        }
    }
}
