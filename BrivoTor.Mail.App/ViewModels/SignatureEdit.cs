using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One signature being edited on the preferences page.</summary>
public sealed partial class SignatureEdit : ObservableObject
{
    /// <summary>
    /// Both start empty, never null, for a new signature.
    /// </summary>
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string body = "";
}
