// Stands in for the maker's framework (shared data types): only the members the agent calls.
using System;
using System.Runtime.Serialization;
using ZENMETRA.Monitoring.Types;

namespace ZENMETRA.Monitoring.Types
{
    /// <summary>Numbered from 1, so a registration that names no type is of no known type.</summary>
    public enum NProcessType
    {
        WindowsDesktopApp = 1,
        WindowsTerminalApp = 2
    }
}

namespace ZENMETRA.Health.Types.Process
{
    /// <summary>What a desktop program sends on the registration pipe.</summary>
    public class ProcessHeartBeatRegistration
    {
        public int ProcessID { get; set; }
        public NProcessType ProcessType { get; set; }
        /// <summary>Whole seconds without a heartbeat before the agent kills the process.</summary>
        public int AgentKillProcessTimeoutSecs { get; set; }

        public bool IsValid()
        {
            return ProcessID > 0 && AgentKillProcessTimeoutSecs > 0;
        }
    }
}

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    public enum NServiceCallStatus
    {
        Success,
        OK,
        Error
    }

    [Serializable]
    [DataContract(Name = "NServiceCallResult", Namespace = "http://www.vendor.example/ZENMETRA/Platform/Services/")]
    public class NServiceCallResult
    {
        public NServiceCallResult(NServiceCallStatus status, string statusText)
            : this(status, statusText, string.Empty)
        {
        }

        public NServiceCallResult(Exception ex)
            : this(NServiceCallStatus.Error, ex.Message, string.Empty)
        {
        }

        public NServiceCallResult(NServiceCallStatus status, string statusText, string statusDetailText)
        {
            Status = status;
            StatusText = statusText;
            StatusDetailText = statusDetailText;
        }

        [DataMember]
        public NServiceCallStatus Status { get; set; }

        [DataMember]
        public string StatusText { get; set; }

        [DataMember]
        public string StatusDetailText { get; set; }
    }
}
