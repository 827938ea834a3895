namespace BrivoTor.Mail.App.ViewModels;

/// <summary>A selectable reading-pane font size.</summary>
public sealed record FontSizeOption(string Label, string Value);
