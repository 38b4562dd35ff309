/*
 * Turns text such as "Ctrl+Shift+D" into a modifier bit mask and one virtual-key code, and rejects
 * strings with no key, more than one key or an unknown token.
 */
namespace DevDock.Core.Services;

/// <summary>Parses hotkey strings like "Win+Shift+D" into Win32 modifier/virtual-key values.</summary>
public static class HotkeyParser
{
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;

    /// <summary>
    /// Tokens are split on '+', trimmed and matched case-insensitively, and modifiers may repeat in
    /// any order. For "Ctrl+Shift+D", modifiers = 0x0002 | 0x0004 = 0x0006 and virtualKey = 0x44,
    /// the code of 'D'. A bare key is accepted only if it lies in the F1–F24 range or is 0x2C, so
    /// "F5" passes and "D" fails.
    /// </summary>
    public static bool TryParse(string text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.ToUpperInvariant())
            {
                case "CTRL" or "CONTROL": modifiers |= ModControl; continue;
                case "ALT": modifiers |= ModAlt; continue;
                case "SHIFT": modifiers |= ModShift; continue;
                case "WIN" or "WINDOWS": modifiers |= ModWin; continue;
            }
            // A second non-modifier token fails here because virtualKey is already set, as in
            // "Ctrl+A+B".
            if (virtualKey != 0 || !TryParseKey(raw.ToUpperInvariant(), out virtualKey))
            {
                return false;
            }
        }
        // Function keys and Print Screen may go without a modifier; everything else needs one.
        return virtualKey != 0 && (modifiers != 0 || virtualKey is >= 0x70 and <= 0x87 or 0x2C);
    }

    private static bool TryParseKey(string key, out uint vk)
    {
        vk = 0;
        if (key.Length == 1 && (char.IsAsciiLetterUpper(key[0]) || char.IsAsciiDigit(key[0])))
        {
            vk = key[0]; // VK codes for A-Z and 0-9 equal their ASCII values.
            return true;
        }
        if (key.Length is >= 2 and <= 3 && key[0] == 'F' &&
            int.TryParse(key[1..], out var f) && f is >= 1 and <= 24)
        {
            // F1 maps to 0x70 and F24 to 0x87, the range that TryParse lets through without a
            // modifier. "F0" or "F25" falls through to the named-key table and fails there.
            vk = (uint)(0x6F + f); // VK_F1..VK_F24
            return true;
        }
        vk = key switch
        {
            "PRINTSCREEN" or "PRTSC" or "PRINT" => 0x2C,
            "INSERT" or "INS" => 0x2D,
            "HOME" => 0x24,
            "END" => 0x23,
            "PAGEUP" => 0x21,
            "PAGEDOWN" => 0x22,
            _ => 0u
        };
        return vk != 0;
    }
}
