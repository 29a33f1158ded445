/*
 * Stand-in for BepInEx's log source: each call prints one line to the console, as BepInEx's
 * console log shows it.
 */
using System;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
}
