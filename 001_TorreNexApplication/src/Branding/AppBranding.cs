/*
 * Holds the product's fixed display text as compile-time constants and read-only properties, plus
 * a version string read from the entry assembly at runtime. None of these members keeps state, so
 * callers can read them in any order.
 */
using System.Reflection;

namespace TorreNex.Application.Branding;

public static class AppBranding
{
    /// <summary>
    /// Because these are const, their values are copied into each referencing assembly when it is
    /// compiled, so changing one means rebuilding those callers.
    /// </summary>
    public const string ProductName = "TORRENEX";
    public const string ProductSubtitle = "Offline ERP and POS for Bangladesh businesses";
    public const string ProductDescription = "A secure, offline ERP and POS platform for retail, wholesale, inventory, accounting and reporting.";
    public const string CompanyName = "Sample Vendor Co";
    public const string CompanyWebsite = "https://vendor.example/";
    public const string CreatorName = "Sample Founder";
    public const string CreatorPortfolioUrl = "https://founder.vendor.example/";
    public const string SupportEmail = "support@vendor.example";
    public const string SupportPhone = "+10000000000";
    public const string HeadOfficeAddress = "1 Example Street, Example District, Example City 0000";
    public const string PrivacyPolicyUrl = "https://vendor.example/privacy-policy";
    public const string LicenseTermsUrl = "https://vendor.example/license-terms";
    public const string Copyright = "Copyright (c) Sample Vendor Co. All rights reserved.";

    public static string ProductVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// These strings repeat the product and vendor text as literals instead of building it from the
    /// constants above, so any edit to those constants must be copied here by hand.
    /// </summary>
    public static string WindowTitle => "TORRENEX - Sample Vendor Co";
    public static string VendorLine => "Developed and Maintained by Sample Vendor Co. Founder: Sample Founder.";
    public static string DocumentFooter => "TORRENEX | Sample Vendor Co | https://vendor.example/";
    public static string LicenseSummary =>
        "This software is licensed to an authorized client installation only. The offline license is hardware locked and may not be copied, resold, sublicensed or redistributed without written permission from Sample Vendor Co.";
    public static string PrivacySummary =>
        "TORRENEX is designed for offline business operation. Business data is stored locally on the client's computer unless the client separately exports, backs up or shares that data. Sample Vendor Co does not require live cloud access for normal POS, inventory, accounting or reporting workflows.";
}
