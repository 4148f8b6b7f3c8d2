/*
 * Starts a named-pipe server under a fresh name and sends it two requests. A handled command
 * returns its fields, while a thrown ArgumentException comes back as a failed response that
 * carries the exception message. The test then cancels the server and checks that a later send to
 * the same name fails with InvalidOperationException.
 */
using SolvaDor.Core.Ipc;
using Xunit;

namespace SolvaDor.Tests;

public class PipeIpcTests
{
    [Fact]
    public async Task AnswersOverARealPipeAndTurnsArgumentErrorsIntoFailures()
    {
        // The GUID suffix gives each run its own pipe name, so no two runs share a pipe.
        string name = "solvaDor.test." + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var serving = PipeIpc.ServeAsync(name, PipeIpc.CreateSecurity(includeInteractiveUsers: false), (request, _) =>
            request.Command == "echo"
                ? Task.FromResult(PipeResponse.Success(new { Text = request.Arg("text"), Done = true }))
                : throw new ArgumentException($"Unknown '{request.Command}'."), stop.Token);

        var echoed = await PipeIpc.SendAsync(name, new PipeRequest("echo", new Dictionary<string, string> { ["text"] = "hi" }), TimeSpan.FromSeconds(10));
        var refused = await PipeIpc.SendAsync(name, new PipeRequest("nope"), TimeSpan.FromSeconds(10));

        Assert.True(echoed.Ok);
        // Fields are read back by lowercase name and as strings, so the bool Done reads as "True".
        Assert.Equal(("hi", "True"), (echoed.GetField("text"), echoed.GetField("done")));
        Assert.Equal(("Unknown 'nope'.", false), (refused.Error, refused.Ok));
        stop.Cancel();
        // Cancelling the token ends ServeAsync with an OperationCanceledException or a subtype,
        // which the awaited task rethrows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
        // With no server left, a send under a 300 ms timeout fails with InvalidOperationException
        // instead of waiting on.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PipeIpc.SendAsync(name, new PipeRequest("echo"), TimeSpan.FromMilliseconds(300)));
    }
}
