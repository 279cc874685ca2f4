using System.Windows;

namespace PCOptimizer.Presentation;

internal sealed class ShellWindow : Window
{
    internal ShellWindow(ShellViewModel vm, bool live = false) => throw new NotImplementedException();
    internal Action<Window>? DialogTestShown { get; set; }
    internal bool Confirm(string title, string message, string details) => throw new NotImplementedException();
    internal object? PageHostForTests() => throw new NotImplementedException();
    internal void Adapt() => throw new NotImplementedException();
}
