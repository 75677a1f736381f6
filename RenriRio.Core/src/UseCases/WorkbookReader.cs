using System.Text;

namespace RenriRio.Core.UseCases;

/// <summary>Text helpers for values read from workbooks.</summary>
public static class WorkbookReader
{
    private static readonly Dictionary<char, string> Letters = new()
    {
        ['ء'] = "'", ['آ'] = "a", ['أ'] = "a", ['ؤ'] = "u'", ['إ'] = "i", ['ئ'] = "i'", ['ا'] = "a", ['ب'] = "b", ['ة'] = "a", ['ت'] = "t",
        ['ث'] = "th", ['ج'] = "j", ['ح'] = "h", ['خ'] = "kh", ['د'] = "d", ['ذ'] = "dh", ['ر'] = "r", ['ز'] = "z", ['س'] = "s", ['ش'] = "sh",
        ['ص'] = "s", ['ض'] = "d", ['ط'] = "t", ['ظ'] = "z", ['ع'] = "'", ['غ'] = "gh", ['ف'] = "f", ['ق'] = "q", ['ك'] = "k", ['ل'] = "l",
        ['م'] = "m", ['ن'] = "n", ['ه'] = "h", ['و'] = "w", ['ى'] = "a", ['ي'] = "y", ['ـ'] = "", ['،'] = ",", ['؛'] = ";", ['؟'] = "?",
    };

    /// <summary>
    /// Writes Arabic text in Roman (Latin) letters, letter by letter, with Arabic-Indic digits as
    /// Western digits and short-vowel marks dropped; other characters are kept.
    /// </summary>
    public static string ArabicToRoman(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (Letters.TryGetValue(character, out var roman)) builder.Append(roman);
            else if (character is >= '٠' and <= '٩') builder.Append((char)('0' + (character - '٠')));
            else if (character is >= '۰' and <= '۹') builder.Append((char)('0' + (character - '۰')));
            else if (character is >= '\u064B' and <= '\u0652') continue;
            else builder.Append(character);
        }
        return builder.ToString();
    }
}
