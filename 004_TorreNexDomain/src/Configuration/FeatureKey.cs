/*
 * Lists the switchable features that FeatureFlag rows are keyed on; AdministrationTests walks
 * every member, so adding one changes what those tests expect.
 */
namespace TorreNex.Domain.Configuration;

public enum FeatureKey
{
    ExpiryDateTracking,
    SerialWarrantyTracking,
    MultipleGodowns,
    FractionalQuantities,
    B2BWholesaleBilling,
    Accounting,
    ThermalPrinting,
    A4InvoicePrinting,
    MobileBankingPayments,
    TransactionAudit,
    ExpiryQuarantine,
    NbrEInvoicing,
    SyncInfrastructure,
    MasterDataTransfer,
    CashierCommissions,
    LoyaltyPoints,
    CreditPayments,
    BanglaLedger,
    Delivery,
    Ecommerce,
    Manufacturing
}
