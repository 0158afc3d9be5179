/*
 * Writes each message's purpose, recipient, round-trip-formatted UTC request time and body to
 * standard output instead of sending it, and completes synchronously.
 */
using TorreNex.Application.Messaging;

namespace TorreNex.Infrastructure.Messaging;

public sealed class ConsoleSmsService : ISmsService
{
    public Task SendAsync(SmsMessage message, CancellationToken cancellationToken = default)
    {
        Console.WriteLine(
            "[ZaldaNia BD Local SMS Gateway] " +
            $"Purpose={message.Purpose}; To={message.PhoneNumber}; RequestedAtUtc={message.RequestedAtUtc:O}; Body={message.Body}");

        return Task.CompletedTask;
    }
}
