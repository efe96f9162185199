/*
 * Tests the points-bank plugin against its recorded answers. The service status check is the only
 * operation that does real work: it looks up the named server in the ServerStatus table of the
 * test database, which each test rebuilds through TestDatabase. The other ten operations are
 * exercised only for their fixed replies. Check wraps the plugin's request objects so each case
 * states just its parameters and the status it expects.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MARSHealthCheck.DataAccess;
using MARSHealthCheck.Entity;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace MARSHealthCheck.Tests
{
    public class PointBankServiceTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own plugin.
        /// </summary>
        private readonly IPointsBankImpl plugIn = new MARSHealthCheckPointBankService();

        [Fact]
        public void ServiceStatusCheckAnswersWithTheServerStatus()
        {
            // With the database file gone, the check returns a SUBSYTEM_EXCEPTION status instead
            // of throwing.
            TestDatabase.Delete();
            Assert.Equal("SUBSYTEM_EXCEPTION", this.Check(new AccountParm { parmName = "ServerName", parmValue = "web01" }).StatusMessage);

            TestDatabase.Create();
            var access = new SqlStoredProcedureDataAccess<ServerStatus>();
            access.Insert(new ServerStatus { ServerName = "web01", IsActive = true });
            access.Insert(new ServerStatus { ServerName = "web02", IsActive = false });

            // The lowercase parameter name still succeeds, so the name is matched without regard
            // to case.
            Assert.Equal("SUCCESS", this.Check(new AccountParm { parmName = "servername", parmValue = "web01" }).StatusMessage);
            // web02 has a row marked inactive and web03 has no row; both get the same answer.
            foreach (string serverName in new[] { "web02", "web03" })
            {
                ServiceStatus unavailable = this.Check(new AccountParm { parmName = "ServerName", parmValue = serverName });
                Assert.Equal(("SERVICE_UNAVAILABLE", "Server is Inactive."), (unavailable.StatusMessage, unavailable.DisplayMessage));
            }

            // An empty parameter list and a ServerName with an empty value both count as missing.
            foreach (AccountParm[] parms in new[] { new AccountParm[0], new[] { new AccountParm { parmName = "ServerName", parmValue = string.Empty } } })
            {
                ServiceStatus missing = this.Check(parms);
                Assert.Equal(("MISSING_REQUIRED_FIELD", "ServerName is required."), (missing.StatusMessage, missing.DetailedMessage.Single()));
            }
        }

        [Fact]
        public void PointsOperationsAnswerNotImplemented()
        {
            var data = new ImplementationDataObject { MethodData = new ParticipantIdentity(), appData = new ApplicationData(), iEvent = NewEvent() };
            object[] results =
            {
                this.plugIn.PointBalance(data), this.plugIn.AccountInfo(data), this.plugIn.Demographics(data), this.plugIn.RedeemPoints(data), this.plugIn.CancelPoints(data),
                this.plugIn.ReturnPoints(data), this.plugIn.IssuePoints(data), this.plugIn.ReversePoints(data), this.plugIn.TransactionHistory(data), this.plugIn.HoldPoints(data),
            };

            // The operations return different result types, each with a status member, so the
            // status is read through dynamic.
            Assert.All(results, result => Assert.Equal("NOT_IMPLEMENTED", (string)((dynamic)result).status.StatusMessage));
        }

        [Fact]
        public void OperationsWhoseWorkThrowsAnswerProcessFailure()
        {
            // This request has no iEvent, unlike the ones Check builds. A valid ServerName still
            // yields PROCESS_FAILURE, so the status check needs the event.
            var options = new ServiceStatusCheckSearchOptions { serviceStatusCheckParms = new Collection<AccountParm> { new AccountParm { parmName = "ServerName", parmValue = "web01" } } };
            object[] results =
            {
                this.plugIn.PointBalance(null), this.plugIn.AccountInfo(null), this.plugIn.Demographics(null), this.plugIn.RedeemPoints(null), this.plugIn.CancelPoints(null),
                this.plugIn.ReturnPoints(null), this.plugIn.IssuePoints(null), this.plugIn.ReversePoints(null), this.plugIn.TransactionHistory(null), this.plugIn.HoldPoints(null),
                this.plugIn.ServiceStatusCheck(null), this.plugIn.ServiceStatusCheck(new ImplementationDataObject { MethodData = options, appData = new ApplicationData() }),
            };

            Assert.All(results, result =>
            {
                ServiceStatus status = ((dynamic)result).status;
                // A null data object and a missing event both produce this same failure text and
                // code.
                Assert.Equal(("PROCESS_FAILURE", "MARSServerHealthCheck failed with error 1001: ProcessingError."), (status.StatusMessage, status.DetailedMessage.Single()));
            });
        }

        private static MMSEvent NewEvent()
        {
            // Each call makes new event and transaction IDs.
            return new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "MARSHealthCheck.Tests", StartDateTime = DateTime.Now, Mode = Mode.New };
        }

        /// <summary>
        /// Because the parameters are params, callers can pass one parameter, none, or a ready-made
        /// array.
        /// </summary>
        private ServiceStatus Check(params AccountParm[] parms)
        {
            var options = new ServiceStatusCheckSearchOptions { serviceStatusCheckParms = new Collection<AccountParm>(parms) };
            return this.plugIn.ServiceStatusCheck(new ImplementationDataObject { MethodData = options, appData = new ApplicationData(), iEvent = NewEvent() }).status;
        }
    }
}
