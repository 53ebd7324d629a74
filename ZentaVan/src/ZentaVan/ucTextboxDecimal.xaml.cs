/*
 * Numeric box with up and down buttons that edits a bindable decimal Value, limited to
 * MinValue..MaxValue and shown with DecimalDigits decimals in invariant culture. Keystrokes are
 * checked in PreviewTextInput against the text they would produce. The buttons step Value by Step
 * and clamp it, and leaving the box parses, clamps and stores what was typed. Changes of Value or
 * DecimalDigits, plus the Loaded event, rewrite the text from Value, so the box shows the stored
 * number once an edit is committed rather than the raw input.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZentaVan
{
    public partial class ucTextboxDecimal : UserControl
    {
        // DependencyProperty per il valore
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(decimal), typeof(ucTextboxDecimal),
            new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        // Step: default 0.01
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
            nameof(Step), typeof(decimal), typeof(ucTextboxDecimal),
            new PropertyMetadata(0.01m));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            nameof(MinValue), typeof(decimal), typeof(ucTextboxDecimal),
            new PropertyMetadata(0m));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(decimal), typeof(ucTextboxDecimal),
            new PropertyMetadata(30m));

        public static readonly DependencyProperty DecimalDigitsProperty = DependencyProperty.Register(
            nameof(DecimalDigits), typeof(int), typeof(ucTextboxDecimal),
            new PropertyMetadata(2, OnDecimalDigitsChanged));

        public decimal Value
        {
            get => (decimal)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Rewrites the text whenever Value changes from a binding, the buttons or focus loss; WPF
        /// does not raise this when the new value equals the old one.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (ucTextboxDecimal)d;
            ctrl.UpdateFormattedValue();
        }

        public decimal Step
        {
            get => (decimal)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public decimal MinValue
        {
            get => (decimal)GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        public decimal MaxValue
        {
            get => (decimal)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public int DecimalDigits
        {
            get => (int)GetValue(DecimalDigitsProperty);
            set => SetValue(DecimalDigitsProperty, value);
        }

        private static void OnDecimalDigitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (ucTextboxDecimal)d;
            ctrl.UpdateFormattedValue();
        }

        public ucTextboxDecimal()
        {
            InitializeComponent();
            // Property callbacks do not run for default values, so the initial text is written
            // here once the control is loaded.
            Loaded += (s, e) => UpdateFormattedValue();
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            // Clamped at the top: with Value 29.995 and the default Step 0.01, the sum 30.005
            // becomes 30.
            Value = Math.Min(Value + Step, MaxValue);
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            // Same as the up button, but stopping at MinValue.
            Value = Math.Max(Value - Step, MinValue);
        }

        /// <summary>
        /// Marking the event handled discards the typed characters before they reach the box.
        /// </summary>
        private void TxtValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocca caratteri non validi già in input
            e.Handled = !IsTextAllowed(((TextBox)sender).Text, e.Text);
        }

        private bool IsTextAllowed(string currentText, string newText)
        {
            // The candidate text starts from the current text with the selection removed, since
            // the typed text replaces the selection.
            string testText = currentText;
            if (txtValue.SelectionLength > 0)
                testText = currentText.Remove(txtValue.SelectionStart, txtValue.SelectionLength);

            // Se digitato . o , e DecimalDigits > 0 → spostare il caret dopo il separatore
            if (DecimalDigits > 0 && (newText == "." || newText == ","))
            {
                // Se c'è già un separatore, spostalo immediatamente dopo quello già presente
                if (testText.Contains(".") || testText.Contains(","))
                {
                    int dotIndex = testText.IndexOf('.');
                    if (dotIndex == -1)
                        dotIndex = testText.IndexOf(',');

                    // Sposta il caret subito dopo il separatore
                    if (dotIndex >= 0)
                    {
                        // Queued at Input priority so the caret move runs after the current input
                        // event has been processed.
                        txtValue.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            txtValue.CaretIndex = dotIndex + 1;
                        }), System.Windows.Threading.DispatcherPriority.Input);
                    }

                    return false; // blocca l'inserimento di un altro separatore
                }
            }

            // Inserisci il testo nella posizione del cursore
            testText = testText.Insert(txtValue.SelectionStart, newText);

            // A comma is accepted as the decimal separator by turning it into a dot.
            // AllowDecimalPoint admits no sign or group separator, so '-' is rejected, and the
            // result must lie within the limits: typing 9 before "12" with the default 0..30 gives
            // 912 and is refused. The count of decimals typed is not checked here.
            if (decimal.TryParse(testText.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal result))
                return result >= MinValue && result <= MaxValue;

            return false;
        }

        private void TxtValue_LostFocus(object sender, RoutedEventArgs e)
        {
            // NumberStyles.Any accepts signs, group separators and exponents, and the result is
            // clamped at both ends, so "-5" stores 0 with the default limits; unparsable text
            // leaves Value untouched.
            if (decimal.TryParse(txtValue.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                Value = Math.Max(MinValue, Math.Min(result, MaxValue));

            // Called every time because Value may not change, for example on the same number or a
            // failed parse; then OnValueChanged does not run and the typed text would otherwise
            // stay.
            UpdateFormattedValue();
        }

        private void UpdateFormattedValue()
        {
            // The named box is null until InitializeComponent has run, so earlier changes are
            // skipped and the Loaded handler writes the text later.
            if (txtValue != null)
            {
                // With no decimals the value is truncated toward zero, so 12.9 shows as "12" and
                // -3.7 as "-3". Otherwise "F" formatting pads or rounds, so 2.5 with three digits
                // shows as "2.500"; Value itself keeps its full precision.
                if (DecimalDigits == 0)
                    txtValue.Text = ((int)Math.Truncate(Value)).ToString("0");
                else
                    txtValue.Text = Value.ToString("F" + DecimalDigits.ToString(), CultureInfo.InvariantCulture);
            }
        }
    }
}
