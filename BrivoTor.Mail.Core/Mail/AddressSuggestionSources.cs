namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Merges several address suggestion sources into one, earlier sources ahead of later ones and
/// each address offered once, at its first source. A source is asked only while the list is
/// short; <see cref="Suggest"/> keeps a priority order and cuts it to the requested size.
/// </summary>
public sealed class AddressSuggestionSources(IReadOnlyList<IAddressSuggestions> sources) : IAddressSuggestions
{
    public IReadOnlyList<AddressSuggestion> Suggest(string typed, int max)
    {
        var merged = new List<AddressSuggestion>();
        // Addresses that differ only in letter case count as one, so the earliest source's
        // spelling is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in sources)
        {
            foreach (var suggestion in source.Suggest(typed, max))
            {
                if (seen.Add(suggestion.Address))
                {
                    merged.Add(suggestion);
                }
            }

            // This is checked only after a whole source, so merged can exceed max; the Take below
            // trims it.
            if (merged.Count >= max)
            {
                break;
            }
        }

        return merged.Take(max).ToList();
    }

    /// <summary>
    /// Every source is told, since the same address may come from more than one.
    /// </summary>
    public void Forget(string address)
    {
        foreach (var source in sources)
        {
            source.Forget(address);
        }
    }
}
