/*
 * Common base for view models. It provides a display name, a busy flag and a status message, each
 * of which raises change notifications. Only subclasses can set them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenlaTo.Helpers;

namespace RenlaTo.ViewModels;

public abstract class BaseViewModel : ObservableObject, IDisposable
{
    private string _displayName = string.Empty;
    private bool _isBusy;
    private string _statusMessage = string.Empty;

    public string DisplayName
    {
        get => _displayName;
        protected set => SetProperty(ref _displayName, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        protected set => SetProperty(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        protected set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// The default completes immediately and ignores the token. Overrides can run asynchronous
    /// setup.
    /// </summary>
    public virtual Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Does nothing here. Subclasses that subscribe to events override it to detach them.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
