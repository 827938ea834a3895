using System.Globalization;
using System.Reflection;

namespace BrivoTor.Mail.App.Services;

/// <summary>Product identity, read from the assembly's attributes and metadata rather than written here,
/// so each build carries its own.</summary>
public static class Branding
{
    public static string ProductName { get; }
    public static string Company { get; }
    public static string Copyright { get; }
    public static string Website { get; }
    public static string SupportEmail { get; }
    public static string SupportPhone { get; }
    public static string FeedbackEmail { get; }
    public static string UpdateUrl { get; }
    public static string UpdateFeedPublicKey { get; }
    /// <summary>Where each running copy is counted, or empty when the product reports no usage.</summary>
    public static string UsageUrl { get; }
    public static string Version { get; }

    /// <summary>When the product's release build was cut, stamped at build time.</summary>
    public static DateOnly? BuildDate { get; }

    private static T? Attribute<T>() where T : Attribute => typeof(Branding).Assembly.GetCustomAttribute<T>();

    /// <summary>
    /// A missing key yields an empty string. If a key is duplicated, the first match wins.
    /// </summary>
    private static string Metadata(string key)
        => typeof(Branding).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
               .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    static Branding()
    {
        // Only ProductName has a fallback. Every other value falls back to an empty string.
        ProductName = Attribute<AssemblyProductAttribute>()?.Product ?? "Mail";
        Company = Attribute<AssemblyCompanyAttribute>()?.Company ?? "";
        Copyright = Attribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        // nameof ties each metadata key to its property name, so renaming a property changes the
        // key the build must set.
        Website = Metadata(nameof(Website));
        SupportEmail = Metadata(nameof(SupportEmail));
        SupportPhone = Metadata(nameof(SupportPhone));
        FeedbackEmail = Metadata(nameof(FeedbackEmail));
        UpdateUrl = Metadata(nameof(UpdateUrl));
        UpdateFeedPublicKey = Metadata(nameof(UpdateFeedPublicKey));
        UsageUrl = Metadata(nameof(UsageUrl));
        Version = typeof(Branding).Assembly.GetName().Version?.ToString(3) ?? "";
        // Only the exact yyyy-MM-dd form parses. Anything else, including a missing key, leaves
        // BuildDate null rather than throwing.
        BuildDate = DateOnly.TryParseExact(Metadata(nameof(BuildDate)), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}
