/*
 * Reads the OEM strings of this machine into one container.
 */
namespace CA.Core.Nvr.Private
{
    internal interface IModelAccess
    {
        OemStringsContainer ReadOemString();
    }
}
