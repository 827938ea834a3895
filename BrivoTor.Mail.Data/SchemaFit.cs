namespace BrivoTor.Mail.Data;

/// <summary>
/// How an opened database's schema compares with the one this build knows.
/// </summary>
public enum SchemaFit
{
    /// <summary>  A database whose schema this build knows. This is the only value that permits use.</summary>
    Usable,

    /// <summary>  Created with an earlier schema than this build knows.</summary>
    Older,

    /// <summary>  Written by a later build of the application. Opening it for write would corrupt it.</summary>
    Newer
}
