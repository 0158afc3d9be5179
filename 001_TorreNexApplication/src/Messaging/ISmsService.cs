/*
 * Sends a single SMS message asynchronously, with cancellation support.
 */
namespace TorreNex.Application.Messaging;

public interface ISmsService
{
    Task SendAsync(SmsMessage message, CancellationToken cancellationToken = default);
}
