/*
 * Builds an observable list of choices with the chosen values first, in their given order,
 * followed by the other options in source order. Each Choice receives Apply as its callback. The
 * move commands reorder the list and then call Apply, which reports the switched-on values in
 * display order.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// An ordered, toggleable list of choices with move-up / move-down
/// ordering. Every change is passed straight to the apply callback.
/// </summary>
public sealed class ChoiceList<T>
{
    private readonly Action<IReadOnlyList<T>> _apply;

    public ObservableCollection<Choice<T>> Items { get; } = new();

    public ChoiceList(IEnumerable<(T Value, string Label)> all,
        IReadOnlyList<T> chosen,
        Action<IReadOnlyList<T>> apply)
    {
        _apply = apply;
        var options = all.ToList();
        // First throws if a chosen value is missing from all. For example, options A, B, C with
        // chosen [C, A] give items C, A, B, where C and A are on.
        foreach (var (value, label) in chosen
                     .Select(v => options.First(o => EqualityComparer<T>.Default.Equals(o.Value, v)))
                     .Concat(options.Where(o => !chosen.Contains(o.Value))))
        {
            Items.Add(new Choice<T>(value, label, chosen.Contains(value), Apply));
        }

        MoveUpCommand = new RelayCommand<Choice<T>>(c => Move(c!, -1));
        MoveDownCommand = new RelayCommand<Choice<T>>(c => Move(c!, 1));
    }

    public IRelayCommand<Choice<T>> MoveUpCommand { get; }

    public IRelayCommand<Choice<T>> MoveDownCommand { get; }

    private void Move(Choice<T> choice, int by)
    {
        var from = Items.IndexOf(choice);
        var to = from + by;
        // Moving up from the top or down from the bottom does nothing and does not report.
        if (to < 0 || to >= Items.Count)
        {
            return;
        }

        Items.Move(from, to);
        Apply();
    }

    /// <summary>
    /// Off items are skipped, and the order follows the current list.
    /// </summary>
    private void Apply() =>
        _apply(Items.Where(i => i.IsOn).Select(i => i.Value).ToList());
}
