/*
 * Per-component folders below the product's component folders: data by component id, and the
 * installation both by id and by id and version.
 */
using CA.Core.ApplicationSettings;

namespace CA.Core.Components.Private;

internal class SharedComponentPaths : ISharedComponentPaths
{
    private readonly ILocations locations;

    public SharedComponentPaths(ILocations locations)
    {
        this.locations = locations;
    }

    public string GetComponentDataPath(ComponentContext componentContext) =>
        Path.Combine(locations.ComponentDataPath, componentContext.ComponentId);

    public string GetComponentInstallationPath(ComponentContext componentContext) =>
        Path.Combine(GetComponentInstallationPathUnversioned(componentContext), componentContext.ComponentVersion.ToString());

    public string GetComponentInstallationPathUnversioned(ComponentContext componentContext) =>
        Path.Combine(locations.ComponentInstallationPath, componentContext.ComponentId);
}
