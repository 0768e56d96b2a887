/*
 * Identifies the component a command runs for: its id, display name and installed version.
 */
namespace CA.Core.Components;

public sealed record ComponentContext(string ComponentId, string ComponentName, Version ComponentVersion);
