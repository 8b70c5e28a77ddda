// Stand-in for BepInEx's ManualLogSource: each line goes, in BepInEx's console format, to the console
// and to <BepInEx root>/LogOutput.log; the host can also listen to LineWritten.
using System;
using System.IO;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private static readonly object Gate = new();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    // Host-side: every line written by any source, as printed.
    public static event Action<string> LineWritten;

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        var line = $"[{level,-7}:{SourceName,10}] {data}";
        lock (Gate)
        {
            Console.Out.WriteLine(line);
            if (Paths.BepInExRootPath != null)
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
        LineWritten?.Invoke(line);
    }
}
