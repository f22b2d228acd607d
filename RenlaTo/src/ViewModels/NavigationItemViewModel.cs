#nullable enable

using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using RenlaTo.Helpers;
using RenlaTo.Services.Localization;

namespace RenlaTo.ViewModels;

/// <summary>
/// ViewModel fuer einen Navigationseintrag inklusive optionaler Kindeintraege.
/// </summary>
public sealed class NavigationItemViewModel : ObservableObject
{
	/// <summary>
	/// Optional action that runs when the item is clicked. Diagnostics children use it to open
	/// their section, and entries without a view model such as Support use it as their only
	/// behaviour.
	/// </summary>
	private readonly Action? _navigationAction;
	private bool _isSelected;
	private bool _isExpanded;

    /// <summary>
    /// Kindeintraege fuer verschachtelte Navigationspunkte.
    /// </summary>
    public ObservableCollection<NavigationItemViewModel> Children { get; } = [];

    /// <summary>
    /// Initialisiert einen neuen Navigationseintrag.
    /// </summary>
    public NavigationItemViewModel(
	    string titleKey,
	    string iconPathData,
	    BaseViewModel? viewModel,
	    Action? navigationAction = null,
	    bool isChild = false,
	    bool isUltimate = false)
    {
	    TitleKey = titleKey;
	    // Geometry.Parse throws on invalid path data, so a bad icon string fails while the item is
	    // being built.
	    IconPathData = Geometry.Parse(iconPathData);
	    ViewModel = viewModel;
	    _navigationAction = navigationAction;
	    IsChild = isChild;
	    IsUltimate = isUltimate;
	    // Subscribes to a static event and never unsubscribes, so the item lives as long as the
	    // LocalizationManager does. Title is read fresh on every access, so this notification is
	    // all that is needed to update the text.
	    LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Titel des Navigationspunkts.
    /// </summary>
    public string Title => LocalizationManager.Text(TitleKey);

    /// <summary>
    /// Lokalisierungsschluessel des Titels.
    /// </summary>
    public string TitleKey { get; }

    /// <summary>
    /// Geometrische Icon-Definition fuer den Navigationseintrag.
    /// </summary>
    public Geometry IconPathData { get; }

    /// <summary>
    /// ViewModel, das beim Navigieren eingeblendet wird.
    /// </summary>
    public BaseViewModel? ViewModel { get; }

    /// <summary>
    /// Gibt zurueck, ob der Eintrag Kindelemente besitzt.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Gibt zurueck, ob der Eintrag eine direkte Aktion ausloest.
    /// </summary>
    public bool HasNavigationAction => _navigationAction is not null;

    /// <summary>
    /// Gibt zurueck, ob es sich um ein Kindelement handelt.
    /// </summary>
    public bool IsChild { get; }

    /// <summary>
    /// Gibt an, ob der Eintrag nur für Ultimate sichtbar ist.
    /// </summary>
    public bool IsUltimate { get; }

    /// <summary>
    /// Visuelles Symbol fuer den Aufklappzustand des Eintrags.
    /// </summary>
    public string ExpandGlyph
    {
	    get
	    {
		    // Items without children show no arrow at all.
		    if (!HasChildren)
		    {
			    return string.Empty;
		    }

		    return IsExpanded ? "v" : ">";
	    }
    }

    /// <summary>
    /// Gibt an, ob der Eintrag aktuell ausgewählt ist.
    /// </summary>
    public bool IsSelected
    {
	    get => _isSelected;
	    set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Gibt an, ob verschachtelte Kindelemente sichtbar sind.
    /// </summary>
    public bool IsExpanded
    {
	    get => _isExpanded;
	    set
	    {
		    // ExpandGlyph depends on this value, so its notification is only raised when the value
		    // really changes.
		    if (SetProperty(ref _isExpanded, value))
		    {
			    OnPropertyChanged(nameof(ExpandGlyph));
		    }
	    }
    }

    public void InvokeNavigationAction()
    {
	    _navigationAction?.Invoke();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
	    OnPropertyChanged(nameof(Title));
    }
}
