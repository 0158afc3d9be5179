/*
 * Translates interface text between English and Bangla, formats and parses numbers with Bengali
 * digits, and stores the chosen language in a JSON settings file. A static table maps English text
 * keys to Bangla strings; Translate returns the table entry only while the current language is
 * Bangla and otherwise hands back the key itself. The constructor loads the saved language from
 * the "Localization" section of the settings file. SetLanguage and ToggleLanguage change the
 * language, write it back through PersistLanguage and then raise LanguageChanged. GetDictionary
 * returns a live read-only view that follows later switches, and the number helpers add or remove
 * Bengali digits according to the current language.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorreNex.Application.Localization;

namespace TorreNex.Desktop.Services;

/// <summary>
/// Holds one piece of mutable state, CurrentLanguage, and one file path; the translation table and
/// the formatting culture are static and shared by all instances.
/// </summary>
public sealed class LanguageService : ILanguageService
{
    /// <summary>
    /// Shared across every write so the settings file is written back with indentation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// Assigned once in the constructor. ReadSettings and PersistLanguage both use it, so the
    /// language is read from and written to the same file.
    /// </summary>
    private readonly string _settingsPath;

    /// <summary>
    /// Keys are the English text itself, so English mode needs no table. Lookups use
    /// OrdinalIgnoreCase, so "dashboard" finds "Dashboard", but spaces and punctuation must match
    /// exactly: "Products exported successfully." and the same text without the final period are
    /// separate entries. The initializer uses indexer assignments, so a key that repeats (ignoring
    /// case) keeps its last value and does not throw. Placeholders such as {0}, {0:N2} and named
    /// tokens like {Name} appear in the Bangla values just as in their keys, so the same format
    /// arguments fit either language.
    /// </summary>
    private static readonly Dictionary<string, string> BanglaTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = "ড্যাশবোর্ড",
        ["POS"] = "বিক্রি কাউন্টার",
        ["Cashbox"] = "ক্যাশবক্স",
        ["Stock Intelligence"] = "স্টক বিশ্লেষণ",
        ["Godowns"] = "গোডাউন",
        ["Expiry Watch"] = "মেয়াদ পর্যবেক্ষণ",
        ["Serials & Warranty"] = "সিরিয়াল ও ওয়ারেন্টি",
        ["B2B Billing"] = "পাইকারি বিল",
        ["Customer Credit"] = "কাস্টমার ক্রেডিট",
        ["Reports"] = "রিপোর্ট",
        ["Expenses"] = "খরচ",
        ["Accounting"] = "হিসাব",
        ["Database & Backup"] = "ডেটাবেস ও ব্যাকআপ",
        ["Recycle Bin"] = "রিসাইকেল বিন",
        ["Profile"] = "প্রোফাইল",
        ["Legal & Support"] = "আইনি ও সহায়তা",
        ["Theme"] = "থিম",
        ["Settings"] = "সেটিংস",
        ["Reports Dashboard"] = "রিপোর্ট ড্যাশবোর্ড",
        ["Sales, profit, dues, cash and inventory"] = "বিক্রয়, লাভ, বকেয়া, নগদ এবং ইনভেন্টরি",
        ["Daily Sales"] = "প্রতিদিনের বিক্রয়",
        ["30-Day Revenue"] = "৩০ দিনের বিক্রয়",
        ["Category Revenue"] = "বিভাগ অনুযায়ী বিক্রয়",
        ["VAT / Tax Summary"] = "ভ্যাট / ট্যাক্স সারসংক্ষেপ",
        ["Near Expiry Watch"] = "মেয়াদ শেষ হওয়ার পথে",
        ["Taxable Sales"] = "করযোগ্য বিক্রয়",
        ["VAT Collected"] = "ভ্যাট সংগ্রহ",
        ["Profit & Loss"] = "লাভ ও ক্ষতি",
        ["Section"] = "বিভাগ",
        ["Line"] = "লাইন",
        ["Amount"] = "পরিমাণ",
        ["Daily Cash Book"] = "প্রতিদিনের ক্যাশ বই",
        ["Voucher"] = "ভাউচার",
        ["Type"] = "ধরন",
        ["Details"] = "বিস্তারিত",
        ["Name"] = "নাম",
        ["Inflow"] = "আয় (ইনফ্লো)",
        ["Outflow"] = "ব্যয় (আউটফ্লো)",
        ["Inventory Valuation"] = "ইনভেন্টরি মূল্যায়ন",
        ["Average Cost"] = "গড় খরচ",
        ["Value"] = "মূল্য",
        ["Category Performance"] = "ক্যাটাগরি পারফরম্যান্স",
        ["Share"] = "অংশ",
        ["Days"] = "দিন",
        ["Reports refreshed."] = "রিপোর্ট রিফ্রেশ করা হয়েছে।",
        ["Grand Audit Report"] = "গ্র্যান্ড অডিট রিপোর্ট",
        ["Revenue, profit, cash flow and inventory valuation analytics"] = "রাজস্ব, লাভ, নগদ প্রবাহ এবং ইনভেন্টরি মূল্যায়ন বিশ্লেষণ",
        ["Reports subtitle"] = "রাজস্ব, লাভ, নগদ প্রবাহ এবং ইনভেন্টরি মূল্যায়ন বিশ্লেষণ",
        ["PDF"] = "পিডিএফ (PDF)",
        ["Excel"] = "এক্সেল (Excel)",
        ["Grand Audit"] = "গ্র্যান্ড অডিট",
        ["User Management"] = "ব্যবহারকারী ব্যবস্থাপনা",
        ["Toggle navigation"] = "নেভিগেশন খুলুন/বন্ধ করুন",
        ["Switch language"] = "ভাষা পরিবর্তন",

        // Language settings and profile
        ["Language"] = "ভাষা",
        ["English"] = "English",
        ["Bangla"] = "বাংলা",
        ["Status"] = "অবস্থা",
        ["Hardware ID"] = "হার্ডওয়্যার আইডি",
        ["Activated (Hardware Locked)"] = "সক্রিয় (হার্ডওয়্যার লকড)",
        ["Unregistered"] = "অনিবন্ধিত",
        ["Current version"] = "বর্তমান ভার্সন",
        ["Opened {0}"] = "{0} খোলা হয়েছে",
        ["Check for Update"] = "আপডেট চেক করুন",
        ["Checking..."] = "চেক করা হচ্ছে...",
        ["Up to date"] = "সফটওয়্যারটি আপ-টু-ডেট আছে",
        ["New version {0} found. Starting download..."] = "নতুন ভার্সন {0} পাওয়া গেছে। ডাউনলোড শুরু হচ্ছে...",
        ["Download finished. Ready to install."] = "ডাউনলোড শেষ। ইনস্টল করতে ক্লিক করুন।",
        ["This copy was not installed by the TORRENEX updater. Install the latest TORRENEX Setup once, then in-app updates will work."] = "এই কপিটি TORRENEX আপডেটার দিয়ে ইনস্টল করা হয়নি। একবার সর্বশেষ TORRENEX Setup ইনস্টল করুন, এরপর সফটওয়্যারের ভিতর থেকেই আপডেট কাজ করবে।",
        ["This copy was not installed by the TORRENEX updater. Opening the official setup so future in-app updates will work."] = "এই কপিটি TORRENEX আপডেটার দিয়ে ইনস্টল করা হয়নি। ভবিষ্যতে সফটওয়্যারের ভিতর থেকেই আপডেট চালু করতে অফিসিয়াল সেটআপ খোলা হচ্ছে।",
        ["Not Installed"] = "ইনস্টল করা নেই",
        ["Idle"] = "অপেক্ষা করছে",
        ["Choose software language"] = "সফটওয়্যারের ভাষা বেছে নিন",
        ["Language Settings"] = "ভাষা সেটিংস",
        ["Choose the language used across the software."] = "সফটওয়্যারের সব স্ক্রিনে কোন ভাষা ব্যবহার হবে তা বেছে নিন।",
        ["Light or dark theme"] = "লাইট বা ডার্ক থিম",

        // User Management translations
        ["Users"] = "ব্যবহারকারীগণ",
        ["Roles & Permissions"] = "ভূমিকা এবং অনুমতি",
        ["Display Name"] = "প্রদর্শিত নাম",
        ["Roles"] = "ভূমিকা",
        ["Actions"] = "অ্যাকশন",
        ["User accounts"] = "ব্যবহারকারী হিসাব",
        ["Godown"] = "গোডাউন",
        ["Manager"] = "ম্যানেজার",
        ["Racks"] = "র্যাক",
        ["Add"] = "যোগ করুন",
        ["Action"] = "অ্যাকশন",
        ["Reset password"] = "পাসওয়ার্ড রিসেট",
        ["Block/Unblock"] = "ব্লক/আনব্লক",
        ["Select a user"] = "একজন ব্যবহারকারী নির্বাচন করুন",
        ["Create New User"] = "নতুন ব্যবহারকারী তৈরি করুন",
        ["Role"] = "ভূমিকা",
        ["Create User"] = "ব্যবহারকারী তৈরি করুন",
        ["Assign Role"] = "ভূমিকা বরাদ্দ করুন",
        ["Set Selected User Role"] = "নির্বাচিত ব্যবহারকারীর ভূমিকা সেট করুন",
        ["Save Permissions"] = "অনুমতি সংরক্ষণ করুন",
        ["Select a user from the table"] = "টেবিল থেকে একজন ব্যবহারকারী নির্বাচন করুন",
        ["Create Role"] = "ভূমিকা তৈরি করুন",
        ["Role name"] = "ভূমিকার নাম",
        ["Description"] = "বিবরণ",
        ["Role description"] = "ভূমিকার বিবরণ",
        ["Save Role Permissions"] = "অনুমতি সংরক্ষণ করুন",
        ["Block or unblock user"] = "ব্যবহারকারী ব্লক বা আনব্লক করুন",

        ["View"] = "দেখুন",
        ["Access"] = "প্রবেশাধিকার",
        ["Apply Discount"] = "ছাড় প্রয়োগ",
        ["Create Invoice"] = "ইনভয়েস তৈরি",
        ["Delete Invoice"] = "ইনভয়েস বাতিল/মুছুন",
        ["Edit"] = "সম্পাদনা",
        ["Delete"] = "মুছুন",
        ["View Godowns"] = "গোডাউন দেখুন",
        ["Adjust Stock"] = "স্টক সমন্বয়",
        ["Post Journal"] = "জার্নাল পোস্ট",
        ["Manage"] = "পরিচালনা",
        ["Manage Users"] = "ইউজার পরিচালনা",
        ["View Audit Trail"] = "অডিট ট্রেইল দেখুন",

        ["View the dashboard."] = "ড্যাশবোর্ড দেখার অনুমতি।",
        ["Access the retail POS screen."] = "রিটেইল POS স্ক্রিন ব্যবহারের অনুমতি।",
        ["Apply checkout discounts."] = "চেকআউটে ছাড় দেওয়ার অনুমতি।",
        ["Create sales invoices."] = "বিক্রয় ইনভয়েস তৈরি করার অনুমতি।",
        ["Delete or void invoices."] = "ইনভয়েস বাতিল বা মুছে ফেলার অনুমতি।",
        ["View inventory."] = "ইনভেন্টরি দেখার অনুমতি।",
        ["Create and edit inventory items."] = "পণ্য তৈরি ও সম্পাদনার অনুমতি।",
        ["Delete inventory items."] = "ইনভেন্টরি পণ্য মুছে ফেলার অনুমতি।",
        ["View godown and rack locations."] = "গোডাউন ও র্যাক লোকেশন দেখার অনুমতি।",
        ["View customer credit and account statements."] = "কাস্টমার ক্রেডিট ও হিসাব বিবরণী দেখার অনুমতি।",
        ["Update customer limits, payments, imports, and deletions."] = "কাস্টমার লিমিট, পেমেন্ট, ইমপোর্ট ও মুছে ফেলা পরিচালনার অনুমতি।",
        ["Manage inventory godowns and racks."] = "ইনভেন্টরি গোডাউন এবং র্যাক পরিচালনার অনুমতি।",
        ["Adjust stock levels manually."] = "স্টকের পরিমাণ ম্যানুয়ালি সমন্বয় করার অনুমতি।",
        ["View the accounting journal."] = "অ্যাকাউন্টিং জার্নাল দেখার অনুমতি।",
        ["Post journal entries manually."] = "ম্যানুয়ালি জার্নাল এন্ট্রি পোস্ট করার অনুমতি।",
        ["View expense reports and charts."] = "খরচের রিপোর্ট এবং চার্ট দেখার অনুমতি।",
        ["Perform database backup and restore."] = "ডেটাবেস ব্যাকআপ এবং রিস্টোর করার অনুমতি।",
        ["Manage system-wide settings."] = "সিস্টেম সেটিংস পরিচালনার অনুমতি।",
        ["Full access to user accounts."] = "ইউজার অ্যাকাউন্ট পরিচালনার পূর্ণ অনুমতি।",
        ["Access system activity logs."] = "সিস্টেম অ্যাক্টিভিটি লগ দেখার অনুমতি।",

        ["Standard"] = "স্ট্যান্ডার্ড",
        ["Customers"] = "কাস্টমার",
        ["Professional"] = "প্রফেশনাল",
        ["Enterprise"] = "এন্টারপ্রাইজ",
        ["Send SMS Reminder"] = "SMS রিমাইন্ডার পাঠান",

        ["Print Barcode"] = "বারকোড প্রিন্ট",
        ["Barcode stickers generated."] = "বারকোড স্টিকার তৈরি করা হয়েছে।",

        ["Perform stock adjustments."] = "স্টক সমন্বয় করার অনুমতি।",
        ["View reports."] = "রিপোর্ট দেখার অনুমতি।",
        ["View accounting ledgers."] = "অ্যাকাউন্টিং লেজার দেখার অনুমতি।",
        ["Post journal entries."] = "জার্নাল এন্ট্রি পোস্ট করার অনুমতি।",
        ["Manage application settings."] = "অ্যাপ্লিকেশন সেটিংস পরিচালনার অনুমতি।",
        ["Create users, roles, and permissions."] = "ইউজার, ভূমিকা ও অনুমতি পরিচালনার অনুমতি।",
        ["View offline audit trail."] = "অফলাইন অডিট ট্রেইল দেখার অনুমতি।",

        ["Item"] = "আইটেম",
        ["Qty"] = "পরিমাণ",
        ["Rate"] = "দর",
        ["Line Total"] = "লাইন মোট",
        ["Discount Value"] = "ছাড়ের পরিমাণ",
        ["Exact"] = "ঠিক টাকা",
        ["Quantity Pad"] = "পরিমাণ প্যাড",
        ["Apply Quantity"] = "পরিমাণ দিন",
        ["Customer / phone"] = "কাস্টমার / ফোন",
        ["Search products"] = "পণ্য খুঁজুন",
        ["Redeem points"] = "পয়েন্ট রিডিম",
        ["Open Register"] = "রেজিস্টার খুলুন",
        ["Start Shift"] = "শিফট শুরু",
        ["Close Shift"] = "শিফট বন্ধ",
        ["Expected Cash in Drawer"] = "ড্রয়ারে প্রত্যাশিত নগদ",
        ["Physical Cash Counted"] = "গণনাকৃত নগদ টাকা",
        ["Scanner input is accepted anywhere on this screen"] = "এই স্ক্রিনের যেকোনো জায়গায় স্ক্যানার ইনপুট গ্রহণ করা হয়",
        ["You must open a shift with an initial cash amount before you can use the POS."] = "POS ব্যবহারের আগে আপনাকে প্রাথমিক নগদ টাকা দিয়ে শিফট শুরু করতে হবে।",
        ["Entering the actual cash will calculate the discrepancy and generate the Z-Report."] = "প্রকৃত নগদ টাকা প্রবেশ করালে অমিল গণনা করা হবে এবং Z-রিপোর্ট তৈরি হবে।",
        ["Expected Closing Balance"] = "প্রত্যাশিত সমাপনী ব্যালেন্স",
        ["Actual Closing Balance"] = "প্রকৃত সমাপনী ব্যালেন্স",
        ["Opening Cash Balance"] = "প্রারম্ভিক নগদ ব্যালেন্স",
        ["Keyboard Shortcuts"] = "কীবোর্ড শর্টকাট",
        ["F1 - Help"] = "F1 - সাহায্য",
        ["F2 - Add Product"] = "F2 - পণ্য যোগ করুন",
        ["F5 - Complete Sale"] = "F5 - বিক্রয় সম্পন্ন করুন",
        ["F8 - Clear Cart"] = "F8 - কার্ট মুছুন",
        ["Ctrl + S - Search"] = "Ctrl + S - অনুসন্ধান",
        ["Esc - Close/Cancel"] = "Esc - বন্ধ/বাতিল",
        ["Quick Help"] = "দ্রুত সাহায্য",
        ["Close"] = "বন্ধ করুন",

        ["B2B Wholesale Invoice"] = "পাইকারি B2B ইনভয়েস",
        ["Save & Preview"] = "সংরক্ষণ ও প্রিভিউ",
        ["Search customer"] = "কাস্টমার খুঁজুন",
        ["Select customer"] = "কাস্টমার নির্বাচন করুন",
        ["New customer name"] = "নতুন কাস্টমারের নাম",
        ["Pricing"] = "মূল্য নির্ধারণ",
        ["Invoice discount"] = "ইনভয়েস ছাড়",
        ["Search SKU, name, or barcode"] = "SKU, নাম বা বারকোড খুঁজুন",
        ["Add Line"] = "লাইন যোগ করুন",
        ["Invoice Summary"] = "ইনভয়েস সারসংক্ষেপ",
        ["Stock is deducted only after the invoice is saved."] = "ইনভয়েস সংরক্ষণের পরই স্টক আপডেট হবে।",
        ["VAT"] = "ভ্যাট",
        ["Accounting service is not available."] = "অ্যাকাউন্টিং সার্ভিস পাওয়া যাচ্ছে না।",

        ["Select an expense category."] = "একটি খরচের বিভাগ নির্বাচন করুন।",
        ["Select a payment method."] = "একটি পেমেন্ট পদ্ধতি নির্বাচন করুন।",
        ["Enter a valid amount."] = "সঠিক পরিমাণ টাকা প্রবেশ করান।",
        ["Expense saved."] = "খরচ সংরক্ষিত হয়েছে।",

        ["Save Stock Entry"] = "স্টক এন্ট্রি সংরক্ষণ",
        ["Godowns enabled"] = "গোডাউন সক্রিয়",
        ["Fractions allowed"] = "ভগ্নাংশ অনুমোদিত",
        ["Batch expiry enabled"] = "ব্যাচ মেয়াদ সক্রিয়",
        ["Serial tracking enabled"] = "সিরিয়াল ট্র্যাকিং সক্রিয়",
        ["Stock Movement"] = "স্টক মুভমেন্ট",
        ["Movement type"] = "মুভমেন্টের ধরন",
        ["Reference no"] = "রেফারেন্স নম্বর",
        ["Unit cost in BDT"] = "ইউনিট খরচ (টাকায়)",
        ["Godown and Rack"] = "গোডাউন ও র্যাক",
        ["New godown"] = "নতুন গোডাউন",
        ["Add Godown"] = "গোডাউন যোগ করুন",
        ["New rack code"] = "নতুন র্যাক কোড",
        ["Add Rack"] = "র্যাক যোগ করুন",
        ["Batch and Expiry"] = "ব্যাচ ও মেয়াদ",
        ["Batch number"] = "ব্যাচ নম্বর",
        ["Expiry date"] = "মেয়াদোত্তীর্ণের তারিখ",
        ["Serial and Warranty"] = "সিরিয়াল ও ওয়ারেন্টি",
        ["Serial number"] = "সিরিয়াল নম্বর",
        ["Warranty start"] = "ওয়ারেন্টি শুরু",
        ["Warranty end"] = "ওয়ারেন্টি শেষ",
        ["Price"] = "মূল্য",

        ["Standard Fields"] = "সাধারণ তথ্যসমূহ",
        ["Barcode"] = "বারকোড",
        ["Product name"] = "পণ্যের নাম",
        ["Base unit"] = "বেস ইউনিট",
        ["Active product"] = "সক্রিয় পণ্য",
        ["Dynamic Attributes"] = "ডায়নামিক অ্যাট্রিবিউট",
        ["These fields are generated from the enabled modules and stored as JSON on the product."] = "সক্রিয় মডিউল থেকে এই তথ্যগুলো জেনারেট হয় এবং পণ্যের সাথে JSON হিসেবে সংরক্ষিত থাকে।",
        ["Expiry tracking is active"] = "মেয়াদ ট্র্যাকিং সক্রিয়",
        ["Serial and warranty fields are active"] = "সিরিয়াল ও ওয়ারেন্টি ফিল্ড সক্রিয়",
        ["Fractional quantities are active"] = "ভগ্নাংশ পরিমাণ সক্রিয়",
        ["New Product"] = "নতুন পণ্য",
        ["Save Product"] = "পণ্য সংরক্ষণ",
        ["Edit Product"] = "পণ্য সম্পাদনা",

        ["Inventory"] = "ইনভেন্টরি",
        ["New"] = "নতুন",
        ["Flat"] = "টাকা",
        ["Percent"] = "%",
        ["Brand"] = "ব্র্যান্ড",
        ["Model / Grade"] = "মডেল / গ্রেড",
        ["Low stock alert level"] = "কম স্টক সতর্কবার্তা লেভেল",
        ["Preferred reorder quantity"] = "পছন্দসই পুনঃক্রয় পরিমাণ",
        ["Supplier lead time days"] = "সরবরাহকারীর লিড টাইম (দিন)",
        ["Preferred supplier"] = "পছন্দসই সরবরাহকারী",
        ["Retail price"] = "খুচরা মূল্য",
        ["Wholesale price"] = "পাইকারি মূল্য",
        ["Distributor price"] = "ডিস্ট্রিবিউটর মূল্য",
        ["Measurement note"] = "পরিমাপ নোট",
        ["Require expiry date on stock entry"] = "স্টক এন্ট্রিতে মেয়াদ শেষ হওয়ার তারিখ প্রয়োজন",
        ["Shelf life days"] = "শেলফ লাইফ (দিন)",
        ["Require serial number on stock entry"] = "স্টক এন্ট্রিতে সিরিয়াল নম্বর প্রয়োজন",
        ["Warranty months"] = "ওয়ারেন্টি মাস",
        ["Warranty type"] = "ওয়ারেন্টির ধরন",
        ["SKU is required."] = "SKU প্রয়োজন।",
        ["Product name is required."] = "পণ্যের নাম প্রয়োজন।",
        ["Base unit is required."] = "বেস ইউনিট প্রয়োজন।",
        ["Another product already uses this SKU."] = "অন্য একটি পণ্য এই SKU ব্যবহার করছে।",
        ["Another product already uses this barcode."] = "অন্য একটি পণ্য এই বারকোড ব্যবহার করছে।",
        ["{0} must be a valid number."] = "{0} একটি সঠিক সংখ্যা হতে হবে।",
        ["Product updated."] = "পণ্য আপডেট করা হয়েছে।",
        ["Product saved."] = "পণ্য সংরক্ষিত হয়েছে।",
        ["Uncategorized"] = "শ্রেণীবিহীন",
        ["User Status"] = "ইউজার অবস্থা",
        ["Receive stock, adjust balances, and apply enabled tracking modules"] = "স্টক গ্রহণ, ব্যালেন্স সমন্বয় এবং ট্র্যাকিং মডিউল প্রয়োগ করুন",
        ["Purchase Receive"] = "ক্রয় গ্রহণ",
        ["Opening Balance"] = "প্রারম্ভিক ব্যালেন্স",
        ["Positive Adjustment"] = "ধনাত্মক সমন্বয়",
        ["Negative Adjustment"] = "ঋণাত্মক সমন্বয়",
        ["Quantity, fractions allowed"] = "পরিমাণ, ভগ্নাংশ অনুমোদিত",
        ["Quantity, whole numbers only"] = "পরিমাণ, শুধুমাত্র পূর্ণসংখ্যা",

        ["Operational overview"] = "পরিচালনা সারসংক্ষেপ",
        ["Product, vendor, licensing, privacy and support information"] = "প্রোডাক্ট, ভেন্ডর, লাইসেন্সিং, প্রাইভেসি ও সাপোর্ট তথ্য",
        ["Offline ERP and POS for Bangladesh businesses"] = "বাংলাদেশি ব্যবসার জন্য অফলাইন ERP ও POS",
        ["A secure, offline ERP and POS platform for retail, wholesale, inventory, accounting and reporting."] = "রিটেইল, পাইকারি, ইনভেন্টরি, হিসাব ও রিপোর্টিংয়ের জন্য নিরাপদ অফলাইন ERP ও POS প্ল্যাটফর্ম।",
        ["Developed and Maintained by Lumora Systems. Founder: Jane Doe."] = "Lumora Systems কর্তৃক ডেভেলপ ও মেইনটেইন করা। প্রতিষ্ঠাতা: জেন ডো।",
        ["Founder, ZaldaNia BD"] = "প্রতিষ্ঠাতা, Lumora Systems",
        ["Website: {0}"] = "ওয়েবসাইট: {0}",
        ["WhatsApp Support: {0}"] = "হোয়াটসঅ্যাপ সাপোর্ট: {0}",
        ["Emails: support@zaldania-bd.com | ceo@zaldania-bd.com | hr@zaldania-bd.com"] = "ইমেইল: support@lumora.example | ceo@lumora.example | hr@lumora.example",
        ["Facebook: https://www.facebook.com/ZaldaNiaBD"] = "ফেসবুক: https://facebook.example/lumorasystems",
        ["YouTube: https://www.youtube.com/@zaldania"] = "ইউটিউব: https://youtube.example/@lumorasystems",
        ["LinkedIn: https://www.linkedin.com/company/zaldania-bd/"] = "লিংকডইন: https://linkedin.example/company/lumorasystems/",
        ["HQ Location: {0}"] = "প্রধান কার্যালয়: {0}",
        ["This software is licensed to an authorized client installation only. The offline license is hardware locked and may not be copied, resold, sublicensed or redistributed without written permission from ZaldaNia BD."] = "এই সফটওয়্যার শুধুমাত্র অনুমোদিত ক্লায়েন্ট ইনস্টলেশনের জন্য লাইসেন্সকৃত। অফলাইন লাইসেন্স হার্ডওয়্যার-লকড এবং Lumora Systems-এর লিখিত অনুমতি ছাড়া কপি, পুনরায় বিক্রি, সাবলাইসেন্স বা বিতরণ করা যাবে না।",
        ["TORRENEX is designed for offline business operation. Business data is stored locally on the client's computer unless the client separately exports, backs up or shares that data. ZaldaNia BD does not require live cloud access for normal POS, inventory, accounting or reporting workflows."] = "TORRENEX অফলাইন ব্যবসা পরিচালনার জন্য তৈরি। ক্লায়েন্ট আলাদাভাবে export, backup বা share না করলে ব্যবসার ডেটা ক্লায়েন্টের কম্পিউটারেই থাকে। সাধারণ POS, ইনভেন্টরি, হিসাব বা রিপোর্টিংয়ের জন্য Lumora Systems লাইভ cloud access চায় না।",
        ["Copyright (c) ZaldaNia BD. All rights reserved."] = "কপিরাইট (c) Lumora Systems। সর্বস্বত্ব সংরক্ষিত।",
        ["Activate your licensed ZaldaNia BD installation. This copy is hardware locked for secure offline commercial use."] = "আপনার লাইসেন্সকৃত Lumora Systems ইনস্টলেশন সক্রিয় করুন। এটি সুরক্ষিত অফলাইন ব্যবহারের জন্য হার্ডওয়্যার লকড।",
        ["Paste the ZaldaNia BD license key"] = "Lumora Systems লাইসেন্স কি পেস্ট করুন",
        ["Business Setup"] = "ব্যবসা সেটআপ",
        ["Business Profile"] = "ব্যবসার প্রোফাইল",
        ["Super Admin"] = "সুপার অ্যাডমিন",
        ["Feature Toggles"] = "ফিচার সেটিংস",
        ["Inventory Dashboard"] = "ইনভেন্টরি ড্যাশবোর্ড",
        ["Settings & Legal"] = "সেটিংস ও আইনি",
        ["Configure the company profile, Super Admin account, and active business modules for a licensed ZaldaNia BD installation."] = "লাইসেন্সপ্রাপ্ত Lumora Systems ইনস্টলেশনের জন্য কোম্পানি প্রোফাইল, সুপার অ্যাডমিন এবং সক্রিয় ব্যবসা মডিউল সেট করুন।",
        ["Create operators, assign business roles, and configure granular permissions."] = "অপারেটর তৈরি করুন, ব্যবসার ভূমিকা নির্ধারণ করুন এবং সূক্ষ্ম অনুমতি কনফিগার করুন।",
        ["Analytics"] = "অ্যানালিটিক্স",
        ["Review revenue, profit and inventory movement from the reports workspace."] = "রিপোর্টস ওয়ার্কস্পেস থেকে বিক্রি, লাভ এবং স্টক মুভমেন্ট পর্যালোচনা করুন।",
        ["Monitor low stock, due payments and register tasks from the active modules."] = "সক্রিয় মডিউল থেকে কম স্টক, বকেয়া পেমেন্ট এবং রেজিস্টার কাজ মনিটর করুন।",
        ["Security-sensitive events are tracked offline in the audit trail."] = "নিরাপত্তা-সংবেদনশীল কাজ অফলাইন অডিট ট্রেইলে সংরক্ষিত থাকে।",
        ["Daily expense will update accounting and net profit immediately."] = "প্রতিদিনের খরচ সাথে সাথে অ্যাকাউন্টিং এবং নেট লাভ আপডেট করবে।",
        ["Expense Subtitle"] = "দৈনিক পরিচালনা খরচ এবং সরবরাহকারী পেমেন্ট",
        ["Recent Expenses"] = "সাম্প্রতিক খরচসমূহ",
        ["Expense Tracker"] = "খরচ ট্র্যাকার",
        ["Daily operational expenses and vendor payments"] = "দৈনিক পরিচালনা খরচ এবং সরবরাহকারী পেমেন্ট",
        ["Expense Date"] = "খরচের তারিখ",
        ["Expense Note"] = "খরচের নোট",
        ["Paid From"] = "পরিশোধের মাধ্যম",
        ["Export to CSV"] = "CSV এক্সপোর্ট করুন",
        ["Import from CSV"] = "CSV ইমপোর্ট করুন",
        ["Move to recycle bin"] = "রিসাইকেল বিনে পাঠান",
        ["Reference"] = "রেফারেন্স",
        ["Send Baki Reminder SMS"] = "বাকি রিমাইন্ডার SMS পাঠান",
        ["Receive"] = "গ্রহণ করুন",
        ["Debit"] = "ডেবিট",
        ["Credit"] = "ক্রেডিট",
        ["Balance"] = "ব্যালেন্স",
        ["Notes"] = "নোট",
        ["Save Expense"] = "খরচ সংরক্ষণ করুন",
        ["Today"] = "আজকের বিক্রি",
        ["Work Queue"] = "কাজের তালিকা",
        ["Audit"] = "অডিট লগ",
        ["Today's Sales"] = "আজকের বিক্রি",
        ["Low Stock Alerts"] = "কম স্টক সতর্কতা",
        ["Outstanding Dues"] = "বকেয়া পাওনা",
        ["Net Profit"] = "নেট লাভ",
        ["Add Expense"] = "খরচ যোগ করুন",
        ["Total Products"] = "মোট পণ্য",
        ["Inventory Value"] = "ইনভেন্টরি মূল্য",
        ["Search"] = "খুঁজুন",
        ["Product"] = "পণ্য",
        ["Products"] = "পণ্যসমূহ",
        ["Customer account"] = "কাস্টমার হিসাব",
        ["Add Stock"] = "স্টক যোগ করুন",
        ["Search products..."] = "পণ্য খুঁজুন...",
        ["Total Value"] = "মোট মূল্য",
        ["Stock"] = "স্টক",
        ["Retail"] = "খুচরা",
        ["Sales"] = "বিক্রি",
        ["Payment"] = "পেমেন্ট",
        ["Customer"] = "কাস্টমার",
        ["Credit / Baki"] = "বাকি",
        ["Checkout"] = "বিক্রি সম্পন্ন",
        ["Total"] = "মোট",
        ["Subtotal"] = "সাবটোটাল",
        ["Discount"] = "ছাড়",
        ["Change due"] = "ফেরত",
        ["Quantity"] = "পরিমাণ",
        ["Amount received"] = "প্রাপ্ত টাকা",
        ["Add to Cart"] = "কার্টে যোগ করুন",
        ["Clear"] = "পরিষ্কার",
        ["Quick Search"] = "দ্রুত খোঁজ",
        ["Products and customers"] = "পণ্য ও কাস্টমার",
        ["Search SKU, product, barcode, customer, phone"] = "এসকেইউ, পণ্য, বারকোড, কাস্টমার বা ফোন খুঁজুন",
        ["Save"] = "সংরক্ষণ",
        ["Cancel"] = "বাতিল",
        ["Refresh"] = "রিফ্রেশ",
        ["Create Super Admin"] = "সুপার অ্যাডমিন তৈরি করুন",
        ["Restart to Update"] = "আপডেটের জন্য পুনরায় চালু করুন",
        ["Admin"] = "অ্যাডমিন",
        ["Export"] = "এক্সপোর্ট",
        ["Export to PDF"] = "PDF এক্সপোর্ট",
        ["Export to Excel"] = "Excel এক্সপোর্ট",
        ["Print"] = "প্রিন্ট",
        ["Preview"] = "প্রিভিউ",
        ["Send SMS"] = "এসএমএস পাঠান",
        ["Backup Now"] = "এখন ব্যাকআপ নিন",
        ["Data Backup"] = "ডাটা ব্যাকআপ",
        ["Save backup to Desktop"] = "ডেস্কটপে ব্যাকআপ সংরক্ষণ",
        ["Page {0}"] = "পৃষ্ঠা {0}",
        ["of {0}"] = "এর {0}",
        ["Previous page"] = "আগের পৃষ্ঠা",
        ["Next page"] = "পরের পৃষ্ঠা",
        ["Category"] = "ক্যাটাগরি",
        ["Unit"] = "ইউনিট",
        ["SKU"] = "এসকেইউ (SKU)",
        ["Avg Cost"] = "গড় কেনা দাম",
        ["Search hint"] = "এখানে খুঁজুন...",
        ["Intelligence"] = "ইন্টেলিজেন্স",
        ["Import"] = "ইমপোর্ট",
        ["Are you sure?"] = "আপনি কি নিশ্চিত?",
        ["Stock entry"] = "স্টক এন্ট্রি",
        ["Backup saved"] = "ব্যাকআপ সংরক্ষিত",
        ["Backup failed"] = "ব্যাকআপ ব্যর্থ",
        ["Save Backup File"] = "ব্যাকআপ ফাইল সংরক্ষণ করুন",
        ["Choose backup location"] = "ব্যাকআপ সংরক্ষণের জায়গা বেছে নিন",
        ["Update"] = "আপডেট",
        ["Logout"] = "লগআউট",
        ["View Profile"] = "প্রোফাইল দেখুন",
        ["Company"] = "কোম্পানি",
        ["Software Creator"] = "সফটওয়্যার নির্মাতা",
        ["Open Company Website"] = "কোম্পানির ওয়েবসাইট খুলুন",
        ["Open Portfolio"] = "পোর্টফোলিও খুলুন",
        ["Licensing"] = "লাইসেন্সিং",
        ["Edition"] = "এডিশন",
        ["Expires"] = "মেয়াদ",
        ["License Terms"] = "লাইসেন্স শর্তাবলি",
        ["Privacy"] = "প্রাইভেসি",
        ["Privacy Policy"] = "প্রাইভেসি পলিসি",
        ["Support"] = "সাপোর্ট",
        ["Products exported successfully."] = "পণ্য সফলভাবে এক্সপোর্ট হয়েছে।",
        ["Products imported successfully."] = "পণ্য সফলভাবে ইমপোর্ট হয়েছে।",
        ["Product has stock on hand and cannot be deleted."] = "এই পণ্যের স্টক আছে, তাই এটি মুছে ফেলা যাবে না।",
        ["Import Products CSV"] = "পণ্য CSV ইমপোর্ট করুন",
        ["Export failed"] = "এক্সপোর্ট ব্যর্থ",
        ["Import failed"] = "ইমপোর্ট ব্যর্থ",
        ["Product Data Sync"] = "পণ্য ডাটা সিঙ্ক",
        ["SyncProductsDesc"] = "আপনার সমস্ত পণ্যের তালিকা একটি CSV ফাইলে ডাউনলোড করুন অথবা এডিট করা ফাইল থেকে ইমপোর্ট করুন।",
        ["Customer Data Sync"] = "কাস্টমার ডাটা সিঙ্ক",
        ["SyncCustomersDesc"] = "কাস্টমার ডাটাবেস এক্সপোর্ট করুন অথবা নতুন কাস্টমার লিস্ট CSV ফাইল থেকে ইমপোর্ট করুন।",
        ["Export Products CSV"] = "পণ্য CSV এক্সপোর্ট করুন",
        ["Export Customers CSV"] = "কাস্টমার CSV এক্সপোর্ট করুন",
        ["Import Customers CSV"] = "কাস্টমার CSV ইমপোর্ট করুন",

        ["Products exported successfully"] = "পণ্য সফলভাবে এক্সপোর্ট হয়েছে",
        ["Customers exported successfully"] = "কাস্টমার সফলভাবে এক্সপোর্ট হয়েছে",
        ["Customers imported successfully"] = "কাস্টমার সফলভাবে ইমপোর্ট হয়েছে",
        ["Next 7 Days"] = "আগামী ৭ দিন",
        ["Next 30 Days"] = "আগামী ৩০ দিন",
        ["Days to Expiry"] = "মেয়াদ শেষ হতে বাকি (দিন)",
        ["Severity"] = "ঝুঁকি মাত্রা",
        ["Critical"] = "অত্যন্ত জরুরি",
        ["Warning"] = "সতর্কবার্তা",
        ["Watch"] = "পর্যবেক্ষণ",
        ["No expiry risks found in the selected watch window."] = "নির্বাচিত সময়ে কোনো মেয়াদের ঝুঁকি পাওয়া যায়নি।",
        ["{0} expiry-sensitive batches loaded."] = "{0}টি মেয়াদ-সংবেদনশীল ব্যাচ পাওয়া গেছে।",
        ["Manager name"] = "ম্যানেজারের নাম",
        ["Customer Accounts"] = "কাস্টমার অ্যাকাউন্টস",
        ["Search customer or phone"] = "কাস্টমার বা ফোন নম্বর দিয়ে খুঁজুন",
        ["Due"] = "বাকি",
        ["Loyalty"] = "লয়্যালটি",
        ["Points"] = "পয়েন্ট",
        ["Current Due"] = "বর্তমান বাকি",
        ["Receive payment"] = "পেমেন্ট গ্রহণ",
        ["Statement PDF"] = "স্টেটমেন্ট PDF",
        ["From"] = "হতে",
        ["To"] = "পর্যন্ত",
        ["Dear {Name}, your due is ৳ {Balance}. Please pay it soon. TORRENEX - Lumora Systems."] = "প্রিয় {Name}, আপনার বাকি ৳ {Balance}। অনুগ্রহ করে দ্রুত পরিশোধ করুন। TORRENEX - Lumora Systems।",
        ["Owner name"] = "মালিকের নাম",
        ["Phone"] = "ফোন",
        ["Address"] = "ঠিকানা",
        ["Username"] = "ইউজারনেম",
        ["Password"] = "পাসওয়ার্ড",
        ["Confirm password"] = "পাসওয়ার্ড নিশ্চিত করুন",
        ["Expiry Date Tracking"] = "মেয়াদ ট্র্যাকিং",
        ["Serial & Warranty Tracking"] = "সিরিয়াল ও ওয়ারেন্টি ট্র্যাকিং",
        ["Multiple Godowns"] = "একাধিক গোডাউন",
        ["Fractional Quantities"] = "ভগ্নাংশ পরিমাণ",
        ["B2B Wholesale Billing"] = "পাইকারি B2B বিলিং",
        ["Accounting Ledger & Journal"] = "অ্যাকাউন্টিং লেজার ও জার্নাল",
        ["Thermal Printing"] = "থার্মাল প্রিন্টিং",
        ["A4 Invoice Printing"] = "A4 ইনভয়েস প্রিন্টিং",
        ["Mobile Banking Payments"] = "মোবাইল ব্যাংকিং পেমেন্ট",
        ["Pharmacy"] = "ফার্মেসি",
        ["Supermarket"] = "সুপারমার্কেট",
        ["Electronics"] = "ইলেকট্রনিক্স",
        ["Sanitary & Hardware"] = "স্যানিটারি ও হার্ডওয়্যার",
        ["Warehouse / Wholesale"] = "গোডাউন / পাইকারি",
        ["Custom"] = "কাস্টম",
        ["Loading..."] = "লোড হচ্ছে...",
        ["Saved successfully"] = "সফলভাবে সংরক্ষিত",
        ["Error"] = "ত্রুটি",
        ["Page"] = "পৃষ্ঠা",
        ["of"] = "এর মধ্যে",
        ["Setup complete."] = "সেটআপ সম্পন্ন হয়েছে।",
        ["Setup has already been completed on this database."] = "এই ডেটাবেসে সেটআপ ইতিমধ্যে সম্পন্ন হয়েছে।",
        ["Owner name is required."] = "মালিকের নাম প্রয়োজন।",
        ["Username must be at least 3 characters."] = "ইউজারনেম কমপক্ষে ৩ অক্ষরের হতে হবে।",
        ["Password must be at least 10 characters and include upper case, lower case, number, and symbol."] = "পাসওয়ার্ড কমপক্ষে ১০ অক্ষরের হতে হবে এবং বড় হাতের অক্ষর, ছোট হাতের অক্ষর, সংখ্যা ও চিহ্ন থাকতে হবে।",
        ["Password confirmation does not match."] = "পাসওয়ার্ড নিশ্চিতকরণ মিলছে না।",
        ["Account is temporarily locked. Please try again later."] = "অ্যাকাউন্টটি সাময়িকভাবে লক করা হয়েছে। কিছুক্ষণ পরে আবার চেষ্টা করুন।",
        ["Rent"] = "ভাড়া",
        ["Salary"] = "বেতন",
        ["Utilities"] = "ইউটিলিটি",
        ["Marketing"] = "মার্কেটিং",
        ["Miscellaneous"] = "অন্যান্য",
        ["Bank/Card"] = "ব্যাংক/কার্ড",
        ["Cash"] = "নগদ",
        ["Mobile Banking"] = "মোবাইল ব্যাংকিং",
        ["Selected user: {0}"] = "নির্বাচিত ব্যবহারকারী: {0}",
        ["Select a role"] = "একটি ভূমিকা নির্বাচন করুন",
        ["You do not have permission to manage users and roles."] = "আপনার ব্যবহারকারী এবং ভূমিকা পরিচালনা করার অনুমতি নেই।",
        ["User created successfully."] = "ব্যবহারকারী সফলভাবে তৈরি করা হয়েছে।",
        ["Role created. Select it and tick permissions to configure access."] = "ভূমিকা তৈরি হয়েছে। এক্সেস কনফিগার করতে এটি নির্বাচন করুন এবং অনুমতি টিক দিন।",
        ["Role permissions saved."] = "ভূমিকা অনুমতি সংরক্ষিত হয়েছে।",
        ["User blocked."] = "ব্যবহারকারী ব্লক করা হয়েছে।",
        ["User unblocked."] = "ব্যবহারকারী আনব্লক করা হয়েছে।",
        ["Status: "] = "অবস্থা: ",
        ["ID: "] = "আইডি: ",
        ["Expires: "] = "মেয়াদ: ",
        ["Standard / Trial"] = "স্ট্যান্ডার্ড / ট্রায়াল",
        ["perpetual"] = "আজীবন",
        ["expires {0}"] = "মেয়াদ শেষ হবে {0}",
        ["Initial Release"] = "প্রাথমিক রিলিজ",
        ["Lifetime"] = "আজীবন",
        ["Select a role first."] = "প্রথমে একটি ভূমিকা নির্বাচন করুন।",
        ["Select a user first."] = "প্রথমে একজন ব্যবহারকারী নির্বাচন করুন।",
        ["You do not have permission to create users."] = "ব্যবহারকারী তৈরি করার অনুমতি আপনার নেই।",
        ["You do not have permission to create roles."] = "ভূমিকা তৈরি করার অনুমতি আপনার নেই।",
        ["You do not have permission to assign roles."] = "ভূমিকা বরাদ্দ করার অনুমতি আপনার নেই।",
        ["You do not have permission to edit role permissions."] = "ভূমিকার অনুমতি পরিবর্তন করার অনুমতি আপনার নেই।",
        ["You do not have permission to block or unblock users."] = "ব্যবহারকারী ব্লক বা আনব্লক করার অনুমতি আপনার নেই।",
        ["You do not have permission to reset passwords."] = "পাসওয়ার্ড রিসেট করার অনুমতি আপনার নেই।",
        ["The Super Admin role is protected and cannot be assigned from user management."] = "সুপার অ্যাডমিন ভূমিকা সুরক্ষিত; ইউজার ম্যানেজমেন্ট থেকে এটি বরাদ্দ করা যাবে না।",
        ["Built-in roles are protected. Create a custom role to customize permissions."] = "বিল্ট-ইন ভূমিকা সুরক্ষিত। অনুমতি কাস্টমাইজ করতে নতুন কাস্টম ভূমিকা তৈরি করুন।",
        ["Username and password are required."] = "ইউজারনেম এবং পাসওয়ার্ড প্রয়োজন।",
        ["Password must be at least 8 characters."] = "পাসওয়ার্ড কমপক্ষে ৮ অক্ষরের হতে হবে।",
        ["Username already exists."] = "এই ইউজারনেম ইতিমধ্যে বিদ্যমান।",
        ["Selected role was not found."] = "নির্বাচিত ভূমিকা পাওয়া যায়নি।",
        ["Failed to create user: {0}"] = "ব্যবহারকারী তৈরি করতে ব্যর্থ: {0}",
        ["Role name is required."] = "ভূমিকার নাম প্রয়োজন।",
        ["A role with this name already exists."] = "এই নামের একটি ভূমিকা ইতিমধ্যে বিদ্যমান।",
        ["Failed to create role: {0}"] = "ভূমিকা তৈরি করতে ব্যর্থ: {0}",
        ["The Super Admin role is protected and cannot be changed here."] = "সুপার অ্যাডমিন ভূমিকা সুরক্ষিত এবং এখানে পরিবর্তন করা যাবে না।",
        ["Role '{0}' assigned to {1}."] = "ভূমিকা '{0}' বরাদ্দ করা হয়েছে {1}-কে।",
        ["Failed to assign role: {0}"] = "ভূমিকা বরাদ্দ করতে ব্যর্থ: {0}",
        ["Role was not found."] = "ভূমিকা পাওয়া যায়নি।",
        ["Failed to save permissions: {0}"] = "অনুমতি সংরক্ষণ করতে ব্যর্থ: {0}",
        ["The Super Admin account cannot be blocked."] = "সুপার অ্যাডমিন অ্যাকাউন্ট ব্লক করা যাবে না।",
        ["You cannot block the account currently logged in."] = "বর্তমানে লগ ইন থাকা অ্যাকাউন্ট ব্লক করতে পারবেন না।",
        ["Operation failed: {0}"] = "অপারেশন ব্যর্থ হয়েছে: {0}",
        ["Password for {0} reset to: {1}"] = "{0}-এর পাসওয়ার্ড রিসেট করা হয়েছে: {1}",
        ["Failed to reset password: {0}"] = "পাসওয়ার্ড রিসেট করতে ব্যর্থ: {0}",
        ["Failed to load role permissions: {0}"] = "ভূমিকা অনুমতি লোড করতে ব্যর্থ: {0}",
        ["Fast retail checkout connected to {0}"] = "{0}-এর সাথে সংযুক্ত দ্রুত রিটেইল চেকআউট",
        ["Fast retail checkout optimized for touch and barcode scanners"] = "টাচ এবং বারকোড স্ক্যানারের জন্য অপ্টিমাইজ করা দ্রুত রিটেইল চেকআউট",
        ["Product search failed: {0}"] = "পণ্য অনুসন্ধান ব্যর্থ: {0}",
        ["Customer search failed: {0}"] = "কাস্টমার অনুসন্ধান ব্যর্থ: {0}",
        ["No active user session found."] = "সক্রিয় কোনো ইউজার সেশন পাওয়া যায়নি।",
        ["Please enter a valid opening cash amount."] = "অনুগ্রহ করে সঠিক প্রারম্ভিক নগদ টাকা প্রবেশ করান।",
        ["Register opened successfully."] = "রেজিস্টার সফলভাবে খোলা হয়েছে।",
        ["Please enter a valid closing cash amount."] = "অনুগ্রহ করে সঠিক সমাপনী নগদ টাকা প্রবেশ করান।",
        ["Register closed. Z-Report generated."] = "রেজিস্টার বন্ধ হয়েছে। Z-রিপোর্ট তৈরি হয়েছে।",
        ["No product found for barcode/SKU {0}."] = "বারকোড/SKU {0}-এর জন্য কোনো পণ্য পাওয়া যায়নি।",
        ["Fractional quantities are disabled for this installation."] = "এই ইনস্টলেশনে ভগ্নাংশ পরিমাণ নিষ্ক্রিয় করা আছে।",
        ["You must open a shift before processing sales."] = "বিক্রয় প্রক্রিয়াকরণের আগে আপনাকে একটি শিফট শুরু করতে হবে।",
        ["Checkout complete: {0}.{1}"] = "বিক্রয় সম্পন্ন: {0}। {1}",
        ["Active"] = "সক্রিয়",
        ["Blocked"] = "ব্লক করা",
        ["Role Guidance"] = "ক্যাশিয়ার ব্যবহার করুন কাউন্টার-অপারেশনাল ইউজারদের জন্য, ইনভেন্টরি ম্যানেজার স্টক টিমের জন্য, অডিটর শুধুমাত্র দেখার জন্য এবং অ্যাডমিন/ওনার বিশ্বস্ত ম্যানেজমেন্ট অ্যাকাউন্টের জন্য।",
        ["Godowns & Warehouses"] = "গোডাউন ও গুদাম",
        ["Add New Godown"] = "নতুন গোডাউন যোগ করুন",
        ["Search godowns..."] = "গোডাউন খুঁজুন...",
        ["Godown name"] = "গোডাউনের নাম",
        ["Manager / responsible person"] = "ম্যানেজার / দায়িত্বশীল ব্যক্তি",
        ["Godown name is required."] = "গোডাউনের নাম প্রয়োজন।",
        ["Godown saved."] = "গোডাউন সংরক্ষিত হয়েছে।",
        ["Rack code is required."] = "র্যাক কোড প্রয়োজন।",
        ["Rack saved."] = "র্যাক সংরক্ষিত হয়েছে।",
        ["Godown marked inactive."] = "গোডাউন নিষ্ক্রিয় করা হয়েছে।",
        ["Godown Details"] = "গোডাউনের বিস্তারিত",
        ["Rack Locations"] = "র্যাক অবস্থান",
        ["Rack code"] = "র্যাক কোড",
        ["Mark Inactive"] = "নিষ্ক্রিয় করুন",
        ["Inactive"] = "নিষ্ক্রিয়",
        ["Warehouses, racks and stock locations"] = "গুদাম, র্যাক এবং স্টক অবস্থান",
        ["Serial / Warranty Tracker"] = "সিরিয়াল ও ওয়ারেন্টি ট্র্যাকার",
        ["Serial number ownership, warranty period and product traceability"] = "সিরিয়াল নম্বর মালিকানা, ওয়ারেন্টি এবং পণ্যের ট্রেসেবিলিটি",
        ["Search IMEI / serial number, SKU or product"] = "IMEI / সিরিয়াল নম্বর, SKU অথবা পণ্য খুঁজুন",
        ["No serial records matched the current search."] = "বর্তমান অনুসন্ধানের সাথে কোনো সিরিয়াল রেকর্ড মিলেনি।",
        ["{0} serial records loaded."] = "{0}টি সিরিয়াল রেকর্ড লোড হয়েছে।",
        ["Not sold"] = "বিক্রি হয়নি",
        ["Valid"] = "বৈধ",
        ["Expired"] = "মেয়াদোত্তীর্ণ",
        ["Not set"] = "সেট করা নেই",
        ["{0} month"] = "{0} মাস",
        ["{0} months"] = "{0} মাস",
        ["{0} day"] = "{0} দিন",
        ["{0} days"] = "{0} দিন",
        ["Batch"] = "ব্যাচ",
        ["Sale Date"] = "বিক্রির তারিখ",
        ["Warranty"] = "ওয়ারেন্টি",
        ["Start"] = "শুরু",
        ["End"] = "শেষ",
        ["Purchase Plan"] = "ক্রয় পরিকল্পনা",
        ["Fast Moving"] = "দ্রুত বিক্রিত",
        ["Low Stock"] = "কম স্টক",
        ["Last refresh"] = "সর্বশেষ রিফ্রেশ",
        ["Active Products"] = "সক্রিয় পণ্য",
        ["Low / Out"] = "কম / শেষ",
        ["Expiry Risk"] = "মেয়াদ ঝুঁকি",
        ["Slow / Dead"] = "ধীর / বিক্রিত নেই",
        ["Suggested Purchase"] = "পরামর্শকৃত ক্রয়",
        ["Reorder"] = "পুনঃক্রয়",
        ["Shortage"] = "ঘাটতি",
        ["Buy Qty"] = "ক্রয় পরিমাণ",
        ["Estimated Cost"] = "আনুমানিক খরচ",
        ["Sold"] = "বিক্রিত",
        ["Daily Avg"] = "দৈনিক গড়",
        ["Days Cover"] = "দিনের কভার",
        ["Last Sold"] = "সর্বশেষ বিক্রি",
        ["Class"] = "শ্রেণী",
        ["Velocity days"] = "গতি দিন",
        ["Dead stock days"] = "অবিক্রিত দিন",
        ["Near expiry days"] = "মেয়াদ সন্নিকটস্থ দিন",
        ["Receive Stock"] = "স্টক গ্রহণ",
        ["Back to POS"] = "POS এ ফিরে যান",
        ["Last refresh: {0}"] = "সর্বশেষ রিফ্রেশ: {0}",
        ["Technical details"] = "প্রযুক্তিগত বিবরণ",
        ["Workspace error title"] = "এই ওয়ার্কস্পেস লোড করা সম্ভব হয়নি",
        ["Workspace error subtitle"] = "বাকি সফটওয়্যার এখনও ব্যবহারযোগ্য। সাইডবার থেকে অন্য সেকশন বেছে নিন অথবা...",
        ["Workspace error action hint"] = "সমস্যাটি সাময়িক হতে পারে। সাইডবার থেকে অন্য পেজে যান অথবা অ্যাপ্লিকেশনটি পুনরায় চালু করুন।",
        ["Logged at"] = "লগ করা হয়েছে:",
        ["Serial and warranty tracking is disabled for this business profile."] = "এই ব্যবসায়িক প্রোফাইলের জন্য সিরিয়াল ও ওয়ারেন্টি ট্র্যাকিং নিষ্ক্রিয় করা আছে।",
        ["Customer Accounts & Credit"] = "কাস্টমার হিসাব ও ক্রেডিট",
        ["Manage customer balances, credit limits and loyalty points"] = "কাস্টমার ব্যালেন্স, ক্রেডিট লিমিট এবং লয়্যালটি পয়েন্ট পরিচালনা করুন",
        ["Add Customer"] = "কাস্টমার যোগ করুন",
        ["Collect Payment"] = "পেমেন্ট সংগ্রহ করুন",
        ["Credit Limit: "] = "ক্রেডিট লিমিট: ",
        ["Available Credit: "] = "অবশিষ্ট ক্রেডিট: ",
        ["Loyalty Points: "] = "লয়্যালটি পয়েন্ট: ",
        ["Statement"] = "স্টেটমেন্ট",
        ["Remind"] = "রিমাইন্ডার",
        ["Accounting Ledger"] = "অ্যাকাউন্টিং লেজার",
        ["Accounting subtitle"] = "জেনারেল লেজার এবং ডাবল-এন্ট্রি জার্নাল রিপোর্ট পরিচালনা করুন",
        ["General ledger, double-entry journals and account balances"] = "জেনারেল লেজার, ডাবল-এন্ট্রি জার্নাল এবং ব্যালেন্স",
        ["New Journal Entry"] = "নতুন জার্নাল এন্ট্রি",
        ["Journal Date"] = "জার্নাল তারিখ",
        ["Reference / Voucher"] = "রেফারেন্স / ভাউচার",
        ["Account"] = "হিসাব",
        ["Balance Sheet"] = "ব্যালেন্স শিট",
        ["Trial Balance"] = "ট্রায়াল ব্যালেন্স",
        ["Source"] = "উৎস",
        ["Narration"] = "বিবরণ",
        ["Balanced"] = "সমন্বয়িত",
        ["Ledger Journal"] = "লেজার জার্নাল",
        ["Transactions"] = "লেনদেনসমূহ",
        ["Ledger refreshed."] = "লেজার রিফ্রেশ হয়েছে।",
        ["Accounting is disabled for this installation."] = "এই ইন্সটলেশনে অ্যাকাউন্টিং সুবিধা নিষ্ক্রিয় আছে।",
        ["PDF exported to {0}"] = "PDF সংরক্ষিত হয়েছে: {0}",
        ["Backup & Recovery"] = "ব্যাকআপ ও রিকভারি",
        ["Backup and restore your entire business database"] = "আপনার ব্যবসার সমস্ত ডেটা ব্যাকআপ এবং রিস্টোর করুন",
        ["Secure your data with offline encrypted backups"] = "অফলাইন এনক্রিপ্টেড ব্যাকআপের মাধ্যমে আপনার ডেটা সুরক্ষিত করুন",
        ["Last Backup: {0}"] = "শেষ ব্যাকআপ: {0}",
        ["Restore Database"] = "ডেটাবেস রিস্টোর করুন",
        ["Database optimized."] = "ডেটাবেস অপ্টিমাইজ করা হয়েছে।",
        ["Export Backup"] = "ব্যাকআপ এক্সপোর্ট",
        ["ExportBackupDesc"] = "আপনার ডেটার একটি নিরাপদ কপি কম্পিউটারে বা পেনড্রাইভে সংরক্ষণ করুন।",
        ["Save Backup to PC / USB"] = "কম্পিউটার বা পেনড্রাইভে ব্যাকআপ রাখুন",
        ["Restore from Backup"] = "ব্যাকআপ থেকে রিস্টোর",
        ["RestoreBackupDesc"] = "আগের কোনো ব্যাকআপ ফাইল থেকে আপনার সমস্ত ডাটা ফিরে পান। সাবধান: এটি বর্তমান ডাটা মুছে ফেলবে!",
        ["Restore from Backup File"] = "ব্যাকআপ ফাইল থেকে পুনরুদ্ধার করুন",
        ["BackupSafetyNote"] = "ব্যাকআপ রিস্টোর করার আগে নিশ্চিত হয়ে নিন যে এটি সঠিক ফাইল। রিস্টোর করলে বর্তমান সব তথ্য মুছে যাবে এবং ব্যাকআপ ফাইলের তথ্য যুক্ত হবে।",
        ["Creating backup... Please wait."] = "ব্যাকআপ তৈরি হচ্ছে... অনুগ্রহ করে অপেক্ষা করুন।",
        ["Restoring backup... Please wait."] = "ব্যাকআপ রিস্টোর হচ্ছে... অনুগ্রহ করে অপেক্ষা করুন।",
        ["⚠ WARNING: Restoring a backup will OVERWRITE all current data.\n\nBefore proceeding, a safety emergency backup of your current data will be created automatically in the AppData folder.\n\nAfter restoration completes, you MUST restart the application.\n\nDo you wish to continue?"] = "⚠ সতর্কবার্তা: ব্যাকআপ রিস্টোর করলে বর্তমান সব তথ্য মুছে যাবে এবং নতুন তথ্য যুক্ত হবে।\n\nএগিয়ে যাওয়ার আগে, আপনার বর্তমান ডেটার একটি জরুরি ব্যাকআপ স্বয়ংক্রিয়ভাবে তৈরি করা হবে।\n\nরিস্টোর সম্পন্ন হওয়ার পর অ্যাপ্লিকেশনটি অবশ্যই রিস্টার্ট করতে হবে।\n\nআপনি কি চালিয়ে যেতে চান?",
        ["Confirm Database Restore"] = "ডেটাবেস রিস্টোর নিশ্চিত করুন",
        ["Select Backup File to Restore"] = "রিস্টোর করার জন্য ব্যাকআপ ফাইল নির্বাচন করুন",
        ["✔ Database restored successfully.\n\nPlease restart the application now to reload your data."] = "✔ ডেটাবেস সফলভাবে রিস্টোর করা হয়েছে।\n\nআপনার তথ্য লোড করার জন্য দয়া করে অ্যাপ্লিকেশনটি রিস্টার্ট করুন।",
        ["Database restored successfully!\n\nThe application must restart to load the restored data.\n\nRestart now?"] = "ডেটাবেস সফলভাবে রিস্টোর করা হয়েছে!\n\nরিস্টোর করা তথ্য লোড করার জন্য অ্যাপ্লিকেশনটি অবশ্যই রিস্টার্ট করতে হবে।\n\nএখনই রিস্টার্ট করবেন?",
        ["✘ Restore failed"] = "✘ রিস্টোর ব্যর্থ হয়েছে",
        ["Your original data has not been modified."] = "আপনার বর্তমান তথ্যের কোনো পরিবর্তন করা হয়নি।",
        ["Restore deleted items"] = "মুছে ফেলা আইটেম রিস্টোর করুন",
        ["Restore deleted products and customers without touching the backup archive."] = "ব্যাকআপ আর্কাইভ ছাড়াই মুছে ফেলা পণ্য ও কাস্টমার পুনরুদ্ধার করুন।",
        ["Restore Selected"] = "নির্বাচিত আইটেম রিস্টোর করুন",
        ["Are you sure you want to restore the selected items?"] = "আপনি কি নিশ্চিত যে আপনি নির্বাচিত আইটেমগুলো রিস্টোর করতে চান?",
        ["Recycle bin is empty."] = "রিসাইকেল বিন খালি।",
        ["{0} deleted item(s) found."] = "{0}টি মুছে ফেলা আইটেম পাওয়া গিয়েছে।",
        ["{0} restored."] = "{0} রিস্টোর করা হয়েছে।",
        ["Product was not found."] = "পণ্যটি পাওয়া যায়নি।",
        ["Customer was not found."] = "কাস্টমার পাওয়া যায়নি।",
        ["Company Setup"] = "কোম্পানি সেটআপ",
        ["Update Business Info"] = "ব্যবসার তথ্য আপডেট করুন",
        ["Tax / VAT Config"] = "ট্যাক্স / ভ্যাট কনফিগ",
        ["Logo & Branding"] = "লোগো ও ব্র্যান্ডিং",
        ["Business name is required."] = "ব্যবসার নাম প্রয়োজন।",
        ["Software Settings"] = "সফটওয়্যার সেটিংস",
        ["App Configuration"] = "অ্যাপ কনফিগারেশন",
        ["Current Version: "] = "বর্তমান ভার্সন: ",
        ["Update software"] = "সফটওয়্যার আপডেট করুন",
        ["Register Licensed Copy"] = "লাইসেন্সকৃত কপি রেজিস্টার করুন",
        ["Inventory subtitle"] = "পণ্য তালিকা, স্টক সমন্বয় এবং ইনভেন্টরি বিশ্লেষণ",
        ["Baki ledger, payments, loyalty points and customer statements"] = "বাকি লেজার, পেমেন্ট, লয়্যালটি পয়েন্ট এবং কাস্টমার স্টেটমেন্ট",
        ["Baki reminder SMS queued through the local gateway."] = "বাকি রিমাইন্ডার SMS লোকাল গেটওয়ের মাধ্যমে কিউ করা হয়েছে।",
        ["Business & Account Profile"] = "ব্যবসা ও ইউজার প্রোফাইল",
        ["Details provided during the initial setup and registration."] = "প্রাথমিক সেটআপ এবং নিবন্ধনের সময় প্রদান করা বিবরণ।",
        ["Business Information"] = "ব্যবসার তথ্য",
        ["Business Name"] = "ব্যবসার নাম",
        ["Business Type"] = "ব্যবসার ধরন",
        ["Phone Number"] = "ফোন নম্বর",
        ["Owner"] = "মালিক",
        ["User Account"] = "ইউজার অ্যাকাউন্ট",
        ["Administrator"] = "অ্যাডমিনিস্ট্রেটর",
        ["Manage your business and account information"] = "আপনার ব্যবসা এবং অ্যাকাউন্টের তথ্য পরিচালনা করুন",
        ["Denomination Counter"] = "নোট গণনা",
        ["Open Cashbox"] = "ক্যাশবক্স খুলুন",
        ["Cash in"] = "নগদ গ্রহণ",
        ["Cash out"] = "নগদ প্রদান",
        ["Physical closing cash"] = "প্রকৃত সমাপনী নগদ",
        ["Expected"] = "প্রত্যাশিত",
        ["Actual"] = "প্রকৃত",
        ["Diff"] = "অমিল",
        ["Cashier"] = "ক্যাশিয়ার",
        ["Opened"] = "খোলার সময়",
        ["Closed"] = "বন্ধের সময়",
        ["Record Cash In"] = "নগদ গ্রহণ রেকর্ড",
        ["Record Cash Out"] = "নগদ প্রদান রেকর্ড",
        ["Use this total"] = "এই টোটাল ব্যবহার করুন",
        ["No active shift"] = "কোনো সক্রিয় শিফট নেই",
        ["Active Shift"] = "সক্রিয় শিফট",
        ["Open Shift"] = "শিফট খুলুন",
        ["Open Shift Subtitle"] = "নগদ ড্রয়ার শুরু করুন",
        ["Cash In / Out / Close"] = "নগদ ইন/আউট/ক্লোজ",
        ["Amount to Apply"] = "প্রয়োগকৃত পরিমাণ",
        ["Applied Payments"] = "প্রযুক্ত পেমেন্টসমূহ",
        ["Resume Order"] = "অর্ডার পুনরায় শুরু",
        ["Parked Orders"] = "পার্ক করা অর্ডারসমূহ",
        ["Select Batch"] = "ব্যাচ নির্বাচন করুন",
        ["In Stock"] = "স্টক আছে",
        ["Cancel Batch Selection"] = "ব্যাচ নির্বাচন বাতিল",
        ["Create Customer"] = "কাস্টমার তৈরি করুন",
        ["New Customer"] = "নতুন কাস্টমার",
        ["Loyalty Balance"] = "লয়ালটি ব্যালেন্স",
        ["Save Customer"] = "কাস্টমার সংরক্ষণ করুন",
        ["Email (Optional)"] = "ইমেল (স্বেচ্ছামূলক)",
        ["Add a new customer account to the database"] = "ডেটাবেসে নতুন কাস্টমার যোগ করুন",
        ["Current Baki: ৳ {0:N2}"] = "বর্তমান বাকি: ৳ {0:N2}",
        ["Exp: {0:dd-MMM-yyyy}"] = "মেয়াদ: {0:dd-MMM-yyyy}",
        ["Current Baki"] = "বর্তমান বাকি",
        ["Clear all items (F8)"] = "সব আইটেম মুছুন (F8)",
        ["Complete checkout (F5)"] = "বিক্রয় সম্পন্ন করুন (F5)",
        ["Park/Hold current cart"] = "অর্ডার পার্ক/হোল্ড করুন",
        ["Cart is empty."] = "কার্ট খালি।",
        ["Credit sales require a customer account."] = "ক্রেডিট বিক্রয়ের জন্য কাস্টমার হিসাব প্রয়োজন।",
        ["Amount received is less than the payable total."] = "প্রাপ্ত টাকা মোট পরিশোধযোগ্যের চেয়ে কম।",
        ["You do not have permission to access the POS."] = "POS ব্যবহারের অনুমতি আপনার নেই।",
        ["You do not have permission to create sales invoices."] = "বিক্রয় ইনভয়েস তৈরি করার অনুমতি আপনার নেই।",
        ["You do not have permission to apply discounts."] = "ছাড় প্রয়োগ করার অনুমতি আপনার নেই।",
        ["Select a customer before redeeming loyalty points."] = "লয়্যালটি পয়েন্ট রিডিম করার আগে কাস্টমার নির্বাচন করুন।",
        ["Fractional quantities are disabled."] = "ভগ্নাংশ পরিমাণ নিষ্ক্রিয়।",
        ["{0} has insufficient stock."] = "{0}-এ পর্যাপ্ত স্টক নেই।",
        ["Cannot reduce stock below zero. Available: {0:N3}."] = "স্টক শূন্যের নিচে নামানো যাবে না। বর্তমানে আছে: {0:N3}।",
        ["Clear the current cart before resuming a parked order."] = "পার্ক করা অর্ডার পুনরায় শুরু করার আগে বর্তমান কার্ট খালি করুন।",
        ["Name is required."] = "নাম প্রয়োজন।",
        ["Payment recorded."] = "পেমেন্ট রেকর্ড করা হয়েছে।",
        ["Payment cannot exceed current customer due."] = "পেমেন্টের পরিমাণ বর্তমান কাস্টমার বকেয়ার বেশি হতে পারে না।",
        ["Customer has an outstanding balance and cannot be deleted."] = "এই কাস্টমারের বকেয়া আছে, তাই কাস্টমার মুছে ফেলা যাবে না।",
        ["Customer created successfully."] = "কাস্টমার সফলভাবে তৈরি হয়েছে।",
        ["Cart parked successfully."] = "অর্ডার পার্ক করা হয়েছে।",
        ["Order resumed."] = "অর্ডার পুনরায় শুরু হয়েছে।",
        ["Walk-in"] = "ওয়াক-ইন",
        ["Walk-in customer"] = "ওয়াক-ইন কাস্টমার",
        ["Clear cart"] = "কার্ট খালি করুন",
        ["A4 Invoice Preview"] = "A4 ইনভয়েস প্রিভিউ",
        ["Generated PDF"] = "তৈরিকৃত PDF",
        ["Open PDF"] = "PDF খুলুন",
        ["Print Preview"] = "প্রিন্ট প্রিভিউ",
        ["Quick Cash Tender"] = "দ্রুত নগদ",
        ["Quick Cash"] = "দ্রুত নগদ",
        ["Database Optimization"] = "ডেটাবেস অপটিমাইজেশন",
        ["Optimize Database"] = "ডেটাবেস অপটিমাইজ করুন",
        ["OptimizeDatabaseDesc"] = "VACUUM কমান্ড চালিয়ে ডেটাবেস ফাইল ছোট করুন এবং পুরানো লগ পরিষ্কার করুন। এটি প্রথম বন্ধের সময় স্বয়ংক্রিয়ভাবে চালু হয়।",
        ["Backup on Shift Close"] = "শিফট বন্ধে ব্যাকআপ",
        ["Auto Backup on Shift Close"] = "শিফট বন্ধে স্বয়ংক্রিয় ব্যাকআপ",
        ["AutoBackupDesc"] = "শিফট বন্ধ করার সময় স্বয়ংক্রিয়ভাবে ব্যাকআপ তৈরি হবে।",
        ["Backup Target Path"] = "ব্যাকআপ গন্তব্য পাথ",
        ["Choose Backup Folder"] = "ব্যাকআপ ফোল্ডার বেছে নিন",
        ["Backup path is required."] = "ব্যাকআপ পাথ প্রয়োজন।",
        ["Backup path is not valid."] = "ব্যাকআপ পাথ সঠিক নয়।",
        ["Database optimized successfully."] = "ডেটাবেস সফলভাবে অপটিমাইজ করা হয়েছে।",
        ["Optimization failed: {0}"] = "অপটিমাইজেশন ব্যর্থ: {0}",
        ["Optimizing... Please wait."] = "অপটিমাইজ হচ্ছে... অনুগ্রহ করে অপেক্ষা করুন।",
        ["You do not have permission to manage database backups."] = "ডেটাবেস ব্যাকআপ পরিচালনার অনুমতি আপনার নেই।",
        ["You do not have permission to restore deleted records."] = "মুছে ফেলা রেকর্ড পুনরুদ্ধার করার অনুমতি আপনার নেই।",
        ["You do not have permission to open this workspace."] = "এই কর্মক্ষেত্র খোলার অনুমতি আপনার নেই।",
        ["You do not have permission to access the cashbox."] = "ক্যাশবক্স ব্যবহারের অনুমতি আপনার নেই।",
        ["You do not have permission to post accounting entries."] = "হিসাব এন্ট্রি পোস্ট করার অনুমতি আপনার নেই।",
        ["You do not have permission to view accounting ledgers."] = "হিসাব লেজার দেখার অনুমতি আপনার নেই।",
        ["You do not have permission to view reports."] = "রিপোর্ট দেখার অনুমতি আপনার নেই।",
        ["You do not have permission to export reports."] = "রিপোর্ট এক্সপোর্ট করার অনুমতি আপনার নেই।",
        ["You do not have permission to view customer accounts."] = "কাস্টমার অ্যাকাউন্ট দেখার অনুমতি আপনার নেই।",
        ["You do not have permission to manage customer accounts."] = "কাস্টমার অ্যাকাউন্ট পরিচালনার অনুমতি আপনার নেই।",
        ["You do not have permission to view inventory."] = "ইনভেন্টরি দেখার অনুমতি আপনার নেই।",
        ["You do not have permission to view inventory intelligence."] = "ইনভেন্টরি বিশ্লেষণ দেখার অনুমতি আপনার নেই।",
        ["You do not have permission to export inventory intelligence."] = "ইনভেন্টরি বিশ্লেষণ এক্সপোর্ট করার অনুমতি আপনার নেই।",
        ["You do not have permission to edit inventory items."] = "ইনভেন্টরি পণ্য সম্পাদনার অনুমতি আপনার নেই।",
        ["You do not have permission to delete inventory items."] = "ইনভেন্টরি পণ্য মুছে ফেলার অনুমতি আপনার নেই।",
        ["You do not have permission to adjust stock."] = "স্টক সমন্বয় করার অনুমতি আপনার নেই।",
        ["You do not have permission to view godowns."] = "গোডাউন দেখার অনুমতি আপনার নেই।",
        ["USB / External Drive Backup"] = "ইউএসবি / এক্সটার্নাল ড্রাইভ ব্যাকআপ",
        ["No USB backup path configured."] = "কোনো ইউএসবি ব্যাকআপ পাথ কনফিগার করা হয়নি।",
        ["USB backup path set to: {0}"] = "ইউএসবি ব্যাকআপ পাথ সেট করা হয়েছে: {0}",
        ["Shift closed. Backup saved to {0}."] = "শিফট বন্ধ। {0}-এ ব্যাকআপ সংরক্ষিত।",
        ["Shift closed. No auto-backup configured."] = "শিফট বন্ধ। কোনো স্বয়ংক্রিয় ব্যাকআপ কনফিগার করা হয়নি।",
        ["Network Mode"] = "নেটওয়ার্ক মোড",
        ["NetworkModeDesc"] = "একাধিক PC-এর মধ্যে সংযোগ স্থাপন করুন। Server মোডে একটি PC ডাটাবেস হোস্ট করবে, Client মোডে অন্যান্য PC গুলো সার্ভারের সাথে সংযুক্ত হবে।",
        ["Standalone"] = "স্ট্যান্ডঅ্যালোন (একক PC)",
        ["Server"] = "সার্ভার (মূল PC)",
        ["Client"] = "ক্লায়েন্ট (ক্যাশিয়ার PC)",
        ["Server IP"] = "সার্ভার আইপি",
        ["Server IP address"] = "সার্ভার আইপি অ্যাড্রেস",
        ["Port"] = "পোর্ট",
        ["Server port"] = "সার্ভার পোর্ট",
        ["LAN sync is active. Connected to {0}"] = "LAN সিঙ্ক সক্রিয়। {0}-এর সাথে সংযুক্ত",
        ["LAN sync is disabled (Standalone mode)"] = "LAN সিঙ্ক নিষ্ক্রিয় (স্ট্যান্ডঅ্যালোন মোড)",
        ["Server mode active on port {0}"] = "সার্ভার মোড সক্রিয়, পোর্ট {0}-এ",
        ["LAN settings saved. Restart required."] = "LAN সেটিংস সংরক্ষিত। পুনরায় চালু করতে হবে।",
        ["LAN settings saved. Reconnecting..."] = "LAN সেটিংস সংরক্ষিত। পুনরায় সংযুক্ত হচ্ছে...",
        ["Please enter a valid server IP address."] = "অনুগ্রহ করে সঠিক সার্ভার আইপি অ্যাড্রেস দিন।",
        ["Please enter a valid port number (1024-65535)."] = "অনুগ্রহ করে সঠিক পোর্ট নম্বর দিন (১০২৪-৬৫৫৩৫)।",

        ["Gross"] = "গ্রস (মোট)",
        ["Net"] = "নিট",
        ["Customer Balances"] = "কাস্টমার ব্যালেন্স",
        ["Purchases"] = "ক্রয়",
        ["Supplier"] = "সরবরাহকারী",
        ["Date"] = "তারিখ",
        ["Gross Sales"] = "মোট বিক্রি (গ্রস)",
        ["Net Sales"] = "নিট বিক্রি",
        ["Safety First: "] = "সতর্কতা: ",

        ["Income"] = "আয়",
        ["Sales Revenue"] = "বিক্রয় রাজস্ব",
        ["Cost of Sales"] = "বিক্রয় খরচ",
        ["Gross Profit"] = "মোট লাভ",
        ["Operating Expenses"] = "পরিচালনা খরচ",

        ["Revenue"] = "রাজস্ব",
        ["Month"] = "মাস",
        ["Last 30 days"] = "শেষ ৩০ দিন",
        ["Current weighted inventory value"] = "বর্তমান ওজনযুক্ত ইনভেন্টরি মূল্য"
    };

    /// <summary>
    /// The en-IN culture groups digits as thousands and then pairs. For example, 1234567.25
    /// formatted with N2 becomes "12,34,567.25". Only its separators are used here; the Bengali
    /// digits are substituted afterwards by ToBanglaDigits.
    /// </summary>
    private static readonly System.Globalization.CultureInfo BdCulture = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Reading settings here is not wrapped in a try. Malformed JSON, or a root that is not an
    /// object, throws out of ReadSettings to whoever constructs the service, unlike
    /// PersistLanguage, which swallows failures.
    /// </summary>
    public LanguageService()
    {
        // The returned path is the single settings file shared with ReadSettings and
        // PersistLanguage.
        _settingsPath = RuntimeSettingsFile.EnsureCreated();
        // Starts in the language the last switch saved; a missing or unknown value keeps English.
        if (Enum.TryParse<AppLanguage>((ReadSettings()["Localization"] as JsonObject)?["Language"]?.ToString(), out var savedLanguage))
        {
            // Enum.TryParse is case-sensitive here, so "Bangla" matches but "bangla" does not. The
            // name written by PersistLanguage through language.ToString() round-trips exactly.
            CurrentLanguage = savedLanguage;
        }
    }

    /// <summary>
    /// Raised only by SetLanguage after an actual change, and after CurrentLanguage and the
    /// settings file have been updated. It is not raised for the language loaded in the
    /// constructor.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Defaults to English before the constructor body runs; the constructor replaces it only when
    /// the saved value parses.
    /// </summary>
    public AppLanguage CurrentLanguage { get; private set; } = AppLanguage.English;

    /// <summary>
    /// Alias for Translate, so both names give the same result for the same key.
    /// </summary>
    public string Get(string key) => Translate(key);

    /// <summary>
    /// Returns the key unchanged in English mode and for keys missing from the table in Bangla
    /// mode. A caller therefore always gets displayable text, never null, for a non-null key.
    /// </summary>
    public string Translate(string key)
    {
        // The language check runs first, so in English mode a null key is returned as is. In
        // Bangla mode a null key reaches Dictionary.TryGetValue, which throws
        // ArgumentNullException.
        if (CurrentLanguage == AppLanguage.Bangla && BanglaTerms.TryGetValue(key, out var translated))
        {
            return translated;
        }

        // A Bangla-mode miss falls back to the English key, so untranslated text appears in
        // English rather than blank.
        return key;
    }

    /// <summary>
    /// A read-only dictionary view that never reports a missing key: any lookup returns the current
    /// translation, or the key itself. Because it reads CurrentLanguage on each access instead of
    /// copying the table, a view obtained before a language switch reflects the new language
    /// afterwards.
    /// </summary>
    private sealed class FallbackDictionary : IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// The live link to the service; every member reads CurrentLanguage through it at call
        /// time.
        /// </summary>
        private readonly LanguageService _service;

        public FallbackDictionary(LanguageService service)
        {
            _service = service;
        }

        /// <summary>
        /// Indexing gives Translate(key), so unknown keys return the key instead of throwing
        /// KeyNotFoundException as a normal dictionary would.
        /// </summary>
        public string this[string key]
        {
            // Same path as Translate, including the ArgumentNullException for a null key in Bangla
            // mode only.
            get => _service.Translate(key);
            // Assignments through the indexer are accepted and discarded, so the shared static
            // table is never changed through this view.
            set { }
        }

        /// <summary>
        /// In English mode Keys and Values are empty even though lookups still succeed, because
        /// English text needs no table; in Bangla mode they expose the whole static table.
        /// </summary>
        public IEnumerable<string> Keys => _service.CurrentLanguage != AppLanguage.Bangla ? Array.Empty<string>() : BanglaTerms.Keys;
        public IEnumerable<string> Values => _service.CurrentLanguage != AppLanguage.Bangla ? Array.Empty<string>() : BanglaTerms.Values;
        /// <summary>
        /// Follows the same rule: 0 in English mode, the full table size in Bangla mode.
        /// </summary>
        public int Count => _service.CurrentLanguage != AppLanguage.Bangla ? 0 : BanglaTerms.Count;

        /// <summary>
        /// Every key counts as present because the indexer returns something for any key, whatever
        /// Count reports.
        /// </summary>
        public bool ContainsKey(string key) => true;

        /// <summary>
        /// Always succeeds. On a miss the out value is the key itself, so code that branches on the
        /// return value never reaches its not-found path.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            value = _service.Translate(key);
            return true;
        }

        /// <summary>
        /// Enumeration matches Keys and Values: the real table in Bangla mode, a new empty
        /// dictionary in English mode.
        /// </summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return (_service.CurrentLanguage == AppLanguage.Bangla ? BanglaTerms : new Dictionary<string, string>()).GetEnumerator();
        }

        /// <summary>
        /// Non-generic enumeration routes to the generic version, so both follow the current
        /// language.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Each call builds a new lightweight view over the same service; no table is copied, so the
    /// views stay in step with later language changes.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetDictionary() => new FallbackDictionary(this);

    /// <summary>
    /// Updates the language, saves it to the settings file and notifies listeners, in that order.
    /// </summary>
    public void SetLanguage(AppLanguage language)
    {
        // Setting the current language again does nothing: nothing is written to the file and
        // LanguageChanged is not raised, so listeners do not refresh needlessly.
        if (CurrentLanguage == language)
        {
            return;
        }

        // Assigned before persisting and notifying, so handlers of LanguageChanged that call
        // Translate or the format methods already get the new language.
        CurrentLanguage = language;
        // Write failures are swallowed inside PersistLanguage, so the switch and the event still
        // happen. In that case the next start loads the previously saved language.
        PersistLanguage(language);
        // Handlers run synchronously on the caller's thread after the file write, and an exception
        // thrown by a handler propagates to SetLanguage's caller.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// English switches to Bangla; any other current value switches to English. Each call goes
    /// through SetLanguage, so each toggle is saved and raises the event.
    /// </summary>
    public void ToggleLanguage() => SetLanguage(CurrentLanguage == AppLanguage.English ? AppLanguage.Bangla : AppLanguage.English);

    /// <summary>
    /// Rewrites the whole settings file with only Localization.Language changed, keeping every
    /// other section as read. Any exception from reading, parsing or writing is caught and ignored.
    /// </summary>
    private void PersistLanguage(AppLanguage language)
    {
        try
        {
            // Re-reads the file on each save rather than reusing a cached copy, so sections
            // written elsewhere since the constructor ran are preserved.
            var settings = ReadSettings();
            // A missing section, or a "Localization" value that is not a JSON object, is replaced
            // by a new object, which drops whatever non-object value was there.
            var localization = settings["Localization"] as JsonObject ?? new JsonObject();
            localization["Language"] = language.ToString();
            // Attaches the section to the root, so a newly created section becomes part of the
            // written file.
            settings["Localization"] = localization;
            // Writes the entire JSON back with indentation. Because the content is replaced in one
            // call, a failure partway can leave the file incomplete, and the constructor would
            // then throw on the next parse.
            File.WriteAllText(_settingsPath, settings.ToJsonString(JsonWriteOptions));
        }
        catch
        {
            // Language switching must not block the sale or operational workflow.
        }
    }

    /// <summary>
    /// The format is "N" plus the requested precision, so decimalPlaces 0 with 1234567.25 gives
    /// "12,34,567". In Bangla mode the same string then has its ASCII digits replaced with Bengali
    /// ones, while separators and the minus sign stay as they are.
    /// </summary>
    public string FormatNumber(decimal value, int decimalPlaces = 0)
    {
        // Rounding and grouping come from the decimal formatter with the en-IN culture; only the
        // digit characters change afterwards.
        var formatted = value.ToString($"N{decimalPlaces}", BdCulture);
        // The digit swap runs on the finished string, so it also converts digits in any
        // culture-supplied symbols. The decimal point and commas remain ASCII in both languages.
        return CurrentLanguage == AppLanguage.Bangla ? ToBanglaDigits(formatted) : formatted;
    }

    /// <summary>
    /// Always shows two decimals and prefixes the taka sign with a space in both languages. For
    /// example, 1500 becomes "৳ 1,500.00" in English mode, and the same text with Bengali digits in
    /// Bangla mode.
    /// </summary>
    public string FormatCurrency(decimal value)
    {
        // Same en-IN grouping as FormatNumber, fixed at two decimal places.
        var formatted = value.ToString("N2", BdCulture);
        // The sign is added outside the digit conversion, so it is identical in both languages,
        // and a negative value reads as the sign followed by the minus sign.
        return "৳ " + (CurrentLanguage == AppLanguage.Bangla ? ToBanglaDigits(formatted) : formatted);
    }

    /// <summary>
    /// Maps the Bengali digits zero to nine to ASCII 0 to 9 and leaves every other character
    /// unchanged, so mixed input like "১2৩" becomes "123". ParseDecimal and ParseLong use this
    /// before parsing.
    /// </summary>
    public string NormalizeDigits(string input)
    {
        // Null, empty and whitespace-only input are returned exactly as given, including null,
        // rather than turned into an empty string.
        if (string.IsNullOrWhiteSpace(input))
        {
            return input;
        }

        // Works character by character, so the output always has the same length as the input;
        // letters, separators and ASCII digits pass through untouched.
        return new string(input.Select(c => c switch
        {
            '০' => '0',
            '১' => '1',
            '২' => '2',
            '৩' => '3',
            '৪' => '4',
            '৫' => '5',
            '৬' => '6',
            '৭' => '7',
            '৮' => '8',
            '৯' => '9',
            _ => c
        }).ToArray());
    }

    /// <summary>
    /// Accepts input typed with either Bengali or ASCII digits and returns null rather than
    /// throwing when nothing usable remains.
    /// </summary>
    public decimal? ParseDecimal(string value)
    {
        // Null, empty or whitespace input returns null before any normalization.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Bengali digits become ASCII here, so the filter below sees them as ordinary digits.
        var normalized = NormalizeDigits(value);
        // Only digits, '.' and '-' survive, so "১,২৫০.৫০" normalizes to "1250.50" and parses as
        // 1250.50, and "-5" stays -5. Group separators, the currency sign and all other characters
        // are discarded before parsing. Two dots, as in "1.2.3", fail to parse and give null.
        var cleaned = new string(normalized.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        // NumberStyles.Any permits a trailing sign, so "5-" parses as -5. Parentheses are stripped
        // earlier, so "(5)" gives 5, not -5. Letters are dropped too, so "1e3" becomes "13" and
        // gives 13, and "12 kg" gives 12. Input with no digits leaves an empty string, and values
        // beyond the decimal range fail, both giving null.
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns null for blank input, for input with no digits, for a fraction, and for values too
    /// large for a long.
    /// </summary>
    public long? ParseLong(string value)
    {
        // Blank input stops here with null before normalization.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Bengali digits are converted first so they survive the digit filter below.
        var normalized = NormalizeDigits(value);
        // Only digits, '.' and '-' survive, so "১,২৫০" parses as 1250 and "-5" as -5, while a
        // fraction such as "১২.৫" is no whole number and gives null.
        var cleaned = new string(normalized.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        // Only a leading sign is allowed, so "5-" and "--5" give null. A decimal point is not
        // allowed at all, so even "1.0" gives null. Stripped letters and parentheses mean "(5)"
        // gives 5 and "1e3" gives 13.
        return long.TryParse(cleaned, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// The reverse of NormalizeDigits for ASCII digits only. Commas, the decimal point, the minus
    /// sign and any other character are kept, so "-1,250.50" keeps its punctuation with Bengali
    /// digits in place.
    /// </summary>
    private static string ToBanglaDigits(string input)
    {
        // Per-character mapping keeps the string length unchanged, so the grouping positions
        // chosen by the formatter stay intact.
        return new string(input.Select(c => c switch
        {
            '0' => '০',
            '1' => '১',
            '2' => '২',
            '3' => '৩',
            '4' => '৪',
            '5' => '৫',
            '6' => '৬',
            '7' => '৭',
            '8' => '৮',
            '9' => '৯',
            _ => c
        }).ToArray());
    }

    /// <summary>
    /// Returns a newly parsed root object on each call, so callers can modify it freely without
    /// affecting any other caller.
    /// </summary>
    private JsonObject ReadSettings()
    {
        // A missing file is treated as empty settings, so the constructor keeps English and
        // PersistLanguage creates the file from scratch.
        if (!File.Exists(_settingsPath))
        {
            return new JsonObject();
        }

        // The whole file is read as text each time; nothing is cached between calls.
        var text = File.ReadAllText(_settingsPath);
        // An empty or whitespace-only file is treated like a missing one instead of being passed
        // to the parser, which would throw on it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }

        // Malformed JSON makes JsonNode.Parse throw a JsonException, which this method does not
        // catch.
        var node = JsonNode.Parse(text);
        // A file containing just the JSON literal null parses to a null node and yields an empty
        // object. A root that is an array or a plain value makes AsObject throw
        // InvalidOperationException.
        return node?.AsObject() ?? new JsonObject();
    }
}
