using System;
using System.IO;
using System.Text;

// Builds signature-pad records and plain stroke payloads in the pad's little-endian layout.
static class PadRecords {
    public static byte[] Payload(params int[][] strokes) {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(strokes.Length);
        foreach (int[] xy in strokes) {
            w.Write(xy.Length / 2);
            for (int i = 0; i < xy.Length; i += 2) {
                w.Write(xy[i]);
                w.Write(xy[i + 1]);
                w.Write(128);
                w.Write(0);
            }
        }
        return ms.ToArray();
    }

    public static byte[] Record(string id, byte[] payload) {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        foreach (string s in new string[] { id, "Jane", "Signer", "jane@example.com", "Springfield", "Owner Inc" }) {
            w.Write(s.Length);
            w.Write(Encoding.ASCII.GetBytes(s));
        }
        w.Write(360);
        w.Write(120);
        w.Write(86400L);
        w.Write(3600);
        w.Write(0);
        w.Write(payload.Length);
        w.Write(payload);
        return ms.ToArray();
    }

    /// <summary>A folder of its own for key containers and certificate stores.</summary>
    public static void UseScratchConfig() {
        string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
