/*
 * Lists the fixed set of system ledger accounts, each with a code, a name and an account-type
 * string, that AccountingService seeds into the ledger.
 */
namespace TorreNex.Infrastructure.Accounting;

internal sealed record AccountSeed(string Code, string Name, string AccountType);

internal static class ChartOfAccounts
{
    /// <summary>
    /// Codes must stay unique and match the literal codes AccountingService posts to, such as 1100,
    /// 1200, 2000, 2100, 4000 and 5000; removing one makes its postings throw.
    /// </summary>
    public static IReadOnlyList<AccountSeed> Accounts { get; } =
    [
        new("1000", "Cash on Hand", "Asset"),
        new("1010", "Bank / Card Clearing", "Asset"),
        new("1020", "Mobile Banking Wallet", "Asset"),
        new("1100", "Accounts Receivable", "Asset"),
        new("1200", "Inventory Asset", "Asset"),
        new("2000", "VAT Payable", "Liability"),
        new("2100", "Accounts Payable", "Liability"),
        new("4000", "Sales Revenue", "Income"),
        new("5000", "Cost of Goods Sold", "CostOfGoodsSold"),
        new("6100", "Rent Expense", "Expense"),
        new("6200", "Salary Expense", "Expense"),
        new("6300", "Utilities Expense", "Expense"),
        new("6400", "Marketing Expense", "Expense"),
        new("6500", "Miscellaneous Expense", "Expense")
    ];
}
