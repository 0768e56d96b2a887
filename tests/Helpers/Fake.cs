using System.Reflection;

namespace Tests.Helpers;

/// <summary>
/// Implements an interface whose members return the given values by member name (getters without
/// "get_"), and the default of their return type otherwise.
/// </summary>
public class Fake<T> : DispatchProxy
{
    private Dictionary<string, object> values = new();

    public static T Create(params (string Name, object Value)[] values)
    {
        T proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy).values = values.ToDictionary(v => v.Name, v => v.Value);
        return proxy;
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        if (values.TryGetValue(method.Name.Replace("get_", string.Empty, StringComparison.Ordinal), out var value))
        {
            return value;
        }

        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
