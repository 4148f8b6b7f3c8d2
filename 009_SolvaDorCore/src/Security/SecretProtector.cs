using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using SolvaDor.Core.Storage;

namespace SolvaDor.Core.Security;

/// <summary>
/// Protects the secrets kept in solvaDor's state files. On Windows this is DPAPI in the machine
/// scope, so the service reads what the app protected; elsewhere it is ASP.NET Core Data
/// Protection with its keys under the data root. Either way the purpose is bound in: a secret
/// protected for one purpose does not open under another.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// One provider per key directory, so a process whose data root changes gets the right keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IDataProtectionProvider> Providers = new(StringComparer.Ordinal);

    public static string Protect(string text, string purpose)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        if (OperatingSystem.IsWindows())
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.LocalMachine));
        }
        return Provider().CreateProtector(purpose).Protect(text);
    }

    /// <summary>Throws <see cref="CryptographicException"/> for a wrong purpose or damaged text.</summary>
    public static string Unprotect(string protectedText, string purpose)
    {
        ArgumentNullException.ThrowIfNull(protectedText);
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        if (OperatingSystem.IsWindows())
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedText), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.LocalMachine));
        }
        return Provider().CreateProtector(purpose).Unprotect(protectedText);
    }

    private static IDataProtectionProvider Provider()
    {
        string keys = Path.Combine(PilotPaths.Root, "keys");
        return Providers.GetOrAdd(keys, directory =>
        {
            // The keys are stored unencrypted here, so their directory is kept to its owner.
            SecureDirectory.Ensure(directory);
            // A fixed application name lets every solvaDor program (service, app, command line)
            // open what another one protected.
            return DataProtectionProvider.Create(new DirectoryInfo(directory), builder => builder.SetApplicationName("SolvaDor"));
        });
    }
}
