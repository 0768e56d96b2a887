/*
 * Gives a component's data folder and its installation folder, both with and without its version.
 */
namespace CA.Core.Components;

public interface ISharedComponentPaths
{
    string GetComponentDataPath(ComponentContext componentContext);

    string GetComponentInstallationPath(ComponentContext componentContext);

    string GetComponentInstallationPathUnversioned(ComponentContext componentContext);
}
