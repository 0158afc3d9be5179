/*
 * Each row records one movement of a product, optionally narrowed to a batch, serial, godown and
 * rack, and can point back to the document that caused it.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

/// <summary>
/// Signed stock movement; stock on hand is the sum of QuantityMicroUnits (1 unit = 1,000,000).
/// </summary>
public class StockLedgerEntry : AuditableEntity
{
    public DateTime OccurredAtUtc { get; set; }

    public Guid ProductId { get; set; }

    public Guid? ProductBatchId { get; set; }

    public Guid? ProductSerialId { get; set; }

    public Guid? GodownId { get; set; }

    public Guid? RackLocationId { get; set; }

    /// <summary>
    /// Micro-units keep fractional quantities whole; an outgoing 2.5 units is stored as -2,500,000,
    /// so the sum drops by exactly that amount.
    /// </summary>
    public long QuantityMicroUnits { get; set; }

    /// <summary>
    /// Cost per unit in whole paisa, so money stays integral like the quantity.
    /// </summary>
    public long UnitCostPaisa { get; set; }

    public string MovementType { get; set; } = string.Empty;

    public string? SourceDocumentType { get; set; }

    public Guid? SourceDocumentId { get; set; }

    public string? ReferenceNo { get; set; }
}
