/*
 * Runs one of three commands chosen by the first argument and returns 0 on success or 2 for
 * anything else, including add without exactly two more arguments; exceptions are not caught.
 * setup decrypts a configured connection string, runs the ServerStatus.sql script batch by batch
 * and then hands the same string to SqlManagement. add inserts one ServerStatus through the
 * generic stored-procedure data access. check builds search options and an event, calls
 * ServiceStatusCheck on the plug-in and prints the returned status.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MARSHealthCheck;
using MARSHealthCheck.DataAccess;
using MARSHealthCheck.Entity;
using MarsFramework.Cryptography;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;

namespace HealthCheckHost
{
    /// <summary>
    /// Does the MARS host's part for the health-check plug-in: <c>setup</c>, <c>add NAME true|false</c> and <c>check [NAME]</c>.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is empty, so it falls through to the usage branch.
            string command = args.Length > 0 ? args[0] : string.Empty;
            if (command == "setup")
            {
                // The configured value is Base64 of AES-encrypted bytes; a missing
                // CommerceFulfillment entry makes the indexer return null and the call throw.
                string connectionString = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString));
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "ServerStatus.sql"));
                    // SqlCommand cannot run GO separators, so the script is split on lines holding
                    // only GO, and blank pieces such as the text after a trailing GO are dropped.
                    foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
                    {
                        using (SqlCommand cmd = new SqlCommand(batch, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                // This runs after the connection above is disposed and reuses only the decrypted
                // string.
                new SqlManagement { ConnectionString = connectionString }.CreateStoredProcedures("HealthCheck", "ServerStatus", "Config");
                Console.WriteLine("Made Config.ServerStatus and its stored procedures.");
            }
            else if (command == "add" && args.Length == 3)
            {
                // bool.Parse accepts true or false in any case and throws FormatException
                // otherwise; the printed values come from the object Insert returns.
                ServerStatus server = new SqlStoredProcedureDataAccess<ServerStatus>().Insert(new ServerStatus { ServerName = args[1], IsActive = bool.Parse(args[2]) });
                Console.WriteLine("Added ServerId {0}: {1}, IsActive {2}", server.ServerId, server.ServerName, server.IsActive);
            }
            else if (command == "check")
            {
                // Without NAME the parameter collection stays empty; with NAME it holds one
                // ServerName entry.
                ServiceStatusCheckSearchOptions options = new ServiceStatusCheckSearchOptions { serviceStatusCheckParms = new Collection<AccountParm>() };
                if (args.Length > 1)
                {
                    options.serviceStatusCheckParms.Add(new AccountParm { parmName = "ServerName", parmValue = args[1] });
                }

                MMSEvent hostEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "HealthCheckHost", StartDateTime = DateTime.Now, Mode = Mode.New };
                using (MARSHealthCheckPointBankService service = new MARSHealthCheckPointBankService())
                {
                    // Calling through the interface reaches ServiceStatusCheck even if the service
                    // implements it explicitly.
                    IPointsBankImpl plugIn = service;
                    ServiceStatus status = plugIn.ServiceStatusCheck(new ImplementationDataObject { MethodData = options, appData = new ApplicationData(), iEvent = hostEvent }).status;
                    Console.WriteLine("StatusCode: {0}", status.StatusCode);
                    Console.WriteLine("StatusMessage: {0}", status.StatusMessage);
                    // DetailedMessage is a sequence, so its parts are printed joined by spaces.
                    Console.WriteLine("DetailedMessage: {0}", string.Join(" ", status.DetailedMessage));
                    Console.WriteLine("DisplayMessage: {0}", status.DisplayMessage);
                }
            }
            else
            {
                Console.Error.WriteLine("Usage: HealthCheckHost setup | add NAME true|false | check [NAME]");
                return 2;
            }

            return 0;
        }
    }
}
