/*
 * Backs a single-choice or multi-choice question inside a WindowPopup. Each RadioButton or
 * SelectCheckBox in Questions carries a MetadataStruct in its Tag that ties it to an optional
 * free-text box, its border and an error prompt, and each text box's Tag points back to its
 * option. Radio_Click and Check_Click rescan every option, rebuild valueSingle or valueMulti,
 * enable or clear the text boxes, recolor borders through UpdateAccessibility and decide whether
 * Next is enabled. The TextChanged handlers defer their work through the Dispatcher, strip emoji,
 * cap the length, then call the matching click handler so the stored values follow the typed text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using CyroVel.Properties;
using CyroVel;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TordeTec
{
    public partial class ControlSelect : UserControl
    {
        // Registry
        public struct ValueStruct
        {
            /// <summary>
            /// Option id. Radio_Click sets it to "-1" when no radio is checked.
            /// </summary>
            public string id;
            /// <summary>
            /// Trimmed text of the option's text box, or null when the option has none. An empty
            /// string means the box is blank, and it counts as unanswered.
            /// </summary>
            public string input;
        }


        /// <summary>
        /// Answer for single-choice questions. Its id stays null until Radio_Click or
        /// SetValueSingle first runs.
        /// </summary>
        private ValueStruct valueSingle;
        /// <summary>
        /// Answer for multi-choice questions, with one entry per checked box in child order.
        /// Check_Click clears and refills this same list.
        /// </summary>
        private List<ValueStruct> valueMulti = new List<ValueStruct>();


        // Instance
        private readonly WindowPopup windowPopup;

        public ControlSelect(WindowPopup parent)
        {
            InitializeComponent();

            // Get parent
            windowPopup = parent;

            // Swallow parent mouse down while the snooze button is open
            windowPopup.PreviewMouseDown += (sender, e) =>
            {
                if (ButtonSnooze.Open)
                {
                    e.Handled = true;
                }
            };
        }


        /**
        * Radio_Change
        */
        public void UpdateAccessibility(UIElement element)
        {
            // Radios are read with as and a null check, so a radio without metadata is skipped.
            // Any other element is cast to SelectCheckBox with a MetadataStruct tag and must be
            // one. When input is set, prompt must be set too. The border takes the error color
            // whenever the prompt is visible; otherwise it takes the normal or disabled color,
            // depending on whether the input is enabled.
            if (element.GetType() == typeof(RadioButton))
            {
                // Get radio metadata
                RadioButton radioButton = (RadioButton)element;
                MetadataStruct metadata = radioButton.Tag as MetadataStruct;

                // Update border color
                if (metadata?.input != null)
                {
                    metadata.input.BorderBrush = (metadata.prompt.Visibility == Visibility.Collapsed ? Resources[metadata.input.IsEnabled ? "SelectColorBorder" : "SelectColorBorderDisabled"] : Resources["ControlColorBorderError"]) as Brush;
                }
            }
            else
            {
                // Get checkbox metadata
                SelectCheckBox checkBox = (SelectCheckBox)element;
                MetadataStruct metadata = (MetadataStruct)checkBox.Tag;

                // Update border color
                if (metadata.input != null)
                {
                    metadata.input.BorderBrush = (metadata.prompt.Visibility == Visibility.Collapsed ? Resources[metadata.input.IsEnabled ? "SelectColorBorder" : "SelectColorBorderDisabled"] : Resources["ControlColorBorderError"]) as Brush;
                }
            }
        }

        public void Radio_Click(object sender, RoutedEventArgs e)
        {
            // Holds the last RadioButton met in the scan. If Questions has none it stays null, and
            // Next is then left as it is.
            RadioButton radioButton = null;

            // Reset value
            valueSingle.id = "-1";
            valueSingle.input = null;

            // Get checked radio value
            for (int i = 0; i < Questions.Children.Count; i++)
            {
                // The exact type test skips any subclass of RadioButton.
                if (Questions.Children[i].GetType() == typeof(RadioButton))
                {
                    // Get radio value
                    radioButton = (RadioButton)Questions.Children[i];
                    if (radioButton.Tag != null)
                    {
                        // Get radio metadata
                        MetadataStruct metadata = (MetadataStruct)radioButton.Tag;

                        // Get radio state
                        if (radioButton.IsChecked.GetValueOrDefault())
                        {
                            valueSingle.id = metadata.id;

                            // Get input state
                            if (metadata.inputEdit != null)
                            {
                                // Whitespace-only text is stored as an empty string, which later
                                // keeps Next disabled on required questions.
                                valueSingle.input = metadata.inputEdit.Text.Trim();

                                // Auto focus and select (if not focused)
                                if (!metadata.inputEdit.IsKeyboardFocused)
                                {
                                    // Only an unfocused box is enabled and focused, with the caret
                                    // at the end of its text, so a box being typed in is left
                                    // alone.
                                    metadata.input.IsEnabled = true;

                                    // Focus and select
                                    metadata.inputEdit.Focus();
                                    metadata.inputEdit.Select(metadata.inputEdit.Text.Length, 0);
                                }
                            }
                        }
                        else
                        {
                            // Simulate placeholder clear
                            if (metadata.input != null)
                            {
                                // The code treats input and inputEdit as set together, so the
                                // input check guards both. Setting Text here raises TextChanged on
                                // that box.
                                metadata.input.IsEnabled = false;
                                metadata.inputEdit.Text = "";
                            }
                        }

                        // Update accessibility
                        UpdateAccessibility(radioButton);
                    }
                }
            }

            // Enable/disable Next button
            if (radioButton != null)
            {
                // Next is enabled when a radio is checked and its text, if any, is not blank;
                // otherwise it is enabled only if the question is optional. For example, a checked
                // option with text "  " stores "" and disables Next on a required question, while
                // a checked option with no text box stores null and enables it.
                ButtonPrimary.IsEnabled = ((valueSingle.id != "-1") && (valueSingle.input != "") ? true : !windowPopup.IsQuestionRequired);
            }
        }

        public void Radio_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The work is deferred until the current text change has finished. The sender's Tag
            // must be the RadioButton whose MetadataStruct owns this box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RadioButton radioButton = ((TextBox)sender).Tag as RadioButton;
                MetadataStruct metadata = (MetadataStruct)radioButton.Tag;
                // The limit is promptSize - 1 characters; at promptSize or more the error shows
                // and the excess characters are cut.
                int promptSize = (int)(Resources["DialogSizeSelect"] ?? 129);

                // Remove validation
                metadata.inputEdit.TextChanged -= Radio_TextChanged;

                // Filter emojis
                string stop = metadata.inputEdit.Text;
                // StripEmoji is compared by value, so equal strings mean nothing was removed and
                // the text and caret are left untouched.
                string start = WindowPopup.StripEmoji(stop);
                if (stop != start)
                {
                    int caret = metadata.inputEdit.SelectionStart;
                    metadata.inputEdit.Text = start;
                    // Example: with the caret at 6 and 2 characters removed before it, the caret
                    // moves to 4.
                    metadata.inputEdit.SelectionStart = caret - (stop.Length - start.Length); // account for removed characters
                }

                // Show/hide validation error prompt
                metadata.prompt.Visibility = (metadata.inputEdit.Text.Length < promptSize ? Visibility.Collapsed : Visibility.Visible);

                // Move back caret within limit
                if (metadata.inputEdit.Text.Length >= promptSize)
                {
                    // Visibility was decided before this cut, so the prompt stays visible after
                    // trimming to promptSize - 1 characters and only collapses on a later edit.
                    int caret = metadata.inputEdit.SelectionStart;
                    // Example with promptSize 129: 131 characters with the caret at 60 gives a cut
                    // of 3. That drops the characters at indices 57 to 59 and leaves 128
                    // characters with the caret at 57.
                    int cut = metadata.inputEdit.Text.Length - promptSize + 1;
                    // Removes the excess characters just before the caret, which are the ones just
                    // added, so text pasted into the middle is cut where it was added.
                    metadata.inputEdit.Text = metadata.inputEdit.Text.Substring(0, caret - cut) + metadata.inputEdit.Text.Substring(caret);
                    metadata.inputEdit.SelectionStart = caret - cut;

                    // Refresh
                    metadata.promptText.Text = Resource.VeneerTextErrorMax.ToString() + " " + (promptSize - 1).ToString();
                    // Scrolls the error message into view inside any enclosing scroll area.
                    metadata.promptText.BringIntoView();
                }

                // Update bindings
                Radio_Click(radioButton, null);

                // Add validation
                metadata.inputEdit.TextChanged += Radio_TextChanged;
            }));
        }


        /**
        * Checkbox_Change
        */
        public void Check_Click(object sender, RoutedEventArgs e)
        {
            // As in Radio_Click, this keeps the last SelectCheckBox met. If there is none, Next is
            // left untouched.
            SelectCheckBox checkBox = null;

            // Reset values
            valueMulti.Clear();

            // Get checked checkbox values
            for (int i = 0; i < Questions.Children.Count; i++)
            {
                if (Questions.Children[i].GetType() == typeof(SelectCheckBox))
                {
                    // Get checkbox value
                    checkBox = (SelectCheckBox)Questions.Children[i];
                    if (checkBox.Tag != null)
                    {
                        // Get checkbox metadata
                        MetadataStruct metadata = (MetadataStruct)checkBox.Tag;

                        // Get checkbox state
                        if (checkBox.IsChecked.GetValueOrDefault())
                        {
                            // Set value
                            ValueStruct value = new ValueStruct();
                            // input stays null for options without a text box, and a null input
                            // never blocks Next.
                            value.id = metadata.id;

                            // Get input state
                            if (metadata.inputEdit != null)
                            {
                                value.input = metadata.inputEdit.Text.Trim();

                                // Auto focus and select (if not focused and can change checkbox)
                                if (!metadata.inputEdit.IsKeyboardFocused && (sender == checkBox))
                                {
                                    metadata.input.IsEnabled = true;

                                    // Focus and select
                                    metadata.inputEdit.Focus();
                                    metadata.inputEdit.Select(metadata.inputEdit.Text.Length, 0);
                                }
                            }

                            // Save value
                            valueMulti.Add(value);
                        }
                        else
                        {
                            // Simulate placeholder clear
                            if (metadata.input != null)
                            {
                                // Clearing Text here raises TextChanged for that box.
                                metadata.input.IsEnabled = false;
                                metadata.inputEdit.Text = "";
                            }
                        }

                        // Update accessibility
                        UpdateAccessibility(checkBox);
                    }
                }
            }

            // Enable/disable Next
            if (checkBox != null)
            {
                // Next is enabled when at least one box is checked and no checked box has blank
                // text; otherwise it is enabled only if the question is optional. For example, two
                // checked boxes with inputs "x" and "" keep Next disabled on a required question.
                ButtonPrimary.IsEnabled = ((valueMulti.Count > 0) && (valueMulti.FindIndex(x => x.input == "") == -1) ? true : !windowPopup.IsQuestionRequired);
            }
        }

        public void Check_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Works like Radio_Click's text handler: it is detached while it rewrites the text,
            // enforces the same limit with the same cut before the caret, and is reattached after
            // Check_Click refreshes valueMulti.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectCheckBox checkBox = ((TextBox)sender).Tag as SelectCheckBox;
                MetadataStruct metadata = (MetadataStruct)checkBox.Tag;
                // Falls back to 129 when the resource is missing, which allows 128 characters.
                int promptSize = (int)(Resources["DialogSizeSelect"] ?? 129);

                // Remove validation
                metadata.inputEdit.TextChanged -= Check_TextChanged;

                // Filter emojis
                string stop = metadata.inputEdit.Text;
                string start = WindowPopup.StripEmoji(stop);
                if (stop != start)
                {
                    int caret = metadata.inputEdit.SelectionStart;
                    metadata.inputEdit.Text = start;
                    metadata.inputEdit.SelectionStart = caret - (stop.Length - start.Length); // account for removed characters
                }

                // Show/hide validation error prompt
                metadata.prompt.Visibility = (metadata.inputEdit.Text.Length < promptSize ? Visibility.Collapsed : Visibility.Visible);

                // Move back caret within limit
                if (metadata.inputEdit.Text.Length >= promptSize)
                {
                    int caret = metadata.inputEdit.SelectionStart;
                    int cut = metadata.inputEdit.Text.Length - promptSize + 1;
                    metadata.inputEdit.Text = metadata.inputEdit.Text.Substring(0, caret - cut) + metadata.inputEdit.Text.Substring(caret);
                    metadata.inputEdit.SelectionStart = caret - cut;

                    // Refresh
                    metadata.promptText.Text = Resource.VeneerTextErrorMax.ToString() + " " + (promptSize - 1).ToString();
                    metadata.promptText.BringIntoView();
                }

                // Update bindings
                Check_Click(checkBox, null);

                // Add validation
                metadata.inputEdit.TextChanged += Check_TextChanged;
            }));
        }


        /**
        * SelectCheckbox
        */
        public class SelectCheckBox : CheckBox
        {
            // Overrides
            protected override void OnKeyDown(KeyEventArgs e)
            {
                // A plain CheckBox checks or unchecks on plus and minus keys only while
                // IsThreeState is false. Turning IsThreeState on around the base call lets the
                // user type + or - into the option's focused text box without changing the check
                // state.
                switch (e.Key)
                {
                    case Key.Add:
                    case Key.Subtract:
                    case Key.OemPlus:
                    case Key.OemMinus:
                        
                        // For these keys Tag must be a MetadataStruct, even on boxes that have no
                        // text box.
                        MetadataStruct metadata = (MetadataStruct)Tag;
                        if (metadata.inputEdit != null && metadata.inputEdit.IsFocused)
                        {
                            IsThreeState = true;
                            base.OnKeyDown(e);
                            IsThreeState = false;
                        }
                        else
                        {
                            base.OnKeyDown(e);
                        }
                        break;

                    default:
                        base.OnKeyDown(e);
                        break;
                }
            }
        }

        /**
        * Metadata
        */
        public class MetadataStruct
        {
            /// <summary>
            /// As a class, one instance is shared by reference between an option, its text box
            /// handlers and UpdateAccessibility, so changes are seen by all of them. id is copied
            /// into ValueStruct.id.
            /// </summary>
            public string id;
            /// <summary>
            /// input is the Border around inputEdit. prompt and promptText are the error panel and
            /// its message, and prompt's visibility decides the border color.
            /// </summary>
            public Border input;
            public TextBox inputEdit;
            public StackPanel prompt;
            public SilentTextBlock promptText;
        }


        /**
        * Inherited
        */
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Next_Click(sender, e);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Previous_Click(sender, e);
        }

        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            ((AccessibleButtonSnooze)sender).Snooze_Click(sender, e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.OnClose();
        }


        /**
        * WPF
        */
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }


        /**
        * Value
        */
        public string GetValueSingleId()
        {
            // Returns "-1" after a scan with nothing checked, or null if neither Radio_Click nor
            // SetValueSingle has run.
            return valueSingle.id;
        }

        public string GetValueSingleInput()
        {
            return valueSingle.input;
        }

        /// <summary>
        /// Sets the stored answer without touching the controls. The next Radio_Click recomputes it
        /// from them.
        /// </summary>
        public void SetValueSingle(string id, string input)
        {
            valueSingle.id = id;
            valueSingle.input = input;
        }

        public List<ValueStruct> GetValueMulti()
        {
            // Returns the live list, so its contents change on the next Check_Click.
            return valueMulti;
        }

        public void SetValueMulti(List<ValueStruct> value)
        {
            // Keeps the caller's list itself, so the next Check_Click clears and refills that same
            // list.
            valueMulti = value;
        }
    }
}
