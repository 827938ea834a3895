namespace BrivoTor.Mail.Core.Settings;


/// <summary>
/// Expands a <see cref="CustomLook"/>'s background, text and highlight colours into every theme and
/// accent resource the UI references, keyed by resource name.
/// </summary>
public static class LookPalette
{
	/// <summary>WCAG AA minimum contrast for text.</summary>
	public const double ReadableContrast = 4.5;

	/// <summary>True for a background too dark to read dark text on.</summary>
	public static bool IsDark(uint rgb) => Brightness(rgb) < 0.5;

	/// <summary>
	/// Contrast ratio between two colours, 1 (identical) to 21 (black on white).
	/// <para>Compares <i>relative luminance</i>, not the <see cref="Brightness"/> used for the dark/light decision.</para></summary>
	public static double Contrast(uint a, uint b)
	{
		var x = RelativeLuminance(a);
		var y = RelativeLuminance(b);
		(var light, var dark) = x > y ? (x, y) : (y, x);
		// Black against white is (1 + .05) / (0 + .05) = 21; a colour against itself is 1.
		return (light + .05) / (dark + .05);
	}

	/// <summary>
	/// Every palette resource, for a given <see cref="CustomLook"/>, keyed by resource name.
	/// </summary>
	public static IReadOnlyDictionary<string, uint> Build(CustomLook look)
	{
		// Alpha bits are dropped here; Set adds full opacity back.
		var background = look.Background & 0xFF_FFFF;
		var text = look.Text & 0xFF_FFFF;
		var highlight = look.Highlight & 0xFF_FFFF;
		// Uses Brightness, not luminance. Mid grey 0x808080 scores 0.502 and so counts as light.
		var dark = IsDark(background);

		// Surfaces one rung toward whichever end the page is not.
		var sunken = Step(background, dark ? 9 : -11);
		// Raised surfaces step up on both kinds of page. On a white page +21 clamps, so they stay
		// white.
		var raised = Step(background, dark ? 18 : 21);
		// The panel is 20% of the way from page to text.
		var panel = Mix(background, text, 0.2);
		// Hover keeps 90% of the accent and pressed keeps 80%, pulled toward the page.
		var hover = Mix(highlight, background, 0.1);
		var pressed = Mix(highlight, background, 0.2);

		// What sits ON the accent: white on a dark accent, black on a light one.
		var onAccent = IsDark(highlight) ? 0xFF_FFFFu : 0u;

		// The accent as text is brought to 3:1 on the page, not to ReadableContrast.
		var readable = Readable(highlight, background, text);

		var keys = new Dictionary<string, uint>();
		// Set always writes an opaque colour.
		void Set(uint rgb, params string[] names) { foreach (var n in names) keys[n] = 0xFF00_0000 | rgb; }
		// SetColor uses the given alpha; 0x66 is 102 of 255, the 40% wash.
		void SetColor(uint rgb, byte alpha, params string[] names) { foreach (var n in names) keys[n] = (uint)alpha << 24 | rgb; }

		Set(background,
			"WindowBackground", "ApplicationBackgroundBrush", "NavigationWindowBackground",
			"SolidBackgroundFillColorBaseBrush", "ContentDialogBackground", "MessageBoxBackground");
		Set(Step(background, -6), "SolidBackgroundFillColorSecondaryBrush");
		Set(Step(background, dark ? +7 : +6), "SolidBackgroundFillColorTertiaryBrush");
		Set(Step(background, dark ? +12 : +14), "SolidBackgroundFillColorQuarternaryBrush");
		Set(Step(background, dark ? -16 : -20), "SolidBackgroundFillColorBaseAltBrush");

		Set(sunken,
			"LayerFillColorDefaultBrush",      // sidebars, the preview panel
			"GridViewColumnHeaderBackground");
		Set(Mix(sunken, text, 0.06), "GridViewColumnHeaderBackgroundPointerOver");
		Set(Mix(sunken, text, 0.12), "GridViewColumnHeaderBackgroundPressed");
		Set(raised,
			"ContextMenuBackground", "FlyoutBackground", "ComboBoxDropDownBackground",
			"DatePickerPopupBackground", "ToolTipBackground", "ToolTipBackgroundBrush");
		// Only dark pages get this key; on light pages it is not set here.
		if (dark) Set(Step(background, -11), "TextControlBackgroundFocused");

		// Cards rise slightly off the page on dark themes.
		Set(dark ? Step(background, 5) : background, "CardBackgroundFillColorDefaultBrush");
		Set(panel,
			"CardStrokeColorDefaultBrush", "DividerStrokeColorDefaultBrush",
			"GridViewColumnHeaderBorderBrush");

		Set(text, "TextFillColorPrimaryBrush");
		Set(Mix(text, background, 0.35), "TextFillColorSecondaryBrush");
		Set(Mix(text, background, 0.50), "TextFillColorTertiaryBrush");

		// Accent fills with their hover and pressed shades.
		Set(highlight, "AccentFillColorDefaultBrush", "AccentButtonBackground",
			"CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundStrokeChecked");
		Set(hover, "AccentFillColorSecondaryBrush", "AccentButtonBackgroundPointerOver",
			"CheckBoxCheckBackgroundFillCheckedPointerOver", "CheckBoxCheckBackgroundStrokeCheckedPointerOver");
		Set(pressed, "AccentFillColorTertiaryBrush", "AccentButtonBackgroundPressed",
			"CheckBoxCheckBackgroundFillCheckedPressed", "CheckBoxCheckBackgroundStrokeCheckedPressed");
		// The accent button's label sits on the accent FILL, so it follows the fill, not the page text.
		Set(onAccent, "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
			"TextOnAccentFillColorPrimaryBrush");
		// The secondary label is the on-accent colour moved 20% toward the accent.
		Set(Mix(onAccent, highlight, 0.20), "TextOnAccentFillColorSecondaryBrush");

		// ACCENT AS TEXT: links and focus rings sit on the page, so they use the accent made readable against it.
		Set(readable,
			"AccentTextFillColorPrimaryBrush", "AccentTextFillColorSecondaryBrush", "AccentTextFillColorTertiaryBrush",
			"HyperlinkForeground", "TextControlFocusedBorderBrush", "ComboBoxBorderBrushFocused",
			"TreeViewItemSelectionIndicatorForeground");
		// Hover moves the readable accent 25% toward the page text.
		Set(Mix(readable, text, 0.25), "HyperlinkForegroundPointerOver");

		// The text selection wash: the accent at 40% alpha.
		SetColor(highlight, 0x66, "TextControlSelectionHighlightColor");
		// The row tints are written last, at strength 1.
		foreach (var (key, value) in Tints(highlight))
			keys[key] = value;
		return keys;
	}

	/// <summary>Translucent ROW tints over the list, layered above any pattern rather than replacing it.</summary>
	public static IReadOnlyDictionary<string, uint> Tints(uint highlight, int strength = 1)
	{
		var h = highlight & 0xFF_FFFF;
		var keys = new Dictionary<string, uint>();
		// Alpha is scaled by strength and capped at 255. 0x4D at strength 3 is 231; at 4 it caps
		// at 255. Strength 0 makes every tint transparent.
		void Set(byte alpha, params string[] names) { foreach (var n in names) keys[n] = ((uint)Math.Min(255, alpha * strength) << 24) | h; }
		Set(0x1A, "Row.Hover");
		Set(0x33, "Row.Selected", "FolderTree.DropTarget");
		Set(0x40, "Row.SelectedHover");
		Set(0x4D, "Row.Checked");
		// Sidebar rows; `strength` scales the whole alpha ladder.
		Set(0x0F, "TreeViewItemBackgroundPointerOver");
		Set(0x1F, "TreeViewItemBackgroundSelected");
		return keys;
	}

	/// <summary>
	/// The ACCENT usable as TEXT: the accent itself, else blended toward the page's text until the result reaches
	/// a 3:1 contrast on the page; failing that, the text colour itself.
	/// </summary>
	public static uint Readable(uint highlight, uint background, uint text)
	{
		var colour = highlight;
		// Each step closes 15% of the remaining gap to the text colour. After 20 steps about 4% of
		// the original gap remains, so the loop is bounded.
		for (var i = 0; i < 20 && Contrast(colour, background) < 3; i++)
			colour = Mix(colour, text, .15);
		// If even that misses 3:1, the body text colour is used.
		return Contrast(colour, background) < 3 ? text : colour;  // nothing readable in between → body text always reads
	}

	// ── little colour helpers ────────────────────────────────────────────────

	/// <summary>Shifts every channel by <paramref name="by"/>, clamped to <c>0…255</c>.</summary>
	public static uint Step(uint rgb, int by) => Pack(
		Clamp(R(rgb) + by), Clamp(G(rgb) + by), Clamp(B(rgb) + by));

	public static uint Mix(uint from, uint to, double amount) => Pack(
		Lerp(R(from), R(to), amount), Lerp(G(from), G(to), amount), Lerp(B(from), B(to), amount));

	/// <summary>
	/// Channels are not masked here; callers pass values already in 0…255.
	/// </summary>
	public static uint Pack(int r, int g, int b) => (uint)(r << 16 | g << 8 | b);
	public static int R(uint rgb) => (int)(rgb >> 16 & 0xFF);
	public static int G(uint rgb) => (int)(rgb >> 8 & 0xFF);
	public static int B(uint rgb) => (int)(rgb & 0xFF);

	/// <summary>
	/// Math.Round rounds halves to even. Halfway between 0 and 255 is 127.5, which gives 128.
	/// </summary>
	static int Lerp(int from, int to, double amount) => Clamp((int)Math.Round(from + (to - from) * amount));
	static int Clamp(int v) => Math.Clamp(v, 0, 255);

	/// <summary>
	/// The luminance weights are applied to gamma-encoded channels here, which makes this cheaper
	/// than RelativeLuminance and different from it.
	/// </summary>
	static double Brightness(uint rgb) => (.2126 * R(rgb) + .7152 * G(rgb) + .0722 * B(rgb)) / 255;

	/// <summary>WCAG 2.x relative luminance of an sRGB colour (alpha ignored).</summary>
	static double RelativeLuminance(uint rgb)
		=> .2126 * Linear(R(rgb)) + .7152 * Linear(G(rgb)) + .0722 * Linear(B(rgb));

	static double Linear(int channel)
	{
		var c = channel / 255.0;
		// This is the sRGB curve: linear below the .03928 knee, a 2.4 power above it.
		return c <= .03928 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
	}
}
