/*
 * Runs an Outlook import as a cancellable command, keeping the resulting plan and raising Done on
 * success, or setting Problem otherwise. Cancellation sets no message, import errors show their
 * own text, and any other failure is logged and replaced by a pointer to the log.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Contacts;
using System;
using System.Threading.Tasks;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The command for running an Outlook import and reporting its outcome.</summary>
public sealed partial class OutlookImportViewModel : ObservableObject
{
    private readonly OutlookImport import;

    public OutlookImportViewModel(OutlookImport import)
    {
        this.import = import;
    }

    public event Action? Done;

    /// <summary>The plan from the last successful import.</summary>
    public ImportPlan? Result { get; private set; }

    [ObservableProperty] private string? problem;

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ImportAsync(System.Threading.CancellationToken ct)
    {
        // Clears the last problem, so a retry that succeeds shows no stale error.
        Problem = null;
        try
        {
            Result = await import.RunAsync(ct);
            // Done fires only after Result is set, so handlers can read the new plan.
            Done?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
        catch (OutlookImportException e)
        {
            Problem = e.Message;
        }
        catch (Exception e)
        {
            Log.Warn("Outlook import failed", e);
            Problem = "Something went wrong with the import. Details are in the log "
                + "(Help › About › Open the log folder).";
        }
    }
}
