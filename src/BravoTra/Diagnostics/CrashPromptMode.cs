namespace BravoTra.Diagnostics;

/// <summary>What the crash and log-sending prompt is being shown for.</summary>
public enum CrashPromptMode { Crash, Pending, SendLogs, CrashAlreadySent }
