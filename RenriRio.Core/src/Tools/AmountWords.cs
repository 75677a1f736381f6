/*
 * Spells whole numbers, decimals and money amounts as English or Arabic words. Integer splits a
 * number into three-digit groups and names each with Chunk plus a scale word. Number adds the
 * fraction digits one at a time. Currency rounds to the currency's precision, splits the amount
 * into major and minor parts, and passes each to CountMoney, which picks the unit form from the
 * last two digits. All three public methods reject magnitudes above 999,999,999,999,999 and put
 * the sign word in front only once.
 */
namespace RenriRio.Core.Tools;

public static class AmountWords
{
    /// <summary>
    /// English words for 0–19, indexed by value; Chunk and the fraction digits in Number read from
    /// it.
    /// </summary>
    private static readonly string[] Small = ["zero","one","two","three","four","five","six","seven","eight","nine","ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen"];
    /// <summary>
    /// Indexed by tens digit; slots 0 and 1 stay empty because values below 20 come from Small.
    /// </summary>
    private static readonly string[] Tens = ["","", "twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety"];
    /// <summary>
    /// Arabic counterpart of Small, indexed the same way.
    /// </summary>
    private static readonly string[] ArSmall = ["صفر","واحد","اثنان","ثلاثة","أربعة","خمسة","ستة","سبعة","ثمانية","تسعة","عشرة","أحد عشر","اثنا عشر","ثلاثة عشر","أربعة عشر","خمسة عشر","ستة عشر","سبعة عشر","ثمانية عشر","تسعة عشر"];
    private static readonly string[] ArTens = ["","","عشرون","ثلاثون","أربعون","خمسون","ستون","سبعون","ثمانون","تسعون"];
    /// <summary>
    /// Indexed by hundreds digit; slot 0 is empty because Chunk reads this table only when n is 100
    /// or more.
    /// </summary>
    private static readonly string[] Hundreds = ["","مائة","مائتان","ثلاثمائة","أربعمائة","خمسمائة","ستمائة","سبعمائة","ثمانمائة","تسعمائة"];
    /// <summary>
    /// One and Many are the English singular and plural. Arabic, Dual, Plural and Accusative are
    /// the forms CountMoney uses for counts of 1, 2, 3–10 and 11–99. Feminine switches to feminine
    /// number words.
    /// </summary>
    private sealed record MoneyUnit(string One, string Many, string Arabic, string Dual, string Plural, string Accusative, bool Feminine = false);
    private static readonly MoneyUnit Cent = new("cent","cents","سنت","سنتان","سنتات","سنتًا");
    private static readonly MoneyUnit Fils = new("fils","fils","فلس","فلسان","فلوس","فلسًا");
    /// <summary>
    /// The Arabic form depends on r, the last two digits: 105 gives pre for 100 and r = 5 with the
    /// Plural form, while 111 gives r = 11 with Accusative.
    /// </summary>
    private static string CountMoney(long n, MoneyUnit unit, bool ar)
    {
        if (!ar) return $"{Integer(n, false)} {(n == 1 ? unit.One : unit.Many)}";
        if (n == 0) return $"صفر {unit.Arabic}";
        int r = (int)(n % 100);
        // pre stays empty below 100 or when r is 0, since those cases are spelled whole.
        string pre = n >= 100 && r > 0 ? Integer(n - r, true) + " و" : "";
        switch (r)
        {
            case 1:
                return pre + unit.Arabic + (unit.Feminine ? " واحدة" : " واحد");
            case 2:
                return pre + unit.Dual;
            case 0:
                string whole = Integer(n, true);
                // A number text ending in the dual suffix, such as the word for 200, loses its
                // last character before the unit word.
                if (whole.EndsWith("ان", StringComparison.Ordinal)) whole = whole[..^1];
                return whole + " " + unit.Arabic;
            default:
                string s = Chunk(r, true);
                // Feminine units rebuild s from feminine word forms in the same way as Chunk: 3–19
                // directly, round tens alone, otherwise units then tens.
                if (unit.Feminine) { var f = new[] { "صفر", "واحدة", "اثنتان", "ثلاث", "أربع", "خمس", "ست", "سبع", "ثمان", "تسع", "عشر", "إحدى عشرة", "اثنتا عشرة", "ثلاث عشرة", "أربع عشرة", "خمس عشرة", "ست عشرة", "سبع عشرة", "ثماني عشرة", "تسع عشرة" }; s = r < 20 ? f[r] : r % 10 == 0 ? ArTens[r / 10] : f[r % 10] + " و" + ArTens[r / 10]; }
                return pre + s + " " + (r <= 10 ? unit.Plural : unit.Accusative);
        }
    }
    /// <summary>
    /// Spells 0–999 recursively: small tables below 20, tens with units below 100 (English
    /// hyphenates, Arabic puts units first), otherwise a hundreds word plus the rest, so 342
    /// becomes three hundred and forty-two.
    /// </summary>
    private static string Chunk(int n, bool ar) => n < 20 ? (ar ? ArSmall[n] : Small[n]) : n < 100 ? (ar ? (n % 10 == 0 ? ArTens[n / 10] : $"{ArSmall[n % 10]} و{ArTens[n / 10]}") : $"{Tens[n / 10]}{(n % 10 == 0 ? "" : "-" + Small[n % 10])}") : (ar ? Hundreds[n / 100] : Small[n / 100] + " hundred") + (n % 100 == 0 ? "" : (ar ? " و" : " and ") + Chunk(n % 100, ar));
    public static string Integer(long number, bool arabic)
    {
        // Negating long.MinValue overflows, so checked makes it throw instead of recursing on a
        // negative value.
        if (number < 0) return (arabic ? "سالب " : "minus ") + Integer(checked(-number), arabic);
        // The limit keeps the group index within the five scale words, up to trillions.
        if (number > 999_999_999_999_999) throw new ArgumentOutOfRangeException(nameof(number));
        if (number == 0) return arabic ? ArSmall[0] : Small[0];
        var en = new[] { "", "thousand", "million", "billion", "trillion" };
        var ar = new[] { "", "ألف", "مليون", "مليار", "تريليون" };
        var ar2 = new[] { "", "ألفان", "مليونان", "ملياران", "تريليونان" };
        var ar310 = new[] { "", "آلاف", "ملايين", "مليارات", "تريليونات" };
        var parts = new List<string>();
        int unit = 0;
        // Takes three-digit groups from the least significant end, and unit indexes the scale
        // words. For 2,005,000 in English, group 0 is skipped, 5 gives five thousand, and 2 gives
        // two million, so the text reads two million five thousand.
        while (number > 0)
        {
            int chunk = (int)(number % 1000);
            if (chunk > 0)
            {
                string piece;
                // In Arabic, higher groups of 1 or 2 use the bare singular or dual scale word,
                // 3–10 the plural scale word, and any other count the singular.
                if (unit == 0) piece = Chunk(chunk, arabic);
                else if (!arabic) piece = $"{Chunk(chunk, false)} {en[unit]}";
                else piece = chunk switch
                {
                    1 => ar[unit],
                    2 => ar2[unit],
                    _ => $"{Chunk(chunk, true)} {(chunk >= 3 && chunk <= 10 ? ar310[unit] : ar[unit])}",
                };
                parts.Insert(0, piece);
            }
            number /= 1000; unit++;
        }
        return string.Join(arabic ? " و" : " ", parts);
    }
    public static string Number(decimal amount, bool arabic)
    {
        if (Math.Abs(amount) > 999_999_999_999_999m) throw new ArgumentOutOfRangeException(nameof(amount));
        // The invariant format drops trailing zeros, so split has a second element only when there
        // is a nonzero fraction.
        var split = Math.Abs(amount).ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture).Split('.');
        string text = Integer((long)Math.Abs(amount), arabic);
        // 12.05 gives twelve point zero five.
        if (split.Length > 1) text += (arabic ? " فاصلة " : " point ") + string.Join(" ", split[1].Select(c => arabic ? ArSmall[c - '0'] : Small[c - '0']));
        return (amount < 0 ? (arabic ? "سالب " : "minus ") : "") + text;
    }
    public static string Currency(decimal amount, string code, int minorDigits, bool arabic)
    {
        if (minorDigits is < 0 or > 4) throw new ArgumentException("Unknown currency precision.");
        // Rounding happens before the range check and the split, so 12.345 at two digits becomes
        // 12.35, which gives major 12 and minor 35.
        amount = decimal.Round(amount, minorDigits, MidpointRounding.AwayFromZero);
        if (Math.Abs(amount) > 999_999_999_999_999m) throw new ArgumentOutOfRangeException(nameof(amount));
        long major = (long)Math.Abs(amount); int minorFactor = (int)Math.Pow(10, minorDigits);
        long minor = (long)((Math.Abs(amount) - major) * minorFactor);
        // JPY has no minor unit, and unknown codes use the code itself for every form.
        var (unit, smallUnit) = code switch
        {
            "EGP" => (new MoneyUnit("Egyptian pound","Egyptian pounds","جنيه مصري","جنيهان مصريان","جنيهات مصرية","جنيهًا مصريًا"), new MoneyUnit("piastre","piastres","قرش","قرشان","قروش","قرشًا")),
            "USD" => (new MoneyUnit("US dollar","US dollars","دولار أمريكي","دولاران أمريكيان","دولارات أمريكية","دولارًا أمريكيًا"), Cent),
            "EUR" => (new MoneyUnit("euro","euros","يورو","يوروان","يوروهات","يورو"), Cent),
            "GBP" => (new MoneyUnit("pound sterling","pounds sterling","جنيه إسترليني","جنيهان إسترلينيان","جنيهات إسترلينية","جنيهًا إسترلينيًا"), new MoneyUnit("penny","pence","بنس","بنسان","بنسات","بنسًا")),
            "SAR" => (new MoneyUnit("Saudi riyal","Saudi riyals","ريال سعودي","ريالان سعوديان","ريالات سعودية","ريالًا سعوديًا"), new MoneyUnit("halala","halalas","هللة","هللتان","هللات","هللة", true)),
            "AED" => (new MoneyUnit("UAE dirham","UAE dirhams","درهم إماراتي","درهمان إماراتيان","دراهم إماراتية","درهمًا إماراتيًا"), Fils),
            "KWD" => (new MoneyUnit("Kuwaiti dinar","Kuwaiti dinars","دينار كويتي","ديناران كويتيان","دنانير كويتية","دينارًا كويتيًا"), Fils),
            "BHD" => (new MoneyUnit("Bahraini dinar","Bahraini dinars","دينار بحريني","ديناران بحرينيان","دنانير بحرينية","دينارًا بحرينيًا"), Fils),
            "OMR" => (new MoneyUnit("Omani rial","Omani rials","ريال عماني","ريالان عمانيان","ريالات عمانية","ريالًا عمانيًا"), new MoneyUnit("baisa","baisa","بيسة","بيستان","بيسات","بيسة", true)),
            "JPY" => (new MoneyUnit("Japanese yen","Japanese yen","ين ياباني","ينان يابانيان","ينات يابانية","ينًا يابانيًا"), null),
            _ => (new MoneyUnit(code, code, code, code, code, code), null)
        };
        string text = unit.One == code ? $"{Integer(major, arabic)} {code}" : CountMoney(major, unit, arabic);
        // Without a minor unit, the remainder is written as a fraction, such as 35/100 followed by
        // the code.
        if (minor > 0) text += (arabic ? " و" : " and ") + (smallUnit == null ? $"{minor}/{minorFactor} {code}" : CountMoney(minor, smallUnit, arabic));
        return (amount < 0 ? (arabic ? "سالب " : "minus ") : "") + text;
    }
}
