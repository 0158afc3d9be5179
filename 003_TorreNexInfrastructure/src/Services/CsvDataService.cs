/*
 * Writes products and customers out to CSV files and reads them back as upserts. An export loads
 * the products together with lookups for categories, units, tier prices and summed stock-ledger
 * quantities, then builds one string row per record for WriteCsvAsync. An import first parses the
 * whole file through ReadCsvAsync and ParseCsv. It then applies every row to entities tracked by
 * one DbContext and calls SaveChangesAsync only once, after the loop, so an exception on any row
 * leaves the database unchanged. Amounts are stored as whole paisa and shown in the file as taka.
 * Stock is stored in micro-units.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Sync;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Services;

/// <summary>
/// Products and customers as RFC 4180 CSV in UTF-8 with a BOM, so Excel opens Bangla text
/// correctly. Money is taka with two decimals in invariant culture. An import checks every row
/// before it saves anything; the first bad row stops it with a message naming its row number,
/// counting the header as row 1.
/// </summary>
public sealed class CsvDataService : ICsvDataService
{
    /// <summary>
    /// Stock ledger quantities are integers in millionths of a unit, so 2_500_000 micro-units
    /// exports as a StockOnHand of 2.5.
    /// </summary>
    private const decimal MicroUnit = 1_000_000m;

    /// <summary>
    /// The export's row array must list cells in this same order; an import finds columns by name,
    /// so imported files may order or omit the optional columns freely.
    /// </summary>
    private static readonly string[] ProductHeaders =
        ["Sku", "Name", "Barcode", "Category", "Unit", "RetailPrice", "WholesalePrice", "DistributorPrice", "ReorderLevel", "ReorderQuantity", "IsActive", "StockOnHand"];

    /// <summary>
    /// Export cells follow this order.
    /// </summary>
    private static readonly string[] CustomerHeaders =
        ["Name", "Phone", "Email", "Address", "CreditLimit", "CurrentDue", "AvailableCredit", "LoyaltyPoints"];

    // Tier name, the attribute key the product editor keeps the same price under, and the column.
    private static readonly (string Tier, string AttributeKey, string Column)[] PriceColumns =
    [
        ("Retail", "retailPrice", "RetailPrice"),
        ("Wholesale", "wholesalePrice", "WholesalePrice"),
        ("Distributor", "distributorPrice", "DistributorPrice")
    ];

    /// <summary>
    /// Each public method creates and disposes its own context, so no tracked state survives
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    /// <summary>
    /// Used only to invalidate the catalog cache after a successful product import.
    /// </summary>
    private readonly IProductCatalogService _productCatalog;

    public CsvDataService(IDbContextFactory<AppDbContext> dbContextFactory, IProductCatalogService productCatalog)
    {
        _dbContextFactory = dbContextFactory;
        _productCatalog = productCatalog;
    }

    public async Task ExportProductsAsync(string filePath)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Read-only queries skip change tracking, and the query filter leaves soft-deleted
        // products out of the export.
        var products = await db.Products.AsNoTracking().OrderBy(x => x.Sku).ToListAsync();
        var categoryNames = await db.Categories.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        var unitSymbols = await db.Units.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Symbol);
        // Keyed by tier name; ToDictionaryAsync throws if two tiers share a name.
        var tierIds = await db.PriceTiers.AsNoTracking().ToDictionaryAsync(x => x.Name, x => x.Id);
        // Only product-level prices are used. A lookup returns an empty sequence for a missing
        // key, so FirstOrDefault yields null instead of throwing.
        var prices = (await db.ProductPrices.AsNoTracking().Where(x => x.ProductVariantId == null).ToListAsync())
            .ToLookup(x => (x.ProductId, x.PriceTierId));
        // The sum is computed by the database per product; a product with no ledger rows is absent
        // from the dictionary and exports 0.
        var stockByProduct = await db.StockLedgerEntries.AsNoTracking()
            .GroupBy(x => x.ProductId)
            .Select(group => new { ProductId = group.Key, Quantity = group.Sum(x => x.QuantityMicroUnits) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Quantity);

        var rows = new List<string[]>();
        foreach (var product in products)
        {
            // Malformed or empty attribute JSON comes back as an empty object, so the reorder and
            // price cells are simply blank.
            var attributes = ParseAttributes(product.DynamicAttributesJson);
            // A tier row wins over the attribute, as in CachedProductCatalogService.
            string PriceText(string tier, string attributeKey)
            {
                // For example, a Retail tier row of 12550 paisa gives "125.50"; with no tier row
                // and an attribute retailPrice of 120 it gives "120.00"; with neither, the cell is
                // empty.
                var price = tierIds.TryGetValue(tier, out var tierId)
                    ? prices[(product.Id, tierId)].FirstOrDefault()
                    : null;
                var amount = price is not null ? price.PricePaisa / 100m : ReadDecimal(attributes, attributeKey);
                return amount is { } value ? FormatMoney(value) : "";
            }

            // Cells must line up with ProductHeaders.
            rows.Add(
            [
                product.Sku,
                product.Name,
                product.PrimaryBarcode ?? "",
                product.CategoryId is { } categoryId && categoryNames.TryGetValue(categoryId, out var categoryName) ? categoryName : "",
                unitSymbols.TryGetValue(product.BaseUnitId, out var symbol) ? symbol : "",
                .. PriceColumns.Select(column => PriceText(column.Tier, column.AttributeKey)),
                FormatNumber(ReadDecimal(attributes, "reorderLevel")),
                FormatNumber(ReadDecimal(attributes, "reorderQuantity")),
                product.IsActive ? "true" : "false",
                FormatNumber(stockByProduct.TryGetValue(product.Id, out var quantity) ? quantity / MicroUnit : 0m)
            ]);
        }

        await WriteCsvAsync(filePath, ProductHeaders, rows);
    }

    public async Task ImportProductsAsync(string filePath)
    {
        // The header must contain Sku and Name; every other column is optional.
        var (columns, records) = await ReadCsvAsync(filePath, "Sku", "Name");

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Deleted products are hidden by the query filter, so their SKU and barcode are free again,
        // as in the product editor.
        var products = await db.Products.ToListAsync();
        // Categories are tracked because the import may add new ones.
        var categories = await db.Categories.ToListAsync();
        var units = await db.Units.AsNoTracking().ToListAsync();
        var tierIds = await db.PriceTiers.AsNoTracking().ToDictionaryAsync(x => x.Name, x => x.Id);
        // Loaded with tracking so changing PricePaisa on an existing row is saved.
        var prices = await db.ProductPrices.Where(x => x.ProductVariantId == null).ToListAsync();

        for (var index = 0; index < records.Count; index++)
        {
            var row = records[index];
            // The number counts parsed records, not physical lines, so a quoted field with line
            // breaks in an earlier row makes it differ from the line shown in a text editor.
            var rowNumber = index + 2;
            // A record whose cells are all empty or whitespace is skipped and does not stop the
            // import.
            if (IsBlankRecord(row))
            {
                continue;
            }

            // A column missing from the header, or a short row, yields an empty string.
            string Cell(string column) => GetCell(row, columns, column);

            var sku = Cell("Sku");
            var name = Cell("Name");
            if (sku.Length == 0)
            {
                throw RowError(rowNumber, "SKU is required.");
            }

            if (name.Length == 0)
            {
                throw RowError(rowNumber, "Product name is required.");
            }

            // SKUs match exactly and case-sensitively, unlike unit and category names, and the
            // search covers products added by earlier rows of the same file.
            var product = products.FirstOrDefault(x => x.Sku == sku);
            // When there is no Barcode column, the existing barcode is kept; an empty cell in a
            // present column clears it.
            var barcode = columns.ContainsKey("Barcode") ? NullIfEmpty(Cell("Barcode")) : product?.PrimaryBarcode;
            // The check covers products created earlier in this file too, so two new rows with the
            // same barcode fail on the second.
            if (barcode is not null && products.Any(x => x != product && x.PrimaryBarcode == barcode))
            {
                throw RowError(rowNumber, $"Another product already uses the barcode '{barcode}'.");
            }

            var unitText = Cell("Unit");
            Guid baseUnitId;
            if (unitText.Length > 0)
            {
                // A unit's symbol is tried before its name, both case-insensitively, so "KG"
                // matches a unit whose symbol is "kg".
                baseUnitId = (units.FirstOrDefault(x => string.Equals(x.Symbol, unitText, StringComparison.OrdinalIgnoreCase))
                    ?? units.FirstOrDefault(x => string.Equals(x.Name, unitText, StringComparison.OrdinalIgnoreCase))
                    ?? throw RowError(rowNumber, $"Unit '{unitText}' does not exist.")).Id;
            }
            else if (product is not null)
            {
                baseUnitId = product.BaseUnitId;
            }
            else
            {
                // The DemoDataSeeder default: pieces, else any unit.
                baseUnitId = (units.FirstOrDefault(x => x.Symbol == "pcs") ?? units.FirstOrDefault()
                    ?? throw RowError(rowNumber, "Unit is required.")).Id;
            }

            var isActiveText = Cell("IsActive");
            // A blank cell keeps the existing flag, or sets true for a new product; ParseBool
            // decides which words are accepted.
            var isActive = isActiveText.Length == 0
                ? product?.IsActive ?? true
                : ParseBool(isActiveText) ?? throw RowError(rowNumber, $"IsActive '{isActiveText}' must be true or false.");

            // All numeric cells are parsed before the product is created or changed.
            var priceValues = new decimal?[PriceColumns.Length];
            for (var i = 0; i < PriceColumns.Length; i++)
            {
                priceValues[i] = ParseAmount(Cell(PriceColumns[i].Column), rowNumber, PriceColumns[i].Column);
            }

            var reorderLevel = ParseAmount(Cell("ReorderLevel"), rowNumber, "ReorderLevel");
            var reorderQuantity = ParseAmount(Cell("ReorderQuantity"), rowNumber, "ReorderQuantity");

            // A missing Category column keeps the current category; a present but empty cell
            // clears it.
            Guid? categoryId = product?.CategoryId;
            if (columns.ContainsKey("Category"))
            {
                var categoryName = Cell("Category");
                categoryId = null;
                if (categoryName.Length > 0)
                {
                    // A category not yet known is created, as DemoDataSeeder does.
                    var category = categories.FirstOrDefault(x => string.Equals(x.Name, categoryName, StringComparison.OrdinalIgnoreCase));
                    // Adding the new category to the local list lets a later row with the same
                    // name reuse it instead of creating a duplicate.
                    if (category is null)
                    {
                        category = new Category { Name = categoryName };
                        db.Categories.Add(category);
                        categories.Add(category);
                    }

                    // Id is read only after Add, by which point EF Core has given the Guid key a
                    // value, so rows can point at a category not yet saved.
                    categoryId = category.Id;
                }
            }

            if (product is null)
            {
                // A new product starts with an empty JSON tax policy; its remaining fields are set
                // just below.
                product = new Product { Sku = sku, TaxPolicyJson = "{}" };
                db.Products.Add(product);
                // Kept in the local list so a later row with the same SKU updates this product
                // instead of creating another one.
                products.Add(product);
            }

            product.Name = name;
            product.PrimaryBarcode = barcode;
            product.CategoryId = categoryId;
            product.BaseUnitId = baseUnitId;
            product.IsActive = isActive;
            // Both fields are set on every imported row, including rows whose values did not
            // change.
            product.UpdatedUtc = DateTime.UtcNow;
            product.IsDirty = true;

            // Attribute keys the file does not carry are kept.
            var attributes = ParseAttributes(product.DynamicAttributesJson);
            for (var i = 0; i < PriceColumns.Length; i++)
            {
                // A blank price cell leaves both the attribute and the tier row as they were.
                if (priceValues[i] is not { } price)
                {
                    continue;
                }

                // The attribute and the tier row are both written, so the two places holding the
                // same price stay equal.
                attributes[PriceColumns[i].AttributeKey] = price;
                // If the tier does not exist, only the attribute is updated.
                if (!tierIds.TryGetValue(PriceColumns[i].Tier, out var tierId))
                {
                    continue;
                }

                var productPrice = prices.FirstOrDefault(x => x.ProductId == product.Id && x.PriceTierId == tierId);
                if (productPrice is null)
                {
                    productPrice = new ProductPrice { ProductId = product.Id, PriceTierId = tierId };
                    db.ProductPrices.Add(productPrice);
                    prices.Add(productPrice);
                }

                // Converted with ToPaisa, for example 125.5 becomes 12550.
                productPrice.PricePaisa = ToPaisa(price);
            }

            if (reorderLevel is not null)
            {
                attributes["reorderLevel"] = reorderLevel;
            }

            if (reorderQuantity is not null)
            {
                attributes["reorderQuantity"] = reorderQuantity;
            }

            // Serializes the merged object back, including any keys this import did not touch.
            product.DynamicAttributesJson = attributes.ToJsonString();
        }

        // The only save in the method, so rows before a failing row are discarded with it.
        await db.SaveChangesAsync();
        // The cache is cleared only when the save returns without throwing.
        _productCatalog.Invalidate();
    }

    public async Task ExportCustomersAsync(string filePath)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var customers = await db.Customers.AsNoTracking().OrderBy(x => x.Name).ToListAsync();

        // AvailableCredit is the limit minus the balance, floored at zero; a limit of 500000 paisa
        // with a balance of 620000 exports 0.00, and a balance of 120000 exports 3800.00.
        var rows = customers.Select(customer => new[]
        {
            customer.Name,
            customer.Phone ?? "",
            customer.Email ?? "",
            customer.Address ?? "",
            FormatMoney(customer.CreditLimitPaisa / 100m),
            FormatMoney(customer.CurrentBalancePaisa / 100m),
            FormatMoney(Math.Max(0, customer.CreditLimitPaisa - customer.CurrentBalancePaisa) / 100m),
            customer.LoyaltyPointsBalance.ToString(CultureInfo.InvariantCulture)
        }).ToList();

        await WriteCsvAsync(filePath, CustomerHeaders, rows);
    }

    public async Task ImportCustomersAsync(string filePath)
    {
        // Only the Name column is required.
        var (columns, records) = await ReadCsvAsync(filePath, "Name");

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var customers = await db.Customers.ToListAsync();

        for (var index = 0; index < records.Count; index++)
        {
            var row = records[index];
            var rowNumber = index + 2;
            if (IsBlankRecord(row))
            {
                continue;
            }

            string Cell(string column) => GetCell(row, columns, column);

            var name = Cell("Name");
            if (name.Length == 0)
            {
                throw RowError(rowNumber, "Name is required.");
            }

            // Parsed before any entity is touched, so a bad value throws before a customer is
            // created for the row.
            var creditLimit = ParseAmount(Cell("CreditLimit"), rowNumber, "CreditLimit");

            // The phone identifies the customer when it is given, otherwise the name does.
            var phone = NullIfEmpty(Cell("Phone"));
            // A given phone must match exactly, and if it matches no one a new customer is created
            // even when the name exists. Without a phone, the first case-insensitive name match is
            // used.
            var customer = phone is not null
                ? customers.FirstOrDefault(x => x.Phone == phone)
                : customers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (customer is null)
            {
                customer = new Customer();
                db.Customers.Add(customer);
                customers.Add(customer);
            }

            customer.Name = name;
            // A blank Phone cell never clears an existing phone.
            customer.Phone = phone ?? customer.Phone;
            // A missing column keeps the field; a present but empty cell clears it.
            if (columns.ContainsKey("Email"))
            {
                customer.Email = NullIfEmpty(Cell("Email"));
            }

            if (columns.ContainsKey("Address"))
            {
                customer.Address = NullIfEmpty(Cell("Address"));
            }

            // Dues and points come only from the customer ledger, so CurrentDue, AvailableCredit and
            // LoyaltyPoints are export-only.
            if (creditLimit is { } limit)
            {
                customer.CreditLimitPaisa = ToPaisa(limit);
            }
        }

        // One save for the whole file; unlike the product import, no cache is invalidated.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The whole file is built in memory and then written in one call, replacing any existing file.
    /// </summary>
    private static async Task WriteCsvAsync(string filePath, IReadOnlyList<string> headers, IEnumerable<string[]> rows)
    {
        var builder = new StringBuilder();
        AppendRecord(builder, headers);
        foreach (var row in rows)
        {
            AppendRecord(builder, row);
        }

        await File.WriteAllTextAsync(filePath, builder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static void AppendRecord(StringBuilder builder, IReadOnlyList<string> fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }

            var field = fields[i];
            // A field is quoted when it holds a separator, a quote or a line break, or has leading
            // or trailing whitespace; for example, say "hi" becomes "say ""hi""".
            if (field.IndexOfAny([',', '"', '\r', '\n']) >= 0 || field != field.Trim())
            {
                builder.Append('"').Append(field.Replace("\"", "\"\"")).Append('"');
            }
            else
            {
                builder.Append(field);
            }
        }

        // Every record, including the last, ends with CRLF.
        builder.Append("\r\n");
    }

    /// <summary>
    /// Returns the header's column positions (names matched case-insensitively) and the data
    /// records after it.
    /// </summary>
    private static async Task<(Dictionary<string, int> Columns, List<List<string>> Records)> ReadCsvAsync(string filePath, params string[] requiredColumns)
    {
        // The BOM, if any, is detected and dropped.
        var records = ParseCsv(await File.ReadAllTextAsync(filePath, Encoding.UTF8));
        // An empty file, or one whose first record is blank, has no usable header.
        if (records.Count == 0 || IsBlankRecord(records[0]))
        {
            throw new InvalidOperationException("Row 1: the file has no header row.");
        }

        // Header names are trimmed, and TryAdd keeps the first of any duplicate names.
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < records[0].Count; i++)
        {
            columns.TryAdd(records[0][i].Trim(), i);
        }

        foreach (var column in requiredColumns)
        {
            if (!columns.ContainsKey(column))
            {
                throw new InvalidOperationException($"Row 1: the header has no '{column}' column.");
            }
        }

        // Rows with fewer fields than the header are allowed, since GetCell reads missing cells as
        // empty; only longer rows are rejected. The reported number is the record index plus one,
        // with the header as row 1.
        for (var i = 1; i < records.Count; i++)
        {
            if (records[i].Count > records[0].Count && !IsBlankRecord(records[i]))
            {
                throw RowError(i + 1, $"it has {records[i].Count} fields but the header has {records[0].Count}.");
            }
        }

        // Dropping the header shifts indexes by one, which is why callers add 2 to get row
        // numbers.
        return (columns, records.Skip(1).ToList());
    }

    /// <summary>
    /// RFC 4180: fields separated by commas, records by CRLF or LF; a quoted field may hold commas,
    /// line breaks and doubled quotes.
    /// </summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        // A quote opens quoting only as the first character of a field, so a"b stays literal, and
        // text after a closing quote is appended as is, so "ab"c reads as abc.
        var fieldWasQuoted = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = false;
                }
            }
            else if (c == '"' && field.Length == 0 && !fieldWasQuoted)
            {
                inQuotes = true;
                fieldWasQuoted = true;
            }
            else if (c == ',')
            {
                record.Add(field.ToString());
                field.Clear();
                fieldWasQuoted = false;
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as a single break; a lone CR or a lone LF also ends the record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                // An empty line yields a record with one empty field, which IsBlankRecord later
                // skips.
                record.Add(field.ToString());
                records.Add(record);
                record = [];
                field.Clear();
                fieldWasQuoted = false;
            }
            else
            {
                field.Append(c);
            }
        }

        // The reported row is the number of records completed so far plus one.
        if (inQuotes)
        {
            throw RowError(records.Count + 1, "a quoted field is not closed.");
        }

        // Keeps a final record that has no line break after it. When the text ends with a line
        // break, nothing is pending, so no extra empty record is added.
        if (field.Length > 0 || fieldWasQuoted || record.Count > 0)
        {
            record.Add(field.ToString());
            records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// A record with no fields also counts as blank, since All is true for an empty list.
    /// </summary>
    private static bool IsBlankRecord(List<string> record) => record.All(string.IsNullOrWhiteSpace);

    /// <summary>
    /// The cell is trimmed, and a position past the end of a short row gives an empty string.
    /// </summary>
    private static string GetCell(List<string> record, Dictionary<string, int> columns, string column) =>
        columns.TryGetValue(column, out var position) && position < record.Count ? record[position].Trim() : "";

    private static InvalidOperationException RowError(int rowNumber, string message) =>
        new($"Row {rowNumber}: {message}");

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// A blank cell gives null, meaning "leave as it is". Bangla digits are read as their ASCII
    /// counterparts, and the number itself in invariant culture (12.50, 1,250.00).
    /// </summary>
    private static decimal? ParseAmount(string text, int rowNumber, string column)
    {
        if (text.Length == 0)
        {
            return null;
        }

        // Bangla digits are mapped by their offset from the Bangla zero, so a Bangla five becomes
        // '5'. NumberStyles.Number accepts thousands separators, a sign and surrounding spaces,
        // but not currency symbols.
        var normalized = new string(text.Select(c => c is >= '০' and <= '৯' ? (char)('0' + (c - '০')) : c).ToArray());
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            throw RowError(rowNumber, $"{column} '{text}' is not a valid number.");
        }

        // Zero is accepted; only values below zero are rejected.
        if (value < 0)
        {
            throw RowError(rowNumber, $"{column} cannot be negative.");
        }

        return value;
    }

    /// <summary>
    /// Matching ignores case, so "Yes" gives true; any other word gives null, and callers turn that
    /// into a row error.
    /// </summary>
    private static bool? ParseBool(string text) => text.ToLowerInvariant() switch
    {
        "true" or "yes" or "1" => true,
        "false" or "no" or "0" => false,
        _ => null
    };

    /// <summary>
    /// Blank text, valid JSON that is not an object, and malformed JSON all give an empty object.
    /// On import, only the keys this import sets are then written back.
    /// </summary>
    private static JsonObject ParseAttributes(string json)
    {
        try
        {
            return JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns null for a missing key or a non-scalar value; a numeric string such as "12.5" is
    /// parsed as well as a JSON number.
    /// </summary>
    private static decimal? ReadDecimal(JsonObject attributes, string key)
    {
        if (attributes[key] is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<decimal>(out var number))
        {
            return number;
        }

        return value.TryGetValue<string>(out var text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Always shows two decimals, so 125.5 gives "125.50".
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows up to six decimals with trailing zeros dropped, so 2.500000 gives "2.5"; null gives an
    /// empty cell.
    /// </summary>
    private static string FormatNumber(decimal? value) => value?.ToString("0.######", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Rounds half away from zero, so 12.345 gives 1234.5 and then 1235 paisa; decimal.ToInt64
    /// throws OverflowException for results outside the long range.
    /// </summary>
    private static long ToPaisa(decimal amount) =>
        decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
}
