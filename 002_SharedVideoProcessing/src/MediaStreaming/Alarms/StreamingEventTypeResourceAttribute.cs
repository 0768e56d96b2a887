namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
/// Marker attribute to mark an StreamingServiceStatusEventType enum with a resource string name.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StreamingEventTypeResourceAttribute : Attribute
{
    /// <summary>
    ///  Constructs an StreamingEventTypeResourceAttribute.
    /// </summary>
    /// <param name="resourceTextId">The name of the resource string to use.</param>
    public StreamingEventTypeResourceAttribute(string resourceTextId)
    {
        ResourceName = resourceTextId;
    }

    /// <summary>
    ///  The name of the resource string.
    /// </summary>
    public string ResourceName { get; }

    /// <summary>
    /// Gets the resource string of this attribute.
    /// </summary>
    /// <returns>The resource string of this attribute, otherwise null.</returns>
    public string GetResourceString()
    {
        // Uses the resource culture if one is set, otherwise the current UI culture. Returns null
        // when the name is not in the resources.
        return Properties.Resources.ResourceManager.GetString(ResourceName, Properties.Resources.Culture);
    }
}
