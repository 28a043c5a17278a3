/*
 * Base for objects that tell bindings about property changes; SetProperty and OnPropertyChanged
 * only forward to Set and Raise.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolleRia.Windows.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality, so an equal value leaves the field untouched, raises
        // no event and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        return Set(ref field, value, name);
    }

    /// <summary>
    /// Notifies without storing anything, for a property whose value the caller changed by other
    /// means.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        Raise(name);
    }
}
