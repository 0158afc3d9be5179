/*
 * Sends an SMS by posting a JSON body with the configured key, sender id, recipient number and
 * text to an HTTP endpoint, reading all three settings from the SmsSettings configuration section
 * on every call. When the key or URL is blank it logs a warning and returns without sending. A
 * non-success status or an exception thrown during the send is logged, not rethrown, so the
 * returned task completes normally and callers cannot tell from it whether delivery worked.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorreNex.Application.Messaging;

namespace TorreNex.Infrastructure.Messaging;

public sealed class BangladeshiSmsService : ISmsService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<BangladeshiSmsService> _logger;

    public BangladeshiSmsService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<BangladeshiSmsService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task SendAsync(SmsMessage message, CancellationToken cancellationToken = default)
    {
        var apiKey = _configuration["SmsSettings:ApiKey"];
        var senderId = _configuration["SmsSettings:SenderId"];
        var apiUrl = _configuration["SmsSettings:ApiUrl"];

        // A missing SenderId does not block sending; it is then serialized as a JSON null.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiUrl))
        {
            _logger.LogWarning("SMS sending skipped: ApiKey or ApiUrl not configured. SMS Content: {Body}", message.Body);
            return;
        }

        try
        {
            using var client = _httpClientFactory.CreateClient();
            
            // The anonymous object's property names become the JSON field names exactly as
            // written, because no naming policy is passed to the serializer.
            var payload = new
            {
                api_key = apiKey,
                senderid = senderId,
                number = message.PhoneNumber,
                message = message.Body
            };

            var jsonContent = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await client.PostAsync(apiUrl, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("SMS successfully sent to {Number}", message.PhoneNumber);
            }
            else
            {
                _logger.LogError("Failed to send SMS to {Number}. Status: {Status}", message.PhoneNumber, response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred while sending SMS to {Number}", message.PhoneNumber);
        }
    }
}
