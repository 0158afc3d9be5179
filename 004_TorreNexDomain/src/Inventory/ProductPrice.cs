/*
 * Price of one product in one tier, optionally for a single variant, held as a whole number of
 * paisa.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class ProductPrice : AuditableEntity
{
    public Guid ProductId { get; set; }

    public Guid PriceTierId { get; set; }

    public Guid? ProductVariantId { get; set; }

    public long PricePaisa { get; set; }
}
