/*
 * Keeps validation messages per property name and exposes them through INotifyDataErrorInfo.
 * ErrorsChanged is raised after each add or clear, so bound controls query GetErrors again.
 */
namespace Beldanix.Desktop.ViewModels;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

public class ErrorsViewModel : INotifyDataErrorInfo
{
    private readonly Dictionary<string, List<string>> propertyErrors = new Dictionary<string, List<string>>();

    /// <summary>
    /// Returns null rather than an empty list for a property without errors. A null propertyName
    /// makes the dictionary lookup throw.
    /// </summary>
    public IEnumerable GetErrors( string propertyName )
    {
        if ( this.propertyErrors.TryGetValue( propertyName, out var errorList ) )
        {
            return errorList;
        }

        return null;
    }

    public bool HasErrors => this.propertyErrors.Any();

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    /// <summary>
    /// Duplicates are kept: adding the same message twice lists it twice.
    /// </summary>
    public void AddError( string propertyName, string errorMessage )
    {
        if ( !this.propertyErrors.ContainsKey( propertyName ) )
        {
            this.propertyErrors.Add( propertyName, new List<string>() );
        }

        this.propertyErrors[propertyName].Add( errorMessage );
        this.OnErrorsChanged( propertyName );
    }

    /// <summary>
    /// Removes every message for the property at once, and raises ErrorsChanged even if there were
    /// none.
    /// </summary>
    public void ClearError( string propertyName )
    {
        this.propertyErrors.Remove( propertyName );
        this.OnErrorsChanged( propertyName );
    }

    public void OnErrorsChanged( string propertyName )
    {
        this.ErrorsChanged?.Invoke( propertyName, new DataErrorsChangedEventArgs( propertyName ) );
    }
}
