/*
 * Defines the exceptions of the TCP connection layer: OpenTcpConnectionException carries an
 * ErrorCode beside its message and optional inner exception, and ReadTcpConnectionException
 * carries only a message; TcpConnection throws the latter when a read returns zero bytes.
 */
using System;

namespace CA.Core.WebProxy.TcpConnection;

/// <summary>
/// An exception that occurs when opening or using a TCP connection.
/// </summary>
public class OpenTcpConnectionException : Exception
{
    /// <summary>
    /// An exception that occurs when opening or using a TCP connection.
    /// </summary>
    public OpenTcpConnectionException(ErrorCode errorCode) : base()
    {
        // ErrorCode is get-only, so the constructors are the only place it is set.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// An exception that occurs when opening or using a TCP connection.
    /// </summary>
    public OpenTcpConnectionException(string message, ErrorCode errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// An exception that occurs when opening or using a TCP connection.
    /// </summary>
    public OpenTcpConnectionException(string message, ErrorCode errorCode, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Error code.
    /// </summary>
    public ErrorCode ErrorCode { get; }
}

/// <summary>
/// Exception that occurs when reading TCP connection.
/// </summary>
public class ReadTcpConnectionException : Exception
{
    /// <summary>
    /// An exception that occurs when reading TCP connection.
    /// </summary>
    public ReadTcpConnectionException(string message) : base(message)
    { }
}
