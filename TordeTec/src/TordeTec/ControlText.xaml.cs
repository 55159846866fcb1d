/*
 * Hosts one free-text answer inside a WindowPopup, mirrors the typed text into Value, and passes
 * navigation and close clicks to that parent. Each edit is handled after the change event ends:
 * line breaks are normalized, emoji are removed, and the length is held under a limit taken from a
 * resource. The primary button then follows the parent's IsQuestionRequired flag, and mouse
 * presses on the parent window are swallowed while the snooze button is open.
 */
using CyroVel.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace TordeTec {
    public partial class ControlText : UserControl {
        /// <summary>
        /// Bindable copy of the answer text, empty by default and rewritten after every processed
        /// edit.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ControlText), new PropertyMetadata(""));
        private readonly WindowPopup windowPopup;
        public ControlText(WindowPopup parent) {
            InitializeComponent();
            windowPopup = parent;
            // Handling the preview event at window level stops the press from reaching any control
            // beneath while snooze is open.
            windowPopup.PreviewMouseDown += (sender, e) => { if (ButtonSnooze.Open) { e.Handled = true; } };
        }
        public void UpdateAccessibility() {
            // Shows the error border while the length prompt is visible, and the normal border
            // otherwise.
            BorderText.BorderBrush = (AnswerPrompt.Visibility == Visibility.Collapsed ? Resources["TextboxColorBorder"] : Resources["ControlColorBorderError"]) as Brush;
        }
        public void SetPrimary() {
            if (windowPopup != null) {
                // A one-character answer counts only if it is a letter or digit, so a lone space
                // keeps a required question blocked; any two characters pass.
                ButtonPrimary.IsEnabled = (AnswerText.Text.Length == 1 && char.IsLetterOrDigit(AnswerText.Text[0])) || (AnswerText.Text.Length > 1) || !windowPopup.IsQuestionRequired;
            }
        }
        public string Value {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        private void AnswerText_TextChanged(object sender, TextChangedEventArgs e) {
            // Deferred so the text can be rewritten outside the change notification; the handler
            // is detached meanwhile so its own edits do not re-enter it.
            Dispatcher.BeginInvoke(new System.Action(() => {
                AnswerText.TextChanged -= AnswerText_TextChanged;
                if (AnswerSize != null) {
                    // check for return character
                    int s  = (int)(Resources["DialogSizeTextbox"] ?? 1001);
                    string text = AnswerText.Text;
                    if (text.Contains("\r\n")) {
                        var i = AnswerText.SelectionStart;
                        AnswerText.Text = text.Replace("\r\n", "\n");
                        // Moves the caret back by the one character that a single replaced pair
                        // removes.
                        AnswerText.SelectionStart = i - 1;
                    }
                    // check for emoji
                    text = AnswerText.Text;
                    string stripped = WindowPopup.StripEmoji(text);
                    if (text != stripped) {
                        var i = AnswerText.SelectionStart;
                        AnswerText.Text = stripped;
                        // Moves the caret left by the number of characters stripped.
                        AnswerText.SelectionStart = i - (text.Length - stripped.Length);
                    }
                    // check for too many characters
                    AnswerPrompt.Visibility = (AnswerText.Text.Length < s ? Visibility.Collapsed : Visibility.Visible);
                    UpdateAccessibility();
                    if (AnswerPrompt.Visibility != Visibility.Collapsed) {
                        var i = AnswerText.SelectionStart;
                        // Drops the characters just before the caret, the ones just typed, to pull
                        // the length back under s; any remaining excess is cut from the end.
                        int excess = AnswerText.Text.Length - (s - 1);
                        int cut = System.Math.Min(excess, i);
                        string trimmed = AnswerText.Text.Substring(0, i - cut) + AnswerText.Text.Substring(i);
                        if (trimmed.Length > s - 1) trimmed = trimmed.Substring(0, s - 1);
                        AnswerText.Text = trimmed;
                        AnswerText.SelectionStart = System.Math.Min(i - cut, trimmed.Length);
                        // The message states the real limit, s - 1.
                        AnswerSize.Text = Resource.VeneerTextErrorMax.ToString() + " " + (s - 1).ToString();
                    }
                }
                Value = AnswerText.Text;
                SetPrimary();
                AnswerText.TextChanged += AnswerText_TextChanged;
            }));
        }
        private void Primary_Click(object sender, RoutedEventArgs e) {
            windowPopup.Next_Click(sender, e);
        }
        private void Secondary_Click(object sender, RoutedEventArgs e) {
            windowPopup.Previous_Click(sender, e);
        }
        private void Snooze_Click(object sender, RoutedEventArgs e) {
            (sender as AccessibleButtonSnooze).Snooze_Click(sender, e);
        }
        private void Close_Click(object sender, RoutedEventArgs e) {
            windowPopup.OnClose();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        }
    }
}
