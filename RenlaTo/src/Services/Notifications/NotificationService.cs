/*
 * Implements notification delivery as a no-op that returns an already completed task.
 */
using RenlaTo.Models;

namespace RenlaTo.Services.Notifications;

public sealed class NotificationService : INotificationService
{
    public Task NotifyAsync(SystemAlert alert, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
