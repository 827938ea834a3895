namespace BrivoTor.Mail.Core.Diagnostics;

/// <summary>How the last session ended, judged by <see cref="LastSessionRule"/>.</summary>
public enum LastSession { Clean, Unknown, Crashed, PcRestarted }
