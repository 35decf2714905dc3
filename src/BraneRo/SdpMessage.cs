namespace BraneRo
{
    /// <summary>
    /// An SDP description exchanged within a session, tagged by a type string.
    /// </summary>
    public record SdpMessage(string SessionId, string Type, string Sdp);
}
