namespace Mindscape.SyroRia.Services.ApplicationManagement
{
    /// <summary>
    /// Why an application management request failed; the CLI maps each to its exit code.
    /// </summary>
    public enum ApplicationManagementFailure
    {
        None,
        NotIisWorker,
        InvalidApiKey,
        SharedPoolConsent,
        AmbiguousApplication,
        AccessDenied,
        RevisionConflict,
        InvalidRequest,
        OperationFailed,
    }
}
