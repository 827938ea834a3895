using System.Collections.Generic;

namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Result of merging the peers' documents into this machine's settings.
/// </summary>
/// <param name="ToApply">This machine's new document, or <c>null</c> if there is nothing to apply.</param>
/// <param name="NewerMachines">
/// Machines whose reported state was strictly newer than this one during the merge.
/// </param>
public sealed record MergeResult(
    SyncDocument? ToApply,
    IReadOnlyList<string> NewerMachines);
