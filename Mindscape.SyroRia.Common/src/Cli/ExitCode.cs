/*
 * Lists the exit codes the command-line tool reports. Zero is success, and failures are grouped in
 * steps of ten.
 */
namespace Mindscape.SyroRia.Common.Cli
{
    public enum ExitCode
    {
        Success = 0,
        GeneralError = 1,
        NonPrivilegedUser = 2,
        InvalidParameter = 10,
        CannotProfileSpecifiedProcessType = 20,
        ProcessNotFound = 30,
        FailedToConnectToAgentProcess = 40,
        FailedToConnectToElrolixApi = 50,
        ElrolixApiNotAuthorized = 60
    }
}
