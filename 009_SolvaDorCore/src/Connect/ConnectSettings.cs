using System.Text.Json.Serialization;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Core.Security;
using SolvaDor.Core.Storage;

namespace SolvaDor.Core.Connect;

/// <summary>
/// How a solvaDor server code is stored. Its device key is encrypted with Windows data
/// protection for the current Windows account.
/// </summary>
public sealed class ConnectSettings
{
    /// <summary>
    /// Protect and Unprotect below both take this value. A key saved under it is only read back
    /// with the same value.
    /// </summary>
    internal const string KeyPurpose = "connect-signing-private-key";

    /// <summary>The pasted solvaDor server code (pvc1:…), raw: the manager may have
    /// rotated the key or endpoint since (TRACK B), so never cache-pinned here.</summary>
    public string? ServerCode { get; set; }

    /// <summary>This machine's signing key (base64 SPKI PEM, safe to show).</summary>
    public string? SigningPublicKey { get; set; }

    /// <summary>
    /// The DPAPI-protected private key. Its presence alone decides whether LoadOrCreateKey reuses a
    /// key or generates a new one.
    /// </summary>
    public string? ProtectedSigningKey { get; set; }

    /// <summary>True when the member deliberately cleared a previously pasted
    /// code, so the LOCAL adapter stops defaulting to ours (D8). Never set for an
    /// entitlement-managed server, whose code stays authoritative (entitlement
    /// ordering). Orthogonal to <see cref="UsingDefaultServer"/>.</summary>
    public bool ServerCleared { get; set; }

    /// <summary>Whether the host service connects to its server when it starts (the host's
    /// autoconnect-enable and autoconnect-disable).</summary>
    public bool AutoConnect { get; set; } = true;

    /// <summary>True when the code in effect is the install-time default
    /// (<c>solvador-server.txt</c>), not one the member typed or adopted from an
    /// invitation — the connect panel offers "use a personal code" only then (D8).
    /// Derived at <c>Load</c>; never persisted.</summary>
    [JsonIgnore]
    public bool UsingDefaultServer { get; set; }
}

/// <summary>Load/save of <see cref="ConnectSettings"/>, guarded against concurrent
/// read-modify-write (the UI thread stores a code / clears the key while the background
/// provisioner persists a Hello's issued device id). Keeps the per-server signing key
/// stable across restarts and refuses an unrecognised payload rather than treating it as
/// "no settings". When falling back to the plain per-user directory (e.g.
/// USERPROFILE unavailable for the profile-ACL step — spec/12), it still protects the
/// signing key with the current user's DPAPI scope.</summary>
public sealed class ConnectSettingsStore
{
    public const string DefaultServerFileName = "solvador-server.txt";

    private readonly string directory;
    private readonly bool secureDirectory;
    /// <summary>
    /// One lock covers every read-modify-write. Monitor locks are reentrant, so LoadSaved can take
    /// it again inside Update and LoadOrCreateKey.
    /// </summary>
    private readonly object gate = new();
    private readonly string? defaultServerFile;

    public ConnectSettingsStore(string directory, bool secureDirectory = true, string? defaultServerFile = null)
    {
        this.directory = directory;
        this.secureDirectory = secureDirectory;
        this.defaultServerFile = defaultServerFile;
    }

    public string Path => System.IO.Path.Combine(directory, "connect.json");

    /// <summary>The install-time default server-code file, committed at
    /// <c>%ProgramFiles%\SolvaDor\</c> by the hand-built CI installer.</summary>
    public static string InstalledDefaultServerFile => System.IO.Path.Combine(AppContext.BaseDirectory, DefaultServerFileName);

    public ConnectSettings Load()
    {
        ConnectSettings saved = LoadSaved();
        // The install default is folded only into the returned object, never saved, because Load
        // does not call Save. A later Update rereads the file without it.
        if (saved.ServerCode is null && !saved.ServerCleared)
        {
            string? installDefault = DefaultServer();
            if (installDefault is not null)
            {
                saved.ServerCode = installDefault;
                saved.UsingDefaultServer = true;
            }
        }
        return saved;
    }

    /// <summary>The raw saved file, lock-protected, with no install default
    /// folded in — the base the mutations below read-modify-write.</summary>
    private ConnectSettings LoadSaved()
    {
        lock (gate)
        {
            // A null read becomes empty settings. Load may still supply the install default on top
            // of them.
            return JsonFile.Read<ConnectSettings>(Path) ?? new ConnectSettings();
        }
    }

    /// <summary>The committed default's code, validated like a paste — an
    /// absent or unrecognised file is simply no default.</summary>
    private string? DefaultServer()
    {
        if (defaultServerFile is null || !File.Exists(defaultServerFile))
        {
            return null;
        }
        // Only IOException counts as "no default". Other exceptions from reading the file
        // propagate to the caller.
        try
        {
            // Trim drops a trailing newline in the file. Re-encoding stores the same normalised
            // form that SetServer stores.
            return ServerCode.TryParse(File.ReadAllText(defaultServerFile).Trim(), out ServerCode parsed)
                ? parsed.Encode()
                : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Stores the pasted server code in its encoded form. Also lifts a prior
    /// self-imposed clear (D8) since the member has pasted a code again.</summary>
    public ServerCode SetServer(string code)
    {
        // Validation happens before the lock is taken, so an invalid code throws and leaves the
        // saved file untouched.
        if (!ServerCode.TryParse(code, out ServerCode parsed))
        {
            throw new ArgumentException("That is not a solvaDor server code (it starts with 'pvc1:').", nameof(code));
        }
        Update(s =>
        {
            s.ServerCode = parsed.Encode();
            s.ServerCleared = false;
        });
        return parsed;
    }

    /// <summary>
    /// Setting ServerCleared stops Load from supplying the install default until SetServer clears
    /// the flag again.
    /// </summary>
    public void ClearServer() => Update(s =>
    {
        s.ServerCode = null;
        s.ServerCleared = true;
    });

    /// <summary>The member's "use a personal code" choice (D8): drop the install-time
    /// default, fall the LOCAL adapter back to pasted/entitlement semantics. Unlike
    /// <see cref="ClearServer"/>, this does NOT signal a deliberate clear.</summary>
    public void UseDefaultServer() => Update(s =>
    {
        // With ServerCode null and ServerCleared false, the next Load supplies the install default
        // again whenever that file parses.
        s.ServerCode = null;
        s.ServerCleared = false;
    });

    public void SetAutoConnect(bool enabled) => Update(s => s.AutoConnect = enabled);

    /// <summary>The signing key for the CURRENT server code, created on first use and
    /// reused forever after — rotating it would orphan the member's beacon-confirmed
    /// lease. The whole read-or-create-then-persist runs under the store lock so the
    /// background provisioner's device-id read-modify-write can't clobber the freshly
    /// generated key. Throws if the saved key can't be unprotected — never silently
    /// replaced.</summary>
    public DeviceSigningKey LoadOrCreateKey()
    {
        lock (gate)
        {
            ConnectSettings s = LoadSaved();
            // An existing key always wins. If Unprotect fails, the exception propagates and no
            // replacement key is generated or saved.
            if (s.ProtectedSigningKey is { } protectedKey)
            {
                return DeviceSigningKey.FromPrivateKey(
                    SecretProtector.Unprotect(protectedKey, ConnectSettings.KeyPurpose));
            }

            DeviceSigningKey key = DeviceSigningKey.Generate();
            // The public key is kept in plain form so it can be shown without unprotecting the
            // private key.
            s.SigningPublicKey = key.PublicKey;
            s.ProtectedSigningKey = SecretProtector.Protect(key.ExportPrivateKey(), ConnectSettings.KeyPurpose);
            // The key is saved before the lock is released, so a concurrent Update rereads a file
            // that already holds it.
            Save(s);
            return key;
        }
    }

    private void Update(Action<ConnectSettings> mutation)
    {
        lock (gate)
        {
            ConnectSettings s = LoadSaved();
            mutation(s);
            Save(s);
        }
    }

    private void Save(ConnectSettings s)
    {
        // The directory is ensured on every save, because it may not exist on the first write or
        // may have been removed since.
        if (secureDirectory)
        {
            SecureDirectory.Ensure(directory);
        }
        else
        {
            Directory.CreateDirectory(directory);
        }

        // Save is only reached from inside the lock, via Update and LoadOrCreateKey, so writes
        // never interleave.
        JsonFile.Write(Path, s);
    }
}
