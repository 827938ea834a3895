/*
 * Checks contrast ratios in the WCAG sense and how LookPalette derives readable colours. Readable
 * keeps an accent with enough contrast, blends a weak one toward the text colour, and otherwise
 * replaces it with the text colour.
 */
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Tests;

public class LookPaletteTests
{
    [Fact]
    public void The_accent_as_text_is_kept_blended_toward_the_text_or_replaced_by_it_until_it_reads()
    {
        Assert.Equal(21, LookPalette.Contrast(0xFFFFFF, 0x000000), 3);
        Assert.Equal(0x0000CCu, LookPalette.Readable(0x0000CC, 0xFFFFFF, 0x000000));

        var blended = LookPalette.Readable(0xFFFF66, 0xFFFFFF, 0x000000);
        Assert.NotEqual(0xFFFF66u, blended);
        Assert.True(LookPalette.Contrast(blended, 0xFFFFFF) >= 3);

        // A white accent on white is replaced by the text colour itself.
        Assert.Equal(0xEEEEEEu, LookPalette.Readable(0xFFFFFF, 0xFFFFFF, 0xEEEEEE));
    }

    [Theory]
    [InlineData(0xFFFFFFu, 0x111111u, 0x1A237Eu)]
    [InlineData(0x1E1E1Eu, 0xF0F0F0u, 0xFFEE00u)]
    public void A_custom_look_fills_every_resource_opaque_with_readable_links_and_labels_on_the_accent(uint background, uint text, uint highlight)
    {
        // The background is passed with a partial alpha byte, and the palette is expected to make
        // it fully opaque.
        var palette = LookPalette.Build(new CustomLook("id", "Mine", 0xAB000000 | background, text, highlight));

        Assert.Equal(0xFF000000 | background, palette["WindowBackground"]);
        Assert.True(LookPalette.Contrast(palette["HyperlinkForeground"] & 0xFFFFFF, background) >= 3);
        Assert.True(LookPalette.Contrast(palette["AccentButtonForeground"] & 0xFFFFFF, highlight) >= LookPalette.ReadableContrast);
        // The selection highlight is the accent at alpha 0x66.
        Assert.Equal(0x66000000 | highlight, palette["TextControlSelectionHighlightColor"]);
    }
}
