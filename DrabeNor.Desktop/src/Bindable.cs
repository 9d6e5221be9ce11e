/*
 * Supplies property-change notification for view models and a command that wraps delegates. Its
 * enabled state is re-queried through WPF's CommandManager.
 */
using System.Collections.Generic;using System.ComponentModel;using System.Runtime.CompilerServices;using System.Windows.Input;
namespace DrabeNor.Desktop;
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    /// <summary>
    /// Raises PropertyChanged only when the type's default equality comparer sees a difference, and
    /// returns whether it changed. For example, setting 5 over 5 returns false and notifies
    /// nothing.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Changed(property); return true; }
}
public sealed class RelayCommand(Action<object?> action, Func<bool>? canExecute = null, Func<object?, bool>? canExecuteWithParameter = null) : ICommand
{
    /// <summary>
    /// Both predicates must pass, and a missing predicate counts as true, so a command with neither
    /// is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => (canExecute?.Invoke() ?? true) && (canExecuteWithParameter?.Invoke(parameter) ?? true);
    public void Execute(object? parameter) => action(parameter);
    /// <summary>
    /// WPF re-evaluates enablement only when RequerySuggested fires, so callers call
    /// InvalidateRequerySuggested after state changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
