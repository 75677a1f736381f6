/*
 * Checks the local bridge three ways: a message and its reply cross the companion named pipe, a
 * quick-drop request passes or fails Validate by its input and output paths, and the launch policy
 * gives no answer while no main session is reachable. The pipe test starts the listener, sends,
 * and only then cancels and awaits the listener task.
 */
using RenriRio.LocalBridge;
using Xunit;

namespace RenriRio.Tests;

public sealed class LocalBridgeTests
{
    [Fact]
    public async Task Companion_pipe_carries_a_message_and_its_reply_both_ways()
    {
        using var stop = new CancellationTokenSource();
        // The handler makes each reply field depend on the message: Ok only for the command
        // "reveal", Detail joining four message fields with '|', and X and Y each raised by one,
        // so 10 and 20 come back as 11 and 21.
        var server = LocalPipe.ListenAsync(BridgePaths.CompanionPipe, message => Task.FromResult(new BridgeReply(
            message.Command == "reveal",
            $"{message.Value}|{message.Arabic}|{message.Activation}|{message.MainPipe}", message.X + 1, message.Y + 1)), stop.Token);

        var reply = await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new BridgeMessage(
            "reveal", "Ready", 10, 20, true, "MEPX.Main.key", null, null, ActivationReason.WindowSameProcess), 5000);

        Assert.True(reply.Ok);
        Assert.Equal("Ready|True|WindowSameProcess|MEPX.Main.key", reply.Detail);
        Assert.Equal((11d, 21d), (reply.X, reply.Y));
        stop.Cancel();
        await server;
    }

    [Fact]
    public void Drop_request_accepts_a_workbook_and_refuses_bad_inputs()
    {
        var folder = Directory.CreateTempSubdirectory("renririo-drop-").FullName;
        try
        {
            var boq = Path.Combine(folder, "boq.xlsx");
            File.WriteAllBytes(boq, [1, 2, 3, 4]);
            var output = Path.Combine(folder, "boq - MEP Breakdown.xlsx");
            // Accepted case: one .xlsx input and a distinct .xlsx output, and Validate passes
            // although the input holds only four arbitrary bytes.
            new QuickDropRequest(Guid.NewGuid(), [boq], output, false, false).Validate();

            var text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "x");
            var link = Path.Combine(folder, "linked.xlsx");
            File.CreateSymbolicLink(link, boq);
            // A .txt input, an .xls output and an output equal to the input each raise
            // InvalidDataException, while a symbolic-link input raises IOException instead.
            Assert.Throws<InvalidDataException>(() => new QuickDropRequest(Guid.NewGuid(), [text], Path.Combine(folder, "out"), false, false).Validate());
            Assert.Throws<InvalidDataException>(() => new QuickDropRequest(Guid.NewGuid(), [boq], Path.Combine(folder, "out.xls"), false, false).Validate());
            Assert.Throws<InvalidDataException>(() => new QuickDropRequest(Guid.NewGuid(), [boq], boq, false, false).Validate());
            Assert.Throws<IOException>(() => new QuickDropRequest(Guid.NewGuid(), [link], output, false, false).Validate());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Launch_is_not_authorized_while_no_main_session_answers()
    {
        // No main session is recorded here; the wait is cut short by the token, which Program.Main
        // counts as a refusal (exit code 7) like a false answer.
        using var shortWait = new CancellationTokenSource(300);
        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => QuickDropLaunchPolicy.IsAuthorizedByActiveMainAsync(shortWait.Token));
    }
}
