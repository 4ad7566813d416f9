// Stand-in for the Discord client (a host program that is not rebuilt here): it listens on the
// IPC socket that Discord opens on Linux and macOS, answers the handshake with READY, answers
// pings, and hands on each activity it receives.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telsavia.Stubs.DiscordStub;

/// <summary>
/// Serves the Discord IPC protocol on a Unix socket, with one task per client. Each frame is an
/// 8-byte header holding a little-endian opcode and body length, followed by a JSON body. A
/// handshake gets a fixed READY reply. SET_ACTIVITY raises ActivityReceived with a copy of the
/// activity and echoes it back with the request's nonce. A ping is answered by a pong with the same
/// body, and a close frame or a failed read ends that client.
/// </summary>
public sealed class DiscordIpcStub : IAsyncDisposable
{
    private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly CancellationTokenSource _stop = new();
    private readonly string _path;

    /// <summary>Each SET_ACTIVITY's activity (null when cleared).</summary>
    public event Action<JsonNode?>? ActivityReceived;

    public DiscordIpcStub(string path)
    {
        _path = path;
        File.Delete(path);
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen();
        _ = AcceptAsync();
    }

    /// <summary>Where the Discord client listens: the first of XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP, else /tmp.</summary>
    public static string DefaultPath()
    {
        var folder = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }.Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/tmp";
        return Path.Combine(folder, "discord-ipc-0");
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await _listener.AcceptAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(Socket client)
    {
        await using var stream = new NetworkStream(client, ownsSocket: true);
        var header = new byte[8];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, _stop.Token);
                int op = BinaryPrimitives.ReadInt32LittleEndian(header), length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var body = new byte[length];
                await stream.ReadExactlyAsync(body, _stop.Token);
                var message = JsonNode.Parse(body);
                var command = message?["cmd"]?.GetValue<string>();
                switch (op)
                {
                    case Handshake:
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject { ["cdn_host"] = "cdn.example", ["api_endpoint"] = "//api.example", ["environment"] = "production" },
                                ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in", ["discriminator"] = "0", ["avatar"] = null },
                            },
                        });
                        break;
                    case Frame when command == "SET_ACTIVITY":
                        var activity = message!["args"]?["activity"];
                        ActivityReceived?.Invoke(activity?.DeepClone());
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = message["nonce"]?.DeepClone(), ["data"] = activity?.DeepClone(),
                        });
                        break;
                    case Ping:
                        await SendAsync(stream, Pong, message);
                        break;
                    case Close:
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or JsonException) { }
    }

    private static async Task SendAsync(Stream stream, int op, JsonNode? payload)
    {
        var body = Encoding.UTF8.GetBytes(payload?.ToJsonString() ?? "{}");
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
        await stream.FlushAsync();
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Dispose();
        File.Delete(_path);
        return ValueTask.CompletedTask;
    }
}
