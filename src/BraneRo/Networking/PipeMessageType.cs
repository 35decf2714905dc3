namespace BraneRo.Networking;

using System.Text.Json;

// OSS — 파이프 메시지 타입 상수
public static class PipeMessageType
{
    public const string DemarrerSession = "DemarrerSession";
    public const string Sdp = "Sdp";
    public const string Ice = "Ice";
    public const string FinSession = "FinSession";
    public const string CtrlAltSuppr = "CtrlAltSuppr";
}
