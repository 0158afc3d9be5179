/*
 * Holds the shop's name, type, owner and optional contact details, with any further settings kept
 * as JSON text in OptionsJson.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Configuration;

public class BusinessProfile : AuditableEntity
{
    public string BusinessName { get; set; } = string.Empty;

    public string BusinessType { get; set; } = string.Empty;

    public string OwnerName { get; set; } = string.Empty;

    public string? Phone { get; set; }

    public string? Address { get; set; }

    public string OptionsJson { get; set; } = string.Empty;
}
