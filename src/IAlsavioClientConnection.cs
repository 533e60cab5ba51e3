using System;
using System.Net.Sockets;
using SoundFingerprinting.Alsavio.Protocol;

namespace SoundFingerprinting.Alsavio;

/// <summary>
/// Represents an Alsavio server connection.
/// </summary>
internal interface IAlsavioClientConnection : IDisposable
{
    /// <summary>
    /// Indicates whether the <see cref="TcpClient"/> is a valid connection.
    /// </summary>
    bool Connected { get; }
    
    /// <summary>
    /// Server this client is connected to.
    /// </summary>
    public AlsavioServerAddress Address { get; }

    /// <summary>
    /// Gets a value indicating whether the connection is a pooled connection.
    /// </summary>
    bool IsPooled { get; }
    
    /// <summary>
    /// Returns the creation <see cref="DateTime"/> of this <see cref="TcpClient"/>.
    /// </summary>
    DateTime Created { get; }

    /// <summary>
    /// Sends a request to the server and returns its reply (based on <see cref="OperationCode"/>).
    /// </summary>
    /// <param name="payload">Request payload.</param>
    /// <param name="operation">Operation code to use.</param>
    /// <typeparam name="TReply">Reply format.</typeparam>
    /// <typeparam name="TRequest">Request format.</typeparam>
    /// <returns>Instance of <typeparamref name="TReply"/>.</returns>
    TReply RequestReply<TRequest, TReply>(TRequest payload, OperationCode operation);
}

/// <summary>
/// Represents a strategy of selecting servers.
/// </summary>
internal interface IAlsavioServerSelectionStrategy
{
    /// <summary>
    /// Safe request reply over a tcp client. Iterates over lists of hosts trying to get a successfull reply.
    /// </summary>
    /// <param name="payload">Request to send to the server.</param>
    /// <param name="operation">Operation to execute.</param>
    /// <typeparam name="TRequest">Format of the request.</typeparam>
    /// <typeparam name="TReply">Reply format.</typeparam>
    /// <returns>Single instance of <typeparamref name="TReply"/>.</returns>
    TReply SafeRequestReply<TRequest, TReply>(TRequest payload, OperationCode operation);
}
