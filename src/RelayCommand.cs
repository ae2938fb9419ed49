using System;
using System.Windows.Input;
namespace Rs232Tester;
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }
    // The command can always run, so CanExecute never changes and the event is never raised.
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);
}
