/*
 * Code-behind for a percentage-factor editor that lets users type arithmetic expressions into the
 * text boxes inside FactorsGrid. On load, and again after each data-context change, it walks the
 * visual tree and rebinds each bound text box through a converter. That converter evaluates the
 * typed text, checks its range and records the expression on the BreakdownPercentageEditor. The
 * control also picks the grid's column count from its own width and makes Enter commit a value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using System;
using System.Globalization;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class BreakdownPercentageBar : UserControl
{
    /// <summary>
    /// Defaults to true, so the bar starts expanded.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(
            nameof(IsExpanded),
            typeof(bool),
            typeof(BreakdownPercentageBar),
            new PropertyMetadata(true));

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public BreakdownPercentageBar()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            UpdateResponsiveColumns(ActualWidth);
            ConfigureNumericInputs();
        };
        // Queued on the dispatcher rather than run at once, so the walk happens after the change
        // has been processed and the text boxes for the new context can be found.
        DataContextChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ConfigureNumericInputs));
        SizeChanged += (_, args) => UpdateResponsiveColumns(args.NewSize.Width);
    }


    void ConfigureNumericInputs()
    {
        if (DataContext is not BreakdownPercentageEditor model) return;
        ConfigureNumericInputs(FactorsGrid, model);
    }

    void UpdateResponsiveColumns(double width)
    {
        // Widths map to columns by thresholds; for example, 900 is below 1040 but at least 820,
        // giving four columns.
        FactorsGrid.Columns = width >= 1040 ? 5 : width >= 820 ? 4 : width >= 620 ? 3 : width >= 400 ? 2 : 1;
    }

    void PercentageInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
            textBox.SelectAll();
    }

    void PercentageInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Because values only update on lost focus, Enter first commits the text to the source and
        // then moves to the next field.
        if (e.Key != Key.Enter) return;
        if (sender is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        // Marked handled even when the sender is not a text box, so the Enter press goes no
        // further.
        e.Handled = true;
    }

    void ConfigureNumericInputs(DependencyObject parent, BreakdownPercentageEditor model)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is TextBox textBox)
            {
                // Reuses the path of the binding declared in markup; a text box without a Text
                // binding is searched for children instead.
                string? property = BindingOperations.GetBinding(textBox, TextBox.TextProperty)?.Path?.Path;
                if (property is not null)
                {
                    textBox.SetBinding(TextBox.TextProperty, new Binding(property)
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                        ValidatesOnExceptions = true,
                        Converter = new FactorExpressionConverter(model, property)
                    });
                    textBox.MaxLength = 4096;
                    textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    // Removing before adding keeps one handler per box, since this walk runs again
                    // on every data-context change.
                    textBox.PreviewKeyDown -= PercentageInput_PreviewKeyDown;
                    textBox.PreviewKeyDown += PercentageInput_PreviewKeyDown;
                    // A rebound box is not descended into.
                    continue;
                }
            }

            ConfigureNumericInputs(child, model);
        }
    }

    internal sealed class FactorExpressionConverter(BreakdownPercentageEditor model, string property) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // When the stored numeric input still equals the model's decimal, the remembered
            // expression text is shown instead of the number; any other value is shown as it is.
            if (value is decimal factorValue &&
                model.Model.NumericInputs.TryGetValue(property, out var input) && input.ModelValue == factorValue)
                return input.Expression;
            return value!;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var result = RenriRio.Core.Analysis.NumericInputExpression.Evaluate(value?.ToString() ?? string.Empty, culture);
            // The target profit margin must stay below 100, so its cap is 99.9999; other factors
            // may reach 100.
            decimal maximum = property == nameof(BreakdownPercentageEditor.TargetProfitMarginPercent) ? 99.9999m : 100m;
            // Because the binding sets ValidatesOnExceptions, this exception shows up as a
            // validation error and the source is not updated.
            if (result.Value < 0 || result.Value > maximum)
                throw new ArgumentException("Factor percentage is outside its valid range.");
            // Recording the expression before returning lets Convert show the typed text again;
            // for example, an expression evaluating to 12.5 comes back as that expression while
            // the model holds 12.5.
            model.RememberExpression(property, result);
            return result.Value;
        }
    }
}
