/*
 * Describes one HTTP or RTSP message passing through the web proxy, either a request or a
 * response. Requests expose Method and RelativePath, and responses expose ResponseStatus. A
 * response's protocol comes from the method of the request it matches, as the comment on Protocol
 * shows. Headers can be read as typed single or multiple values, added with an optional overwrite
 * and removed by name. GetByteArray turns the message, including any header edits made so far,
 * back into bytes for sending on.
 */
using System.Collections.Generic;

namespace CA.Core.WebProxy
{
    public interface IWebProxyMessage
    {
        bool IsRequest { get; }

        /// <summary>
        /// In case of a response, the <see cref="WebProxyMessageProtocol"/> is 
        /// determined by the matched <see cref="Method"/> in the request, i.e. 
        /// <see cref="Method"/>OPTIONS will result in the response protocol 'Rtsp',
        /// while 'GET' will result in the response protocol 'Http'.
        /// </summary>
        WebProxyMessageProtocol Protocol { get; }

        string Method { get; }

        string RelativePath { get; }

        string ResponseStatus { get; }

        byte[] Body { get; }

        /// <summary>
        /// Tries to get the full header string with the given header name
        /// </summary>
        /// <param name="name">The name of the header to get</param>
        /// <param name="headerValue">The full header string value</param>
        /// <returns><see cref="bool"/>true if successful</returns>
        bool TryGetHeaderValue<T>(string name, out T headerValue);

        /// <summary>
        /// Tries to get the header values for the given header name
        /// </summary>
        /// <param name="name">The name of the header to get</param>
        /// <returns><see cref="IReadOnlyList{T}"/> of header values</returns>
        IReadOnlyList<T> TryGetHeaderValues<T>(string name);

        /// <summary>
        /// Adds the header name and header value to the http header 
        /// </summary>
        /// <param name="name">The name of the header</param>
        /// <param name="value">The value for the given header name</param>
        /// <param name="overwrite">If true, overrides header field with new value if the header name already exists</param>
        void AddHeader(string name, string value, bool overwrite = false);

        /// <summary>
        /// Removes a header with the given header name from the request
        /// </summary>
        void RemoveHeader(string name);

        /// <summary>
        /// Gets the byte array of this web proxy message
        /// </summary>
        byte[] GetByteArray();
    }
}
