/*
 * Posts a point-of-sale sale as a sync request and returns the sync response.
 */
namespace TorreNex.Application.Sync;

public interface ISalesSyncService
{
    Task<SaleSyncResponseDto> PostPosSaleAsync(SaleSyncRequestDto request, CancellationToken cancellationToken = default);
}
