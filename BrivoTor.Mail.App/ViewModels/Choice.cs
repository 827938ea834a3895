using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One row in a choice column: its value, its label, and whether it is the chosen one.</summary>
public sealed partial class Choice<T> : ObservableObject
{
    private readonly System.Action changed;

    public Choice(T value, string label, bool isOn, System.Action changed)
    {
        this.changed = changed;
        Value = value;
        Label = label;
        // Sets the field, not the property, so building a row does not call changed.
        this.isOn = isOn;
    }

    public T Value { get; }
    public string Label { get; }

    [ObservableProperty] private bool isOn;

    /// <summary>
    /// The generated setter skips equal values, so this fires only on a real change.
    /// </summary>
    partial void OnIsOnChanged(bool value) => changed();
}
