/*
 * Command that takes a typed parameter. Execute casts the bound object to T and runs the stored
 * action. CanExecute ignores its parameter and asks the stored predicate, which defaults to always
 * true. RaiseCanExecuteChanged lets the owner make bound controls ask CanExecute again.
 */
using System;
using System.Windows.Input;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    /// <summary>
    /// コマンドクラス（引数を渡す場合）
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        /// <summary>
        /// コマンドを実行できるかどうか
        /// </summary>
        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// コマンドを実行する処理
        /// </summary>
        private readonly Action<T> _execute;

        /// <summary>
        /// コマンドを実行できるかどうかの条件
        /// </summary>
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public DelegateCommand(Action<T> execute)
            : this(execute, () => true)
        {
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public DelegateCommand(Action<T> execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// コマンドを実行する処理を行います。
        /// </summary>
        public void Execute(object? paramaeter)
        {
            // A null parameter throws before the cast, even when T is a nullable type; an object
            // of another type throws InvalidCastException in the cast.
            if (paramaeter == null)
            {
                throw new ArgumentNullException("paramaeter");
            }
            _execute((T)paramaeter);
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
