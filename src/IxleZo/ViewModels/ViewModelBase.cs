/*
 * Adds setter helpers to ReactiveUI objects that assign a backing field only when the value really
 * changes, then raise a change notification. The property name comes either from the compiler or
 * from a property expression.
 */
using ReactiveUI;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;


namespace IxleZo.ViewModels;

public class ViewModelBase: ReactiveObject
{
    public void OnPropertyChanged<T>(ref T Value, T newValue, Expression<Func<T>> action)
    {
        // Both null counts as no change; otherwise Equals on the old value decides, so a null old
        // value with a non-null new one always assigns.
        if (Value == null && newValue == null)
            return;
        if (Value != null && Value.Equals(newValue))
            return;
        Value = newValue;
        this.RaisePropertyChanged(GetPropertyName(action));
    }

    /// <summary>
    /// The same as above for the calling property, named by the compiler.
    /// </summary>
    public void OnPropertyChanged<T>(ref T Value, T newValue, [CallerMemberName] string propertyName = null)
    {
        if (Value == null && newValue == null)
            return;
        if (Value != null && Value.Equals(newValue))
            return;
        Value = newValue;
        this.RaisePropertyChanged(propertyName);
    }

    public void OnPropertyChanged<T>(Expression<Func<T>> action)
    {
        this.RaisePropertyChanged(GetPropertyName(action));
    }
    private static string GetPropertyName<T>(Expression<Func<T>> action)
    {
        if (action.Body is MemberExpression memberExpression)
            return memberExpression.Member.Name;
        // Bodies that are not a plain member access, such as a conversion wrapping the property,
        // are unwrapped once to reach the member.
        memberExpression = ((UnaryExpression)action.Body).Operand as MemberExpression;
        return memberExpression!.Member.Name;
    }
}
