/*
 * Creates, stores and checks a random local management credential. EnsureInitialized validates and
 * creates the settings directory, then either re-checks an existing credential file or writes 32
 * random bytes as Base64 to a temporary file, restricts that file's permissions and moves it into
 * place. GetCredential returns the stored value, and IsAuthorized decodes a supplied value and
 * compares it in fixed time. Every read first walks the path, rejecting reparse points and, on
 * Windows, network locations. The lock serializes initialization within one instance, and a failed
 * move is tolerated when another writer's file is already in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Mindscape.SyroRia.Common.Management;

public interface ILocalManagementAuthorization
{
    void EnsureInitialized();
    string GetCredential();
    bool IsAuthorized(string? credential);
}

/// <summary>Owns the private random local management credential without logging its value.</summary>
public sealed class LocalManagementAuthorization : ILocalManagementAuthorization
{
    /// <summary>
    /// The client sends the credential under this header name, and IsAuthorized checks the value it
    /// carries.
    /// </summary>
    public const string HeaderName = "X-Elrolix-Management-Token";
    internal const string CredentialFileName = "management-token";
    /// <summary>
    /// 32 bytes encode to 44 Base64 characters, which falls inside the 40 to 128 byte file length
    /// that ReadCredentialBytes accepts.
    /// </summary>
    internal const int CredentialByteCount = 32;

    private readonly string settingsRoot;
    private readonly string credentialPath;
    private readonly object initializationLock = new();

    public LocalManagementAuthorization(string settingsRoot)
    {
        // The full path without a trailing separator gives credentialPath a consistent form and
        // gives ValidateLocalPath the same components to walk.
        this.settingsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(settingsRoot));
        credentialPath = Path.Combine(this.settingsRoot, CredentialFileName);
    }

    public void EnsureInitialized()
    {
        lock (initializationLock)
        {
            // The first check lets the directory be missing but still rejects bad ancestors that
            // already exist. After creation, the second check requires every component to exist.
            ValidateLocalPath(settingsRoot, allowMissingLeaf: true);
            Directory.CreateDirectory(settingsRoot);
            ValidateLocalPath(settingsRoot);

            if (File.Exists(credentialPath))
            {
                // An existing file must decode to a valid credential or the exception propagates;
                // its permissions are reapplied on every call.
                _ = ReadCredentialBytes();
                ProtectFile(credentialPath);
                return;
            }

            var temporaryPath = Path.Combine(settingsRoot, $".{CredentialFileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                var encoded = Convert.ToBase64String(RandomNumberGenerator.GetBytes(CredentialByteCount));
                // CreateNew fails if the temporary name already exists, and FileShare.None blocks
                // other opens. WriteThrough together with flushToDisk pushes the content to
                // storage before the move.
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(encoded);
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }

                // Permissions are restricted before the file appears under its final name.
                ProtectFile(temporaryPath);
                try
                {
                    // Without overwrite, Move throws IOException if the target exists. The filter
                    // absorbs that only when a credential file is now present, and that file is
                    // then validated below.
                    File.Move(temporaryPath, credentialPath);
                }
                catch (IOException) when (File.Exists(credentialPath))
                {
                    // Another process put a valid credential in place first.
                }

                _ = ReadCredentialBytes();
                ProtectFile(credentialPath);
            }
            finally
            {
                // Removes the temporary file when the move did not happen.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    public string GetCredential()
    {
        return Convert.ToBase64String(ReadCredentialBytes());
    }

    public bool IsAuthorized(string? credential)
    {
        // The 128-character cap matches the largest credential file ReadCredentialBytes accepts.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length > 128) return false;

        byte[] suppliedBytes;
        try
        {
            suppliedBytes = Convert.FromBase64String(credential);
        }
        catch (FormatException)
        {
            return false;
        }

        if (suppliedBytes.Length != CredentialByteCount)
        {
            CryptographicOperations.ZeroMemory(suppliedBytes);
            return false;
        }

        byte[] expectedBytes;
        try
        {
            expectedBytes = ReadCredentialBytes();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
        {
            CryptographicOperations.ZeroMemory(suppliedBytes);
            return false;
        }

        try
        {
            // Both arrays are 32 bytes here, and the comparison time does not depend on where the
            // bytes differ.
            return CryptographicOperations.FixedTimeEquals(expectedBytes, suppliedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(suppliedBytes);
        }
    }

    private byte[] ReadCredentialBytes()
    {
        ValidateLocalPath(credentialPath);
        var file = new FileInfo(credentialPath);
        if (!file.Exists || file.Length < 40 || file.Length > 128)
        {
            throw new InvalidDataException("The local management credential is invalid.");
        }

        var encoded = File.ReadAllText(credentialPath);
        // Convert.FromBase64String skips whitespace, so rejecting it here keeps the stored text in
        // exact encoded form.
        if (encoded.Any(char.IsWhiteSpace)) throw new InvalidDataException("The local management credential is invalid.");

        var bytes = Convert.FromBase64String(encoded);
        if (bytes.Length != CredentialByteCount)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("The local management credential is invalid.");
        }

        return bytes;
    }

    /// <summary>
    /// Walks each component from the root. Every existing component must not be a reparse point. A
    /// missing component throws FileNotFoundException unless allowMissingLeaf is set, in which case
    /// the walk stops and skips the remaining components.
    /// </summary>
    private static void ValidateLocalPath(string path, bool allowMissingLeaf = false)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var driveRoot = Path.GetPathRoot(full);
            // UNC paths start with two backslashes, and mapped network drives are caught through
            // DriveType.
            if (string.IsNullOrWhiteSpace(driveRoot) || driveRoot.StartsWith("\\\\", StringComparison.Ordinal) ||
                new DriveInfo(driveRoot).DriveType == DriveType.Network)
            {
                throw new IOException("The local management credential cannot use a network path.");
            }
        }

        var root = Path.GetPathRoot(full) ?? throw new IOException("The local management credential has no path root.");
        var current = root;
        // For C:\ProgramData\Elrolix\AgentSettings, this checks C:\ProgramData, then
        // C:\ProgramData\Elrolix, then the full path; the root itself is not checked.
        foreach (var component in full[root.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                if (allowMissingLeaf) return;

                throw new FileNotFoundException("The local management credential does not exist.", full);
            }

            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The local management credential cannot use a reparse point.");
            }
        }
    }

    private static void ProtectFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Restricts the file to owner read and write only.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }

        // Breaks inheritance, makes LocalSystem the owner with full control and grants
        // Administrators read access, so this ACL lists no other accounts.
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(localSystem);
        security.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.Read, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
