/*
 * Serves points-bank requests in which only the server status check does real work: every other
 * operation answers with a not-implemented status. Each public method that takes an
 * ImplementationDataObject unpacks MethodData, appData and iEvent and calls the typed overload of
 * the same name. If that call throws, the method turns the exception into a result that carries a
 * process-failure status. The status check reads a server name from the request parameters and
 * looks that server up through a stored-procedure data access. It then maps the returned record to
 * a success or unavailable status, and a database exception becomes a subsystem-exception status.
 * Error constants are split on '|': PopulateStatus reads the first segment as the numeric code,
 * the second as a detail template and the third as the status message. The caller's event
 * (marsEvent) and the per-query child event (providerEvent) are instance fields rewritten on every
 * call, so concurrent calls on one instance share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using MARSHealthCheck.DataAccess;
using MARSHealthCheck.Entity;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;

namespace MARSHealthCheck
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another AppDomain reach it by reference
    /// rather than by copy. Every log entry below records AppDomain.CurrentDomain.FriendlyName to
    /// identify the domain it ran in.
    /// </summary>
    [Serializable]
    public class MARSHealthCheckPointBankService : MarshalByRefObject, IPointsBankImpl, IDisposable
    {
        private string ConnectionString { get; set; }
        /// <summary>
        /// Holds the caller's event. Each typed operation assigns it from its iEvent argument as
        /// its first step, and validation logging, child-event creation and the wrappers' failure
        /// logging all use it after that.
        /// </summary>
        private IEvent marsEvent = null;
        /// <summary>
        /// Child event that times one database lookup. InitializeProviderEvent creates it and
        /// UpdateProviderEvent closes it, so it only means something between those two calls.
        /// </summary>
        private IEvent providerEvent = null;
        /// <summary>
        /// Set once by Dispose(bool). Later calls see it set and do nothing more.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// InvokeDBToServerStatus assigns a new SqlStoredProcedureDataAccess here before every
        /// query, so any value set from outside is replaced before it is used.
        /// </summary>
        public IDataAccess<ServerStatus> ServerStatusAccessRepository { get; set; }

        #region ForTestingExceptionHandling

        /// <summary>
        /// Unpacks the request and delegates to the typed PointBalance. A thrown exception never
        /// reaches the caller: it comes back as a result whose status is the process-failure
        /// status, with the error also logged.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ImplementationDataObject data)
        {
            PointBalanceSearchResult methodResult = null;
            try
            {
                // The 'as' cast yields null when MethodData is some other type instead of
                // throwing; the typed overload does not read this argument.
                methodResult = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                // The assignment in the try only completes when the call returns, so methodResult
                // is still null whenever control arrives here. A fresh result is created to carry
                // the failure status.
                if (methodResult == null)
                {
                    methodResult = new PointBalanceSearchResult();
                }
                // These keys fill placeholders in the detail segment of PROCESS_FAILURE. ErrorCode
                // is that constant's own leading numeric segment, so the detail text can repeat
                // its code.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                // Logs against marsEvent, which the typed overload set from data.iEvent before
                // anything that can throw; the exception object goes into the entry at Error
                // severity.
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same unpack, delegate and convert-failure pattern as PointBalance, for AccountInfo with
        /// a ParticipantIdentity payload.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            AccountInfoSearchResult methodResult = null;
            try
            {
                // A payload of the wrong type arrives as null; the typed overload returns
                // not-implemented either way.
                methodResult = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new AccountInfoSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for Demographics. The catch builds a DemographicsSearchResult so
        /// the caller always gets a result object back.
        /// </summary>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            DemographicsSearchResult methodResult = null;
            try
            {
                methodResult = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new DemographicsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }


        /// <summary>
        /// Same wrapper pattern for RedeemPoints. MethodData is cast to RedeemPointsSearchOptions.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            RedeemPointsSearchResult methodResult = null;
            try
            {
                methodResult = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new RedeemPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for CancelPoints. MethodData is cast to CancelPointsSearchOptions.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            CancelPointsSearchResult methodResult = null;
            try
            {
                methodResult = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new CancelPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for ReturnPoints. MethodData is cast to ReturnPointsSearchOptions.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            ReturnPointsSearchResult methodResult = null;
            try
            {
                methodResult = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new ReturnPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for IssuePoints. MethodData is cast to IssuePointsSearchOptions.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            IssuePointsSearchResult methodResult = null;
            try
            {
                methodResult = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new IssuePointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for ReversePoints. MethodData is cast to
        /// ReversePointsSearchOptions.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            ReversePointsSearchResult methodResult = null;
            try
            {
                methodResult = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new ReversePointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for TransactionHistory. MethodData is cast to
        /// TransactionSearchOptions.
        /// </summary>
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            TransactionSearchResult methodResult = null;
            try
            {
                methodResult = TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new TransactionSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Same wrapper pattern for HoldPoints. MethodData is cast to HoldPointsSearchOptions.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            HoldPointsSearchResult methodResult = null;
            try
            {
                methodResult = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new HoldPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        /// <summary>
        /// Entry point for the health check. Database failures are already turned into a status
        /// inside InvokeDBToServerStatus, so this catch only sees other exceptions, such as an
        /// error constant with fewer than three '|' segments making PopulateStatus index past the
        /// end.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            ServiceStausSearchResult methodResult = null;
            try
            {
                // A null or wrongly typed payload becomes null options. Validation then finds no
                // server name and returns a missing-required-field status, with no exception.
                methodResult = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception generalExceptionVar)
            {
                if (methodResult == null)
                {
                    methodResult = new ServiceStausSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "MARSServerHealthCheck");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                methodResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, generalExceptionVar, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            return methodResult;
        }

        #endregion

        #region Implemented Methods

        /// <summary>
        /// Runs validate, then query, then map. The database is only contacted when validation
        /// produced the SUCCESS code; otherwise the validation status is returned on an otherwise
        /// empty result.
        /// </summary>
        private ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions serviceStatusCheckSearchOptions, ApplicationData appData, IEvent iEvent)
        {
            ServiceStausSearchResult serviceStatusCheckResponse = null;
            ServiceStatus status;
            // Starts empty and is filled by reference during validation. It stays empty when no
            // usable server name parameter exists.
            string request = String.Empty;

            try
            {
                // Must happen before validation and before the query, because both log against
                // marsEvent, and the child event copies its client name and transaction ID from
                // it.
                marsEvent = iEvent;
                serviceStatusCheckResponse = InitializeServiceStatusCheckResponse();
                status = ValidateServiceStatusCheckRequest(serviceStatusCheckSearchOptions, ref request);

                // Both sides come from the same leading segment of an error constant: one parsed
                // as long, the other stored by PopulateStatus after an int parse. They agree
                // whenever the code fits in an int.
                if (status.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // Replaces the empty response created above with a new one built from the
                    // query outcome.
                    serviceStatusCheckResponse = ProcessServiceStatusCheckResponse(request);
                }
                else
                {
                    serviceStatusCheckResponse.status = status;
                }
            }
            catch
            {
                // The bare rethrow keeps the original stack trace for the public wrapper, which
                // converts the exception into a process-failure result.
                throw;
            }

            return serviceStatusCheckResponse;
        }

        /// <summary>
        /// Scans the parameters for a name matching SERVERNAME in any letter case and returns its
        /// value, or null when options or the list is null or nothing matches. There is no break,
        /// so the last match wins: parameters serverName=A then SERVERNAME=B give "B", whereas
        /// ValidateServiceStatusCheckRequest picks "A".
        /// </summary>
        private string BuildServiceStatusCheckRequest(ServiceStatusCheckSearchOptions serviceStatusCheckSearchOptions)
        {
            string serverName = null;

            try
            {
                if (serviceStatusCheckSearchOptions != null && serviceStatusCheckSearchOptions.serviceStatusCheckParms != null)
                {
                    foreach (AccountParm parm in serviceStatusCheckSearchOptions.serviceStatusCheckParms)
                    {
                        // The null check on parmName comes first so ToUpper is never called on
                        // null. A parameter with no name is skipped.
                        if (parm.parmName != null && parm.parmName.ToUpper() == "SERVERNAME")
                        {
                            serverName = parm.parmValue;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return serverName;
        }

        /// <summary>
        /// Turns the lookup into a response. A subsystem-exception status from the query is
        /// returned as is. An active record gives SUCCESS, and a missing or inactive record gives
        /// the SERVICE_UNAVAILABLE status.
        /// </summary>
        private ServiceStausSearchResult ProcessServiceStatusCheckResponse(string request)
        {
            ServiceStatus serviceCallStatus;
            ServiceStausSearchResult serviceStatusCheckResponse = new ServiceStausSearchResult();

            try
            {
                // The record comes back null both when no row matched and when the query threw.
                // serviceCallStatus tells the two cases apart.
                ServerStatus serverStatusCheckRecord = InvokeDBToServerStatus(request, out serviceCallStatus);

                // InvokeDBToServerStatus always assigns a ServiceStatus, and it only carries the
                // subsystem code when its catch filled it. In that case the record is discarded
                // and the error status is returned at once.
                if (serviceCallStatus != null)
                {
                    if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION))
                    {
                        serviceStatusCheckResponse.status = serviceCallStatus;
                        return serviceStatusCheckResponse;
                    }
                }

                if (serverStatusCheckRecord != null && serverStatusCheckRecord.IsActive)
                {
                    // An empty dictionary, so the SUCCESS detail template keeps its braces. They
                    // are only stripped inside the loop over parameters.
                    serviceStatusCheckResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }
                else
                {
                    // Reached for a null record (no matching row) or one with IsActive false; both
                    // map to the same unavailable status.
                    serviceStatusCheckResponse.status = GetMarsStatusFromDBResponse(serverStatusCheckRecord);
                }
            }
            catch
            {
                throw;
            }

            return serviceStatusCheckResponse;
        }

        /// <summary>
        /// Looks up one server record by name through a stored procedure and records the call as a
        /// child event with start, end and final mode. Exceptions do not escape: they mark the
        /// event Failed, set serviceCallStatus to the subsystem-exception status and return a null
        /// record.
        /// </summary>
        private ServerStatus InvokeDBToServerStatus(string req, out ServiceStatus serviceCallStatus)
        {
            ServerStatus serverStatusCheckRecord = null;
            Dictionary<string, object> parameter = new Dictionary<string, object>();

            serviceCallStatus = new ServiceStatus();

            try
            {
                // Creates and records the child event first, so both the request log entry and the
                // failure path have an event to write to.
                InitializeProviderEvent(marsEvent, "ServiceStatusCheck");
                // The single stored-procedure parameter. The key is the parameter name passed to
                // the data access and the value is the validated server name.
                parameter["ServerName"] = req;
                ServerStatusAccessRepository = new SqlStoredProcedureDataAccess<ServerStatus>();
                EventServiceHelper.MakeLogEntry("Sending ServiceStatusCheck Request to MARSServerHealthCheck", providerEvent, AppDomain.CurrentDomain.FriendlyName, req, Obvifen.MMS.Entities.Performance.Severity.Info);
                // Resets the start time right before the query, so the recorded duration covers
                // only the database call and not the event setup or logging above.
                providerEvent.StartDateTime = DateTime.Now;
                // Only the first row is used. Extra rows for the same name are ignored, and an
                // empty result gives null rather than an exception.
                serverStatusCheckRecord = ServerStatusAccessRepository.List(parameter).ToList().FirstOrDefault();
                // Closes the child event as Complete before the response is logged, so the logged
                // event already carries its end time.
                UpdateProviderEvent(Obvifen.MMS.Entities.Performance.Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received ServiceStatusCheck Response from MARSServerHealthCheck", providerEvent, AppDomain.CurrentDomain.FriendlyName, serverStatusCheckRecord, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch (Exception exception)
            {
                UpdateProviderEvent(Obvifen.MMS.Entities.Performance.Mode.Failed);
                // No placeholder values are supplied, so the detail template is stored with its
                // braces. The caller detects this status by its code.
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, exception, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Error);
            }
            finally
            {
                parameter = null;
            }

            return serverStatusCheckRecord;
        }

        /// <summary>
        /// Returns the unavailable status with a fixed display message for a null or inactive
        /// record. For an active record it returns null, which is why
        /// ProcessServiceStatusCheckResponse only calls it on the inactive path.
        /// </summary>
        private ServiceStatus GetMarsStatusFromDBResponse(ServerStatus serverStatus)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                if (serverStatus == null || !serverStatus.IsActive)
                {
                    // Null parameters leave the detail template exactly as written in the
                    // constant, braces included.
                    serviceCallStatus = PopulateStatus(ErrorFields.SERVICE_UNAVAILABLE, null, true);
                    serviceCallStatus.DisplayMessage = "Server is Inactive.";
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Takes the first parameter whose name matches SERVERNAME in any letter case and writes
        /// its value into serverName, then returns SUCCESS for a non-empty value or
        /// MISSING_REQUIRED_FIELD otherwise. Example: parameters servername=APP01 then SERVERNAME=X
        /// give serverName "APP01" and a SUCCESS status.
        /// </summary>
        private ServiceStatus ValidateServiceStatusCheckRequest(ServiceStatusCheckSearchOptions serviceStatusCheckSearchOptions, ref string serverName)
        {
            ServiceStatus serviceCallStatus = null;

            try
            {
                if (serviceStatusCheckSearchOptions != null && serviceStatusCheckSearchOptions.serviceStatusCheckParms != null)
                {
                    foreach (AccountParm parm in serviceStatusCheckSearchOptions.serviceStatusCheckParms)
                    {
                        if (parm.parmName != null && parm.parmName.ToUpper() == "SERVERNAME")
                        {
                            serverName = parm.parmValue;
                            // Stops at the first match, so later parameters with the same name are
                            // ignored. This differs from BuildServiceStatusCheckRequest, which
                            // keeps the last.
                            break;
                        }
                    }
                }

                // A matching parameter whose value is null or empty counts as missing, the same as
                // no matching parameter at all.
                if (!String.IsNullOrEmpty(serverName))
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    // Fills the RequiredFieldName placeholder in the detail template. The braces
                    // are then removed, so the detail names ServerName as the missing field.
                    parameters.Add("RequiredFieldName", "ServerName");
                    serviceCallStatus = PopulateStatus(ErrorFields.MISSING_REQUIRED_FIELD, parameters, true);
                    // Logged at Error severity against the caller's event, which
                    // ServiceStatusCheck assigned before calling this method.
                    EventServiceHelper.MakeLogEntry("ServiceStatusCheck - ServerName", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing ServerName", Obvifen.MMS.Entities.Performance.Severity.Error);
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        /// <summary>
        /// Returns a new empty result that is used when validation fails. The success path builds
        /// its own result in ProcessServiceStatusCheckResponse.
        /// </summary>
        private ServiceStausSearchResult InitializeServiceStatusCheckResponse()
        {
            ServiceStausSearchResult serviceStatusCheckResponse = null;

            try
            {
                serviceStatusCheckResponse = new ServiceStausSearchResult();
            }
            catch
            {
                throw;
            }

            return serviceStatusCheckResponse;
        }

        /// <summary>
        /// Closes the current child event: sets its end time and final mode, then passes the same
        /// object to CreateEvent again. It depends on InitializeProviderEvent having run earlier in
        /// the same call.
        /// </summary>
        private void UpdateProviderEvent(Obvifen.MMS.Entities.Performance.Mode mode)
        {
            try
            {
                providerEvent.EndDateTime = DateTime.Now;
                providerEvent.Mode = mode;
                // The cast succeeds because InitializeEvent always constructs an MMSEvent.
                EventServiceHelper.CreateEvent(providerEvent as Obvifen.MMS.Entities.Performance.MMSEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a child of parentEvent and records it at once in mode New. The service code is
        /// "MARSServerHealthCheck." plus operationName, e.g.
        /// "MARSServerHealthCheck.ServiceStatusCheck".
        /// </summary>
        private void InitializeProviderEvent(IEvent parentEvent, string operationName)
        {
            try
            {
                // The client name is read from marsEvent, not from parentEvent, so marsEvent must
                // already be set; the only caller passes marsEvent as the parent anyway.
                providerEvent = InitializeEvent("MARSServerHealthCheck" + "." + operationName, marsEvent.ClientName, parentEvent);
                EventServiceHelper.CreateEvent(providerEvent as Obvifen.MMS.Entities.Performance.MMSEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a new event with a fresh ID, links it to its parent and stamps start time and
        /// mode New. The service ID is resolved from the service code by EventServiceHelper.
        /// </summary>
        private IEvent InitializeEvent(string serviceCode, string clientName, IEvent parentEvent)
        {
            IEvent initializedEvent = null;

            try
            {
                initializedEvent = new Obvifen.MMS.Entities.Performance.MMSEvent();
                // The parent link is set through an 'as' cast, so a parent that is not an MMSEvent
                // leaves ParentEvent null, while TransactionID below is still copied.
                initializedEvent.ParentEvent = parentEvent as Obvifen.MMS.Entities.Performance.MMSEvent;
                initializedEvent.EventID = Guid.NewGuid();
                // Copying the parent's transaction ID ties the child to the same transaction.
                // parentEvent must not be null, since it is dereferenced here.
                initializedEvent.TransactionID = parentEvent.TransactionID;
                initializedEvent.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                initializedEvent.ClientName = clientName;
                initializedEvent.StartDateTime = DateTime.Now;
                initializedEvent.Mode = Obvifen.MMS.Entities.Performance.Mode.New;
            }
            catch
            {
                throw;
            }

            return initializedEvent;
        }

        /// <summary>
        /// Returns the numeric leading '|' segment of an error constant, for comparing against
        /// ServiceStatus.StatusCode. Example: "12|detail|message" gives 12. A null, blank or
        /// non-numeric leading segment gives 0.
        /// </summary>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long statusCode = 0;

            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    // Split always returns at least one element, so the length check below always
                    // passes and index 0 is always present.
                    string[] statusCodeMessage = errorMessage.Split('|');

                    if (statusCodeMessage.Length > 0)
                    {
                        // TryParse sets statusCode to 0 on failure, so a malformed code yields 0
                        // rather than an exception.
                        long.TryParse(statusCodeMessage[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCode;
        }

        /// <summary>
        /// Builds a ServiceStatus from a code|detail|message constant: the code is parsed as int (0
        /// on failure), the optional detail has its placeholders filled, and the third segment
        /// becomes StatusMessage. A null errorMessage, or fewer than three segments, throws to the
        /// caller.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            int statusCode;
            string detailedMessage;
            ServiceStatus serviceCallStatus = null;

            try
            {
                serviceCallStatus = new ServiceStatus();
                serviceCallStatus.DetailedMessage = new System.Collections.ObjectModel.Collection<string>();
                // Split always returns at least one element, so the length check that follows is
                // always true. It does not protect the reads of indexes 1 and 2.
                string[] error = errorMessage.Split('|');

                if (error.Length > 0)
                {
                    // Parsed as int here but as long in GetStatusCodeFromErrorMessage. Both give 0
                    // for a non-numeric code, so they still compare equal in that case.
                    serviceCallStatus.StatusCode = int.TryParse(error[0], out statusCode) ? statusCode : 0;

                    if (populateDetailedMessage)
                    {
                        // Requires a second segment. Passing false skips it, but index 2 is read
                        // below regardless.
                        detailedMessage = error[1];

                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, string> parameter in parameters)
                            {
                                // Replaces the bare key text, then strips every brace. Example:
                                // detail "Missing {RequiredFieldName}" with
                                // RequiredFieldName=ServerName becomes "Missing {ServerName}" and
                                // then "Missing ServerName". Any other occurrence of the key text
                                // is replaced as well.
                                detailedMessage = detailedMessage.Replace(parameter.Key, parameter.Value);
                                // Braces are only stripped inside this loop, so with null or empty
                                // parameters they remain in the stored detail.
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }

                        serviceCallStatus.DetailedMessage.Add(detailedMessage);
                    }

                    // Read unconditionally, so the constant must have at least three segments even
                    // when no detailed message is wanted.
                    serviceCallStatus.StatusMessage = error[2];
                }
            }
            catch
            {
                throw;
            }

            return serviceCallStatus;
        }

        #endregion

        #region Unimplemented Methods

        /// <summary>
        /// Not-implemented operation. It records the caller's event, returns a result carrying the
        /// NOT_IMPLEMENTED status and logs that result at Info. Its inputs are not read, so a null
        /// participantIdentity or appData changes nothing.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            PointBalanceSearchResult methodResult = null;
            try
            {
                // Assigned before anything that can throw, so the wrapper's catch logs against
                // this call's event.
                marsEvent = iEvent;
                methodResult = new PointBalanceSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // Logs the whole result object as the entry's payload.
                EventServiceHelper.MakeLogEntry("PointBalanceResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented Demographics. It returns a NOT_IMPLEMENTED status and logs the result at
        /// Info; its arguments are not read.
        /// </summary>
        public DemographicsSearchResult Demographics(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            DemographicsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new DemographicsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("DemographicsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented AccountInfo. It stores iEvent in marsEvent, returns the NOT_IMPLEMENTED
        /// status and logs the result.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            AccountInfoSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new AccountInfoSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountInfoResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented RedeemPoints. The search options are not read, and the status comes from
        /// the NOT_IMPLEMENTED constant with no placeholder values.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            RedeemPointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new RedeemPointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("RedeemPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented CancelPoints. It returns the NOT_IMPLEMENTED status and logs the result
        /// at Info severity.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            CancelPointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new CancelPointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("CancelPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented ReturnPoints. It sets marsEvent so later logging in this call targets
        /// the caller's event.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReturnPointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new ReturnPointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReturnPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented IssuePoints. Null parameters leave the detail template as written in the
        /// constant.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            IssuePointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new IssuePointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented ReversePoints. It returns a NOT_IMPLEMENTED status, and an exception
        /// from PopulateStatus is rethrown to the wrapper.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReversePointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new ReversePointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented TransactionHistory. The options are not read, and the result is logged
        /// at Info.
        /// </summary>
        public TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            TransactionSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new TransactionSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        /// <summary>
        /// Not-implemented HoldPoints. It follows the same store-event, build-status, log sequence
        /// as the other unimplemented operations.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            HoldPointsSearchResult methodResult = null;
            try
            {
                marsEvent = iEvent;
                methodResult = new HoldPointsSearchResult();
                methodResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, methodResult, Obvifen.MMS.Entities.Performance.Severity.Info);
            }
            catch
            {
                throw;
            }
            return methodResult;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// Passing false marks a finalizer-driven disposal.
        /// </summary>
        ~MARSHealthCheckPointBankService()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose, the garbage collector skips the finalizer for this
            // object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the disposed flag the first time; later calls find it already set and do
        /// nothing. The flag is not checked anywhere else in this class.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        #endregion
    }
}
