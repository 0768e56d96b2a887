/*
 * Delegate shapes for running work: synchronous or task-returning, with or without a result.
 */
namespace CA.Core.Common
{
    using System.Threading.Tasks;

    public delegate void DoAction();

    public delegate Task DoActionAsync();

    public delegate Task<T> DoActionAsync<T>();

    public delegate T DoAction<T>();
}
