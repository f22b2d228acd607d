/*
 * Declares a single asynchronous operation that takes a SystemAlert and an optional cancellation
 * token.
 */
using RenlaTo.Models;
namespace RenlaTo.Services.Notifications;
public interface INotificationService
{
    Task NotifyAsync(SystemAlert alert, CancellationToken cancellationToken = default);
}
