/*
 * The command-line option name for the main HTTP port, plus its parsed argument, which is nullable
 * and can be set.
 */
namespace CA.Core.ApplicationSettings
{
    using JetBrains.Annotations;

    public interface ICommandLinePortSettings
    {
        [NotNull]
        string MainHttpPortParameterOption { get; }

        int? MainHttpPortParameterArgument { get; set; }
    }
}
