/*
 * Tags a proxy connection for log output with a request-wide group id and a per-connection id, and
 * formats both as a short bracketed prefix.
 */
using System;

namespace CA.Core.WebProxy;

/// <summary>
/// Connection ID, unique for connection and request, but same for possible redirections.
/// </summary>
public class WebProxyConnectionId
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="groupId">Group id, unique for request.</param>
    /// <param name="connectionId">Connection id, could be empty.</param>
    /// <param name="debugFlair">Debug flair for the log.</param>
    public WebProxyConnectionId(Guid groupId, Guid? connectionId = null, string debugFlair = null)
    {
        GroupId = groupId;
        // A null connectionId gets a fresh Guid; passing an existing one keeps the same id across
        // redirections.
        ConnectionId = connectionId ?? Guid.NewGuid();
        DebugFlair = debugFlair;
    }

    /// <summary>
    /// Group id unique for request.
    /// </summary>
    public Guid GroupId { get; set; }

    /// <summary>
    /// Connection id unique for connection and request, but same for possible redirections.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    /// Debug flair for the log.
    /// </summary>
    public string DebugFlair { get; }

    /// <summary>
    /// ToString.
    /// </summary>
    /// <returns>Connection id as string.</returns>
    public override string ToString()
    {
        string debugFlairAffix = string.Empty;
        if (!string.IsNullOrEmpty(DebugFlair))
        {
            debugFlairAffix = $" ({DebugFlair})";
        }
        // Only the first four hex digits of each Guid are shown, e.g. "[1a2b :: 9f8e (tls)]", so
        // the tag is brief and not guaranteed unique.
        return $"[{GroupId.ToString()[..4]} :: {ConnectionId.ToString()[..4]}{debugFlairAffix}]";
    }
}
