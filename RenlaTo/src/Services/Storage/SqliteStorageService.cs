/*
 * Persists settings and alerts in a SQLite file under the user's local application data folder,
 * creating the folder and tables in the constructor. Each public method opens its own short-lived
 * connection, does its work synchronously and then returns a completed task. Settings are stored
 * as text key/value rows and parsed back with a fallback per key, so missing or malformed values
 * become defaults. An install-info JSON file beside the executable can override the startup
 * language once per installation, tracked by a marker setting. Monitoring profiles are kept only
 * in memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenlaTo.Models;

namespace RenlaTo.Services.Storage;

public sealed class SqliteStorageService : IStorageService
{
    /// <summary>
    /// These are the language values written to settings, and NormalizeLanguage maps installer
    /// input onto one of these two.
    /// </summary>
    private const string GermanLanguage = "Deutsch";
    private const string EnglishLanguage = "English";
    private const string InstallInfoFileName = "install-info.json";
    /// <summary>
    /// This settings key stores the marker of the last installer language applied, so the
    /// installer's choice overrides the stored language only once per marker.
    /// </summary>
    private const string InstallerLanguageAppliedMarkerKey = "InstallerLanguageAppliedMarker";

    private readonly string _connectionString;
    /// <summary>
    /// Fixed in-memory list built in the constructor. LoadMonitoringProfilesAsync returns this same
    /// list instance, and nothing here writes it to the database.
    /// </summary>
    private readonly List<MonitoringProfile> _profiles;

    public SqliteStorageService()
    {
        _profiles =
        [
            new MonitoringProfile { Name = "Standard", IntervalSeconds = 3, IsActive = true },
            new MonitoringProfile { Name = "Silent Monitoring", IntervalSeconds = 10, IsActive = false }
        ];

        var appSupportDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenlaTo");

        // CreateDirectory does nothing if the folder already exists, and SQLite needs the folder
        // in place before it can create the database file.
        Directory.CreateDirectory(appSupportDirectory);

        var databasePath = Path.Combine(appSupportDirectory, "zalberio.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        }.ToString();

        // Runs last because it needs _connectionString. Tables and indexes are created only if
        // missing, so existing data survives each start.
        EnsureDatabase();
    }

    public Task<AppSettings> LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Key, Value FROM AppSettings;";

        // Keys are case-insensitive, so a row whose key differs only in letter case still matches
        // the nameof lookups below. If such rows repeat, the last one read wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                values[reader.GetString(0)] = reader.GetString(1);
            }
        }

        // Resolved before building settings because it may write the installer language and marker
        // back through this same open connection.
        var language = ResolveStartupLanguage(values, connection);

        // Each Read helper returns its fallback when the key is missing or does not parse. For
        // example, a stored MonitoringIntervalSeconds of "abc" yields 3.
        var settings = new AppSettings
        {
            MonitoringIntervalSeconds = ReadInt(values, nameof(AppSettings.MonitoringIntervalSeconds), 3),
            EnableAutostart = ReadBool(values, nameof(AppSettings.EnableAutostart), false),
            MinimizeToTray = ReadBool(values, nameof(AppSettings.MinimizeToTray), true),
            IsDarkTheme = ReadBool(values, nameof(AppSettings.IsDarkTheme), true),
            EnableAlerts = ReadBool(values, nameof(AppSettings.EnableAlerts), true),
            Language = language,
            LicenseKey = ReadString(values, nameof(AppSettings.LicenseKey), string.Empty),
            LicenseOwner = ReadString(values, nameof(AppSettings.LicenseOwner), string.Empty),
            LicenseEdition = ReadEnum(values, nameof(AppSettings.LicenseEdition), LicenseEdition.Foundation),
            LicenseStatus = ReadEnum(values, nameof(AppSettings.LicenseStatus), LicenseStatus.NotActivated),
            LicenseActivatedAt = ReadDate(values, nameof(AppSettings.LicenseActivatedAt))
        };

        return Task.FromResult(settings);
    }

    public Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var transaction = connection.BeginTransaction();
        SaveSetting(connection, transaction, nameof(AppSettings.MonitoringIntervalSeconds), settings.MonitoringIntervalSeconds.ToString());
        SaveSetting(connection, transaction, nameof(AppSettings.EnableAutostart), settings.EnableAutostart.ToString());
        SaveSetting(connection, transaction, nameof(AppSettings.MinimizeToTray), settings.MinimizeToTray.ToString());
        SaveSetting(connection, transaction, nameof(AppSettings.IsDarkTheme), settings.IsDarkTheme.ToString());
        SaveSetting(connection, transaction, nameof(AppSettings.EnableAlerts), settings.EnableAlerts.ToString());
        SaveSetting(connection, transaction, nameof(AppSettings.Language), settings.Language);
        // When IsUltimateSessionOverride is set, the license rows are written as empty, Foundation
        // and NotActivated instead of taken from settings, so no license value from this session
        // is stored.
        if (settings.IsUltimateSessionOverride)
        {
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseKey), string.Empty);
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseOwner), string.Empty);
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseEdition), LicenseEdition.Foundation.ToString());
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseStatus), LicenseStatus.NotActivated.ToString());
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseActivatedAt), string.Empty);
        }
        else
        {
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseKey), settings.LicenseKey);
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseOwner), settings.LicenseOwner);
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseEdition), settings.LicenseEdition.ToString());
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseStatus), settings.LicenseStatus.ToString());
            // The round-trip "O" format lets ReadDate parse the value back, and a null date is
            // stored as an empty string, which ReadDate returns as null.
            SaveSetting(connection, transaction, nameof(AppSettings.LicenseActivatedAt), settings.LicenseActivatedAt?.ToString("O") ?? string.Empty);
        }
        // All settings rows commit together. If any SaveSetting throws, disposing the uncommitted
        // transaction rolls every row back.
        transaction.Commit();

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<MonitoringProfile>> LoadMonitoringProfilesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<MonitoringProfile>>(_profiles);
    }

    public Task<IReadOnlyList<SystemAlert>> LoadAlertHistoryAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // Rows are ordered by the CreatedAt text, which for the "O" strings written by
        // AddAlertParameters follows time order as long as they share an offset.
        command.CommandText = """
            SELECT Id, Title, Message, Source, Severity, CreatedAt, IsAcknowledged
            FROM Alerts
            ORDER BY CreatedAt DESC;
            """;

        using var reader = command.ExecuteReader();
        var alerts = new List<SystemAlert>();
        while (reader.Read())
        {
            // Unparseable stored values are replaced rather than rejected. A bad Id gets a new
            // Guid, an unknown severity becomes Info and a bad timestamp becomes the current time.
            alerts.Add(new SystemAlert
            {
                Id = Guid.TryParse(reader.GetString(0), out var id) ? id : Guid.NewGuid(),
                Title = reader.GetString(1),
                Message = reader.GetString(2),
                Source = reader.GetString(3),
                Severity = Enum.TryParse<AlertSeverity>(reader.GetString(4), out var severity) ? severity : AlertSeverity.Info,
                CreatedAt = DateTime.TryParse(reader.GetString(5), out var createdAt) ? createdAt : DateTime.Now,
                IsAcknowledged = reader.GetInt32(6) == 1
            });
        }

        return Task.FromResult<IReadOnlyList<SystemAlert>>(alerts);
    }

    public Task SaveAlertAsync(SystemAlert alert, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // INSERT OR REPLACE keyed on Id makes this an upsert, which is why UpdateAlertAsync can
        // just call it.
        command.CommandText = """
            INSERT OR REPLACE INTO Alerts
                (Id, Title, Message, Source, Severity, CreatedAt, IsAcknowledged)
            VALUES
                ($id, $title, $message, $source, $severity, $createdAt, $isAcknowledged);
            """;
        AddAlertParameters(command, alert);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task UpdateAlertAsync(SystemAlert alert, CancellationToken cancellationToken = default)
    {
        return SaveAlertAsync(alert, cancellationToken);
    }

    public Task ClearAcknowledgedActiveAlertsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // Removes all acknowledged rows in one statement, matching what ClearAcknowledged removes
        // from the in-memory lists.
        command.CommandText = "DELETE FROM Alerts WHERE IsAcknowledged = 1;";
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this at each startup changes nothing once the
    /// schema exists. An existing table with different columns is left as it is.
    /// </summary>
    private void EnsureDatabase()
    {
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS AppSettings (
                Key TEXT PRIMARY KEY NOT NULL,
                Value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Alerts (
                Id TEXT PRIMARY KEY NOT NULL,
                Title TEXT NOT NULL,
                Message TEXT NOT NULL,
                Source TEXT NOT NULL,
                Severity TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                IsAcknowledged INTEGER NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_Alerts_CreatedAt ON Alerts(CreatedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Alerts_IsAcknowledged ON Alerts(IsAcknowledged);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A new connection is created per call and disposed by each caller's using, so none stays open
    /// between calls.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        return new SqliteConnection(_connectionString);
    }

    private static void SaveSetting(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using var command = connection.CreateCommand();
        // The command must join the caller's transaction, because Microsoft.Data.Sqlite rejects a
        // command run on a connection with a pending transaction unless it is assigned.
        command.Transaction = transaction;
        // Inserts a new key or overwrites the value of an existing one, so saving twice still
        // leaves one row per key.
        command.CommandText = """
            INSERT INTO AppSettings (Key, Value)
            VALUES ($key, $value)
            ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    private static void AddAlertParameters(SqliteCommand command, SystemAlert alert)
    {
        command.Parameters.AddWithValue("$id", alert.Id.ToString());
        command.Parameters.AddWithValue("$title", alert.Title);
        command.Parameters.AddWithValue("$message", alert.Message);
        command.Parameters.AddWithValue("$source", alert.Source);
        command.Parameters.AddWithValue("$severity", alert.Severity.ToString());
        command.Parameters.AddWithValue("$createdAt", alert.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$isAcknowledged", alert.IsAcknowledged ? 1 : 0);
    }

    private static string ReadString(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Without install info, the stored language is used, defaulting to German. If the install
    /// marker differs from the one last applied, including on a first run with none stored, the
    /// installer language and marker are saved and that language is returned. When the markers
    /// match, the user's stored choice wins, falling back to the installer language.
    /// </summary>
    private static string ResolveStartupLanguage(IReadOnlyDictionary<string, string> values, SqliteConnection connection)
    {
        var installedLanguage = ReadInstalledLanguageInfo();
        if (installedLanguage is null)
        {
            return ReadString(values, nameof(AppSettings.Language), GermanLanguage);
        }

        var lastAppliedMarker = ReadString(values, InstallerLanguageAppliedMarkerKey, string.Empty);
        if (!string.Equals(lastAppliedMarker, installedLanguage.Marker, StringComparison.Ordinal))
        {
            using var transaction = connection.BeginTransaction();
            SaveSetting(connection, transaction, nameof(AppSettings.Language), installedLanguage.Language);
            SaveSetting(connection, transaction, InstallerLanguageAppliedMarkerKey, installedLanguage.Marker);
            transaction.Commit();
            return installedLanguage.Language;
        }

        return ReadString(values, nameof(AppSettings.Language), installedLanguage.Language);
    }

    /// <summary>
    /// Returns null on any failure, such as a missing file, invalid JSON, no string language or a
    /// blank marker, so startup falls back to stored settings.
    /// </summary>
    private static InstalledLanguageInfo? ReadInstalledLanguageInfo()
    {
        try
        {
            var installInfoPath = Path.Combine(AppContext.BaseDirectory, InstallInfoFileName);
            if (!File.Exists(installInfoPath))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(installInfoPath));
            if (!document.RootElement.TryGetProperty("language", out var languageElement) ||
                languageElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // The marker is the installed_at string when present, otherwise the file's last write
            // time in UTC, so rewriting the file without installed_at counts as a new
            // installation.
            var marker = document.RootElement.TryGetProperty("installed_at", out var installedAtElement) &&
                         installedAtElement.ValueKind == JsonValueKind.String
                ? installedAtElement.GetString()
                : File.GetLastWriteTimeUtc(installInfoPath).ToString("O");

            return string.IsNullOrWhiteSpace(marker)
                ? null
                : new InstalledLanguageInfo(NormalizeLanguage(languageElement.GetString()), marker);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only English, en or en-US, in any letter case, give English. Every other value, null
    /// included, maps to German.
    /// </summary>
    private static string NormalizeLanguage(string? language)
    {
        return string.Equals(language, EnglishLanguage, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(language, "en-US", StringComparison.OrdinalIgnoreCase)
            ? EnglishLanguage
            : GermanLanguage;
    }

    private static int ReadInt(IReadOnlyDictionary<string, string> values, string key, int fallback)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, out var result)
            ? result
            : fallback;
    }

    private static bool ReadBool(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        return values.TryGetValue(key, out var value) && bool.TryParse(value, out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text, so a stored number outside the defined members
    /// still parses successfully.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(IReadOnlyDictionary<string, string> values, string key, TEnum fallback)
        where TEnum : struct
    {
        return values.TryGetValue(key, out var value) && Enum.TryParse<TEnum>(value, out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Unlike the other readers, this takes no fallback, so missing or unparsable values give null.
    /// </summary>
    private static DateTime? ReadDate(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) && DateTime.TryParse(value, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Language is already normalized, and Marker identifies the installation that is compared
    /// against the stored marker.
    /// </summary>
    private sealed record InstalledLanguageInfo(string Language, string Marker);
}
