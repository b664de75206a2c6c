namespace BravoTra.Diagnostics;

/// <summary>How a request to send the logs ended.</summary>
public enum SendLogsOutcome { Canceled, Sent, Failed }
