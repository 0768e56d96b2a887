/*
 * Parses a raw HTTP or RTSP message into its first row, an ordered header list and a body, and
 * rebuilds the bytes after headers are edited. The constructor parses at once; parseOk becomes
 * true only if every header row parses, and GetByteArray rebuilds from firstRow, headers and Body
 * only then, otherwise handing back the original bytes. Headers stay in a list, so order and
 * duplicate names survive, and every lookup or removal matches names case-insensitively.
 */
using Axis.Core.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CA.Core.WebProxy;

/// <summary>
/// Web proxy message.
/// </summary>
public class WebProxyMessage : IWebProxyMessage
{
    /// <summary>
    /// Kept so a message that fails to parse can be relayed byte for byte.
    /// </summary>
    private readonly byte[] rawMessage;
    private string firstRow;
    /// <summary>
    /// Stays false on any early return or caught exception in ParseMessage.
    /// </summary>
    private bool parseOk;
    private readonly string[] lineBreak = { "\r\n" };
    private readonly string[] doubleLineBreak = { "\r\n\r\n" };
    /// <summary>
    /// A list instead of a dictionary keeps header order and repeated names, which
    /// TryGetHeaderValues relies on.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> headers = new();

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="rawMessage">Raw message to be parsed. Can be a HTTP request or response.</param>
    /// <param name="isRequest">Specifies whether the message is a request or not.</param>
    public WebProxyMessage(byte[] rawMessage, bool isRequest)
    {
        this.rawMessage = rawMessage;
        IsRequest = isRequest;
        ParseMessage(rawMessage);
    }

    /// <summary>
    /// Specifies whether the message is a request or not.
    /// </summary>
    public bool IsRequest { get; }

    /// <summary>
    /// Protocol parsed from message.
    /// </summary>
    public WebProxyMessageProtocol Protocol { get; private set; }

    /// <summary>
    /// HTTP method in message.
    /// </summary>
    public string Method { get; private set; }

    /// <summary>
    /// Relative path of requested resource or redirection.
    /// </summary>
    public string RelativePath { get; private set; }

    /// <summary>
    /// Response status.
    /// </summary>
    public string ResponseStatus { get; private set; }

    /// <summary>
    /// Message body.
    /// </summary>
    public byte[] Body { get; private set; }

    /// <summary>
    /// Try to get specific header from request message.
    /// </summary>
    /// <param name="name">Key of the desired item.</param>
    /// <param name="headerValue">Value of the desired item.</param>
    /// <returns>True if parsing succeeded, otherwise False.</returns>
    public bool TryGetHeaderValue<T>(string name, out T headerValue)
    {
        headerValue = default;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Takes the first header with this name whose value is non-empty; empty duplicates are
        // skipped rather than ending the search.
        string value = headers.FirstOrDefault(kvp => kvp.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(kvp.Value)).Value;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        try
        {
            // Conversion goes through the type's TypeConverter, e.g. T = int turns "1234" into
            // 1234; a failure logs a warning and returns false with headerValue left at default.
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            headerValue = (T)converter.ConvertFromString(value);
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to get values for header ({name}): {ex}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Try to get all headers derived from key header value, including duplicates.
    /// </summary>
    /// <param name="name">Key of header.</param>
    /// <returns>Headers of the message, except status, Method, and RelativePath.</returns>
    public IReadOnlyList<T> TryGetHeaderValues<T>(string name)
    {
        var values = new List<T>();
        if (string.IsNullOrEmpty(name))
        {
            return values;
        }

        // Returns an empty list for an empty name or no match, but null if any one value fails to
        // convert, so callers must check for null.
        var selectedHeaders = headers.Where(kvp => kvp.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(kvp.Value));
        try
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            foreach (var header in selectedHeaders)
            {
                values.Add((T)converter.ConvertFromString(header.Value));
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to get values for header ({name}): {ex}");
            return null;
        }

        return values;
    }

    /// <summary>
    /// Add new header to the message.
    /// </summary>
    /// <param name="name">Header to be appended.</param>
    /// <param name="value">Value of header to be appended.</param>
    /// <param name="overwrite">Remove all headers with same key before appending new one.</param>
    public void AddHeader(string name, string value, bool overwrite = false)
    {
        if (overwrite)
        {
            // With overwrite, every header of that name is removed first, so the new one lands at
            // the end of the list, not in the old position.
            RemoveHeader(name);
        }
        headers.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>
    /// Remove header from the message.
    /// </summary>
    /// <param name="name">Header to be removed.</param>
    public void RemoveHeader(string name)
    {
        headers.RemoveAll(kvp => string.Equals(kvp.Key, name, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Returns the raw request if the request was successfully parsed, else, the original raw request.
    /// </summary>
    /// <returns>Raw version of current request.</returns>
    public byte[] GetByteArray()
    {
        // Unparsed messages go back unchanged, so header edits made through AddHeader or
        // RemoveHeader have no effect on them.
        if (!parseOk)
        {
            return rawMessage;
        }

        var result = new StringBuilder();
        // Rebuilds the start line, then one "Key: Value" line per header in list order, then the
        // empty line that ends the header block.
        result.Append(firstRow).Append("\r\n");
        foreach (var header in headers)
        {
            result.Append(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", header.Key, header.Value)).Append("\r\n");
        }

        result.Append("\r\n");
        var headerBytes = Encoding.ASCII.GetBytes(result.ToString());

        if (Body == null || Body.Length == 0)
        {
            return headerBytes;
        }
        return headerBytes.Concat(Body).ToArray();
    }

    private void ParseMessage(byte[] rawBytes)
    {
        if (rawBytes == null)
        {
            return;
        }

        try
        {
            var rawMessageStr = Encoding.ASCII.GetString(rawBytes);
            // Splitting on every blank line and dropping empty parts makes the first part the
            // header block; any further parts only signal that a body exists.
            var rawMessageSplitted = rawMessageStr.Split(doubleLineBreak, StringSplitOptions.RemoveEmptyEntries).ToList();
            var headerText = rawMessageSplitted.FirstOrDefault();
            if (rawMessageSplitted.Count > 1)
            {
                // The body is cut from the raw bytes, not from the decoded string, so binary
                // content stays exact. ASCII decoding maps each byte to one character, so a
                // 40-character header block plus the 4 break bytes skips 44 bytes.
                int headerLength = Encoding.ASCII.GetBytes(headerText + "\r\n\r\n").Length;
                Body = rawBytes.Skip(headerLength).ToArray();
            }
            if (string.IsNullOrEmpty(headerText))
            {
                return;
            }
            var rows = headerText.Split(lineBreak, StringSplitOptions.RemoveEmptyEntries).ToList();
            firstRow = rows.First();

            // An unrecognised start line leaves parseOk false, so Method, RelativePath and
            // ResponseStatus stay null.
            if (!HasSupportedProtocol(firstRow))
            {
                return;
            }

            if (IsRequest)
            {
                // For "GET /live HTTP/1.1", Method is "GET" and RelativePath is "/live".
                Method = firstRow.Split(' ').FirstOrDefault();
                RelativePath = firstRow.Split(' ').Skip(1).FirstOrDefault();
                ResponseStatus = null;
            }
            else
            {
                Method = null;
                RelativePath = null;
                // Takes the status code, the second space-separated token of the status line, e.g.
                // "HTTP/1.1 404 Not Found" yields "404".
                ResponseStatus = firstRow.Split(' ').Skip(1).FirstOrDefault();
            }

            rows.Remove(firstRow);
            foreach (var row in rows)
            {
                // Splitting at the first colon keeps colons in values: "Host: cam:8080" gives key
                // "Host" and value "cam:8080". A row without ": ", or with an empty key or value,
                // ends parsing with parseOk false, though headers already added stay in the list.
                if (row.Contains(": ", StringComparison.InvariantCulture))
                {
                    var firstColon = row.IndexOf(':', StringComparison.InvariantCulture);
                    if (firstColon > 0)
                    {
                        string key = row[..firstColon];
                        string value = row[(firstColon + 1)..].TrimStart(' ');
                        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                        {
                            return;
                        }
                        AddHeader(key, value);
                        continue;
                    }
                }
                return;
            }
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            return;
        }
        parseOk = true;
    }

    private bool HasSupportedProtocol(string row)
    {
        if (string.IsNullOrEmpty(row))
        {
            return false;
        }

        var splittedFirstRow = row.Split(' ');
        // The start line needs at least three space-separated tokens; the protocol is the third
        // token of a request and the first of a response.
        if (splittedFirstRow.Length < 3)
        {
            return false;
        }

        var protocolStr = IsRequest ? splittedFirstRow[2] : splittedFirstRow[0];
        // Matching is by substring and ignores case, and "http" is checked before "rtsp".
        if (protocolStr.Contains("http", StringComparison.InvariantCultureIgnoreCase))
        {
            Protocol = WebProxyMessageProtocol.Http;
            return true;
        }
        if (protocolStr.Contains("rtsp", StringComparison.InvariantCultureIgnoreCase))
        {
            Protocol = WebProxyMessageProtocol.Rtsp;
            return true;
        }

        return false;
    }
}
