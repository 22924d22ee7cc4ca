/*
 * Gives INotifyPropertyChanged classes a one-call setter that writes a field and notifies only on
 * a real change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace aTubeCatcher;

public static class NotifyPropertyChangedExtension
{
    #region public methods

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the values equal.
    /// propertyName defaults to the calling property's name.
    /// </summary>
    public static bool MutateVerbose<TField>(this INotifyPropertyChanged instance, ref TField field, TField newValue, Action<PropertyChangedEventArgs> raise
        , [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<TField>.Default.Equals(field, newValue)) return false;
        field = newValue;
        raise?.Invoke(new PropertyChangedEventArgs(propertyName));
        return true;
    }

    #endregion public methods
}
