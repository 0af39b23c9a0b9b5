namespace Mindscape.SyroRia.Services.ApplicationManagement
{
    /// <summary>
    /// The outcome of one register, unregister, enable or disable request, as the CLI prints it.
    /// It never carries the API key.
    /// </summary>
    /// <param name="Success">Whether the change was made (and the pool recycled when asked).</param>
    /// <param name="Recycled">Whether the application pool was recycled.</param>
    /// <param name="Action">register, unregister, enable, disable or authorization.</param>
    /// <param name="ProcessId">The IIS worker process the request named.</param>
    /// <param name="ApplicationPool">The pool of that worker process, when it was found.</param>
    /// <param name="Message">What happened, for people.</param>
    /// <param name="Failure">What went wrong, for the exit code.</param>
    public sealed record ApplicationManagementResult(
        bool Success,
        bool Recycled,
        string Action,
        int ProcessId,
        string ApplicationPool,
        string Message,
        ApplicationManagementFailure Failure);
}
