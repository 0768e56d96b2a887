// Stand-in for the vendor library's System.ExceptionExtensions (not served by any registry).
namespace System
{
    public static class ExceptionExtensions
    {
        /// <summary>Fatal exceptions are those a process cannot recover from.</summary>
        public static bool IsNotFatal(this Exception exception) =>
            exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException
                or AppDomainUnloadedException or BadImageFormatException or InvalidProgramException);
    }
}

namespace System
{
    /// <summary>Stand-in for the vendor library's event arguments that carry one value.</summary>
    public class EventArgs<T>(T value) : EventArgs
    {
        public T Value { get; } = value;
    }
}
