/*
 * Turns vendor, board, RAM and drive names reported by firmware into consistent display names.
 * Input first goes through Clean, so spacing differences do not matter. The board and RAM methods
 * ask HardwareIdentityCatalog first and use the local rules only when it returns nothing.
 * NormalizeManufacturer is also called by the catalog lookups to build their manufacturer keys.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenlaTo.Services.Hardware;

/// <summary>
/// Normalization for vendor / manufacturer names that firmware and drivers report inconsistently.
/// Catalog entries (Data/hardware-identity-catalog.json) are preferred where available; the regex
/// rules and part-number heuristics below are used when no catalog entry matches.
/// </summary>
public static class HardwareIdentityNormalizer
{
    /// <summary>
    /// Each pattern is anchored to the whole cleaned string and tested in array order, and the
    /// first match wins; a name with extra words, such as "ASUS Tek Inc", matches none and is kept
    /// as given.
    /// </summary>
    private static readonly (Regex Pattern, string Value)[] Manufacturers =
    [
        (Rx("^(asustek( computer)?( inc\\.?)?|asus)$"), "ASUS"),
        (Rx("^(micro[- ]?star( international)?|msi)( co\\.?[,]? ltd\\.?)?$"), "MSI"),
        (Rx("^(gigabyte( technology)?)( co\\.?[,]? ltd\\.?)?$"), "GIGABYTE"),
        (Rx("^asrock( incorporation| inc\\.?)?$"), "ASRock"),
        (Rx("^biostar( group)?$"), "BIOSTAR"),
        (Rx("^evga( corporation)?$"), "EVGA"),
        (Rx("^supermicro( computer)?( inc\\.?)?$"), "Supermicro"),
        (Rx("^nzxt$"), "NZXT"),
        (Rx("^colorful( technology)?$"), "Colorful"),
        (Rx("^(elitegroup|ecs)( computer systems)?$"), "ECS"),
        (Rx("^intel( corporation)?$"), "Intel"), (Rx("^(g[ .-]?skill)( intl| international)?( co\\.?[,]? ltd\\.?)?$"), "G.Skill"),
        (Rx("^(western digital|wdc|wd|wd[_ -]?black)$"), "Western Digital"), (Rx("^(samsung( electronics)?)$"), "Samsung"),
        (Rx("^(corsair( memory)?)$"), "Corsair"), (Rx("^crucial$"), "Crucial"), (Rx("^(micron|micron technology)$"), "Micron"),
        (Rx("^(kingston( technology)?)$"), "Kingston"), (Rx("^(sk ?hynix|hynix)$"), "SK hynix"),
        (Rx("^(toshiba|kioxia)$"), "KIOXIA/Toshiba"), (Rx("^(nanya|nanya technology)$"), "Nanya"), (Rx("^(elpida|elpida memory)$"), "Elpida"),
        (Rx("^(team|teamgroup|team group)$"), "TEAMGROUP"), (Rx("^(patriot|patriot memory)$"), "Patriot"),
        (Rx("^(adata|a-data)( technology)?$"), "ADATA"), (Rx("^transcend( information)?$"), "Transcend"),
        (Rx("^(goodram|wil[k]? elektronik)$"), "GOODRAM"), (Rx("^seagate( technology)?$"), "Seagate"),
        (Rx("^sandisk$"), "SanDisk"), (Rx("^acer( incorporated| inc\\.?)?$"), "Acer"), (Rx("^(dell|dell inc\\.?)$"), "Dell"),
        (Rx("^(hewlett[- ]packard|hp)( enterprise)?$"), "HP"), (Rx("^(lenovo|lenovo group limited)$"), "Lenovo"),
        (Rx("^(fujitsu|fujitsu client computing limited)$"), "Fujitsu"), (Rx("^(medion|medion ag)$"), "MEDION"),
        (Rx("^(clevo|clevo co\\.?)$"), "Clevo"), (Rx("^(tongfang|tongfang hongkong limited)$"), "Tongfang"),
        (Rx("^framework( computer)?$"), "Framework"), (Rx("^razer$"), "Razer")
    ];

    /// <summary>Canonical vendor name (or the input cleaned when no rule matches).</summary>
    public static string NormalizeManufacturer(string? value)
    {
        var clean = Clean(value);
        if (clean.Length == 0) return string.Empty;
        // When nothing matches, FirstOrDefault yields the default tuple whose Value is null, so
        // the ?? returns the cleaned input: "ASUSTeK COMPUTER INC." becomes "ASUS", while "Foo
        // Corp" becomes "Foo Corp".
        return Manufacturers.FirstOrDefault(x => x.Pattern.IsMatch(clean)).Value ?? clean;
    }

    /// <summary>
    /// Motherboard full name: catalog first, then "Vendor Model" with a leading vendor name removed from the model.
    /// </summary>
    public static string NormalizeMainboardName(string? manufacturer, string? model)
    {
        var catalog = HardwareIdentityCatalog.FindMainboard(manufacturer, model);
        // The catalog's names are used verbatim; Trim removes the space left when one of them is
        // empty.
        if (catalog is not null) return $"{catalog.Manufacturer} {catalog.Model}".Trim();
        var vendor = NormalizeManufacturer(manufacturer);
        var cleanModel = Clean(model);
        // Without a model the result is the vendor alone, which may itself be empty.
        if (cleanModel.Length == 0) return vendor;
        // Strips one leading vendor name so it is not doubled: manufacturer "ASUSTeK COMPUTER
        // INC." and model "ASUS PRIME B550-PLUS" give "ASUS PRIME B550-PLUS". Only the vendors
        // listed here are stripped.
        cleanModel = Regex.Replace(cleanModel, "^(ASUSTeK COMPUTER INC\\.?|ASUS|Micro-Star International|MSI|GIGABYTE|ASRock|BIOSTAR|EVGA|Supermicro|NZXT|Colorful|ECS)\\s+", "", RegexOptions.IgnoreCase);
        // Blank parts are dropped, so a missing vendor leaves no leading space.
        return string.Join(" ", new[] { vendor, cleanModel }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    /// <summary>RAM brand: catalog first, then part-number heuristics, then the reported manufacturer name.</summary>
    public static string ResolveRamManufacturer(string? manufacturer, string? partNumber)
    {
        var catalog = HardwareIdentityCatalog.FindRam(partNumber);
        if (catalog is not null) return catalog.Manufacturer;
        var pn = Clean(partNumber).ToUpperInvariant();
        var vendor = NormalizeManufacturer(manufacturer);
        // Prefixes are tested on the upper-cased part number in this order and the first hit
        // returns, so the order is part of the rules.
        if (pn.StartsWith("F4-") || pn.StartsWith("F5-")) return "G.Skill";
        if (pn.StartsWith("CMK") || pn.StartsWith("CMW") || pn.StartsWith("CMH") || pn.StartsWith("CMT")) return "Corsair";
        if (pn.StartsWith("KF") || pn.StartsWith("KHX") || pn.StartsWith("KVR")) return "Kingston";
        // This check must stay ahead of the CT check below, otherwise part numbers starting with
        // CTC would resolve to Crucial.
        if (pn.StartsWith("CTC")) return "TEAMGROUP";
        if (pn.StartsWith("CT") || pn.StartsWith("BLS") || pn.StartsWith("BL")) return "Crucial";
        if (pn.StartsWith("MTA") || pn.StartsWith("MTC") || pn.StartsWith("MT") || pn.StartsWith("4AT")) return "Micron";
        if (pn.StartsWith("HMA") || pn.StartsWith("HMC") || pn.StartsWith("HMT") || pn.StartsWith("HYMP")) return "SK hynix";
        if (pn.StartsWith("M3") || pn.StartsWith("M4")) return "Samsung";
        if (pn.StartsWith("NT")) return "Nanya";
        if (pn.StartsWith("EBJ") || pn.StartsWith("EB2") || pn.StartsWith("EB3")) return "Elpida";
        if (pn.StartsWith("TED") || pn.StartsWith("TLD") || pn.StartsWith("TLZ") || pn.StartsWith("TF")) return "TEAMGROUP";
        if (pn.StartsWith("PSD") || pn.StartsWith("PVS") || pn.StartsWith("PVB") || pn.StartsWith("PVV")) return "Patriot";
        if (pn.StartsWith("AD") || pn.StartsWith("AX4") || pn.StartsWith("AX5")) return "ADATA";
        if (pn.StartsWith("JM") || pn.StartsWith("TS")) return "Transcend";
        if (pn.StartsWith("GR") || pn.StartsWith("IR")) return "GOODRAM";
        // Reached only when no prefix matches; returns the normalized reported manufacturer, which
        // may be empty.
        return vendor;
    }

    public static string ResolveRamProductFamily(string? partNumber)
    {
        var catalog = HardwareIdentityCatalog.FindRam(partNumber);
        // A catalog hit with a blank Family still falls through to the prefix table.
        if (catalog is not null && !string.IsNullOrWhiteSpace(catalog.Family)) return catalog.Family;
        var pn = Clean(partNumber).ToUpperInvariant();
        if (pn.StartsWith("F4-"))
            return "Ripjaws V";
        if (pn.StartsWith("F5-"))
            return "DDR5";
        if (pn.StartsWith("CMK"))
            return "Vengeance LPX";
        if (pn.StartsWith("CMW") || pn.StartsWith("CMH"))
            return "Vengeance RGB";
        if (pn.StartsWith("CMT"))
            return "Dominator Platinum RGB";
        // Generic label for unrecognised part numbers, including null or empty ones.
        return "RAM";
    }

    public static string NormalizeStorageName(string? value)
    {
        // Underscores become spaces first, so "WD_BLACK SN850X" reaches the second pattern as "WD
        // BLACK SN850X" and comes out as "Western Digital WD_BLACK SN850X".
        var clean = Clean(value).Replace('_', ' ');
        // Example: "WDC WDS500G2B0A" becomes "Western Digital WDS500G2B0A".
        clean = Regex.Replace(clean, "^WDC\\s+", "Western Digital ", RegexOptions.IgnoreCase);
        clean = Regex.Replace(clean, "^WD BLACK\\s+", "Western Digital WD_BLACK ", RegexOptions.IgnoreCase);
        // Inserts a missing space and fixes the case: "crucialCT1000P3" becomes "Crucial
        // CT1000P3".
        clean = Regex.Replace(clean, "^Crucial\\s*CT", "Crucial CT", RegexOptions.IgnoreCase);
        return clean;
    }

    /// <summary>
    /// Built once when the static array is initialised; CultureInvariant keeps case-insensitive
    /// matching independent of the thread culture.
    /// </summary>
    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null becomes empty, the ends are trimmed and every whitespace run, tabs included, becomes
    /// one space.
    /// </summary>
    private static string Clean(string? value) => Regex.Replace((value ?? string.Empty).Trim(), "\\s+", " ");
}
