// Stand-in for the vendor contracts library Axis.Core.Contracts (not served by any registry).
// Each check throws when its condition does not hold.
using System.Runtime.CompilerServices;

namespace Axis.Core.Contracts
{
    public static class Parameter
    {
        public static void Requires(bool condition, string message = null, [CallerArgumentExpression(nameof(condition))] string expression = "")
        {
            if (!condition)
            {
                throw new ArgumentException(message ?? $"Precondition failed: {expression}");
            }
        }

        public static void RequiresNotNull<T>(T value, string parameterName = null, [CallerArgumentExpression(nameof(value))] string expression = "")
        {
            if (value is null)
            {
                throw new ArgumentNullException(parameterName ?? expression);
            }
        }

        public static void RequiresNotNullOrWhiteSpace(string value, string parameterName = null, [CallerArgumentExpression(nameof(value))] string expression = "")
        {
            RequiresNotNull(value, parameterName ?? expression);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value must not be empty or white space.", parameterName ?? expression);
            }
        }
    }
}

namespace Axis.Core.Contracts
{
    public static class Asserter
    {
        /// <summary>Returns, for the caller to throw, the exception for a state that must not occur.</summary>
        public static Exception FailException(string format, params object[] args) =>
            new InvalidOperationException(args.Length == 0 ? format : string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));

        /// <summary>Throws when a condition that must hold does not.</summary>
        public static void Requires(bool condition, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(condition))] string expression = null)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Assertion failed: " + expression);
            }
        }

        /// <summary>Throws, with the message and the name of the member concerned, when a condition does not hold.</summary>
        public static void Requires(bool condition, string message, string memberName)
        {
            if (!condition)
            {
                throw new InvalidOperationException($"{message} ({memberName})");
            }
        }
    }
}
