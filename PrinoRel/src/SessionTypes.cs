using System.Collections.Generic;

namespace PrinoRel
{
    /// <summary>
    /// What the Client asks the Host to show and send during a session. new SessionOptions() shows
    /// nothing.
    /// </summary>
    internal sealed class SessionOptions
    {
        public int HostDisplayMode;
        public int CursorHighlightMode;
        public bool ShowClientPreviewOnHost;
        public int ClientPreviewMonitor;
        public int VideoQualityMode;
        public int VideoResolutionPercent;
    }

    internal enum HostSafetyChoice { Cancel, RestoreDisplay, EndSession, EndSessionAndLock }

    /// <summary>
    /// Kind 0 is nothing, 1 text, 2 files.
    /// </summary>
    internal sealed class ClipboardPacket
    {
        public int Kind;
        public string Text;
        public List<ClipboardFileData> Files = new List<ClipboardFileData>();
    }

    internal sealed class ClipboardFileData
    {
        public string Name;
        public byte[] Data;
    }

    /// <summary>
    /// The permanent connect code: nine digits, stored without separators and shown as
    /// "123-456-789".
    /// </summary>
    internal static class Connect2Code
    {
        public static string Normalize(string code) { return (code ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant(); }

        public static bool IsValid(string code)
        {
            string value = Normalize(code);
            if (value.Length != 9) return false;
            foreach (char c in value) if (c < '0' || c > '9') return false;
            return true;
        }

        public static string Format(string code)
        {
            if (!IsValid(code)) return "";
            string value = Normalize(code);
            return value.Substring(0, 3) + "-" + value.Substring(3, 3) + "-" + value.Substring(6, 3);
        }
    }
}
