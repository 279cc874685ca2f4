/*
 * Supplies change notification for bindable objects and a delegate-backed command. Set writes a
 * field and raises PropertyChanged only when the default comparer says the value differs,
 * returning whether it did.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.ComponentModel;

namespace PCOptimizer.Presentation;

internal abstract class Notify         : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected internal void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    /// <summary>
    /// An empty property name signals that every property changed.
    /// </summary>
    internal void Refresh() => Changed(string.Empty);
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {   if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Changed(name); return true; }
}

internal sealed class UiCommand(System.Action<object?> run, System.Func<object?, bool>? can = null) : ICommand
{
    public event System.EventHandler? CanExecuteChanged;
    public bool CanExecute(object? p) => can?.Invoke(p) ?? true;
    public void Execute(object? p) { if (CanExecute(p)) run(p); }
    /// <summary>
    /// Nothing else raises CanExecuteChanged, so callers must call this whenever the can
    /// predicate's inputs change.
    /// </summary>
    internal void Refresh() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}
