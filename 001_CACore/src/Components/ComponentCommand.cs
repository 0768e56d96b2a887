/*
 * One command of a component: which kind it is, the executable with its arguments, and the folder
 * it runs in.
 */
namespace CA.Core.Components;

public sealed record ComponentCommand(CommandType CommandType, string Executable, string Arguments, string WorkingDirectory);
