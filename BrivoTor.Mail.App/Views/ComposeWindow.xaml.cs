using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Views;

public partial class ComposeWindow : Window
{
	private readonly ComposeViewModel _vm;
	private readonly ISettingsStore _settings;
	/// <summary>
	/// Until this is set, closing is cancelled and turned into the save question.
	/// </summary>
	private bool _mayClose;
	/// <summary>
	/// Hands the message back to the Outbox; cleared once sent or saved, so it runs at most once.
	/// </summary>
	private Action? _abandoned;
	private bool _loaded;

	public ComposeWindow(ComposeViewModel vm, ISettingsStore settings)
	{
		InitializeComponent();
		DataContext = _vm = vm;
		_settings = settings;
		vm.Editor = Editor;
		Editor.RemoteContentBlocked += () => vm.RemoteContentBlocked = true;
		Editor.RendererFailed += () => Tasks.LogFaults(vm.RecoverEditorAsync(), "Reloading the editor failed");
		// A sent message mustn't also go back to the Outbox, and closing needn't ask.
		vm.Sent += () => { _abandoned = null; _mayClose = true; Close(); };
		vm.Saved += () => _abandoned = null;
		vm.SubjectWanted += () => SubjectBox.Focus();

		var placement = settings.Load<WindowPlacement>(SettingKeys.ComposeWindow);
		Width = placement.Width;
		Height = placement.Height;
		if (placement.Maximized)
		{
			WindowState = WindowState.Maximized;
		}
		Services.Placement.OverMainWindow(this);
		InputBindings.Add(new KeyBinding(vm.SendCommand, Key.Enter, ModifierKeys.Control));
		InputBindings.Add(new KeyBinding(vm.SaveDraftCommand, Key.S, ModifierKeys.Control));
	}

	public async void Open(Draft draft, MessageSummary? replyingTo, DraftSource source, bool fromOutbox,
		Action? abandoned = null, ViewModels.OriginalMessage? original = null)
	{
		_abandoned = abandoned;
		// Shown before loading, so the window is up while the load is awaited.
		Show();
		try
		{
			await _vm.LoadAsync(draft, replyingTo, source, fromOutbox, original);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Log.Error("Couldn't load a message into the compose window", ex);
			var backToOutbox = GiveBack();
			// A window already cleared to close, at sign-out for example, isn't held up by the
			// error box.
			if (!_mayClose)
			{
				MessageBox.Show(this, "Couldn't open the message." + (backToOutbox ? " It's back in the Outbox." : "") +
					"\n\n" + ex.Message, "Compose", MessageBoxButton.OK, MessageBoxImage.Error);
				_mayClose = true;
				Close();
			}
			return;
		}
		// Set only after a successful load; OnClosing treats an unloaded window as holding
		// nothing.
		_loaded = true;
		// No recipients yet means a new message, so typing starts in To; otherwise it starts in
		// the body.
		if (draft.To.Length == 0)
		{
			ToBox.Focus();
		}
		else
		{
			Editor.Focus();
		}
	}

	private void FontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// SelectionChanged also fires while the XAML sets the initial size, before _vm is
		// assigned.
		if (IsLoaded)
		{
			_vm.SetFontSizeCommand.Execute(FontSizePicker.SelectedItem);
		}
	}

	// Dragging files onto the window attaches them to the message.
	private void Window_DragOver(object sender, DragEventArgs e)
	{
		e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void Window_Drop(object sender, DragEventArgs e)
	{
		if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
		{
			_vm.AttachFiles(paths);
		}
	}

	/// <summary>Returns whatever this window points at to the Outbox, if it does: true when something went back.</summary>
	private bool GiveBack()
	{
		// Taken and cleared before calling, so a load failure and a later close can't both put it
		// back.
		var abandoned = _abandoned;
		if (abandoned is null)
		{
			return false;
		}
		_abandoned = null;
		abandoned();
		return true;
	}

	/// <summary>Sign-out takes every window down with it, unsaved work included, so this keeps what the person wrote: back in the
	/// Outbox when it came from there, as a draft otherwise when it has unsaved changes. Called once, after the confirmation is out
	/// of the way, on the window still showing.</summary>
	public async Task SaveForShutdownAsync()
	{
		try
		{
			// What went back to the Outbox isn't also kept as a draft.
			var keepAsDraft = !GiveBack();
			if (keepAsDraft)
			{
				keepAsDraft = await _vm.HasUnsavedChangesAsync();
			}
			if (keepAsDraft)
			{
				await _vm.SaveDraftLocallyAsync();
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// The best that can be done at sign-out time, and logged if it doesn't work.
			Log.Error("Couldn't keep a draft at sign-out", ex);
		}
		// Set even when saving failed, so sign-out is never blocked by this window.
		_mayClose = true;
	}

	protected override void OnClosed(EventArgs e)
	{
		_vm.Closed();
		base.OnClosed(e);
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// A window that never loaded (the Outbox one that failed to open, say) has nothing in it to lose: it goes back to the Outbox.
		if (!_mayClose && !_loaded && GiveBack())
		{
			_mayClose = true;
		}

		if (!_mayClose)
		{
			e.Cancel = true;
			// The question is async and can't hold the event, so this close is refused and
			// AskAndCloseAsync closes again if the answer allows it.
			Tasks.LogFaults(ConfirmCloseAsync(), "Closing the compose window failed");
			return;
		}
		// Only size and maximized state are kept; the position is placed over the main window each
		// time.
		_settings.Save(SettingKeys.ComposeWindow, Services.Placement.Capture(this) with { Left = null, Top = null });
		base.OnClosing(e);
	}

	/// <summary>Asks before closing, then gives the autosave back if the window is still here when the question is done.</summary>
	private async Task ConfirmCloseAsync()
	{
		// Paused so no draft is written while the answer is still pending.
		_vm.PauseAutosave();
		try
		{
			await AskAndCloseAsync();
		}
		finally
		{
			// The window's still here, so the message still needs autosaving.
			if (!_mayClose)
			{
				_vm.ResumeAutosave();
			}
		}
	}

	private async Task AskAndCloseAsync()
	{
		if (_vm.IsBusy)
		{
			return; // Closing mid-send would be confusing; the user can wait a second.
		}

		// A message this window opened from the Outbox that's still just what was queued goes back there rather than becoming a draft.
		bool dirty;
		try
		{
			dirty = await _vm.HasUnsavedChangesAsync();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Log.Error("Couldn't read the message being written", ex);
			if (MessageBox.Show(this, "Couldn't read the message (" + ex.Message + "). Close anyway and lose it?",
				"Close", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			{
				return;
			}
			// The person agreed to lose it, so it's treated as unchanged.
			dirty = false;
		}
		if (_abandoned is not null)
		{
			if (dirty)
			{
				var answer = MessageBox.Show(this,
					"Save your changes as a draft? If not, the message goes back to the Outbox as it was.",
					"Close", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
				// && binds tighter than ||: stay on Cancel, or on Yes when the save failed; No
				// goes on to return it to the Outbox.
				if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && !await _vm.SaveDraftAsync())
				{
					return;
				}
			}
			// On No, or when nothing changed, the message goes back to the Outbox as it was
			// queued.
			GiveBack();
		}
		else if (dirty)
		{
			var answer = MessageBox.Show(this, "Save this message as a draft?", "Close",
				MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
			if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && !await _vm.SaveDraftAsync())
			{
				return;
			}
		}
		_mayClose = true;
		// This may still be running inside the closing event, where closing again isn't allowed, so the close is handed to the
		// dispatcher to do on its own.
		Dispatcher.BeginInvoke(new Action(Close));
	}
}
