using System.ComponentModel;
using System.Runtime.CompilerServices;
using KeyLibrary.New;

namespace Framework.Views;

/// <summary>
/// Base of the framework's view models: change notification, and commands made of the licensing
/// view model's DelegateCommand.
/// </summary>
public abstract class ViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void SetField<T>( ref T field, T value, [CallerMemberName] string? propertyName = null ) {
        field = value;
        PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    protected LicensingVM.DelegateCommand Command( Action<object?> execute ) {
        return new LicensingVM.DelegateCommand { ExecuteHandler = execute };
    }
}
