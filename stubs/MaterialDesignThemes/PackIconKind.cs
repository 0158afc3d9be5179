// Stand-in for MaterialDesignThemes.Wpf.PackIconKind (package not served): only the kinds TorreNex.Desktop uses.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    ViewDashboardOutline,
    CartOutline,
    CashRegister,
    PackageVariant,
    Analytics,
    Warehouse,
    CalendarClockOutline,
    BarcodeScan,
    Receipt,
    AccountGroupOutline,
    ChartBar,
    CashMinus,
    BookOpenPageVariant,
    DatabaseCogOutline,
    DeleteRestore,
    AccountServiceOutline,
    AccountOutline,
    CogOutline
}
