/*
 * A predicate with no parameters that returns bool?, so it can answer true, false or null.
 */
namespace CA.Core.Common
{
    public delegate bool? DoPredicate();
}
