/*
 * One ICE candidate for a session, with optional SDP media line identification.
 */
namespace BraneRo
{
    public record IceCandidateMessage(
        string SessionId,
        string Candidate,
        string? SdpMid,
        int? SdpMLineIndex);
}
