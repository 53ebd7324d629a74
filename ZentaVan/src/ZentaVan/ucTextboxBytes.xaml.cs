/*
 * Keeps a hex text box showing bytes as space-separated uppercase pairs, and mirrors that
 * formatted string into the two-way bindable Text property. User edits go through
 * txtHex_TextChanged, which filters, truncates, regroups, restores the caret and writes Text.
 * Outside assignments to Text come back through OnTextChanged and UpdateTextBoxFromProperty. Two
 * flags stop each direction from re-triggering the other. A one-shot 200 ms timer delays the
 * warning icon for an odd count of hex digits, so it does not flash while a pair is half typed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZentaVan
{
    public partial class ucTextboxBytes : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(ucTextboxBytes),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnTextChanged));

        /// <summary>
        /// Raised only while txtHex_TextChanged assigns Text, so OnTextChanged skips rewriting the
        /// box and the caret position just restored is not moved to the end.
        /// </summary>
        private bool _suppressExternalUpdate = false;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ucTextboxBytes ctrl)
            {
                // Assignments from bindings or code reach here with the flag clear and are
                // reformatted into the box.
                if (!ctrl._suppressExternalUpdate)
                    ctrl.UpdateTextBoxFromProperty();
            }
        }

        public static readonly DependencyProperty MaxBytesLengthProperty =
            DependencyProperty.Register(
                nameof(MaxBytesLength),
                typeof(int),
                typeof(ucTextboxBytes),
                new PropertyMetadata(256, OnMaxBytesLengthChanged));


        public int MaxBytesLength
        {
            get => (int)GetValue(MaxBytesLengthProperty);
            set => SetValue(MaxBytesLengthProperty, value);
        }

        private static void OnMaxBytesLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ucTextboxBytes ctrl && e.NewValue is int value)
            {
                // Calcola il numero massimo di caratteri inseribili da tastiera
                int maxChars = value * 2 + Math.Max(0, value - 1);
                // Two hex digits per byte plus one separating space between bytes: 4 bytes give 8
                // + 3 = 11 characters, 1 byte gives 2, and 0 gives 0.
                ctrl.txtHex.MaxLength = maxChars;
            }
        }

        public ucTextboxBytes()
        {
            InitializeComponent();
            // The timer is started from txtHex_TextChanged and stopped at its first tick, so it
            // acts as a single delay rather than a repeating check.
            _errorTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200) // timeout da regolare come preferisci
            };
            _errorTimer.Tick += ErrorTimer_Tick;
        }

        private void ErrorTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each Start produce exactly one tick.
            _errorTimer.Stop();

            // Calcola stringa hex pulita per verifica
            var text = new string(txtHex.Text.Where(IsHexChar).ToArray()).ToUpperInvariant();

            // Rechecks the box as it is now: if a digit was added or removed during the delay, the
            // count is even again and the icon stays hidden.
            if (text.Length > 0 && text.Length % 2 != 0 && _pendingShowError)
            {
                // Mostra icona di errore
                errorIcon.Visibility = Visibility.Visible;
            }

            _pendingShowError = false;
        }

        /// <summary>
        /// Set while this control writes txtHex.Text itself, so the TextChanged raised by that
        /// write returns at once instead of reformatting again.
        /// </summary>
        private bool _suppressChange;

        // Flag e timer da dichiarare nella classe:
        private readonly System.Windows.Threading.DispatcherTimer _errorTimer;
        private bool _pendingShowError;

        private void txtHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressChange) return;

            // Non-hex characters, including the spaces this method inserted earlier, are dropped,
            // so the remaining digits are regrouped from scratch on every edit.
            var text = new string(txtHex.Text.Where(IsHexChar).ToArray()).ToUpperInvariant();

            // Caps the digits at two per byte; extra digits are cut from the end, wherever they
            // were typed.
            if (text.Length > MaxBytesLength * 2)
                text = text.Substring(0, MaxBytesLength * 2);

            // Only hex digits remain, so the pattern takes pairs from the left and leaves a single
            // trailing digit on an odd count: "a1b2c" becomes "A1 B2 C".
            var formatted = string.Join(" ", System.Text.RegularExpressions.Regex.Matches(text, @"\w{1,2}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value));

            // Gestione errore con ritardo
            if (!(text.Length > 0 && text.Length % 2 != 0))
            {
                // Empty or even input cancels any pending delay and hides the icon at once.
                _errorTimer.Stop();
                errorIcon.Visibility = Visibility.Collapsed;
                _pendingShowError = false;
            }
            else if (errorIcon.Visibility != Visibility.Visible && !_errorTimer.IsEnabled)
            {
                // Odd input starts the delay only if the icon is hidden and no delay is running,
                // so further typing does not restart it.
                _pendingShowError = true;
                _errorTimer.Start();
            }

            if (txtHex.Text != formatted)
            {
                // The caret is measured as the count of non-space characters before it, which
                // survive reformatting, then mapped back: with "A1B2" and the caret after B the
                // count is 3, and the new caret in "A1 B2" is 4.
                var caret = GetCaretIndex(txtHex.Text, txtHex.CaretIndex);

                _suppressChange = true;
                txtHex.Text = formatted;
                txtHex.CaretIndex = GetFormattedCaretIndex(formatted, caret);
                _suppressChange = false;
            }

            // Text receives the spaced form, not the bare digits.
            _suppressExternalUpdate = true;
            Text = formatted;
            _suppressExternalUpdate = false;
        }


        private void UpdateTextBoxFromProperty()
        {
            // Applies the same filter and pairing as user edits, so a bound value of "a1b2"
            // displays as "A1 B2" and a null Text shows an empty box.
            var raw = new string((Text ?? string.Empty).Where(IsHexChar).ToArray()).ToUpperInvariant();
            var formatted = string.Join(" ", System.Text.RegularExpressions.Regex.Matches(raw, @"\w{1,2}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value));

            if (txtHex.Text != formatted)
            {
                _suppressChange = true;
                txtHex.Text = formatted;
                // The caret goes to the end because there is no user caret position to carry over.
                txtHex.CaretIndex = formatted.Length;
                _suppressChange = false;
            }
        }




        private bool IsHexChar(char c)
            => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');


        /// <summary>
        /// Counts non-whitespace characters before the caret, including characters the filter will
        /// drop.
        /// </summary>
        private int GetCaretIndex(string text, int caretPos)
            => text.Take(caretPos).Count(c => !char.IsWhiteSpace(c));

        private int GetFormattedCaretIndex(string formatted, int rawCaret)
        {
            int count = 0, i;
            // Stops right after passing the rawCaret-th non-space character; a count of 0 gives 0,
            // and a count beyond the digits gives the full length.
            for (i = 0; i < formatted.Length && count < rawCaret; i++)
            {
                if (!char.IsWhiteSpace(formatted[i])) count++;
            }
            return i;
        }
    }
}
