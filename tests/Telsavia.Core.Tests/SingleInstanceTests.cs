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
        SingleInstance.StartListener(command => received.TrySetResult(command), stop.Token);
        await Task.Delay(300);

        Assert.True(SingleInstance.TrySignal("settings"));
        Assert.Equal("settings", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        stop.Cancel();
    }
}
