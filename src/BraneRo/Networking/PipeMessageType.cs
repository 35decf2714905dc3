namespace BraneRo.Networking;

// Types des messages échangés sur le pipe (valeurs de PipeMessage.Type).
public static class PipeMessageType
{
    /// <summary>
    /// Both sides compare these as exact strings, so a renamed value stops matching on the other
    /// side.
    /// </summary>
    public const string DemarrerSession = "DemarrerSession";
    public const string Sdp = "Sdp";
    public const string Ice = "Ice";
    public const string FinSession = "FinSession";
    public const string CtrlAltSuppr = "CtrlAltSuppr";
}
