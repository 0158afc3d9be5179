/*
 * Holds the fixed chart-of-accounts codes and maps free-text payment methods and expense
 * categories onto them, normalizing the text first.
 */
using System.Linq;

namespace TorreNex.Application.Accounting;

public static class SystemAccountCodes
{
    public const string CashOnHand = "1000";
    public const string BankOrCardClearing = "1010";
    public const string MobileBanking = "1020";
    public const string AccountsReceivable = "1100";
    public const string InventoryAsset = "1200";
    public const string VatPayable = "2000";
    public const string AccountsPayable = "2100";
    public const string SalesRevenue = "4000";
    public const string CostOfGoodsSold = "5000";
    public const string RentExpense = "6100";
    public const string SalaryExpense = "6200";
    public const string UtilitiesExpense = "6300";
    public const string MarketingExpense = "6400";
    public const string MiscExpense = "6500";

    public static string ResolvePaymentAssetAccount(string paymentMethod, bool paidImmediately)
    {
        // Anything not settled at once is booked to receivables, whatever the payment method.
        if (!paidImmediately)
        {
            return AccountsReceivable;
        }

        // For example, 'Bank Transfer' normalizes to banktransfer and maps to 1010, 'bKash' maps
        // to 1020, and any unmatched text maps to cash, 1000.
        return Normalize(paymentMethod) switch
        {
            "card" or "bank" or "bankcard" or "banktransfer" or "bankaccount" => BankOrCardClearing,
            "mobilebanking" or "mobile" or "rocket" or "bkash" or "nagad" => MobileBanking,
            _ => CashOnHand
        };
    }

    public static string ResolveExpenseAccount(string category)
    {
        // Unmatched categories, including spellings not listed here, go to miscellaneous expense,
        // 6500.
        return Normalize(category) switch
        {
            "rent" => RentExpense,
            "salary" or "salaries" or "payroll" => SalaryExpense,
            "utility" or "utilities" => UtilitiesExpense,
            "marketing" or "advertising" => MarketingExpense,
            _ => MiscExpense
        };
    }

    private static string Normalize(string value)
    {
        // Keeps only letters and digits and lowercases them invariantly, so 'B-Kash' and ' bKash '
        // both become bkash; a null value throws.
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
