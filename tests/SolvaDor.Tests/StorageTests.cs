/*
 * Covers on-disk state. JsonFile writes replace the file whole and refuse null, SecretProtector
 * ties a secret to its purpose string, and ConnectSettingsStore tracks the chosen server and keeps
 * one signing key per directory. A module initializer gives the run its own data directory before
 * any test runs, unless the variable is already set. Each test works in its own temporary
 * directory.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Security;
using SolvaDor.Core.Storage;
using Xunit;

namespace SolvaDor.Tests;

public class StorageTests
{
    /// <summary>
    /// Code that has no directory parameter (the secret protector's keys) reads PilotPaths.Root, so
    /// the test run gets a data root of its own unless one is given.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataRoot()
    {
        // Runs once when the assembly loads, and an empty value counts as unset.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PilotPaths.DataDirectoryVariable)))
            Environment.SetEnvironmentVariable(PilotPaths.DataDirectoryVariable, Directory.CreateTempSubdirectory("solvador-tests-").FullName);
    }

    sealed record Sample(string Name, int Count);

    [Fact]
    public void JsonFileReplacesAtomicallyAndRefusesNull()
    {
        var dir = Directory.CreateTempSubdirectory("solvador-json-").FullName;
        var path = Path.Combine(dir, "state.json");
        // A missing file reads as null rather than throwing.
        Assert.Null(JsonFile.Read<Sample>(path));

        JsonFile.Write(path, new Sample("a", 1));
        JsonFile.Write(path, new Sample("b", 2));
        Assert.Equal(new Sample("b", 2), JsonFile.Read<Sample>(path));
        // Only state.json remains after two writes, so no temporary file is left beside it.
        Assert.Equal([path], Directory.GetFiles(dir));

        // Writing null throws and leaves the last good content in place.
        Assert.Throws<ArgumentException>(() => JsonFile.Write<Sample?>(path, null));
        Assert.Equal(new Sample("b", 2), JsonFile.Read<Sample>(path));
        // A file that holds JSON null is treated as invalid data, unlike a missing file, which
        // reads as null.
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => JsonFile.Read<Sample>(path));
    }

    [Fact]
    public void SecretOpensOnlyUnderItsPurpose()
    {
        var sealed_ = SecretProtector.Protect("secret", "purpose-a");
        Assert.Equal("secret", SecretProtector.Unprotect(sealed_, "purpose-a"));
        Assert.ThrowsAny<CryptographicException>(() => SecretProtector.Unprotect(sealed_, "purpose-b"));
    }

    [Fact]
    public void ConnectSettingsFollowTheServerChoices()
    {
        var dir = Directory.CreateTempSubdirectory("solvador-connect-").FullName;
        // Two server codes that differ in port and key text. The installed one is written with a
        // trailing newline, and Load still returns exactly the encoded form.
        var installed = new ServerCode("127.0.0.1", 8443, new string('A', 64));
        var personal = new ServerCode("127.0.0.1", 9443, new string('B', 64));
        var defaultFile = Path.Combine(dir, ConnectSettingsStore.DefaultServerFileName);
        File.WriteAllText(defaultFile, installed.Encode() + "\n");
        var store = new ConnectSettingsStore(Path.Combine(dir, "client"), defaultServerFile: defaultFile);

        // With no choice made, the store reports the default file's code and sets
        // UsingDefaultServer.
        Assert.Equal((installed.Encode(), true), (store.Load().ServerCode, store.Load().UsingDefaultServer));
        store.SetServer(personal.Encode());
        Assert.Equal((personal.Encode(), false), (store.Load().ServerCode, store.Load().UsingDefaultServer));
        store.ClearServer();
        // Clearing leaves no server at all instead of falling back to the default, and it sets
        // ServerCleared.
        Assert.Equal((null, true), (store.Load().ServerCode, store.Load().ServerCleared));
        // UseDefaultServer undoes the clearing and brings back the installed code.
        store.UseDefaultServer();
        Assert.Equal(installed.Encode(), store.Load().ServerCode);
        // A string that does not parse as a server code is refused.
        Assert.Throws<ArgumentException>(() => store.SetServer("pvc1:nonsense"));
    }

    [Fact]
    public void ConnectSettingsKeepOneSigningKey()
    {
        var dir = Directory.CreateTempSubdirectory("solvador-key-").FullName;
        // Three store instances share one directory. The first creates the key, the second loads
        // the same one, and Load on the third reports its public key.
        using var first = new ConnectSettingsStore(dir).LoadOrCreateKey();
        using var again = new ConnectSettingsStore(dir).LoadOrCreateKey();
        Assert.Equal(first.PublicKey, again.PublicKey);
        Assert.Equal(first.PublicKey, new ConnectSettingsStore(dir).Load().SigningPublicKey);
    }
}
