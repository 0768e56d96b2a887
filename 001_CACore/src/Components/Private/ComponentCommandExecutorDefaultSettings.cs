namespace CA.Core.Components.Private
{
    /// <summary>
    /// Default implementation of <see cref="IComponentCommandExecutorDefaultSettings"/>.
    /// </summary>
    internal sealed class ComponentCommandExecutorDefaultSettings : ComponentCommandExecutorBaseSettings, IComponentCommandExecutorDefaultSettings
    {
    }
}
