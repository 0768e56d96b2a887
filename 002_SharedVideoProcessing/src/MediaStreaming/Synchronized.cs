/*
 * Guards one value with a lock on every read and write. A read followed by a write through Value
 * is two separate locked steps, not one atomic update.
 */
namespace Shared.VideoProcessing.MediaStreaming;

internal class Synchronized<T>
{
    public Synchronized()
    {
        valueField = default;
    }

    public Synchronized(T valueField)
    {
        this.valueField = valueField;
    }

    public T Value
    {
        get
        {
            lock (syncRoot)
            {
                return valueField;
            }
        }
        set
        {
            lock (syncRoot)
            {
                valueField = value;
            }
        }
    }

    private readonly object syncRoot = new object();

    private T valueField;
}
