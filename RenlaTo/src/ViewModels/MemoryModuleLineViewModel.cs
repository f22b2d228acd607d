namespace RenlaTo.ViewModels;
/// <summary>
/// Repraesentiert eine einzelne technische Eigenschaft eines RAM-Moduls.
/// </summary>
public sealed class MemoryModuleLineViewModel
{
    /// <summary>
    /// Bezeichnung der technischen Eigenschaft.
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Formatierter Wert fuer die Anzeige in der GUI.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}
