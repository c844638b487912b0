/*
 * Result type for agent service calls, serialized under the data contract name
 * NHealthAgentResponse. It adds no members to NServiceCallResult and only forwards each
 * constructor to the base class.
 */
using System;
using System.Runtime.Serialization;
using ZENMETRA.Platform.Services.Client.SharedTypes;

namespace ZENMETRA.Services.Agent.Types.Result
{
    #region [ DataContracts ]

    [Serializable]
    [DataContract(Name = "NHealthAgentResponse", Namespace = Namespaces.Agent)]
    public class NAgentResponse : NServiceCallResult
    {
        // <SUMMARY>
        // Serializer Constructor
        // </SUMMARY>
        public NAgentResponse()
            : base(NServiceCallStatus.Success, string.Empty)
        {
        }

        public NAgentResponse(NServiceCallStatus status, string statusText)
            : base(status, statusText)
        {
        }

        /// <summary>
        /// Builds the result from an exception; the base class derives the status and texts.
        /// </summary>
        public NAgentResponse(Exception ex)
            : base(ex)
        {
        }

        public NAgentResponse(NServiceCallStatus status, string statusText, string statusDetailText)
            : base(status, statusText, statusDetailText)
        {
        }
    }

    #endregion
}
