/*
 * Gives view models change notification and a busy-aware command factory. SetProperty stores a
 * value and raises PropertyChanged only when the value differs, and answers whether it changed.
 * Each command from CreateCommand sets IsBusy while it runs and re-checks CanExecute on every
 * IsBusy notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Privelor.ViewModels;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandsCanExecuteChanged();
            }
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected ICommand CreateCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
    {
        // A custom canExecute replaces the busy check entirely. The form's delete command, for
        // example, is gated only on having an id.
        var canExec = canExecute ?? (() => !IsBusy);
        var cmd = new Command(async () =>
        {
            if (!canExec()) return;
            // With no onError, an exception is caught and dropped, and IsBusy is still reset.
            try { IsBusy = true; await execute(); }
            catch (Exception ex) { onError?.Invoke(ex); }
            finally { IsBusy = false; }
        }, canExec);

        // Each call adds one more handler to PropertyChanged.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                cmd?.ChangeCanExecute();
            }
        };

        return cmd;
    }

    private void RaiseCommandsCanExecuteChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
    }
}
