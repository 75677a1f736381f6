using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

/// <summary>
/// A tender grid column whose cells take typed or pasted text: the text can be checked against a
/// pattern or a validator and is then written to the BOQ item property the column is bound to.
/// </summary>
internal class TenderEditableTextColumn : DataGridTextColumn
{
    /// <summary>Regular expression a pasted value must match; null accepts any text.</summary>
    public string? InputValidationPattern { get; set; }

    public Func<BoqItem, string, bool>? ValidateEdit { get; set; }

    /// <summary>True when an edit of this column changes how the row identifies its source.</summary>
    public bool RefreshesPresentationIdentity { get; set; }

    /// <summary>Writes the text to the bound property, converted to its type.</summary>
    public void WritableText(BoqItem item, string text)
    {
        if (Binding is not Binding { Path.Path: { Length: > 0 } path }
            || typeof(BoqItem).GetProperty(path) is not { CanWrite: true } property)
            throw new ArgumentException($"{Header} cannot be edited.");
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        try
        {
            object? value = type == typeof(string) ? text
                : text.Trim().Length == 0 && type != property.PropertyType ? null
                : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            property.SetValue(item, value);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw new ArgumentException($"{Header} has an invalid value.", ex);
        }
    }
}

/// <summary>What a numeric worksheet column holds; quantity inputs are recalculated as formulas.</summary>
internal enum WorksheetNumberRole { Value, Quantity }
