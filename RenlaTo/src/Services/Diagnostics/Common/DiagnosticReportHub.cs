/*
 * Keeps one diagnostic result per area title, matched case-insensitively, in a process-wide list.
 * The list is loaded lazily from a JSON file and rewritten after every Add. Add loads the file on
 * first use, merges an incoming CPU subtest into the stored CPU Tests entry, downgrades results
 * that passed without full coverage, replaces the old entry and saves. CreateSnapshot applies the
 * same completeness check to everything stored and returns it sorted by title. All access to the
 * list, the load flag and the storage path goes through SyncRoot, and the helpers ending in Locked
 * expect that lock to be held already. A file written on a different machine is ignored.
 */
using System.Text.Json;

namespace RenlaTo.Services.Diagnostics.Common;

public static class DiagnosticReportHub
{
    /// <summary>
    /// Known CPU subtests in display order; merged metrics list these first in this order, and only
    /// these names can be reported as missing or make the CPU area complete.
    /// </summary>
    private static readonly string[] CpuTestNames =
    [
        "Floating Point",
        "Integer",
        "Matrix",
        "Memory Cache",
        "Mandelbrot",
        "Mixed"
    ];

    /// <summary>
    /// Kept equal to the length of CpuTestNames; it is the denominator of every "x / 6" coverage
    /// text and the assumed total when a CPU coverage value holds a single number.
    /// </summary>
    private const int ExpectedCpuTests = 6;
    /// <summary>
    /// Compared with the number of entries in a GPU result's "Module" list.
    /// </summary>
    private const int ExpectedGpuModules = 6;
    /// <summary>
    /// Guards Results, _isLoaded and _storagePath together.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly List<DiagnosticAreaResult> Results = [];
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Stays false after an I/O error while reading, so the next call tries to load again and
    /// saving is suppressed meanwhile.
    /// </summary>
    private static bool _isLoaded;
    /// <summary>
    /// Set on each load attempt until loading succeeds.
    /// </summary>
    private static string? _storagePath;

    /// <summary>
    /// Returns the result as stored, which can differ from the argument: merged with earlier CPU
    /// subtests and possibly downgraded to NichtVollstaendigBewertbar.
    /// </summary>
    public static DiagnosticAreaResult Add(DiagnosticAreaResult result)
    {
        lock (SyncRoot)
        {
            // Loading must come first so the lookup and the later save see the file's entries.
            EnsureLoadedLocked();

            var existing = Results.FirstOrDefault(item =>
                string.Equals(item.Title, result.Title, StringComparison.OrdinalIgnoreCase));
            // Merging happens before normalization, so the completeness check judges the combined
            // CPU result rather than the single subtest.
            result = MergeWithExisting(existing, result);
            result = NormalizeCompleteness(result);

            // Removes every case variant of the title, so after this Add exactly one entry carries
            // it.
            Results.RemoveAll(item =>
                string.Equals(item.Title, result.Title, StringComparison.OrdinalIgnoreCase));
            Results.Add(result);
            // The whole list is written on every Add.
            SaveLocked();

            return result;
        }
    }

    /// <summary>
    /// Returns incoming unchanged unless a stored entry exists, the title is "CPU Tests" and
    /// incoming looks like a subtest; an aggregate without any known subtest name simply replaces
    /// the stored one.
    /// </summary>
    private static DiagnosticAreaResult MergeWithExisting(DiagnosticAreaResult? existing, DiagnosticAreaResult incoming)
    {
        if (existing is null || !string.Equals(incoming.Title, "CPU Tests", StringComparison.OrdinalIgnoreCase))
        {
            return incoming;
        }

        // A single subtest run carries a "Test" metric; an earlier merged aggregate carries
        // metrics named after the known subtests.
        var incomingIsSubtest = HasMetric(incoming, "Test") || ContainsCpuSubtestMetrics(incoming);
        if (!incomingIsSubtest)
        {
            return incoming;
        }

        return MergeCpuResults(existing, incoming);
    }

    /// <summary>
    /// Builds a fresh aggregate from the union of subtests in both results, with summary metrics,
    /// warnings, recommendations, times, details and logs recomputed from both sides.
    /// </summary>
    private static DiagnosticAreaResult MergeCpuResults(DiagnosticAreaResult existing, DiagnosticAreaResult incoming)
    {
        var subtests = new Dictionary<string, DiagnosticMetric>(StringComparer.OrdinalIgnoreCase);

        // Existing is read first so a rerun subtest in incoming replaces its earlier metric under
        // the same case-insensitive name.
        AddCpuSubtests(subtests, existing);
        AddCpuSubtests(subtests, incoming);

        // Possible when incoming has a "Test" metric with a blank value and no metric named after
        // a known subtest.
        if (subtests.Count == 0)
        {
            return incoming;
        }

        // Known subtests come in CpuTestNames order, then any other names in dictionary order;
        // e.g. Matrix, Integer and Custom give Integer, Matrix, Custom.
        var orderedSubtests = CpuTestNames
            .Where(subtests.ContainsKey)
            .Select(name => subtests[name])
            .Concat(subtests
                .Where(pair => !CpuTestNames.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                .Select(pair => pair.Value))
            .ToArray();
        var overallStatus = DetermineCpuAggregateStatus(orderedSubtests);
        // Only the six known names can be missing, and only they count as executed, so 5 known
        // plus 1 unknown shows "5 / 6" with one test missing.
        var missing = CpuTestNames.Where(name => !subtests.ContainsKey(name)).ToArray();
        // These two metrics lead the list; "Ausgeführte Tests" is read back by
        // CpuResultHasAllExpectedTests and GetIncompleteReason through TryReadCoverage.
        var metrics = new List<DiagnosticMetric>
        {
            new()
            {
                Name = "Durchlauf",
                Value = "CPU-Teiltests gesammelt",
                Status = overallStatus,
                StatusText = StatusToText(overallStatus)
            },
            new()
            {
                Name = "Ausgeführte Tests",
                Value = $"{ExpectedCpuTests - missing.Length:N0} / {ExpectedCpuTests:N0}",
                Status = overallStatus,
                StatusText = StatusToText(overallStatus)
            }
        };
        metrics.AddRange(orderedSubtests);

        // Completeness warnings from earlier merges are dropped and, if tests are still missing,
        // one fresh warning with the current missing list is added, so stale lists never pile up.
        var warnings = existing.Warnings.Concat(incoming.Warnings)
            .Where(warning => !IsTemporaryCpuCompletenessWarning(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missing.Length > 0)
        {
            warnings.Add($"Noch nicht ausgeführte CPU-Tests: {string.Join(", ", missing)}.");
        }

        // The recommendation added below contains "fehlenden CPU-Teiltests" and is therefore
        // filtered out again on the next merge.
        var recommendations = existing.Recommendations.Concat(incoming.Recommendations)
            .Where(recommendation => !IsTemporaryCpuCompletenessRecommendation(recommendation))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (missing.Length > 0)
        {
            recommendations.Add("Die fehlenden CPU-Teiltests ausführen, damit der CPU-Bereich vollständig bewertet werden kann.");
        }

        // The merged run spans from the earliest start to the latest end of both results.
        var startTime = existing.StartTime <= incoming.StartTime ? existing.StartTime : incoming.StartTime;
        var endTime = existing.EndTime >= incoming.EndTime ? existing.EndTime : incoming.EndTime;
        var subtestNames = orderedSubtests.Select(metric => metric.Name).ToArray();
        var summary = missing.Length == 0
            ? $"Alle {ExpectedCpuTests:N0} CPU-Tests wurden ausgeführt: {string.Join(", ", subtestNames)}."
            : $"{ExpectedCpuTests - missing.Length:N0} von {ExpectedCpuTests:N0} CPU-Tests wurden ausgeführt: {string.Join(", ", subtestNames)}. Es fehlen: {string.Join(", ", missing)}.";

        return new DiagnosticAreaResult
        {
            Title = "CPU Tests",
            StartTime = startTime,
            EndTime = endTime,
            Status = overallStatus,
            Summary = summary,
            TechnicalDetails = BuildCpuTechnicalDetails(existing, incoming, orderedSubtests, missing),
            Metrics = metrics,
            Warnings = warnings,
            Errors = existing.Errors.Concat(incoming.Errors).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Recommendations = recommendations,
            LogEntries = MergeCpuLogEntries(existing, incoming)
        };
    }

    /// <summary>
    /// A result with a non-blank "Test" value contributes one metric built from the whole result;
    /// otherwise only its metrics named after known subtests are taken, so a subtest with any other
    /// name is carried only by the merge that brought it in.
    /// </summary>
    private static void AddCpuSubtests(IDictionary<string, DiagnosticMetric> subtests, DiagnosticAreaResult result)
    {
        var testName = GetMetricValue(result, "Test");
        if (!string.IsNullOrWhiteSpace(testName))
        {
            // The status comes from the "Test" metric itself rather than from the area status,
            // which NormalizeCompleteness may already have lowered for a stored single subtest.
            subtests[testName] = BuildCpuSubtestMetric(testName, result);
            return;
        }

        foreach (var metric in result.Metrics.Where(metric =>
                     CpuTestNames.Contains(metric.Name, StringComparer.OrdinalIgnoreCase)))
        {
            subtests[metric.Name] = metric;
        }
    }

    /// <summary>
    /// Packs a single run into one metric whose value joins status text, duration and any non-blank
    /// iteration, average and peak CPU values with " | "; blank values are left out, e.g.
    /// "Bestanden | &lt;duration&gt; | CPU 90 %".
    /// </summary>
    private static DiagnosticMetric BuildCpuSubtestMetric(string testName, DiagnosticAreaResult result)
    {
        var status = GetMetricStatus(result, "Test", result.Status);
        var iterations = GetMetricValue(result, "Iterationen");
        var cpu = GetMetricValue(result, "CPU Durchschnitt");
        var peak = GetMetricValue(result, "CPU Peak");
        var parts = new List<string> { StatusToText(status), result.DurationText };

        if (!string.IsNullOrWhiteSpace(iterations))
        {
            parts.Add($"{iterations} Iterationen");
        }

        if (!string.IsNullOrWhiteSpace(cpu))
        {
            parts.Add($"CPU {cpu}");
        }

        if (!string.IsNullOrWhiteSpace(peak))
        {
            parts.Add($"Peak {peak}");
        }

        return new DiagnosticMetric
        {
            Name = testName,
            Value = string.Join(" | ", parts),
            Status = status,
            StatusText = StatusToText(status)
        };
    }

    private static bool ContainsCpuSubtestMetrics(DiagnosticAreaResult result)
    {
        return result.Metrics.Any(metric => CpuTestNames.Contains(metric.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Precedence: any Kritisch subtest gives Kritisch even with tests missing, then any
    /// Abgebrochen, then the full-coverage checks below.
    /// </summary>
    private static DiagnosticResultStatus DetermineCpuAggregateStatus(IReadOnlyCollection<DiagnosticMetric> subtests)
    {
        if (subtests.Any(metric => metric.Status == DiagnosticResultStatus.Kritisch))
        {
            return DiagnosticResultStatus.Kritisch;
        }

        if (subtests.Any(metric => metric.Status == DiagnosticResultStatus.Abgebrochen))
        {
            return DiagnosticResultStatus.Abgebrochen;
        }

        // Passing needs all six known subtests and every one of them "Bestanden". With all six
        // present, a "Warnung" subtest among passed ones gives Warnung; an unknown name fills no gap.
        var complete = CpuTestNames.All(name => subtests.Any(metric => string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase)));
        if (complete && subtests.All(metric => metric.Status == DiagnosticResultStatus.Bestanden))
        {
            return DiagnosticResultStatus.Bestanden;
        }

        if (complete && subtests.All(metric => metric.Status is DiagnosticResultStatus.Bestanden or DiagnosticResultStatus.Warnung))
        {
            return DiagnosticResultStatus.Warnung;
        }

        // Reached when a known subtest is missing or a subtest has some other status; e.g. five
        // passed subtests give NichtVollstaendigBewertbar.
        return DiagnosticResultStatus.NichtVollstaendigBewertbar;
    }

    /// <summary>
    /// Sections are separated by a blank line; the details of an earlier merge are kept below the
    /// new header, so each merge adds to the text.
    /// </summary>
    private static string BuildCpuTechnicalDetails(
        DiagnosticAreaResult existing,
        DiagnosticAreaResult incoming,
        IReadOnlyCollection<DiagnosticMetric> subtests,
        IReadOnlyCollection<string> missing)
    {
        var segments = new List<string>
        {
            $"Ausgeführte CPU-Tests: {ExpectedCpuTests - missing.Count:N0} / {ExpectedCpuTests:N0}",
            "Vorhandene Tests: " + string.Join(", ", subtests.Select(metric => metric.Name))
        };

        if (missing.Count > 0)
        {
            segments.Add("Fehlende Tests: " + string.Join(", ", missing));
        }

        if (!string.IsNullOrWhiteSpace(existing.TechnicalDetails))
        {
            segments.Add(existing.TechnicalDetails);
        }

        // Incoming details are skipped when identical to the existing ones, so they are not listed
        // twice.
        if (!string.IsNullOrWhiteSpace(incoming.TechnicalDetails)
            && !string.Equals(incoming.TechnicalDetails, existing.TechnicalDetails, StringComparison.Ordinal))
        {
            segments.Add(incoming.TechnicalDetails);
        }

        return string.Join(Environment.NewLine + Environment.NewLine, segments);
    }

    /// <summary>
    /// Entries are sorted by timestamp and only the newest 240 are kept; equal timestamps keep
    /// existing entries before incoming ones, and duplicates are not removed.
    /// </summary>
    private static DiagnosticLogEntry[] MergeCpuLogEntries(DiagnosticAreaResult existing, DiagnosticAreaResult incoming)
    {
        return existing.LogEntries
            .Concat(incoming.LogEntries)
            .OrderBy(entry => entry.Timestamp)
            .TakeLast(240)
            .ToArray();
    }

    /// <summary>
    /// Entries read from the file never passed through Add, so normalization is applied here again
    /// on copies, leaving the stored list unchanged.
    /// </summary>
    public static DiagnosticReportSnapshot CreateSnapshot()
    {
        lock (SyncRoot)
        {
            EnsureLoadedLocked();

            return new DiagnosticReportSnapshot
            {
                CreatedAt = DateTime.Now,
                MachineName = Environment.MachineName,
                StoragePath = _storagePath ?? string.Empty,
                Results = Results
                    .Select(NormalizeCompleteness)
                    .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray()
            };
        }
    }

    /// <summary>
    /// First drops stale CPU completeness notes, then downgrades only a Bestanden result whose area
    /// reports incomplete coverage. A second call on a downgraded result returns unchanged because
    /// its status is no longer Bestanden, so the summary note is not appended twice.
    /// </summary>
    private static DiagnosticAreaResult NormalizeCompleteness(DiagnosticAreaResult result)
    {
        result = RemoveResolvedCompletenessNotes(result);

        if (result.Status != DiagnosticResultStatus.Bestanden)
        {
            return result;
        }

        var reason = GetIncompleteReason(result);
        if (string.IsNullOrWhiteSpace(reason))
        {
            return result;
        }

        // The reason and the review recommendation are added only if not already present, compared
        // case-insensitively.
        var warnings = result.Warnings.ToList();
        if (!warnings.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            warnings.Add(reason);
        }

        var recommendations = result.Recommendations.ToList();
        const string reviewRecommendation = "Die fehlenden Teiltests ausführen, bevor der Diagnosebereich als vollständig bestanden bewertet wird.";
        if (!recommendations.Contains(reviewRecommendation, StringComparer.OrdinalIgnoreCase))
        {
            recommendations.Add(reviewRecommendation);
        }

        return new DiagnosticAreaResult
        {
            Title = result.Title,
            StartTime = result.StartTime,
            EndTime = result.EndTime,
            Status = DiagnosticResultStatus.NichtVollstaendigBewertbar,
            Summary = AppendCompletenessNote(result.Summary),
            TechnicalDetails = result.TechnicalDetails,
            Metrics = result.Metrics,
            Warnings = warnings,
            Errors = result.Errors,
            Recommendations = recommendations,
            LogEntries = result.LogEntries
        };
    }

    /// <summary>
    /// Applies only to a CPU Tests result that already covers all six subtests; its leftover
    /// warnings and recommendations about missing subtests are removed, while the status is kept.
    /// </summary>
    private static DiagnosticAreaResult RemoveResolvedCompletenessNotes(DiagnosticAreaResult result)
    {
        if (!string.Equals(result.Title, "CPU Tests", StringComparison.OrdinalIgnoreCase)
            || !CpuResultHasAllExpectedTests(result))
        {
            return result;
        }

        var warnings = result.Warnings
            .Where(warning => !IsTemporaryCpuCompletenessWarning(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var recommendations = result.Recommendations
            .Where(recommendation => !IsTemporaryCpuCompletenessRecommendation(recommendation))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // When filtering and deduplication changed nothing, the same instance is returned;
        // SequenceEqual compares ordinally, so removing a case-variant duplicate counts as a
        // change.
        if (warnings.SequenceEqual(result.Warnings) && recommendations.SequenceEqual(result.Recommendations))
        {
            return result;
        }

        return new DiagnosticAreaResult
        {
            Title = result.Title,
            StartTime = result.StartTime,
            EndTime = result.EndTime,
            Status = result.Status,
            Summary = result.Summary,
            TechnicalDetails = result.TechnicalDetails,
            Metrics = result.Metrics,
            Warnings = warnings,
            Errors = result.Errors,
            Recommendations = recommendations,
            LogEntries = result.LogEntries
        };
    }

    /// <summary>
    /// Prefers the "Ausgeführte Tests" metric: "6 / 6" gives true, "5 / 6" false, and a bare "6" is
    /// read as 6 of 6. Without that metric, every known subtest name must appear among the metrics.
    /// </summary>
    private static bool CpuResultHasAllExpectedTests(DiagnosticAreaResult result)
    {
        if (TryReadCoverage(result, "Ausgeführte Tests", out var completed, out var expected))
        {
            return completed >= expected && expected >= ExpectedCpuTests;
        }

        return CpuTestNames.All(name => result.Metrics.Any(metric =>
            string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Matches by case-insensitive substring, so any warning containing one of these phrases is
    /// dropped, whatever produced it.
    /// </summary>
    private static bool IsTemporaryCpuCompletenessWarning(string warning)
    {
        return warning.Contains("einzelner CPU-Teiltest", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("Noch nicht ausgeführte CPU-Tests", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("Nicht alle CPU-Tests", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("nicht der komplette CPU-Testumfang", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also matches the generic review recommendation added by NormalizeCompleteness, since it
    /// contains "fehlenden Teiltests".
    /// </summary>
    private static bool IsTemporaryCpuCompletenessRecommendation(string recommendation)
    {
        return recommendation.Contains("Alle CPU-Tests starten", StringComparison.OrdinalIgnoreCase)
            || recommendation.Contains("fehlenden CPU-Teiltests", StringComparison.OrdinalIgnoreCase)
            || recommendation.Contains("fehlenden Teiltests", StringComparison.OrdinalIgnoreCase)
            || recommendation.Contains("vollständig bewertet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a reason only for the five area titles checked here; any other title gives an empty
    /// string and is never downgraded.
    /// </summary>
    private static string GetIncompleteReason(DiagnosticAreaResult result)
    {
        if (string.Equals(result.Title, "CPU Tests", StringComparison.OrdinalIgnoreCase))
        {
            // A "Test" metric marks a stored single CPU subtest that had no earlier entry to merge
            // with; a merged aggregate is checked through its coverage metric instead.
            if (HasMetric(result, "Test")
                || (TryReadCoverage(result, "Ausgeführte Tests", out var completed, out var expected)
                    && completed < expected))
            {
                return "Es wurde nicht der komplette CPU-Testumfang ausgeführt.";
            }
        }

        if (string.Equals(result.Title, "Grafikkarte / GPU", StringComparison.OrdinalIgnoreCase))
        {
            if (TryReadCoverage(result, "Ausgeführte Module", out var completedModules, out var expectedModules)
                && completedModules < expectedModules)
            {
                return "Es wurden nicht alle GPU-Testmodule ausgeführt.";
            }

            // For example, "A, B; C" lists three modules, fewer than six, so the area counts as
            // incomplete.
            var moduleList = GetMetricValue(result, "Module");
            if (!string.IsNullOrWhiteSpace(moduleList) && CountListedValues(moduleList) < ExpectedGpuModules)
            {
                return "Es wurden nicht alle GPU-Testmodule ausgeführt.";
            }
        }

        // A single-number coverage value reads as completed = expected here, so only an "x / y"
        // value with x < y marks drives or adapters as unchecked.
        if (string.Equals(result.Title, "Laufwerke", StringComparison.OrdinalIgnoreCase)
            && TryReadCoverage(result, "Geprüfte Laufwerke", out var checkedDrives, out var detectedDrives)
            && checkedDrives < detectedDrives)
        {
            return "Es wurden nicht alle erkannten Laufwerke geprüft.";
        }

        if (string.Equals(result.Title, "Netzwerk", StringComparison.OrdinalIgnoreCase)
            && TryReadCoverage(result, "Geprüfte Adapter", out var checkedAdapters, out var detectedAdapters)
            && checkedAdapters < detectedAdapters)
        {
            return "Es wurden nicht alle testbaren Netzwerkadapter geprüft.";
        }

        if (string.Equals(result.Title, "RAM Speicher", StringComparison.OrdinalIgnoreCase)
            && string.Equals(GetMetricValue(result, "Modus"), "Quick", StringComparison.OrdinalIgnoreCase))
        {
            return "Es wurde nur der schnelle RAM-Test ausgeführt.";
        }

        return string.Empty;
    }

    /// <summary>
    /// The note is appended to an existing summary or used on its own when the summary is blank.
    /// </summary>
    private static string AppendCompletenessNote(string? summary)
    {
        if (!string.IsNullOrWhiteSpace(summary))
        {
            return summary + " Der ausgeführte Teiltest war erfolgreich, der gesamte Diagnosebereich ist aber noch nicht vollständig bewertet.";
        }

        return "Der ausgeführte Teiltest war erfolgreich, der gesamte Diagnosebereich ist aber noch nicht vollständig bewertet.";
    }

    private static bool HasMetric(DiagnosticAreaResult result, string name)
    {
        return result.Metrics.Any(metric => string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first metric with a case-insensitively matching name wins; without one the result is an
    /// empty string.
    /// </summary>
    private static string GetMetricValue(DiagnosticAreaResult result, string name)
    {
        return result.Metrics.FirstOrDefault(metric => string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
    }

    /// <summary>
    /// The fallback is used only when no metric has the name.
    /// </summary>
    private static DiagnosticResultStatus GetMetricStatus(DiagnosticAreaResult result, string name, DiagnosticResultStatus fallback)
    {
        return result.Metrics.FirstOrDefault(metric => string.Equals(metric.Name, name, StringComparison.OrdinalIgnoreCase))?.Status ?? fallback;
    }

    /// <summary>
    /// Every status not listed, NichtVollstaendigBewertbar included, maps to "Nicht vollständig
    /// bewertbar".
    /// </summary>
    private static string StatusToText(DiagnosticResultStatus status) => status switch
    {
        DiagnosticResultStatus.Bestanden => "Bestanden",
        DiagnosticResultStatus.Warnung => "Warnung",
        DiagnosticResultStatus.Kritisch => "Kritisch",
        DiagnosticResultStatus.Abgebrochen => "Abgebrochen",
        _ => "Nicht vollständig bewertbar"
    };

    /// <summary>
    /// Reads "completed / expected" from a metric value, e.g. "5 / 6" gives 5 and 6. Non-digits are
    /// stripped from each side, so group separators written by N0 formatting, as in "1.200 /
    /// 1.500", still parse. An expected value of zero is not accepted as a pair.
    /// </summary>
    private static bool TryReadCoverage(DiagnosticAreaResult result, string metricName, out int completed, out int expected)
    {
        completed = 0;
        expected = 0;
        var value = GetMetricValue(result, metricName);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2
            && int.TryParse(OnlyDigits(parts[0]), out completed)
            && int.TryParse(OnlyDigits(parts[1]), out expected)
            && expected > 0)
        {
            return true;
        }

        // A single number falls back here: for names containing "CPU" or "Tests" the expected
        // value is six, e.g. "4" gives 4 of 6; otherwise expected equals completed, so a bare
        // count never reads as incomplete.
        if (int.TryParse(OnlyDigits(value), out completed))
        {
            expected = metricName.Contains("CPU", StringComparison.OrdinalIgnoreCase)
                       || metricName.Contains("Tests", StringComparison.OrdinalIgnoreCase)
                ? ExpectedCpuTests
                : completed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps only digit characters, so "5 Tests" becomes "5"; a value without digits becomes empty
    /// and fails to parse.
    /// </summary>
    private static string OnlyDigits(string value)
    {
        return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Splits on comma, semicolon or pipe and ignores empty pieces, so "A,,B|C" counts three.
    /// </summary>
    private static int CountListedValues(string value)
    {
        return value.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    /// <summary>
    /// Must be called with SyncRoot held; after the first successful or failed load it returns at
    /// once.
    /// </summary>
    private static void EnsureLoadedLocked()
    {
        if (_isLoaded)
        {
            return;
        }

        _storagePath = ResolveStoragePath();
        try
        {
            if (!File.Exists(_storagePath))
            {
                _isLoaded = true;
                return;
            }

            var json = File.ReadAllText(_storagePath);
            var store = JsonSerializer.Deserialize<DiagnosticReportStore>(json, JsonOptions);
            // A file written on another machine, or one holding JSON null, yields an empty list
            // instead of its entries.
            if (store is null || !string.Equals(store.MachineId, CurrentMachineId, StringComparison.OrdinalIgnoreCase))
            {
                Results.Clear();
                _isLoaded = true;
                return;
            }

            Results.Clear();
            // Entries with a blank title are dropped, since Add matches entries by title.
            Results.AddRange(store.Results.Where(result => !string.IsNullOrWhiteSpace(result.Title)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked or unreadable file is read again on the next call, and SaveLocked leaves it
            // alone until then, so its earlier reports are not overwritten.
            return;
        }
        catch
        {
            // Malformed content starts an empty list, and the next save overwrites the file with
            // the current results.
            Results.Clear();
        }

        // Loading is marked done even after a broken file, so it is not reread on every call.
        _isLoaded = true;
    }

    /// <summary>
    /// Must be called with SyncRoot held; it does nothing before a load has completed, so an unread
    /// file is not replaced.
    /// </summary>
    private static void SaveLocked()
    {
        if (string.IsNullOrWhiteSpace(_storagePath) || !_isLoaded)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_storagePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // MachineId is written so EnsureLoadedLocked can reject this file on another machine.
            var store = new DiagnosticReportStore
            {
                Version = 1,
                MachineId = CurrentMachineId,
                MachineName = Environment.MachineName,
                UpdatedAt = DateTime.Now,
                Results = Results.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase).ToList()
            };
            // The JSON is written to a side file and then moved over the target, so a write that
            // fails partway leaves the previous file intact.
            var temporaryPath = _storagePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions));
            File.Move(temporaryPath, _storagePath, overwrite: true);
        }
        catch
        {
            // Persistenz ist eine zusätzliche Komfortfunktion; die laufende App darf daran nicht scheitern.
        }
    }

    /// <summary>
    /// Prefers a "Data" folder beside the application when a probe write there succeeds; otherwise
    /// uses a "RenlaTo" folder under the local application data folder.
    /// </summary>
    private static string ResolveStoragePath()
    {
        var portableDirectory = Path.Combine(AppContext.BaseDirectory, "Data");
        if (CanUseDirectory(portableDirectory))
        {
            return Path.Combine(portableDirectory, "diagnostic-reports.json");
        }

        var fallbackDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenlaTo");
        Directory.CreateDirectory(fallbackDirectory);
        return Path.Combine(fallbackDirectory, "diagnostic-reports.json");
    }

    /// <summary>
    /// Proves writability by creating the directory, then writing and deleting a probe file; the
    /// GUID in its name keeps concurrent probes apart. Any exception means the directory is not
    /// used.
    /// </summary>
    private static bool CanUseDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trimmed and upper-cased so the machine check at load ignores surrounding spaces and case.
    /// </summary>
    private static string CurrentMachineId => Environment.MachineName.Trim().ToUpperInvariant();

    /// <summary>
    /// Shape of the JSON file; properties absent from the file keep the defaults given here.
    /// </summary>
    private sealed class DiagnosticReportStore
    {
        public int Version { get; init; } = 1;

        public string MachineId { get; init; } = string.Empty;

        public string MachineName { get; init; } = string.Empty;

        public DateTime UpdatedAt { get; init; } = DateTime.Now;

        public List<DiagnosticAreaResult> Results { get; init; } = [];
    }
}
