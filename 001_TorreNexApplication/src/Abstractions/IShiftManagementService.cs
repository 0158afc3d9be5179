/*
 * Manages a cashier shift from opening to closing, records cash movements in between, and looks up
 * the current shift and recent cashbox shifts. Opening and closing cash are decimal BDT amounts,
 * while each cash movement is a long count of paisa.
 */
using TorreNex.Domain.Commercial;

namespace TorreNex.Application.Abstractions;

public interface IShiftManagementService
{
    Task<PosShift> OpenShiftAsync(Guid userId, string cashierName, decimal openingCashBdt, CancellationToken cancellationToken = default);
    Task<PosShift> CloseShiftAsync(Guid shiftId, decimal actualClosingCashBdt, CancellationToken cancellationToken = default);
    Task<PosShift?> GetCurrentOpenShiftAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<CashboxShift?> GetCurrentCashboxShiftAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CashboxShift>> GetRecentCashboxShiftsAsync(int take = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cash sales find their shift by shift id, whereas cash-out and cash-in below find it by user
    /// id and also take a reason.
    /// </summary>
    Task RecordCashSaleAsync(Guid shiftId, long amountPaisa, CancellationToken cancellationToken = default);
    Task RecordCashOutAsync(Guid userId, long amountPaisa, string reason, CancellationToken cancellationToken = default);
    Task RecordCashInAsync(Guid userId, long amountPaisa, string reason, CancellationToken cancellationToken = default);
}
