using System.Text.Json;

namespace BrivoTor.Mail.Core.Settings;

public sealed record AppearanceSettings
{
    public const string DefaultLookName = "My colors";

    /// A built-in theme's id or a custom look id; null while none is chosen.
    /// A name it has never heard of falls back to the default theme.
    public string? Theme { get; init; }

    public TextSize TextSize { get; init; } = TextSize.Medium;

    /// <summary>The user's own color bundles, in the order they made them.</summary>
    public IReadOnlyList<CustomLook> Looks { get; init; } = [];

    /// <summary>
    /// Both a null id and an unknown id give null.
    /// </summary>
    public CustomLook? Look(string? id) =>
        id == null ? null : Looks.FirstOrDefault(l => l.Id == id);

    /// <summary>With <paramref name="look" /> added, or — if one with its id exists — edited in place.</summary>
    public AppearanceSettings With(CustomLook look)
    {
        var looks = Looks.ToList();
        var i     = looks.FindIndex(l => l.Id == look.Id);
        // An edit replaces the look at its own index, so the order the user made them in is kept.
        if (i < 0) { looks.Add(look); } else { looks[i] = look; }

        return this with
        {
            Looks = looks
        };
    }

    public AppearanceSettings Without(string lookId) => this with
    {
        Looks = Looks.Where(l => l.Id != lookId).ToList(),
    };

    /// <summary><c>My colors</c>, then <c>My colors 2</c>, <c>3</c> — until
    /// the name isn't one the user already has, ignoring case.</summary>
    public string NextLookName()
    {
        // The comparison ignores case, so a look named "my colors" already takes the default name.
        var taken = Looks.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(DefaultLookName)) return DefaultLookName;

        // The set of names is finite, so some n is always free and the loop ends.
        for (var n = 2;; n++)
        {
            var candidate = $"{DefaultLookName} {n}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    // Equality is over the serialized form, so settings with the same
    // content are equal even when their lists are different instances.
    public bool Equals(AppearanceSettings? other) =>
        other != null && Canonical() == other.Canonical();

    /// <summary>
    /// The hash uses the same canonical string as Equals, so equal settings hash alike.
    /// </summary>
    public override int GetHashCode() => Canonical().GetHashCode();

    /// <summary>
    /// Only what JsonSerializer writes takes part in equality and hashing.
    /// </summary>
    private string Canonical() => JsonSerializer.Serialize(this);
}
