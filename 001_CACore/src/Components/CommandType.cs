/*
 * The kinds of command a component can run: install, uninstall, status query.
 */
namespace CA.Core.Components;

public enum CommandType
{
    Install,
    Uninstall,
    GetStatus,
}
