/*
 * Shows why one message did or didn't pass sender authentication, as a headline, a line on who
 * checked it, and one row each for SPF, DKIM and DMARC. Show(message, auth) fills the window from
 * a MessageAuthentication: RowFor picks each row's glyph and colour from the check's verdict, and
 * Explain turns its raw result into a sentence. The message is remembered so the headers button
 * can open that message's headers through the HeaderViewer.
 */
using System.Windows;
using System.Windows.Media;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>The details behind a message's authentication verdict: what each check said and why, with the technical detail a tap away.</summary>
public partial class AuthenticationWindow : Window
{
	private readonly HeaderViewer _headers;
	/// <summary>
	/// Stays null until Show(message, auth) runs, so the headers button does nothing before then.
	/// </summary>
	private MessageSummary? _message;

	/// <summary>The check rows, each with a glyph and words beside its colour.</summary>
	private sealed record Row(string Name, string Glyph, Brush Brush, string Explanation, string? Detail);

	public AuthenticationWindow(HeaderViewer headers)
	{
		_headers = headers;
		InitializeComponent();
		Placement.OverMainWindow(this);
	}

	/// <summary>Presents the verdict for one message.</summary>
	public void Show(MessageSummary message, MessageAuthentication auth)
	{
		_message = message;
		Title = "Analyze: " + Subjects.Display(message.Subject);

		// Overall is only consulted when a check was recorded; any verdict other than Pass or Fail
		// reads as "couldn't be authenticated".
		Headline.Text = !auth.Checked ? "This message wasn't checked"
			: auth.Overall switch
			{
				AuthVerdict.Pass => "This message is authenticated",
				AuthVerdict.Fail => "This message failed authentication",
				_ => "This message couldn't be authenticated"
			};
		CheckedBy.Text = auth.Checked
			? "Checked by " + (auth.CheckedBy ?? "your mail server") + " when it was received."
			: "Your mail server didn't record a check, so there's nothing to go on.";

		// The rows are rebuilt on every call, always in the order SPF, DKIM, DMARC.
		Checks.ItemsSource = new[] { RowFor("SPF", auth.Spf), RowFor("DKIM", auth.Dkim), RowFor("DMARC", auth.Dmarc) };
		// The parameterless Window.Show, not a call back into this method.
		Show();
	}

	/// <summary>One check's row, with what its result means.</summary>
	private Row RowFor(string method, AuthCheck? check)
	{
		// A missing check gets a "Not checked." row with no detail to expand.
		if (check is null)
		{
			return new Row(method, "\uE738", Brush("TextFillColorTertiaryBrush"), "Not checked.", null);
		}

		// Any verdict other than Pass or Fail gets the same glyph and tertiary colour as a missing
		// check.
		var (glyph, brush) = check.Verdict switch
		{
			AuthVerdict.Pass => ("\uE73E", Brush("SystemFillColorSuccessBrush")),
			AuthVerdict.Fail => ("\uE711", Brush("SystemFillColorCriticalBrush")),
			_ => ("\uE738", Brush("TextFillColorTertiaryBrush"))
		};
		return new Row(method, glyph, brush, Explain(method, check), check.Detail);
	}

	/// <summary>
	/// The key must name a Brush resource in scope, or the cast fails.
	/// </summary>
	private Brush Brush(string key) => (Brush)FindResource(key);

	/// <summary>What a check's result means in plain words, by which method ran it (a "softfail" on SPF is not a "fail" on DMARC).</summary>
	private static string Explain(string method, AuthCheck check)
	{
		var domain = check.Domain ?? "the sender's domain";
		// Matching is on the lower-cased result, so "SoftFail" on SPF gives the softfail sentence.
		// "temperror" and "policy" are handled before the method is looked at, so they read the
		// same for every method. A result that no case names is shown as given, for example
		// "Result: Hardfail."
		return check.Result.ToLowerInvariant() switch
		{
			"temperror" => "The check couldn't be completed because of a temporary lookup problem.",
			"policy" => "Your mail server's own policy set this result aside.",
			_ => method switch
			{
				"SPF" => check.Result.ToLowerInvariant() switch
				{
					"pass" => "The server that sent this is allowed to send mail for " + domain + ".",
					"fail" => "The server that sent this is not allowed to send mail for " + domain + ".",
					"softfail" => "The server that sent this probably isn't allowed to send mail for " + domain + ".",
					"neutral" => domain + " doesn't say which servers may send its mail.",
					"none" => domain + " hasn't published a list of its mail servers.",
					"permerror" => domain + "'s list of mail servers is faulty, so the check couldn't be done.",
					_ => "Result: " + check.Result + "."
				},
				"DKIM" => check.Result.ToLowerInvariant() switch
				{
					"pass" => "Signed by " + domain + ", and nothing was changed on the way.",
					"fail" => "The signature from " + domain + " doesn't match: the message may have been changed on the way.",
					"none" => "The message isn't signed.",
					"neutral" => "The signature from " + domain + " couldn't be checked.",
					"permerror" => "The signature from " + domain + " is unusable, so it couldn't be checked.",
					_ => "Result: " + check.Result + "."
				},
				"DMARC" => check.Result.ToLowerInvariant() switch  // DMARC vouches for the From address, so its verdict speaks for it.
				{
					"pass" => domain + " confirms this came from one of its addresses.",
					"fail" => "This says it's from " + domain + ", but " + domain + " doesn't vouch for it. Treat it with caution.",
					"none" => domain + " hasn't set up DMARC, so the From address can't be confirmed.",
					"permerror" => domain + "'s DMARC record is faulty, so the From address couldn't be checked.",
					_ => "Result: " + check.Result + "."
				},
				_ => "Result: " + check.Result + "."
			}
		};
	}

	private void ViewHeaders_Click(object sender, RoutedEventArgs e)
	{
		if (_message is { } message)
		{
			// Runs without being awaited; a fault is logged rather than shown to the user.
			Tasks.LogFaults(_headers.ShowAsync(message), "Showing the message headers failed");
		}
	}

	private void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Close();
}
