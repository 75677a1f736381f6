using System.IO;
using System.Net.Http;
using System.Windows;
using RenriRio.Core.Tools;

namespace RenriRio.Wpf.MepTools;

public sealed partial class FloatingToolWindow
{
    /// <summary>
    /// Recomputes the result card from the current inputs: exchange rates for the currency tool,
    /// wording for the number-to-words tool, unit conversion, or the tool's own calculation with
    /// every unit-bearing input converted to its category's base unit. Tool use needs commercial
    /// access; without it the result stays empty.
    /// </summary>
    private void Recalculate()
    {
        // While _building is set or after closing, the method returns before touching the result,
        // so the current cards and copy state stay as they are.
        if (_building || _closed) return;
        // Clearing up front means every later exit, including the access refusal and a missing
        // quote, leaves an empty result with nothing to copy.
        _result.Children.Clear();
        _copiedText = "";
        if (!_accessAllowed())
        {
            SetStatus("Engineering tools are not available with the current access.|الأدوات الهندسية غير متاحة مع صلاحية الوصول الحالية.");
            _copy.IsEnabled = false;
            return;
        }
        try
        {
            switch (Definition.Id)
            {
                case "currency":
                    var amount = Number("amount");
                    if (_exchange.Rates.Quote(_from, _to) is not { } quote)
                    {
                        SetStatus("No reference rate is available for this pair yet.|لا يتوفر سعر مرجعي لهذا الزوج بعد.");
                        break;
                    }
                    _displayedRate = quote;
                    // For example, an amount of 100 at a rate of 3.75 shows 375 in _to. The second
                    // row gives the rate itself in units of _to per _from.
                    Show([new ToolOutput($"{_from} → {_to}", amount * (double)quote.Rate, _to), new ToolOutput("Rate|السعر", (double)quote.Rate, $"{_to}/{_from}")]);
                    SetStatus(quote.Stale ? "Rates are stale; refresh when online.|الأسعار قديمة؛ حدّثها عند الاتصال." : $"{quote.Source} · {quote.UpdatedUtc.LocalDateTime:g}");
                    break;
                case "words":
                    // Parsing to decimal with the invariant culture keeps the worded amount exact.
                    // Bad input throws ArgumentException, which the catch below shows as a
                    // message.
                    if (!decimal.TryParse(EngineeringUnits.NormalizeNumber(_raw["amount"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value))
                        throw new ArgumentException("Enter a valid number.");
                    // A code missing from the currency list falls back to two minor digits.
                    var minor = _exchange.Currencies.FirstOrDefault(currency => currency.Code == _from)?.MinorDigits ?? 2;
                    // Mode 0 means currency wording. An unset "wordmode" also reads as 0, so
                    // currency wording is the default.
                    var words = _selected.GetValueOrDefault("wordmode") == 0 ? AmountWords.Currency(value, _from, minor, Ar) : AmountWords.Number(value, Ar);
                    var label = ToolVisuals.Label(words, 18, ToolVisuals.Navy);
                    label.FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                    _result.Children.Add(label);
                    _copiedText = words;
                    break;
                case "units":
                    // First throws InvalidOperationException when no unit matches, and the catch
                    // turns that into a message.
                    var from = EngineeringUnits.All.First(unit => unit.Category == _unitCategory && unit.Symbol == _fromUnit);
                    var to = EngineeringUnits.All.First(unit => unit.Category == _unitCategory && unit.Symbol == _toUnit);
                    Show([new ToolOutput($"{_fromUnit} → {_toUnit}", EngineeringUnits.Convert(Number("value"), from, to), _toUnit)]);
                    break;
                default:
                    var values = new Dictionary<string, double>();
                    foreach (var field in Definition.Fields)
                    {
                        // An output field may be left empty; the calculation does not read it then.
                        if (IsOutputField(field.Key) && !EngineeringUnits.TryParse(_raw.GetValueOrDefault(field.Key), out _)) continue;
                        var number = Number(field.Key);
                        if (field.Category is { } category && _units.TryGetValue(field.Key, out var symbol))
                        {
                            var unit = EngineeringUnits.All.First(u => u.Category == category && u.Symbol == symbol);
                            // Converts to the category's base unit before Calculate sees it. For
                            // example, 20 with Scale 0.001 and Offset 0 becomes 0.02.
                            number = number * unit.Scale + unit.Offset;
                        }
                        values[field.Key] = number;
                    }
                    // With no choices the dictionary is empty. An unselected choice reads as 0.
                    var choices = (Definition.Choices ?? []).ToDictionary(choice => choice.Key, choice => _selected.GetValueOrDefault(choice.Key));
                    var calculation = Definition.Calculate(values, choices);
                    Show(calculation.Outputs);
                    if (calculation.Note.Length > 0)
                        _result.Children.Add(ToolVisuals.Label(T(calculation.Note), 12, ToolVisuals.Muted));
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or ArithmeticException or KeyNotFoundException or InvalidOperationException)
        {
            _result.Children.Clear();
            _copiedText = "";
            _result.Children.Add(ToolVisuals.Label(ex.Message, 13, ToolVisuals.Muted));
        }
        // Copy is enabled only when the code above left non-empty _copiedText, so errors and empty
        // results keep it disabled.
        _copy.IsEnabled = _copiedText.Length > 0;
    }

    /// <summary>Fetches the latest reference rates; when offline the saved rates are marked stale.</summary>
    private async Task RefreshRatesAsync()
    {
        // _busy keeps a second refresh from starting while one is still awaiting.
        if (_busy || _closed) return;
        _busy = true;
        SetStatus("Refreshing rates…|جارٍ تحديث الأسعار…");
        try
        {
            await _exchange.Rates.RefreshAsync(_lifetime.Token);
            SetStatus("");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or System.Text.Json.JsonException || ex is TaskCanceledException && !_closed)
        {
            _exchange.Rates.MarkOffline();
            SetStatus("Rates could not be refreshed; the last saved reference is shown.|تعذر تحديث الأسعار؛ يُعرض آخر مرجع محفوظ.");
        }
        finally { _busy = false; }
        // Recalculating afterwards shows the new or the stale-marked rates. It is skipped if the
        // window closed during the await.
        if (!_closed) Recalculate();
    }
}
