using System.Windows.Input;

namespace RenriRio.Wpf.Services;

/// <summary>
/// A command over a delegate; WPF asks CanExecute again whenever it re-queries commands.
/// Serves both programs: QuickDrop compiles this file and the main app links it.
/// </summary>
public sealed class RelayCommand(Action<object?> execute, Func<bool>? canExecute = null) : ICommand
{
    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute(parameter);
}
