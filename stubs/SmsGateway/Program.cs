// Runs the SMS gateway stand-in: dotnet run --project stubs/SmsGateway -- --urls http://127.0.0.1:5055 [--messages-file sms.jsonl]
using SmsGateway;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
await using var gateway = await SmsGatewayStub.StartAsync(
    configuration["urls"] ?? "http://127.0.0.1:5055",
    configuration["messages-file"]);
await gateway.WaitForShutdownAsync();
