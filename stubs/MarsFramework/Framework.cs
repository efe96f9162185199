// Stand-in for the MARS framework (MarsFramework.*), which is the maker's own and is not here:
// only the members that the plug-in and the example host call. Log entries and events are written to standard error.
namespace MarsFramework
{
    /// <summary>
    /// Statuses in the form <c>code|detailed message with {Placeholders}|status message</c>.
    /// </summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "0|The request succeeded.|SUCCESS";

        public const string PROCESS_FAILURE = "1001|{ExternalServiceCallName} failed with error {ErrorCode}: {ErrorDescription}.|PROCESS_FAILURE";

        public const string SUBSYTEM_EXCEPTION = "1002|A system that the service calls failed.|SUBSYTEM_EXCEPTION";

        public const string SERVICE_UNAVAILABLE = "1003|The service is unavailable.|SERVICE_UNAVAILABLE";

        public const string MISSING_REQUIRED_FIELD = "1004|{RequiredFieldName} is required.|MISSING_REQUIRED_FIELD";

        public const string NOT_IMPLEMENTED = "1005|The operation is not implemented.|NOT_IMPLEMENTED";
    }
}

namespace MarsFramework.Entities
{
    using Obvifen.MMS.Entities.Performance.Interfaces;

    public class ApplicationData
    {
    }

    /// <summary>
    /// What the host hands a plug-in's operation: its search options, the application and the calling event.
    /// </summary>
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }

        public ApplicationData appData { get; set; }

        public IEvent iEvent { get; set; }
    }
}

namespace MarsFramework.Interfaces
{
    using MarsFramework.Entities;
    using Obvifen.MMS.Entities.PointsBank;

    /// <summary>
    /// A points-bank plug-in, as the host loads and calls it.
    /// </summary>
    public interface IPointsBankImpl
    {
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);

        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);

        DemographicsSearchResult Demographics(ImplementationDataObject data);

        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);

        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);

        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);

        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);

        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);

        TransactionSearchResult TransactionHistory(ImplementationDataObject data);

        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);

        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
    }
}

namespace MarsFramework.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Text.Json;
    using Obvifen.MMS.Entities.Performance;
    using Obvifen.MMS.Entities.Performance.Interfaces;

    /// <summary>
    /// Logs entries and events, each as a line on standard error.
    /// </summary>
    public static class EventServiceHelper
    {
        private static readonly ConcurrentDictionary<string, int> ServiceIds = new ConcurrentDictionary<string, int>();

        public static void MakeLogEntry(string message, IEvent iEvent, Exception exception, string applicationName, Severity severity)
        {
            Write(message, iEvent, applicationName, exception.GetType().Name + ": " + exception.Message, severity);
        }

        public static void MakeLogEntry(string message, IEvent iEvent, string applicationName, object data, Severity severity)
        {
            Write(message, iEvent, applicationName, JsonSerializer.Serialize(data), severity);
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            Console.Error.WriteLine("{0:o} Event {1} {2}: service {3}, client {4}, parent {5}, transaction {6}, {7:o} to {8:o}", DateTime.Now, mmsEvent.EventID, mmsEvent.Mode, mmsEvent.ServiceID, mmsEvent.ClientName, mmsEvent.ParentEvent?.EventID, mmsEvent.TransactionID, mmsEvent.StartDateTime, mmsEvent.EndDateTime);
        }

        /// <summary>
        /// Gives each service code its own id, the first code seen 1.
        /// </summary>
        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            return ServiceIds.GetOrAdd(serviceCode, code => ServiceIds.Count + 1);
        }

        private static void Write(string message, IEvent iEvent, string applicationName, string detail, Severity severity)
        {
            Console.Error.WriteLine("{0:o} {1} {2} event {3}: {4}: {5}", DateTime.Now, severity, applicationName, iEvent?.EventID, message, detail);
        }
    }
}
