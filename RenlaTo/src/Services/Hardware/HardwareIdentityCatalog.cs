/*
 * Looks up RAM modules, mainboards and notebooks in a JSON catalog read from
 * Data/hardware-identity-catalog.json under the application base directory on first use. Every
 * comparison goes through Key, which upper-cases and keeps only A–Z and 0–9, so "f4-3200c16d" and
 * "F4 3200C16D" compare equal. Mainboard and notebook lookups first canonicalise the manufacturer
 * through HardwareIdentityNormalizer, whose own methods call these lookups before their fallbacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaTo.Services.Hardware;

public static class HardwareIdentityCatalog
{
    /// <summary>
    /// Lazy runs Load once with its default thread-safe mode, so the file is read a single time per
    /// process and later edits to it are not seen.
    /// </summary>
    private static readonly Lazy<Catalog> Current = new(Load);
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public sealed class Catalog
    {
        public string Version { get; set; } = "";
        public List<CatalogMatch> Ram { get; set; } = [];
        public List<CatalogMatch> Mainboards { get; set; } = [];
        public List<NotebookMatch> Notebooks { get; set; } = [];
    }

    public class CatalogMatch
    {
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";
        public string Family { get; set; } = "";
        public string Source { get; set; } = "";
        public List<string> Keys { get; set; } = [];
    }

    public sealed class NotebookMatch : CatalogMatch
    {
        public List<string> ModelKeys { get; set; } = [];
        public List<string> SkuKeys { get; set; } = [];
        public List<string> BoardKeys { get; set; } = [];
    }

    public static CatalogMatch? FindRam(string partNumber)
    {
        var key = Key(partNumber);
        // Entries are scanned in file order, so when two entries share a key the earlier one wins.
        return Current.Value.Ram.FirstOrDefault(x => x.Keys.Any(k => Key(k) == key));
    }

    public static CatalogMatch? FindMainboard(string? manufacturer, string? model)
    {
        var modelKey = Key(model);
        // An empty or punctuation-only model returns null at once instead of matching boards by
        // manufacturer alone.
        if (modelKey.Length == 0) return null;
        var makerKey = Key(HardwareIdentityNormalizer.NormalizeManufacturer(manufacturer));
        var candidates = Current.Value.Mainboards.Where(x => x.Keys.Any(k => Key(k) == modelKey)).ToList();
        // A manufacturer match is preferred; without one, a single model hit is accepted, but two
        // hits for the same model key with an empty or unmatched manufacturer give null.
        var exact = candidates.FirstOrDefault(x => makerKey.Length > 0 && Key(x.Manufacturer) == makerKey);
        if (exact is null && candidates.Count == 1) exact = candidates[0];
        return exact;
    }

    public static NotebookMatch? FindNotebook(string? manufacturer, string? model, string? sku, string? boardId)
    {
        var maker = Key(HardwareIdentityNormalizer.NormalizeManufacturer(manufacturer));
        var modelKey = Key(model); var skuKey = Key(sku); var boardKey = Key(boardId);
        // An empty manufacturer skips the maker filter rather than excluding every entry.
        return Current.Value.Notebooks
            .Where(x => maker.Length == 0 || Key(x.Manufacturer) == maker)
            .Select(x => new { Item = x, Score = (x.ModelKeys.Any(k => Key(k) == modelKey) ? 60 : 0) + (x.SkuKeys.Any(k => Key(k) == skuKey) ? 30 : 0) + (x.BoardKeys.Any(k => Key(k) == boardKey) ? 10 : 0) })
            .Where(x => x.Score >= 60).OrderByDescending(x => x.Score).Select(x => x.Item).FirstOrDefault();
    }

    private static Catalog Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "hardware-identity-catalog.json");
        // A missing file, malformed JSON or a literal null all yield an empty catalog, so every
        // Find returns null and callers use their own heuristics.
        if (!File.Exists(path)) return new Catalog();
        try { return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), Options) ?? new Catalog(); }
        catch { return new Catalog(); }
    }

    /// <summary>
    /// Example: "Dell Inc." becomes "DELLINC"; letters outside A–Z, such as accented ones, are
    /// dropped too.
    /// </summary>
    private static string Key(string? value) => Regex.Replace((value ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
}
