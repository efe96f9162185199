// Stand-in for the MARS framework's entity library (Obvifen.MMS.Entities.*), which is the maker's own and is not here:
// only the types and members that the plug-in and the example host use.
namespace Obvifen.MMS.Entities.Core
{
    using System.Collections.ObjectModel;

    public class ServiceStatus
    {
        public int StatusCode { get; set; }

        public string StatusMessage { get; set; }

        public Collection<string> DetailedMessage { get; set; }

        public string DisplayMessage { get; set; }
    }

    public class AccountParm
    {
        public string parmName { get; set; }

        public string parmValue { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance
{
    using System;
    using Obvifen.MMS.Entities.Performance.Interfaces;

    public enum Mode
    {
        New,
        Complete,
        Failed,
    }

    public enum Severity
    {
        Info,
        Error,
    }

    public class MMSEvent : IEvent
    {
        public MMSEvent ParentEvent { get; set; }

        public Guid EventID { get; set; }

        public Guid TransactionID { get; set; }

        public int ServiceID { get; set; }

        public string ClientName { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance.Interfaces
{
    using System;

    /// <summary>
    /// A timed step of a transaction, logged by the framework.
    /// </summary>
    public interface IEvent
    {
        MMSEvent ParentEvent { get; set; }

        Guid EventID { get; set; }

        Guid TransactionID { get; set; }

        int ServiceID { get; set; }

        string ClientName { get; set; }

        DateTime StartDateTime { get; set; }

        DateTime EndDateTime { get; set; }

        Mode Mode { get; set; }
    }
}

namespace Obvifen.MMS.Entities.PointsBank
{
    using System.Collections.ObjectModel;
    using Obvifen.MMS.Entities.Core;

    public class ParticipantIdentity
    {
    }

    public class RedeemPointsSearchOptions
    {
    }

    public class CancelPointsSearchOptions
    {
    }

    public class ReturnPointsSearchOptions
    {
    }

    public class IssuePointsSearchOptions
    {
    }

    public class ReversePointsSearchOptions
    {
    }

    public class TransactionSearchOptions
    {
    }

    public class HoldPointsSearchOptions
    {
    }

    public class ServiceStatusCheckSearchOptions
    {
        public Collection<AccountParm> serviceStatusCheckParms { get; set; }
    }

    public class PointBalanceSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class AccountInfoSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class DemographicsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class RedeemPointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class CancelPointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class ReturnPointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class IssuePointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class ReversePointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class TransactionSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class HoldPointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class ServiceStausSearchResult
    {
        public ServiceStatus status { get; set; }
    }
}
