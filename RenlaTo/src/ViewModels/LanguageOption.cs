/*
 * Holds a language code with a resource key and gives its display name in the current language.
 * When the language changes, it raises PropertyChanged so bindings read the translated name again.
 */
using RenlaTo.Helpers;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

public sealed class LanguageOption : ObservableObject
{
    public LanguageOption(string code, string resourceKey)
    {
        Code = code;
        ResourceKey = resourceKey;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public string Code { get; }

    public string ResourceKey { get; }

    /// <summary>
    /// The name is looked up on every read, so it always matches the active language.
    /// </summary>
    public string DisplayName => LocalizationManager.Text(ResourceKey);

    public override string ToString() => DisplayName;

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(DisplayName));
    }
}
