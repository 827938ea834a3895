using System.Windows;
using System.Windows.Media.Imaging;
using BrivoTor.Mail.App.Services;

namespace BrivoTor.Mail.App.Views;

/// <summary>A message's inline picture opened to full size; nothing persisted, just a picture viewer with
/// the file's name as its title and what little else a picture has worth saying, its size only.</summary>
public partial class ImagePreviewWindow : Window
{
	readonly Func<Task> _saveAs, _open;

	/// <summary><paramref name="fileName"/> titles the window; <paramref name="saveAs"/> and <paramref name="open"/> are what its buttons do.</summary>
	public ImagePreviewWindow(string fileName, BitmapSource image, Func<Task> saveAs, Func<Task> open)
    {
        InitializeComponent();
		(_saveAs, _open) = (saveAs, open);
		Title = fileName;
        // Pixel size with group separators, e.g. "photo.png   ·   1,920 × 1,080" in an English
        // culture.
        Caption.Text = $"{fileName}   ·   {image.PixelWidth:N0} × {image.PixelHeight:N0}";
        Picture.Source = image;
        Placement.OverMainWindow(this);
    }

	/// <summary>
	/// The click returns without awaiting. Tasks.LogFaults gets the task and the message for its
	/// failure.
	/// </summary>
	void SaveAs_Click(object sender, RoutedEventArgs e) => Tasks.LogFaults(_saveAs(), "Saving the picture failed");
	void Open_Click(object sender, RoutedEventArgs e) => Tasks.LogFaults(_open(), "Opening the picture failed");

	/// <summary>Esc.</summary>
	void Close_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Close();
}
