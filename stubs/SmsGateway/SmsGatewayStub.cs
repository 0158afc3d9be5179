// Stand-in for the outside SMS gateway (not reachable here): accepts the JSON that BangladeshiSmsService posts and records each message.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmsGateway;

public sealed record SmsGatewayMessage(string? Number, string? Message, string? Sender);

public sealed class SmsGatewayStub : IAsyncDisposable, IDisposable
{
    // Bangla text stays readable in the file.
    private static readonly JsonSerializerOptions FileJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly WebApplication _app;
    private readonly List<SmsGatewayMessage> _messages = new();
    private readonly string? _messagesFile;

    private SmsGatewayStub(string url, string? messagesFile)
    {
        _messagesFile = messagesFile;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        _app = builder.Build();
        // Any POST path is the send endpoint, so SmsSettings:ApiUrl may name whatever path it likes.
        _app.MapPost("/{**path}", (SmsGatewayRequest request) => Record(request));
        _app.MapGet("/messages", () => Messages);
    }

    /// <summary>The messages received so far, oldest first.</summary>
    public IReadOnlyList<SmsGatewayMessage> Messages
    {
        get
        {
            lock (_messages)
            {
                return _messages.ToArray();
            }
        }
    }

    /// <summary>Starts the gateway on <paramref name="url"/>; each message is also appended to <paramref name="messagesFile"/> as a JSON line when given.</summary>
    public static async Task<SmsGatewayStub> StartAsync(string url, string? messagesFile = null, CancellationToken cancellationToken = default)
    {
        var gateway = new SmsGatewayStub(url, messagesFile);
        await gateway._app.StartAsync(cancellationToken);
        return gateway;
    }

    public Task WaitForShutdownAsync(CancellationToken cancellationToken = default) => _app.WaitForShutdownAsync(cancellationToken);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private IResult Record(SmsGatewayRequest request)
    {
        var message = new SmsGatewayMessage(request.Number, request.Message, request.SenderId);
        lock (_messages)
        {
            _messages.Add(message);
            if (!string.IsNullOrEmpty(_messagesFile))
            {
                File.AppendAllText(_messagesFile, JsonSerializer.Serialize(message, FileJsonOptions) + Environment.NewLine);
            }
        }

        return Results.Ok(new { status = "sent" });
    }

    private sealed record SmsGatewayRequest(
        [property: JsonPropertyName("api_key")] string? ApiKey,
        [property: JsonPropertyName("senderid")] string? SenderId,
        [property: JsonPropertyName("number")] string? Number,
        [property: JsonPropertyName("message")] string? Message);
}
