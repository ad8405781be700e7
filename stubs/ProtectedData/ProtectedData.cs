// Stand-in for Windows DPAPI (the System.Security.Cryptography.ProtectedData package), which works on
// Windows only: the net10.0 build of the host keeps its secrets with it. Protect and Unprotect hand on
// to ASP.NET Core Data Protection, whose keys live under the user's profile (~/.taldeto/keys); the
// scope is kept for the callers' sake, and the keys are the current user's either way.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".taldeto", "keys")));

    private static IDataProtector Protector(byte[]? optionalEntropy) =>
        Provider.CreateProtector("TaldeTo.ProtectedData", optionalEntropy is null ? "" : Convert.ToBase64String(optionalEntropy));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy).Unprotect(encryptedData);
}
