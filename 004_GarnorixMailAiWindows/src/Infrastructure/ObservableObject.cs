/*
 * Gives view models change notification. SetProperty compares the values with the default equality
 * comparer and, only on a difference, stores the value and raises PropertyChanged with the calling
 * property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Base for view models: SetProperty raises PropertyChanged only for a changed value.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is assigned before the event is raised, so handlers read the new value.
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
