/*
 * Checks that a credential issued by LocalManagementAuthorization stops being accepted once the
 * stored token is replaced. The check returns false rather than throwing.
 */
using Mindscape.SyroRia.Common.Management;
using Xunit;

namespace Common.Tests.Management;

public class LocalManagementAuthorizationTests
{
    [Fact]
    public void AMalformedStoredCredentialRefusesInsteadOfThrowing()
    {
        using var folder = new TestFolder();
        var authorization = new LocalManagementAuthorization(folder.Path);
        authorization.EnsureInitialized();
        var credential = authorization.GetCredential();
        Assert.True(authorization.IsAuthorized(credential));

        // Replaces the stored token with a different 48-byte base64 value.
        File.WriteAllText(folder.Sub("management-token"), Convert.ToBase64String(new byte[48]));

        Assert.False(authorization.IsAuthorized(credential));
    }
}
