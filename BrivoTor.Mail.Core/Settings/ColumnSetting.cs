using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Settings;

/// <summary>A single column and its preferred width.</summary>
public sealed record ColumnSetting(MessageColumn Column, double Width);
