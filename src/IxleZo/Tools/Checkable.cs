/*
 * Wraps any value with a checked flag that views can bind to, and raises property change
 * notifications for both the flag and the value. An optional callback receives the whole wrapper
 * whenever IsChecked is assigned.
 */
using IxleZo.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;
using System;

namespace IxleZo.Tools;

/// <summary>
/// Отмеченое
/// </summary>
/// <typeparam name="T"></typeparam>
class Checkable<T> : ViewModelBase
{
    /// <summary>
    /// Маркер
    /// </summary>
    private bool _isChecked;

    /// <summary>
    /// Данные
    /// </summary>
    private T _data;

    /// <summary>
    /// При изменении маркера выполняется
    /// </summary>
    private Action<Checkable<T>> _checkedAction;

    public Checkable(T data, bool isChecked = false, Action<Checkable<T>> checkedAction = null)
    {
        _data = data;
        _isChecked = isChecked;
        _checkedAction = checkedAction;
    }

    /// <summary>
    /// Маркер
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            this.RaiseAndSetIfChanged(ref _isChecked, value);
            // The callback runs on every assignment, even when the value did not change and no
            // notification was raised. The constructor never runs it.
            _checkedAction?.Invoke(this);
        }
    }

    /// <summary>
    /// Данные
    /// </summary>
    public T Data
    {
        get => _data;
        set => this.RaiseAndSetIfChanged(ref _data, value);
    }
}
