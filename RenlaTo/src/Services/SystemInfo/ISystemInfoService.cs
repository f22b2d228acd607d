/*
 * Declares one asynchronous call that returns a SystemStatusSnapshot and accepts an optional
 * cancellation token.
 */
using RenlaTo.Models;
namespace RenlaTo.Services.SystemInfo;
public interface ISystemInfoService
{
    Task<SystemStatusSnapshot> GetSystemStatusAsync(CancellationToken cancellationToken = default);
}
