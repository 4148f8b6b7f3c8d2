/*
 * Checks two things about PowerShell. A script with double and single quotes and non-ASCII text
 * reaches the powershell executable found on PATH unchanged, which the test confirms by finding
 * the script in the log that executable writes. Literal doubles single quotes, including U+2019,
 * which PowerShell also reads as a single quote.
 */
using SolvaDor.Core.Processes;
using Xunit;

namespace SolvaDor.Tests;

public class PowerShellTests
{
    [Fact]
    public async Task RunCheckedAsync_HandsTheScriptOverUnchanged()
    {
        var data = StubEnvironment.Use();
        var script = "Write-Output \"a b\" 'c'; Set-Thing -Name " + PowerShell.Literal("näme " + Guid.NewGuid());

        await new PowerShell(new ProcessRunner()).RunCheckedAsync(script, "Testing");

        Assert.Contains(script, File.ReadAllText(Path.Combine(data, "powershell-stub.log")));
    }

    [Fact]
    public void Literal_DoublesEverySingleQuotePowerShellReads()
    {
        Assert.Equal("'it''s'", PowerShell.Literal("it's"));
        Assert.Equal("'a\u2019\u2019b'", PowerShell.Literal("a\u2019b"));
    }
}
