/*
 * Immutable record describing a print outcome: document type, output path, whether it reached a
 * printer, and a message.
 */
namespace TorreNex.Application.Printing;

public sealed record PrintedDocumentResult(
    string DocumentType,
    string OutputPath,
    bool SentToPrinter,
    string Message);
