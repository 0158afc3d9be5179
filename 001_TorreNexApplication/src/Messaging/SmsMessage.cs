/*
 * Immutable SMS request holding the number, text, purpose and a UTC request time.
 */
namespace TorreNex.Application.Messaging;

public sealed record SmsMessage(
    string PhoneNumber,
    string Body,
    string Purpose,
    DateTime RequestedAtUtc);
