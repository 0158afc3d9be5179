/*
 * An immutable display row for one journal entry's amounts and its balance flag.
 */
namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed record JournalEntryRowViewModel(
    DateTime Date,
    string VoucherNo,
    string Source,
    string Narration,
    decimal Debit,
    decimal Credit,
    bool IsBalanced);
