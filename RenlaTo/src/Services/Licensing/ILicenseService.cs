/*
 * Contract for licensing: exposes the product code and the license server, and asynchronously
 * activates an Ultimate license from a key.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenlaTo.Models;

namespace RenlaTo.Services.Licensing;

public interface ILicenseService
{
    string ProductCode { get; }
    string LicenseServer { get; }
    Task<LicenseActivationResult> ActivateUltimateAsync(string licenseKey, CancellationToken cancellationToken = default);
}
