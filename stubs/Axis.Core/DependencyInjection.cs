// Stand-in for the vendor library Axis.Core.DependencyInjection (not served by any registry):
// the attribute that marks a class registered as one shared instance.
namespace Axis.Core.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = false)]
    public sealed class SingleInstanceAttribute : Attribute
    {
    }
}
