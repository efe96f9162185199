using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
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
            // The config holds AES-encrypted bytes in Base64 and is decrypted on every read.
            get { return AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString)); }
        }

        public static void Delete()
        {
            // The database is the file named by Data Source, and File.Delete does not throw when
            // that file is absent.
            File.Delete((string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"]);
        }

        /// <summary>
        /// Makes a fresh database as the host's <c>setup</c> does: the schema file, then ServerStatus's procedures.
        /// </summary>
        public static void Create()
        {
            Delete();
            // An exit code of 0 is how setup reports success.
            Assert.Equal(0, HealthCheckHost.Program.Main(new[] { "setup" }));
        }
    }
}
