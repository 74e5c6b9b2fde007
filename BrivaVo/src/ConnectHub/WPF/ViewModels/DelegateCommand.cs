/*
 * Parameterless counterpart of DelegateCommand<T>. Execute and CanExecute both ignore their
 * argument. Execute runs the stored action, and CanExecute calls the stored predicate, which
 * defaults to always true.
 */
using System;
using System.Windows.Input;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    /// <summary>
    /// コマンドクラス（引数を渡さない場合）
    /// </summary>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// コマンドを実行できるかどうか
        /// </summary>
        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// コマンドを実行する処理
        /// </summary>
        private readonly Action _execute;

        /// <summary>
        /// コマンドを実行できるかどうかの条件
        /// </summary>
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public DelegateCommand(Action execute)
            : this(execute, () => true)
        {
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            // Both delegates are stored as given; a null one throws only when Execute or
            // CanExecute calls it.
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// コマンドを実行する処理を行います。
        /// </summary>
        public void Execute(object? paramaeter)
        {
            // Runs synchronously on the caller's thread for any argument, including null.
            _execute();
        }

        /// <summary>
        /// コマンドを実行できるかどうかを返します。
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute();

        /// <summary>
        /// コマンドを実行できるかどうかを変更する処理を行います。
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
