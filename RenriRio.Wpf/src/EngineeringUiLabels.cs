/*
 * Translates fixed English engineering labels, status names and notes into Arabic for a WPF
 * interface, and falls back to the English text whenever Arabic is off or no translation exists.
 * One ordinal-keyed lookup table is built on first use from a literal list plus entries generated
 * per communications or backbone system. Text matches a whole string, Formula replaces every known
 * phrase inside a longer string, and Template wraps Text in a data template through a converter so
 * bound cells show translated labels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenriRio.Wpf;

internal static class EngineeringUiLabels
{
    /// <summary>
    /// Filled once when the class is first used and never changed after Build returns, so every
    /// call reads the same table.
    /// </summary>
    private static readonly Dictionary<string, string> Arabic = Build();

    private static Dictionary<string, string> Build()
    {
        // ToDictionary with StringComparer.Ordinal makes lookups exact and case-sensitive. A
        // duplicate English key in this list would make ToDictionary throw, which fails the static
        // initializer and with it every use of the class.
        var values = new (string English, string Arabic)[]
        {
            ("Measured lighting circuit routes", "المسارات المقاسة لدوائر الإنارة"),
            ("Lighting points and project route average", "نقاط الإنارة ومتوسط مسار المشروع"),
            ("Measured socket circuit routes", "المسارات المقاسة لدوائر المخارج"),
            ("Socket points and project route average", "نقاط المخارج ومتوسط مسار المشروع"),
            ("Panel-to-load feeder route", "مسار المغذي من اللوحة إلى الحمل"),
            ("Dedicated equipment and project feeder average", "المعدات المخصصة ومتوسط مسار المغذي بالمشروع"),
            ("Independent conduit route", "مسار مستقل للمواسير الكهربائية"),
            ("Shared tray or trunking network", "شبكة مشتركة لحوامل أو مجاري الكابلات"),
            ("Fire alarm loop topology", "تكوين حلقة إنذار الحريق"),
            ("Earth ring, bonding and risers", "حلقة التأريض والربط والصواعد"),
            ("Confirmed earth electrodes", "أقطاب التأريض المؤكدة"),
            ("Split AC indoor-to-outdoor pipe runs", "مسارات مواسير التكييف المنفصل بين الوحدات"),
            ("Split AC project indoor-to-outdoor average", "متوسط مسار المشروع بين وحدات التكييف المنفصل"),
            ("VRF branch and header pipe network", "شبكة مواسير وفروع ومجمعات VRF"),
            ("Equipment-to-drain practical routes", "مسارات الصرف العملية من المعدات"),
            ("Condensate equipment and project drain routes", "معدات التكثيف ومسارات الصرف بالمشروع"),
            ("CHW supply and return network", "شبكة تغذية وراجع المياه المثلجة"),
            ("Rectangular duct developed surface", "المساحة المفرودة لمجرى الهواء المستطيل"),
            ("Circular duct developed surface", "المساحة المفرودة لمجرى الهواء الدائري"),
            ("Domestic water backbone, branches and risers", "خطوط المياه الرئيسية والفروع والصواعد"),
            ("Gravity branches and vertical stacks", "فروع الصرف بالجاذبية والأعمدة الرأسية"),
            ("Fire protection shared mains, branches, drops and risers", "خطوط مكافحة الحريق الرئيسية والفروع والنزلات والصواعد"),
            ("Equipment installation labour", "عمالة تركيب المعدات"),
            ("Confirmed physical equipment count", "العدد الفعلي المؤكد للمعدات"),
            ("Lighting practical route", "مسار الإنارة العملي"),
            ("Lighting points", "نقاط الإنارة"),
            ("Average lighting practical route", "متوسط مسار الإنارة العملي"),
            ("Socket practical route", "مسار المخارج العملي"),
            ("Socket points", "نقاط المخارج"),
            ("Average socket practical route", "متوسط مسار المخارج العملي"),
            ("Feeder horizontal", "الجزء الأفقي للمغذي"),
            ("Feeder vertical", "الجزء الرأسي للمغذي"),
            ("Feeder terminations", "أطوال نهايات المغذي"),
            ("Parallel runs", "عدد المسارات المتوازية"),
            ("Dedicated equipment", "المعدات المخصصة"),
            ("Average dedicated feeder route", "متوسط مسار المغذي المخصص"),
            ("Conduit route", "مسار المواسير الكهربائية"),
            ("Unique containment route", "مسار الحوامل دون تكرار"),
            ("Loop backbone", "المسار الرئيسي للحلقة"),
            ("Loop spurs", "تفريعات الحلقة"),
            ("Loop risers", "صواعد الحلقة"),
            ("Loop return", "راجع الحلقة"),
            ("Earth ring", "حلقة التأريض"),
            ("Equipment bonding", "ربط تأريض المعدات"),
            ("Earth risers", "صواعد التأريض"),
            ("Earth electrodes", "أقطاب التأريض"),
            ("Indoor-outdoor practical route", "المسار العملي بين الوحدة الداخلية والخارجية"),
            ("Pipe legs", "عدد خطوط المواسير"),
            ("Indoor units", "الوحدات الداخلية"),
            ("Average indoor-outdoor route", "متوسط المسار بين الوحدة الداخلية والخارجية"),
            ("VRF main pipe", "مواسير VRF الرئيسية"),
            ("VRF branch pipe", "مواسير فروع VRF"),
            ("VRF riser pipe", "مواسير صواعد VRF"),
            ("Equipment-to-drain route", "المسار من المعدات إلى الصرف"),
            ("Drained equipment", "المعدات المتصلة بالصرف"),
            ("Average equipment-to-drain route", "متوسط المسار من المعدات إلى الصرف"),
            ("CHW main route", "مسار المياه المثلجة الرئيسي"),
            ("CHW branch route", "مسار فروع المياه المثلجة"),
            ("CHW riser route", "مسار صواعد المياه المثلجة"),
            ("Circuit pipe legs", "عدد خطوط مواسير الدائرة"),
            ("Duct width", "عرض مجرى الهواء"),
            ("Duct height", "ارتفاع مجرى الهواء"),
            ("Duct length", "طول مجرى الهواء"),
            ("Duct diameter", "قطر مجرى الهواء"),
            ("Water backbone pipe", "مواسير المياه الرئيسية"),
            ("Water terminal branches", "فروع المياه النهائية"),
            ("Water riser pipe", "مواسير صواعد المياه"),
            ("Horizontal drainage", "الصرف الأفقي"),
            ("Gradient", "نسبة الميل"),
            ("Drainage stacks", "أعمدة الصرف"),
            ("Vent pipe", "مواسير التهوية"),
            ("Fire mains", "خطوط الحريق الرئيسية"),
            ("Fire branches", "فروع الحريق"),
            ("Fire drops", "نزلات الحريق"),
            ("Fire risers", "صواعد الحريق"),
            ("Equipment count", "عدد المعدات"),
            ("Labour hours per equipment", "ساعات العمالة لكل معدة"),
            ("Material", "المواد"),
            ("Labour", "العمالة"),
            ("Plant", "المعدات والآلات"),
            ("Accessories", "الملحقات"),
            ("Fittings", "القطع الخاصة"),
            ("Supports", "الحوامل"),
            ("Insulation", "العزل"),
            ("Consumables", "المستهلكات"),
            ("Tools", "العدد"),
            ("Testing", "الاختبارات"),
            ("Commissioning", "التشغيل التجريبي"),
            ("Draft", "مسودة"),
            ("Additional", "إضافي"),
            ("IncludedInBoq", "مشمول بالمقايسة"),
            ("CoveredElsewhere", "مشمول ببند آخر"),
            ("Excluded", "مستبعد"),
            ("ByOthers", "بواسطة الغير"),
            ("The average route is project-specific and includes practical routing and level changes; waste is excluded.", "متوسط المسار خاص بالمشروع ويشمل المسارات العملية واختلاف المناسيب؛ ولا يشمل الهالك."),
            ("Network inputs represent non-overlapping physical segments; shared mains and branches must be counted once and diameter groups priced separately.", "مدخلات الشبكة تمثل أجزاء فعلية غير متداخلة؛ تُحسب الخطوط والفروع المشتركة مرة واحدة وتُسعر مجموعات الأقطار منفصلة."),
            ("Pipe legs must match the BOQ scope: gas/liquid or supply/return as applicable; do not multiply a quantity already expressed as physical pipe length.", "يجب أن يطابق عدد الخطوط نطاق المقايسة: غاز/سائل أو تغذية/راجع؛ لا تضاعف كمية تمثل بالفعل طول المواسير الفعلي."),
            ("Apply this geometry to one duct size group. Fittings, seams and procurement waste are separate.", "يُطبق هذا الحساب على مجموعة مقاس واحدة لمجرى الهواء. القطع الخاصة والوصلات وهالك التوريد منفصلة.")
        }.ToDictionary(pair => pair.English, pair => pair.Arabic, StringComparer.Ordinal);

        // Generated entries are assigned through the indexer rather than added, so a generated key
        // that equals an existing one overwrites it instead of throwing.
        foreach (var system in new (string English, string Arabic, string Endpoint, string ArabicEndpoint)[]
        {
            ("Data", "البيانات", "IDF", "موزع IDF"), ("CCTV", "المراقبة التلفزيونية", "rack", "الراك"),
            ("Telephone", "الهاتف", "telecom distributor", "موزع الاتصالات"),
            ("Access control", "التحكم في الدخول", "controller", "وحدة التحكم"),
            ("Intercom", "الاتصال الداخلي", "master station", "المحطة الرئيسية"),
            ("SMATV", "التلفزيون المركزي", "tap or multiswitch", "الموزع")
        })
        {
            // For the CCTV row this builds the key "CCTV terminal-to-rack routes". The Arabic
            // phrase is assembled from the same two row parts.
            values[system.English + " terminal-to-" + system.Endpoint + " routes"] = "مسارات نقاط " + system.Arabic + " إلى " + system.ArabicEndpoint;
            values[system.English + " project terminal routes"] = "مسارات نقاط " + system.Arabic + " بالمشروع";
            values[system.English + " terminal routes"] = "مسارات نقاط " + system.Arabic;
            values[system.English + " terminals"] = "نقاط " + system.Arabic;
            values["Average " + system.English + " terminal route"] = "متوسط مسار نقطة " + system.Arabic;
        }
        // These rows are unnamed tuples, so Item1 is the English system name and Item2 the Arabic
        // one.
        foreach (var system in new[] { ("Public address", "الإذاعة العامة"), ("BMS", "إدارة المبنى") })
        {
            values[system.Item1 + " backbone and branches"] = "المسار الرئيسي والفروع لنظام " + system.Item2;
            values[system.Item1 + " backbone"] = "المسار الرئيسي لنظام " + system.Item2;
            values[system.Item1 + " branches"] = "فروع نظام " + system.Item2;
            values[system.Item1 + " risers"] = "صواعد نظام " + system.Item2;
        }
        return values;
    }

    /// <summary>
    /// Whole-string lookup only. A label with extra text around a known phrase, or with different
    /// letter case, is returned unchanged, and so is every value when arabic is false.
    /// </summary>
    public static string Text(string value, bool arabic) =>
        arabic && Arabic.TryGetValue(value, out var translated) ? translated : value;

    /// <summary>
    /// Meant for composed text such as formulas or notes that embed known labels among other
    /// characters. Any text that matches no key is left in English.
    /// </summary>
    public static string Formula(string value, bool arabic)
    {
        if (!arabic)
        {
            return value;
        }
        // Longest keys are replaced first so a phrase is translated before any shorter key inside
        // it. For example, "Labour hours per equipment" becomes one Arabic phrase rather than
        // having its leading "Labour" replaced first. That early replacement would leave a mixed
        // string that no longer matches the longer key. The table is re-sorted on every call.
        foreach (var pair in Arabic.OrderByDescending(pair => pair.Key.Length))
        {
            // Ordinal replacement is case-sensitive, so "labour" in lower case is not matched by
            // the "Labour" key.
            value = value.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        }
        return value;
    }

    /// <summary>
    /// The default empty path binds the text to the data item itself. A property path binds to that
    /// member of the item instead.
    /// </summary>
    public static DataTemplate Template(bool arabic, string path = "")
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The language is captured in the converter when the template is created. Switching
        // between English and Arabic therefore needs a new template, not a change to existing
        // cells.
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { Converter = new LabelsConverter(arabic) });
        // Long labels are cut off with an ellipsis instead of widening or wrapping the cell.
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// The primary constructor parameter holds the language choice for the converter's whole
    /// lifetime.
    /// </summary>
    private sealed class LabelsConverter(bool arabic) : IValueConverter
    {
        /// <summary>
        /// A null value shows as an empty string. Other values go through ToString, so an enum
        /// value whose name is a key, such as IncludedInBoq or ByOthers, displays its Arabic label.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            EngineeringUiLabels.Text(value?.ToString() ?? "", arabic);

        /// <summary>
        /// The binding is display-only. Binding.DoNothing leaves the source value untouched if the
        /// target ever pushes a value back.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
