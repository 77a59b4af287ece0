/*
 * Defines a swappable channel that carries annotation events as JSON strings between an annotation
 * implementation and the server. A caller connects with room, client, session and token
 * identifiers plus a starting sequence number. Incoming broadcasts, drops and session changes
 * arrive through callbacks, and SinceSeqProvider lets the channel read a current high-water mark
 * when it resumes.
 */
using System;

namespace NordeLix;

/// <summary>
/// Replaceable channel between an <see cref="IScreenAnnotation"/>
/// implementation and the server's annotation endpoint.
/// </summary>
public interface IScreenAnnotationTransport
{
    /// <summary>
    /// Open the annotation connection for the given room and session.
    /// </summary>
    /// <param name="onError">Error reported by the underlying transport.</param>
    void Connect(string roomId, string clientId, string sessionId,
                 string roomToken, int sinceSeq,
                 Action onConnected, Action<NordeLixError> onError);

    /// <summary>Send a JSON-encoded annotation event payload.</summary>
    void SendAnnot(string json);

    /// <summary>Fires for every annotation broadcast.</summary>
    Action<string>? OnAnnot { get; set; }

    /// <summary>Fires if the connection drops after a successful connect.</summary>
    Action<NordeLixError>? OnDisconnected { get; set; }

    /// <summary>
    /// Fires when the server reports a session change.
    /// </summary>
    Action<string>? OnSessionChanged { get; set; }

    /// <summary>
    /// Returns the current high-water seq number, used to
    /// resume on the server after a reconnect.
    /// </summary>
    Func<int>? SinceSeqProvider { get; set; }

    /// <summary>
    /// Ends the connection opened by Connect.
    /// </summary>
    void Close();
}
