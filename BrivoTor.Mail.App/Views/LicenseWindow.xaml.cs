using System.Windows;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core;

namespace BrivoTor.Mail.App.Views;

/// <summary>What Help pops out: the versioned license and the third-party notices, bundled markdown
/// and text rendered into the window.</summary>
public partial class LicenseWindow : Window
{
	public LicenseWindow()
	{
		InitializeComponent();

		// The subtitle is whatever Fill returns, or empty when that is null.
		Subtitle.Text = Documents.Fill(Body, SimpleMarkdown.Parse(Documents.Embedded("LICENSE.md"))) ?? "";

		Documents.Heading(NoticesHeading);
		// Line endings become LF and outer whitespace goes, whatever form the bundled file has.
		Notices.Text = Documents.Embedded("THIRD-PARTY-NOTICES.txt").Replace("\r\n", "\n").Trim();

		Describes.Text = "This page describes version " + Branding.Version + ".";
	}
}
