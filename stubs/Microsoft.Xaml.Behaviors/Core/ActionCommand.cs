/*
 * Stand-in for Microsoft.Xaml.Behaviors.Core.ActionCommand of the Microsoft.Xaml.Behaviors.Wpf
 * package, which NuGet does not serve here. Written from its one caller (VmMainWindow): an
 * ICommand that runs a parameterless action and can always execute.
 */
using System;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors.Core
{
    public sealed class ActionCommand : ICommand
    {
        private readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        // Never raised: the command can always execute.
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _action();
    }
}
