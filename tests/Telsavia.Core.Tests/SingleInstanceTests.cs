using System.Diagnostics;
using Telsavia.Core.Integrations;

namespace Telsavia.Core.Tests;

public class SingleInstanceTests
{
    [Fact]
    public async Task ASignalReachesTheListener_AndWithoutOneItFailsQuickly()
    {
        var watch = Stopwatch.StartNew();
        Assert.False(SingleInstance.TrySignal("library"));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));

        using var stop = new CancellationTokenSource();
        var received = new TaskCompletionSource<string>();
        var dialogOpen = new ManualResetEventSlim();
        SingleInstance.StartListener(command => { received.TrySetResult(command); dialogOpen.Wait(); }, stop.Token);
        await Task.Delay(300);

        Assert.True(SingleInstance.TrySignal("settings"));
        Assert.Equal("settings", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The first handler is still busy (a modal Settings dialog): the next launch still gets through.
        // On Unix the listener's last pipe still takes a caller until it is closed, and that caller gets no answer.
        await Task.Run(async () => { while (!SingleInstance.TrySignal("library")) await Task.Delay(100, stop.Token); }).WaitAsync(TimeSpan.FromSeconds(5));
        dialogOpen.Set();
        stop.Cancel();
    }
}
