/*
 * Checks that HotkeyParser.TryParse turns text like "Ctrl+Shift+D" into a modifier mask and a key
 * code, and that the default hotkeys in AppSettings parse.
 */
using DevDock.Core.Models;
using DevDock.Core.Services;

namespace DevDock.Core.Tests;

public class HotkeyParserTests
{
    /// <summary>
    /// Spaces and case are ignored, a repeated modifier sets its flag once, and PrintScreen and F24
    /// parse with no modifier.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+D", HotkeyParser.ModControl | HotkeyParser.ModShift, 0x44u)]
    [InlineData(" win + alt + f12 ", HotkeyParser.ModWin | HotkeyParser.ModAlt, 0x7Bu)]
    [InlineData("PrintScreen", 0u, 0x2Cu)]
    [InlineData("F24", 0u, 0x87u)]
    [InlineData("Control+Ctrl+PageUp", HotkeyParser.ModControl, 0x21u)]
    public void Accepts(string text, uint modifiers, uint key)
    {
        Assert.True(HotkeyParser.TryParse(text, out var m, out var k));
        Assert.Equal((modifiers, key), (m, k));
    }

    /// <summary>
    /// Refused inputs: empty text, a plain letter alone, modifiers with no key, two keys, a key
    /// past F24, and Tab even with a modifier.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("D")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+F25")]
    [InlineData("Ctrl+Tab")]
    public void Refuses(string text)
    {
        Assert.False(HotkeyParser.TryParse(text, out _, out _));
    }

    [Fact]
    public void The_default_hotkeys_parse()
    {
        var settings = new AppSettings();
        Assert.All([settings.HotkeyRegion, settings.HotkeyScreen, settings.HotkeyWindow],
            h => Assert.True(HotkeyParser.TryParse(h, out _, out _)));
    }
}
