namespace RenlaTo.Services;

/// <summary>
/// The RENLATO_*_SERVER settings, which point an outside server at another host (see README).
/// </summary>
internal static class ServerSettings
{
    /// <summary>
    /// The variable's base URL without a trailing slash; a value without a scheme is taken as
    /// "http://" plus the value. Unset or blank gives the fallback.
    /// </summary>
    public static string BaseUrl(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable)?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(value) ? fallback : value.Contains("://", StringComparison.Ordinal) ? value : "http://" + value;
    }
}
