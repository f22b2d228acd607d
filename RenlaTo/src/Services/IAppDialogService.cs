/*
 * Contract for opening the About window with the given logo source.
 */
using System.Windows;

namespace RenlaTo.Services;

public interface IAppDialogService
{
    void ShowAboutWindow(string logoSource);
}
