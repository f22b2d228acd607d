/*
 * Pairs a display title with an observable list of label/value lines.
 */
using System.Collections.ObjectModel;

namespace RenlaTo.ViewModels;

public sealed class MemoryModuleViewModel
{
    public string Title { get; init; } = string.Empty;

    public ObservableCollection<MemoryModuleLineViewModel> Lines { get; } = [];
}
