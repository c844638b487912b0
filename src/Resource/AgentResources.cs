using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;
using ZENMETRA.Services.Agent.Resource;

namespace ZENMETRA.Services.Agent.Resource
{
    /// <summary>
    /// Member names match the property and key names of the Content resource table. Renaming a
    /// member means renaming the resx entry too. Values are implicit, starting at 0 in declaration
    /// order. Inserting a member in the middle shifts every later value; appending at the end keeps
    /// them.
    /// </summary>
    [NProjectInitials("Agent", typeof(AgentResources))]
    [NLanguageResource("ZENMETRA.Services.Agent.Resource.Content", typeof(Content))]
    public enum AgentResources
    {
        DataTypeNotSupported,

        StartingWASActivator,
        WASActivatorStarted,
        WASActivatorShutDown,
        ErrorWhileShutDownWASActivator,
        ErrorWhileObtainAppListFromIIS,

        StartingPortSharingActivator,
        PortSharingActivatorIsStarted,
        PortSharingActivatorIsShutdown,
        ErrorClosingPortSharingActivator,

        SuccessfullyStoppedServices,
        SuccessfullyStartedServices,

        StartingOSServiceValidator,
        OSServiceValidatorIsStarted,
        OSServiceValidatorSuccessfullyClosed,
        ErrorClosingOSServiceValidator,

        ClosingAppTermConnection,
        ErrorProcMsgFromAppTermConnection,

        StoppingProcessKiller,
        ProcessKillerStopped,
        ProcessWithIDNotFound,
        KillingPID,
        PIDTerminated,
        ErrorWhileKillingPID,
        ErrorAddingPIDtoTerminList,
        UnknownDataSkippedProcessing,
        ConNotRemovedFromAutoTermList,
        ErrorPIDReg,
        ClientConnected,
        OnlyDesktopAppsCanBeKilled,
        PIDIsAlreadyRegistered,

        StartingWinSvcActivator,
        StartedWinSvcActivator,
        StoppedWinSvcActivator,
        StoppingWinSvcActivator,

        StartingProcessKiller,
        ProcessKillerStarted
    }
}
