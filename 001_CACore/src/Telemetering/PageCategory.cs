/*
 * The kinds of UI navigation or action that a page telemetry event can record.
 */
#nullable enable

namespace CA.Core.Telemetering
{
    public enum PageCategory
    {
        TabNavigation,
        MenuItemSelection,
        CommandExecuted,
        WindowClosed
    }
}
