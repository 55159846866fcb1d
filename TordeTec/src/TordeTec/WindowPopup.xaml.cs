/*
 * Shows the next question of a survey campaign held as JSON. Before advancing, it looks for
 * questions that depend on the question just answered, using the answers in
 * questionPreviousAnswer. Each dependent question whose trigger matches is spliced into the linked
 * list campaignQuestionList at the current position, and campaignProgressTotal grows to match. It
 * then reads the question at campaignProgressIndex, normalises its type and defaults, and restores
 * any earlier answer for it from responseAnswers. It fills the matching user control (thumbs,
 * select, text, stars, slider, NPS or notification) and passes that control to SetControl. The
 * method shares its state with the rest of the class through fields: the campaign list, the
 * progress counters, the current question's id, type and text, and the restored answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using CyroVel;
using CyroVel.Properties;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;

namespace TordeTec
{
    public partial class WindowPopup : Window
    {
        /// <summary>
        /// Advances the campaign by one question and returns true once that question's control has
        /// been handed to SetControl. It returns false when campaignProgressIndex has reached
        /// campaignProgressTotal, meaning no questions are left. At this point questionId still
        /// holds the id of the previous question, which the dependency pass below relies on. It is
        /// reassigned only after the next question is picked.
        /// </summary>
        private bool ShowQuestion()
        {
            // Dependent questions are considered only when previous answers exist. If
            // questionPreviousAnswer is non-null but empty, the inner loop over answers never
            // runs, so no dependents are added, not even those with a null answerId.
            if (questionPreviousAnswer != null)
            {
                // Walks campaignQuestions from the end. Each match is inserted before the node at
                // campaignProgressIndex, and that index does not move, so a later insert lands in
                // front of an earlier one. For example, if dependents at positions 2 and 5 both
                // match, position 5 is inserted first and position 2 goes in front of it. The list
                // then keeps the order of campaignQuestions.
                for (int i = campaignQuestions.Count - 1; i >= 0; i--)
                {
                    JObject questionDependent = (JObject)campaignQuestions[i]["dependentQuestion"];
                    // A question counts as dependent only if its dependentQuestion.questionId
                    // equals the id of the question just shown.
                    if (questionDependent != null && (int)questionDependent["questionId"] == questionId)
                    {
                        // Checks the dependent question against every previous answer. The
                        // Contains guard below keeps a question from being queued twice when
                        // several answers, or several triggers, match.
                        for (int j = questionPreviousAnswer.Count - 1; j >= 0; j--)
                        {
                            // A missing or JSON-null answerId means any answer to the parent
                            // question triggers the dependent one.
                            if (questionDependent["answerId"] == null || questionDependent["answerId"].Type == JTokenType.Null)
                            {
                                // Skips questions already in the list, which covers repeat passes
                                // and several matching answers.
                                if (!campaignQuestionList.Contains(campaignQuestions[i]))
                                {
                                    // While questions remain, the dependent question goes directly
                                    // before the one due next, so it becomes the next one shown.
                                    // When the index is already at the end, it is appended
                                    // instead.
                                    if (campaignProgressIndex < campaignProgressTotal)
                                    {
                                        campaignQuestionList.AddBefore(campaignQuestionList.Find(campaignQuestionList.ElementAt(campaignProgressIndex)), campaignQuestions[i]);
                                    }
                                    else
                                    {
                                        campaignQuestionList.AddLast(campaignQuestions[i]);
                                    }
                                    // Grows the total so the end-of-campaign check and the
                                    // progress percentage both count the inserted question.
                                    campaignProgressTotal += 1;
                                }
                            }
                            else if (questionDependent["answerId"].Type == JTokenType.Array)
                            {
                                // An array answerId triggers the dependent question when any of
                                // its ids equals the previous answer's answerList.answerId.
                                for (int k = questionDependent["answerId"].Count() - 1; k >= 0; k--)
                                {
                                    if ((int)questionDependent["answerId"][k] == (int)questionPreviousAnswer[j]["answerList"]["answerId"])
                                    {
                                        if (!campaignQuestionList.Contains(campaignQuestions[i]))
                                        {
                                            if (campaignProgressIndex < campaignProgressTotal)
                                            {
                                                campaignQuestionList.AddBefore(campaignQuestionList.Find(campaignQuestionList.ElementAt(campaignProgressIndex)), campaignQuestions[i]);
                                            }
                                            else
                                            {
                                                campaignQuestionList.AddLast(campaignQuestions[i]);
                                            }
                                            campaignProgressTotal += 1;
                                        }
                                    }
                                }
                            }
                            else if ((int)questionDependent["answerId"] == (int)questionPreviousAnswer[j]["answerList"]["answerId"])
                            {
                                if (!campaignQuestionList.Contains(campaignQuestions[i]))
                                {
                                    if (campaignProgressIndex < campaignProgressTotal)
                                    {
                                        campaignQuestionList.AddBefore(campaignQuestionList.Find(campaignQuestionList.ElementAt(campaignProgressIndex)), campaignQuestions[i]);
                                    }
                                    else
                                    {
                                        campaignQuestionList.AddLast(campaignQuestions[i]);
                                    }

                                    campaignProgressTotal += 1;
                                }
                            }
                        }
                    }
                }
            }
            // Nothing is left once the index reaches the total. The method then falls through and
            // returns false.
            if (campaignProgressIndex < campaignProgressTotal)
            {
                // The index is incremented right after the fetch, so during rendering
                // campaignProgressIndex is the 1-based position of the question on screen. With a
                // total of 4, the first question moves the index from 0 to 1, and the progress bar
                // shows 25%.
                questionQuestion = (JObject)campaignQuestionList.ElementAt(campaignProgressIndex);
                campaignProgressIndex += 1;
                // Records this question's id. The next call uses it to find the questions that
                // depend on this one.
                questionId = (int)questionQuestion["questionId"];
                // A missing optionType falls back to "thumbs". The value is lower-cased and
                // trimmed, so "Radio " and "radio" are handled alike.
                questionType = GetString(questionQuestion["optionType"], "thumbs").ToLower().Trim();
                // Maps "radio" to "singleselect" and "satisfaction" to "stars", so each alias
                // shares a rendering branch with its canonical type.
                if (questionType == "radio")
                {
                    questionType = "singleselect";
                }
                else if (questionType == "satisfaction")
                {
                    questionType = "stars";
                }
                // The title is not read from the question JSON. Each branch collapses the title
                // block whenever the resulting text is empty.
                questionTitle = Unescape("");
                // A question with no questionRequired key counts as required.
                questionRequired = questionQuestion["questionRequired"] ?? true;
                // Falls back to a placeholder text when the question has no text.
                questionText = Unescape(GetString(questionQuestion["questionText"], "[No question provided.]"));
                // Append the question link to the question text as a markdown-style hyperlink.
                if (questionType == "notification" && questionQuestion["questionLinkText"] != null && questionQuestion["questionLinkUrl"] != null)
                {
                    // Builds "[label](url)" from the link fields. The notification branch below
                    // parses that syntax back into a clickable Hyperlink.
                    questionText = questionText + "\n\n[" + (string)questionQuestion["questionLinkText"] + "](" + (string)questionQuestion["questionLinkUrl"] + ")";
                }
                // responseList holds the answer options. When it is absent, an empty list is used
                // so the loops below run zero times.
                questionAnswers = questionQuestion["responseList"];

                if (questionAnswers == null)
                {
                    questionAnswers = new List<JObject>();
                }
                // The star count is the largest numeric answerText, ignoring the entries "0" and
                // "-1". For example, answers "1" to "5" plus "0" give 5 stars. The options "0" and
                // "-1" are also left out of the select lists below.
                if (questionType == "stars")
                {
                    questionStarsCount = 0;
                    for (int k = 0; k < questionAnswers.Count; k++)
                    {
                        if ((string)questionAnswers[k]["answerText"] != "0")
                        {
                            if ((string)questionAnswers[k]["answerText"] != "-1")
                            {
                                // Casting the answerText token to int parses its text, so each
                                // remaining answerText must be an integer string.
                                questionStarsCount = Math.Max(questionStarsCount, (int)questionAnswers[k]["answerText"]);
                            }
                        }
                    }
                }

                // These lists hold the earlier answer to the current question. responseAnswerIds
                // and responseAnswerInputs are parallel, so the same index refers to the same
                // restored answer. notificationLinks maps each link URL to whether it was clicked.
                List<string> responseAnswerIds = new List<string>();
                List<string> responseAnswerInputs = new List<string>();
                Dictionary<string, bool> notificationLinks = new Dictionary<string, bool>();
                // Restore the selections the user made on this question before navigating away.
                LinkedListNode<JObject> stackedQuestion = campaignQuestionList.Find(campaignQuestionList.ElementAt(campaignProgressIndex - 1));
                // stackedQuestion is the node just taken (index minus 1). Every stored response
                // whose questionId matches it is restored, scanning from the newest entry to the
                // oldest.
                for (int i = responseAnswers.Count - 1; i >= 0; i -= 1)
                {
                    if ((int)responseAnswers[i]["questionId"] == (int)stackedQuestion.Value["questionId"])
                    {
                        // Choice-based types store the chosen answerId. Other types (thumbs, text,
                        // stars, slider, nps, notification) store their value in answerText.
                        JToken responseAnswer = responseAnswers[i]["answerList"][(questionType == "singleselect" || questionType == "multiselect" || questionType == "scriptrunner" ? "answerId" : "answerText")];
                        if (responseAnswer != null)
                        {
                            responseAnswerIds.Add(responseAnswer.ToString());
                            if (questionType == "singleselect" || questionType == "multiselect" || questionType == "scriptrunner")
                            {
                                // Free-text input typed next to a choice is kept at the same index
                                // as its id, even when it is null.
                                responseAnswerInputs.Add((string)responseAnswers[i]["answerList"]["answerInput"]);
                            }
                        }
                        // Notification answers carry answerUris, an object that maps each link URL
                        // to a boolean.
                        if (questionType == "notification")
                        {
                            try
                            {
                                // The cast and the boolean conversions can throw on malformed
                                // data. The empty catch then leaves notificationLinks with
                                // whatever was read so far.
                                JObject responseAnswerUris = (JObject)responseAnswers[i]["answerList"]["answerUris"];
                                if (responseAnswerUris != null)
                                {
                                    foreach (var kvp in responseAnswerUris)
                                    {
                                        notificationLinks[kvp.Key] = (bool)kvp.Value;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Populate and show the appropriate question control for this question type.
                UserControl control = null;
                // Each branch below sets these three values: the control to show, the text to
                // narrate, and the element that receives focus. All three are passed to SetControl
                // at the end.
                string controlNarration = null;
                UIElement controlFocus = null;
                // Progress as a percentage of the current total, for example 3 of 4 gives 75.
                double percent = 100 * (double)(campaignProgressIndex) / campaignProgressTotal;
                // Each branch repeats the same steps: title and visibility, progress bar (hidden
                // unless campaignProgressShow is set), question text, restored value, the enabled
                // state of the primary button, and button layout through SetButtons.
                if (questionType == "thumbs")
                {
                    controlThumbs.TextTitle.Text = questionTitle;
                    controlThumbs.TextTitle.Visibility = controlThumbs.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlThumbs.Progress.Value = percent;
                    controlThumbs.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlThumbs.TextQuestion.Text = questionText;
                    // "-1" marks "no answer yet". Otherwise the stored answerText is expected to
                    // be "Like" or "Dislike".
                    controlThumbs.Value = (responseAnswerIds.Count() > 0 ? responseAnswerIds[0] : "-1");

                    controlThumbs.ButtonThumbsUp.IsChecked = (controlThumbs.Value == "Like");
                    controlThumbs.ButtonThumbsDown.IsChecked = (controlThumbs.Value == "Dislike");
                    // The primary button is usable once an answer exists or when the question is
                    // optional.
                    controlThumbs.ButtonPrimary.IsEnabled = (controlThumbs.Value != "-1" || !questionRequired);
                    SetButtons("", controlThumbs.ButtonPrimary, controlThumbs.ButtonSecondary, controlThumbs.ButtonSnooze, controlThumbs.ButtonsSpacer, controlThumbs.ButtonsRight);

                    control = controlThumbs;
                    controlNarration = controlThumbs.TextQuestion.Text;
                    controlFocus = controlThumbs.ButtonThumbsUp;
                }
                else if (questionType == "singleselect" || questionType == "scriptrunner")
                {
                    controlSelect.TextTitle.Text = questionTitle;
                    controlSelect.TextTitle.Visibility = controlSelect.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlSelect.Progress.Value = percent;
                    controlSelect.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlSelect.TextQuestion.Text = questionText;
                    // Clears the single selection before the list is rebuilt. Restored answers set
                    // it again inside the loop.
                    controlSelect.SetValueSingle("-1", null);

                    // Rebuilds the options from scratch, leaving out the "0" and "-1" answer
                    // entries, the same ones the star count ignores.
                    controlSelect.Questions.Children.Clear();
                    JArray answers = new JArray();
                    for (int i = 0; i < questionAnswers.Count; i += 1)
                    {
                        string answerText = questionAnswers[i]["answerText"].ToString();
                        if (answerText != "0" && answerText != "-1")
                        {
                            answers.Add(questionAnswers[i]);
                        }
                    }
                    for (int i = 0; i < answers.Count; i += 1)
                    {
                        string answerText = Unescape((answers[i]["answerText"]).ToString());
                        var questionRadioMetadata = new ControlSelect.MetadataStruct();

                        var questionRadio = new RadioButton();
                        // showInput adds a free-text box beneath the option. A missing key means
                        // no box.
                        bool answerInput = (bool)(answers[i]["showInput"] ?? false);
                        questionRadioMetadata.id = (answers[i]["answerId"]).ToString();
                        // Every option except the last gets an 8-pixel gap below it.
                        questionRadio.Margin = new Thickness(4, 0, 0, i < answers.Count - 1 ? 8 : 0);
                        // Both Checked and Click go to Radio_Click, so a click on an option that
                        // is already checked also reaches the handler.
                        questionRadio.Checked += controlSelect.Radio_Click;
                        questionRadio.Click += controlSelect.Radio_Click;
                        // Radios take even tab indexes from 100, and each input box takes the next
                        // odd index. For option i=1, the radio is 102 and its box is 103, so Tab
                        // moves from each option to its own box.
                        questionRadio.TabIndex = 100 + (i * 2);
                        AutomationProperties.SetName(questionRadio, answerText);
                        // Position of this option's id in the restored answers, or -1 if it was
                        // not chosen before.
                        int answerInputIndex = responseAnswerIds.FindIndex(e => e == questionRadioMetadata.id);

                        // One star-sized column. There is a single row, or three rows (label,
                        // input box, error prompt) when the option has an input.
                        var questionLabel = new Grid()
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };
                        questionLabel.ColumnDefinitions.Add(new ColumnDefinition());
                        questionLabel.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                        questionLabel.RowDefinitions.Add(new RowDefinition());
                        if (answerInput)
                        {
                            questionLabel.RowDefinitions.Add(new RowDefinition());
                            questionLabel.RowDefinitions.Add(new RowDefinition());
                        }
                        // The -32 left margin is offset by 32 of left padding. The block extends
                        // 32 pixels further left while its text keeps its position.
                        var questionText = new SilentTextBlock()
                        {
                            Text = answerText,
                            TextWrapping = TextWrapping.Wrap,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(-32, 0, 0, 0),
                            Padding = new Thickness(32, 0, 0, 0),
                        };
                        Grid.SetRow(questionText, 0);
                        questionLabel.Children.Add(questionText);
                        if (answerInput)
                        {
                            // The input border starts disabled. The TextBox's Tag points back at
                            // its radio, so the text-changed handler can find the option it
                            // belongs to.
                            var questionInput = new Border()
                            {
                                Style = controlSelect.Resources["SelectInputBorder"] as Style,
                                IsEnabled = false,
                                Child = new TextBox()
                                {
                                    Tag = questionRadio,
                                    Style = controlSelect.Resources["SelectInput"] as Style,
                                    TabIndex = 100 + (i * 2) + 1,
                                }
                            };
                            // A restored input is re-enabled only when it holds non-empty text,
                            // and its text is copied into the box.
                            if (answerInputIndex >= 0)
                            {
                                if (responseAnswerInputs[answerInputIndex] != null)
                                {
                                    questionInput.IsEnabled = responseAnswerInputs[answerInputIndex].Length > 0;
                                    ((TextBox)questionInput.Child).Text = responseAnswerInputs[answerInputIndex];
                                }
                            }
                            ((TextBox)questionInput.Child).TextChanged += controlSelect.Radio_TextChanged;
                            Grid.SetRow(questionInput, 1);
                            questionLabel.Children.Add(questionInput);
                            // The error prompt (icon plus the max-length message) starts Hidden
                            // rather than Collapsed. Its row therefore keeps its height and
                            // showing it does not shift the layout.
                            var questionPrompt = new StackPanel()
                            {
                                Orientation = Orientation.Horizontal,
                                Visibility = Visibility.Hidden,
                                Margin = new Thickness(0, 2, 0, 0),
                            };
                            var questionIcon = new Viewbox()
                            {
                                Height = 13,
                                Margin = new Thickness(0, 2, 4, 0),
                                Child = new Path()
                                {
                                    Stretch = Stretch.Uniform,
                                    StrokeThickness = 0,
                                    Width = 100,
                                    Height = 100,
                                    Data = controlSelect.Resources["GeometryCircleDash"] as Geometry,
                                    StrokeLineJoin = PenLineJoin.Round,
                                }
                            };
                            ((Path)questionIcon.Child).SetResourceReference(Path.FillProperty, "ControlColorBorderError");
                            questionPrompt.Children.Add(questionIcon);
                            // The prompt's text comes from the VeneerTextErrorMax resource.
                            var questionPromptText = new SilentTextBlock()
                            {
                                Style = controlSelect.Resources["TextboxCounter"] as Style,
                                Text = Resource.VeneerTextErrorMax,
                            };
                            questionPrompt.Children.Add(questionPromptText);
                            Grid.SetRow(questionPrompt, 2);
                            questionLabel.Children.Add(questionPrompt);
                            // The metadata carries references to the input, editor and prompt
                            // elements. Event handlers reach them through the radio's Tag.
                            questionRadioMetadata.input = questionInput;
                            questionRadioMetadata.inputEdit = (TextBox)questionInput.Child;
                            questionRadioMetadata.prompt = questionPrompt;
                            questionRadioMetadata.promptText = questionPromptText;
                        }
                        // The alignment set in the initializer is overwritten with Stretch just
                        // below.
                        var questionContainer = new SilentTextBlock()
                        {
                            HorizontalAlignment = HorizontalAlignment.Left,
                        };
                        questionContainer.HorizontalAlignment = HorizontalAlignment.Stretch;
                        Grid.SetIsSharedSizeScope(questionContainer, true);
                        // Binds the label grid's width to the container's ActualWidth one way. The
                        // grid then tracks the width the container gets, so the wrapping option
                        // text reflows with it.
                        var questionBinding = new System.Windows.Data.Binding()
                        {
                            Source = questionContainer,
                            Path = new PropertyPath("ActualWidth"),
                            Mode = System.Windows.Data.BindingMode.OneWay,
                        };
                        System.Windows.Data.BindingOperations.SetBinding(questionLabel, Grid.WidthProperty, questionBinding);
                        // The grid sits after a LineBreak inline and is pulled up by a -20 top
                        // margin.
                        questionContainer.Inlines.Add(new LineBreak());
                        questionContainer.Inlines.Add(questionLabel);
                        questionLabel.Margin = new Thickness(0, -20, 0, 0);

                        questionRadio.Tag = questionRadioMetadata;
                        questionRadio.Content = questionContainer;
                        controlSelect.Questions.Children.Add(questionRadio);

                        // Re-selects an option that was answered before, together with its stored
                        // input text.
                        if (answerInputIndex >= 0)
                        {
                            controlSelect.SetValueSingle(responseAnswerIds[answerInputIndex], responseAnswerInputs[answerInputIndex]);
                            questionRadio.IsChecked = true;
                        }
                        // Runs Radio_Click for every row, checked or not, passing a null event
                        // argument.
                        controlSelect.Radio_Click(questionRadio, null);
                    }
                    // && binds tighter than ||. The button is enabled when an option is chosen and
                    // its input is not the empty string, or when the question is optional. A
                    // chosen option with a null input (no text box) still passes, because null
                    // differs from "".
                    controlSelect.ButtonPrimary.IsEnabled = (controlSelect.GetValueSingleId() != "-1" && controlSelect.GetValueSingleInput() != "" || !questionRequired);
                    SetButtons("", controlSelect.ButtonPrimary, controlSelect.ButtonSecondary, controlSelect.ButtonSnooze, controlSelect.ButtonsSpacer, controlSelect.ButtonsRight);

                    control = controlSelect;
                    controlNarration = controlSelect.TextQuestion.Text;
                    // Focus goes to the first option in the list.
                    controlFocus = controlSelect.Questions.Children[0];
                }
                else if (questionType == "multiselect")
                {
                    controlSelect.TextTitle.Text = questionTitle;
                    controlSelect.TextTitle.Visibility = controlSelect.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlSelect.Progress.Value = percent;
                    controlSelect.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlSelect.TextQuestion.Text = questionText;
                    // Empties the multi-select value list. Restored selections are added back
                    // inside the loop.
                    controlSelect.GetValueMulti().Clear();

                    controlSelect.Questions.Children.Clear();
                    JArray answers = new JArray();
                    for (int i = 0; i < questionAnswers.Count; i += 1)
                    {
                        string answerText = questionAnswers[i]["answerText"].ToString();
                        if (answerText != "0" && answerText != "-1")
                        {
                            answers.Add(questionAnswers[i]);
                        }
                    }
                    for (int i = 0; i < answers.Count; i += 1)
                    {
                        string answerText = Unescape((answers[i]["answerText"]).ToString());
                        var questionCheckMetadata = new ControlSelect.MetadataStruct();

                        var questionCheck = new ControlSelect.SelectCheckBox()
                        {
                            Style = controlSelect.Resources["SelectCheckBox"] as Style,
                        };
                        bool answerInput = (bool)(answers[i]["showInput"] ?? false);
                        questionCheckMetadata.id = (answers[i]["answerId"]).ToString();
                        questionCheck.Margin = new Thickness(4, 0, 0, i < answers.Count - 1 ? 8 : 0);
                        // Both Checked and Unchecked go to Check_Click, so the handler sees
                        // selections and deselections alike.
                        questionCheck.Checked += controlSelect.Check_Click;
                        questionCheck.Unchecked += controlSelect.Check_Click;
                        // Uses the same even/odd tab-index scheme as the radios, pairing each
                        // check box with its input box.
                        questionCheck.TabIndex = 100 + (i * 2);
                        AutomationProperties.SetName(questionCheck, answerText);
                        int answerInputIndex = responseAnswerIds.FindIndex(e => e == questionCheckMetadata.id);

                        var questionLabel = new Grid()
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };
                        questionLabel.ColumnDefinitions.Add(new ColumnDefinition());
                        questionLabel.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                        questionLabel.RowDefinitions.Add(new RowDefinition());
                        if (answerInput)
                        {
                            questionLabel.RowDefinitions.Add(new RowDefinition());
                            questionLabel.RowDefinitions.Add(new RowDefinition());
                        }
                        var questionText = new SilentTextBlock()
                        {
                            Text = answerText,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(-32, 0, 0, 0),
                            Padding = new Thickness(32, 0, 0, 0),
                        };
                        Grid.SetRow(questionText, 0);
                        questionLabel.Children.Add(questionText);
                        // The input box, prompt and metadata wiring match the radio case. The
                        // text-changed handler here is Check_TextChanged.
                        if (answerInput)
                        {
                            var questionInput = new Border()
                            {
                                Style = controlSelect.Resources["SelectInputBorder"] as Style,
                                IsEnabled = false,
                                Child = new TextBox()
                                {
                                    Tag = questionCheck,
                                    Style = controlSelect.Resources["SelectInput"] as Style,
                                    TabIndex = 100 + (i * 2) + 1,
                                }
                            };
                            if (answerInputIndex >= 0)
                            {
                                if (responseAnswerInputs[answerInputIndex] != null)
                                {
                                    questionInput.IsEnabled = responseAnswerInputs[answerInputIndex].Length > 0;
                                    ((TextBox)questionInput.Child).Text = responseAnswerInputs[answerInputIndex];
                                }
                            }
                            ((TextBox)questionInput.Child).TextChanged += controlSelect.Check_TextChanged;
                            Grid.SetRow(questionInput, 1);
                            questionLabel.Children.Add(questionInput);
                            var questionPrompt = new StackPanel()
                            {
                                Orientation = Orientation.Horizontal,
                                Visibility = Visibility.Hidden,
                                Margin = new Thickness(0, 2, 0, 0),
                            };
                            var questionIcon = new Viewbox()
                            {
                                Height = 13,
                                Margin = new Thickness(0, 2, 4, 0),
                                Child = new Path()
                                {
                                    Stretch = Stretch.Uniform,
                                    StrokeThickness = 0,
                                    Width = 100,
                                    Height = 100,
                                    Data = controlSelect.Resources["GeometryCircleDash"] as Geometry,
                                    StrokeLineJoin = PenLineJoin.Round,
                                }
                            };
                            ((Path)questionIcon.Child).SetResourceReference(Path.FillProperty, "ControlColorBorderError");
                            questionPrompt.Children.Add(questionIcon);
                            var questionPromptText = new SilentTextBlock()
                            {
                                Style = controlSelect.Resources["TextboxCounter"] as Style,
                                Text = Resource.VeneerTextErrorMax,
                            };
                            questionPrompt.Children.Add(questionPromptText);
                            Grid.SetRow(questionPrompt, 2);
                            questionLabel.Children.Add(questionPrompt);
                            questionCheckMetadata.input = questionInput;
                            questionCheckMetadata.inputEdit = (TextBox)questionInput.Child;
                            questionCheckMetadata.prompt = questionPrompt;
                            questionCheckMetadata.promptText = questionPromptText;
                        }
                        var questionContainer = new SilentTextBlock()
                        {
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        questionContainer.HorizontalAlignment = HorizontalAlignment.Stretch;
                        Grid.SetIsSharedSizeScope(questionContainer, true);
                        var questionBinding = new System.Windows.Data.Binding()
                        {
                            Source = questionContainer,
                            Path = new PropertyPath("ActualWidth"),
                            Mode = System.Windows.Data.BindingMode.OneWay
                        };
                        System.Windows.Data.BindingOperations.SetBinding(questionLabel, Grid.WidthProperty, questionBinding);
                        questionContainer.Inlines.Add(new LineBreak());
                        questionContainer.Inlines.Add(questionLabel);
                        questionLabel.Margin = new Thickness(0, -20, 0, 0);

                        questionCheck.Tag = questionCheckMetadata;
                        questionCheck.Content = questionContainer;
                        controlSelect.Questions.Children.Add(questionCheck);

                        // Restores a previous selection. The id and input go into the value list,
                        // and the box is checked.
                        if (answerInputIndex >= 0)
                        {
                            controlSelect.GetValueMulti().Add(new ControlSelect.ValueStruct()
                            {
                                id = responseAnswerIds[answerInputIndex],
                                input = responseAnswerInputs[answerInputIndex],
                            });
                            questionCheck.IsChecked = true;
                        }
                        // Runs Check_Click for every row, with a null event argument, after the
                        // row is built.
                        controlSelect.Check_Click(questionCheck, null);
                    }
                    // Enabled when at least one option is selected and no selected option has an
                    // empty-string input, or when the question is optional. For example, one
                    // choice with input "" keeps the button disabled on a required question.
                    controlSelect.ButtonPrimary.IsEnabled = controlSelect.GetValueMulti().Count() > 0 && controlSelect.GetValueMulti().FindIndex(e => e.input == "") == -1 || !questionRequired;
                    SetButtons("", controlSelect.ButtonPrimary, controlSelect.ButtonSecondary, controlSelect.ButtonSnooze, controlSelect.ButtonsSpacer, controlSelect.ButtonsRight);

                    control = controlSelect;
                    controlNarration = controlSelect.TextQuestion.Text;
                    controlFocus = controlSelect.Questions.Children[0];
                }
                else if (questionType == "text")
                {
                    controlText.TextTitle.Text = questionTitle;
                    controlText.TextTitle.Visibility = controlText.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlText.Progress.Value = percent;
                    controlText.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlText.TextQuestion.Text = questionText;
                    // An empty string is used when there is no restored text or the stored value
                    // is "-1".
                    controlText.Value = (responseAnswerIds.Count() > 0 && responseAnswerIds[0] != "-1" ? responseAnswerIds[0] : "");
                    // The restored text is unescaped before it goes into the answer box.
                    controlText.AnswerText.Text = Unescape(controlText.Value);
                    controlText.SetPrimary();
                    SetButtons("", controlText.ButtonPrimary, controlText.ButtonSecondary, controlText.ButtonSnooze, controlText.ButtonsSpacer, controlText.ButtonsRight);

                    control = controlText;
                    controlNarration = controlText.TextQuestion.Text;
                    controlFocus = controlText.AnswerText;
                }
                else if (questionType == "stars")
                {
                    controlStars.TextTitle.Text = questionTitle;
                    controlStars.TextTitle.Visibility = controlStars.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlStars.Progress.Value = percent;
                    controlStars.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlStars.TextQuestion.Text = questionText;
                    // The end-of-scale captions fall back to resource strings when the question
                    // gives none.
                    controlStars.TextPromptMin.Text = GetString(questionQuestion["questionPromptMin"], Resource.VeneerStarsPromptMin);
                    controlStars.TextPromptMax.Text = GetString(questionQuestion["questionPromptMax"], Resource.VeneerStarsPromptMax);
                    // -1 means no rating yet. A restored rating must be an integer string.
                    controlStars.Value = responseAnswerIds.Count() > 0 ? int.Parse(responseAnswerIds[0]) : -1;
                    controlStars.Stars.Children.Clear();
                    controlStars.Stars.ColumnDefinitions.Clear();
                    controlStars.Stars.RowDefinitions.Clear();
                    // The outside margin is read from controlThanks' resources as text and parsed.
                    double controlOutside = Convert.ToDouble(controlThanks.Resources["DialogMarginOutside"].ToString());
                    // Available width is 480 minus both border sides and the outside margin on
                    // each side. With borders of 1 and a margin of 16, that is 480 - 34 = 446.
                    double controlAvailable = 480.0 - (BorderThickness.Left + controlOutside + BorderThickness.Right + controlOutside);
                    double controlSizeRating = 48.0;
                    double controlSizeStar = 12.0;
                    double controlSizeMin = 4.0;
                    double controlSizeMargin = 24.0;
                    double controlWidth;
                    // The row is 2 + 2*margin + n*rating + (2n-2)*star pixels wide. For 5 stars
                    // this is 2 + 48 + 240 + 96 = 386, which fits. For 10 stars it is 746, so star
                    // spacing shrinks by 1/(2n) per step down to 4, and the rating size then
                    // shrinks by 1/n per step until the row fits.
                    while ((controlWidth = 1.0 + controlSizeMargin + (controlSizeRating + controlSizeStar) + (controlSizeStar + controlSizeRating + controlSizeStar) * (questionStarsCount - 2) + (controlSizeStar + controlSizeRating) + controlSizeMargin + 1.0) > controlAvailable)
                    {
                        if (controlSizeStar > controlSizeMin)
                        {
                            controlSizeStar -= 1.0 / (questionStarsCount * 2);
                        }
                        else
                        {
                            controlSizeRating -= 1.0 / (questionStarsCount);
                        }
                    }
                    // Same formula without the two 1-pixel edges, so the container is 2 pixels
                    // narrower than controlWidth.
                    controlStars.StarsContainer.Width = controlSizeMargin + (controlSizeRating + controlSizeStar) + (controlSizeStar + controlSizeRating + controlSizeStar) * (questionStarsCount - 2) + (controlSizeStar + controlSizeRating) + controlSizeMargin;
                    ColumnDefinitionCollection controlColumns = controlStars.LabelContainer.ColumnDefinitions;
                    // With fewer than 3 stars (or no room), the captions share a 1:2:1 grid across
                    // the stars' width, left- and right-aligned. Otherwise the outer columns are
                    // fixed so each caption centres under its end star.
                    if ((controlAvailable - controlStars.StarsContainer.Width) < 0
                        || questionStarsCount < 3)
                    {
                        controlStars.LabelContainer.Width = controlWidth - controlSizeMargin * 2;
                        controlColumns[0].Width = new GridLength(1, GridUnitType.Star);
                        controlColumns[1].Width = new GridLength(2, GridUnitType.Star);
                        controlColumns[2].Width = new GridLength(1, GridUnitType.Star);
                        controlStars.TextPromptMin.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        controlStars.TextPromptMin.TextAlignment = System.Windows.TextAlignment.Left;
                        controlStars.TextPromptMax.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        controlStars.TextPromptMax.TextAlignment = System.Windows.TextAlignment.Right;
                    }
                    else
                    {
                        controlStars.LabelContainer.Width = controlWidth;
                        // Each outer column is 1 + margin + rating + margin + 1 wide. With the
                        // initial sizes this is 98 pixels.
                        controlColumns[0].Width = new GridLength(1 + controlSizeMargin + controlSizeRating + controlSizeMargin + 1);
                        controlColumns[1].Width = new GridLength(1, GridUnitType.Star);
                        controlColumns[2].Width = new GridLength(1 + controlSizeMargin + controlSizeRating + controlSizeMargin + 1);
                        controlStars.TextPromptMin.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        controlStars.TextPromptMin.TextAlignment = System.Windows.TextAlignment.Center;
                        controlStars.TextPromptMax.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        controlStars.TextPromptMax.TextAlignment = System.Windows.TextAlignment.Center;
                    }
                    // A single row just taller than a star holds all of them.
                    RowDefinition rowMarginY = new RowDefinition();
                    rowMarginY.Height = new GridLength(controlSizeRating + 4);
                    rowMarginY.MaxHeight = controlSizeRating + 4;
                    controlStars.Stars.RowDefinitions.Add(rowMarginY);
                    for (int i = 0; i < questionStarsCount; i++)
                    {
                        ColumnDefinition columnStar = new ColumnDefinition();
                        // Each column is one rating wide, plus star spacing on each inner side.
                        // For 5 stars at the initial sizes, the widths are 60, 72, 72, 72, 60.
                        // They sum to 336, which is the container width minus both margins.
                        columnStar.Width = new GridLength((i > 0 ? controlSizeStar : 0) + controlSizeRating + (i < questionStarsCount - 1 ? controlSizeStar : 0));
                        controlStars.Stars.ColumnDefinitions.Add(columnStar);

                        // Only the star equal to the restored rating is checked, but every star up
                        // to it uses the selected style, so the row shows as filled up to the
                        // rating. Tag holds the 1-based rating.
                        var questionStar = new RadioButton()
                        {
                            IsChecked = (i + 1 == controlStars.Value),
                            Style = controlStars.Resources[(i + 1 <= controlStars.Value ? "ButtonStarSelected" : "ButtonStar")] as Style,
                            Padding = new Thickness((i > 0 ? controlSizeStar : 0), 2, (i < questionStarsCount - 1 ? controlSizeStar : 0), 2),
                            Tag = (i + 1)
                        };
                        // Hover events drive the star preview, and Checked records a rating.
                        questionStar.MouseEnter += controlStars.Star_MouseEnter;
                        questionStar.MouseLeave += controlStars.Star_MouseLeave;
                        questionStar.Checked += controlStars.Star_Click;
                        questionStar.TabIndex = 100 + i;
                        questionStar.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        questionStar.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        Grid.SetColumn(questionStar, i);
                        // The narrator name is the rating and a singular or plural word. The first
                        // and last stars also carry the min or max caption.
                        AutomationProperties.SetName(questionStar, $"{i + 1} {(i == 0 ? Resource.NarratorStarsSingular : Resource.NarratorStarsPlural)}{(i == 0 ? $", {controlStars.TextPromptMin.Text}" : i == questionStarsCount - 1 ? $", {controlStars.TextPromptMax.Text}" : "")}");

                        // Each star gets its own dashed focus rectangle, inset by that star's
                        // spacing less 4 pixels. A shared style cannot carry per-star margins, so
                        // each one is built in code.
                        var focusVisual = new FrameworkElementFactory(typeof(Rectangle));
                        focusVisual.SetValue(Rectangle.MarginProperty, new Thickness((i > 0 ? controlSizeStar : 0) - 4, 0, (i < questionStarsCount - 1 ? controlSizeStar : 0) - 4, 0));
                        focusVisual.SetValue(Rectangle.StrokeProperty, controlStars.Resources["FocusColor"] as Brush);
                        focusVisual.SetValue(Rectangle.StrokeThicknessProperty, 1.0);
                        focusVisual.SetValue(Rectangle.StrokeDashArrayProperty, new DoubleCollection() { 2, 2 });
                        focusVisual.SetValue(Rectangle.RadiusXProperty, 4.0);
                        focusVisual.SetValue(Rectangle.RadiusYProperty, 4.0);
                        var focusTemplate = new ControlTemplate(typeof(Control));
                        focusTemplate.VisualTree = focusVisual;
                        var focusStyle = new Style();
                        focusStyle.Setters.Add(new Setter(Control.TemplateProperty, focusTemplate));
                        questionStar.FocusVisualStyle = focusStyle;

                        controlStars.Stars.Children.Add(questionStar);
                    }

                    // Enabled once a rating exists or when the question is optional.
                    controlStars.ButtonPrimary.IsEnabled = controlStars.Value != -1 || !questionRequired;
                    SetButtons("", controlStars.ButtonPrimary, controlStars.ButtonSecondary, controlStars.ButtonSnooze, controlStars.ButtonsSpacer, controlStars.ButtonsRight);

                    control = controlStars;
                    controlNarration = controlStars.TextQuestion.Text;
                    controlFocus = controlStars.Stars.Children[0];
                }
                else if (questionType == "slider")
                {
                    controlSlider.TextTitle.Text = questionTitle;
                    controlSlider.TextTitle.Visibility = controlSlider.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlSlider.Progress.Value = percent;
                    controlSlider.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlSlider.TextQuestion.Text = questionText;

                    int sliderMin = (questionQuestion["questionMin"] != null ? (int)questionQuestion["questionMin"] : 0);
                    int sliderMax = (questionQuestion["questionMax"] != null ? (int)questionQuestion["questionMax"] : 100);
                    if (sliderMin > sliderMax)
                    {
                        int temp = sliderMin;
                        sliderMin = sliderMax;
                        sliderMax = temp;
                    }
                    controlSlider.Slider.Minimum = sliderMin;
                    controlSlider.Slider.Maximum = sliderMax;
                    int sliderTick;
                    // Tick and large-change step scale with the range. A span under 40 uses 1, up
                    // to 400 uses 10, up to 4000 uses 100, and anything wider uses 1000. The
                    // default 0 to 100 uses 10.
                    if (sliderMax - sliderMin < 40)
                    {
                        sliderTick = 1;
                    }
                    else if (sliderMax - sliderMin <= 400)
                    {
                        sliderTick = 10;
                    }
                    else if (sliderMax - sliderMin <= 4000)
                    {
                        sliderTick = 100;
                    }
                    else
                    {
                        sliderTick = 1000;
                    }
                    controlSlider.Slider.SmallChange = 1;
                    controlSlider.Slider.LargeChange = sliderTick;
                    controlSlider.Slider.TickFrequency = sliderTick;

                    // Without a restored value, the slider starts at the midpoint by integer
                    // division. For example, 0 to 5 gives 2.
                    controlSlider.Value = responseAnswerIds.Count() > 0 ? int.Parse(responseAnswerIds[0]) : (sliderMax - sliderMin) / 2 + sliderMin;
                    // A slider always has a value, so the primary button is always enabled.
                    controlSlider.ButtonPrimary.IsEnabled = true;
                    SetButtons("", controlSlider.ButtonPrimary, controlSlider.ButtonSecondary, controlSlider.ButtonSnooze, controlSlider.ButtonsSpacer, controlSlider.ButtonsRight);

                    control = controlSlider;
                    controlNarration = controlSlider.TextQuestion.Text;
                    controlFocus = controlSlider.Slider;
                }
                else if (questionType == "nps")
                {
                    controlNps.TextTitle.Text = questionTitle;
                    controlNps.TextTitle.Visibility = controlNps.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlNps.Progress.Value = percent;
                    controlNps.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlNps.TextQuestion.Text = questionText;
                    // Both question keys and a resource default are passed to GetString for each
                    // caption.
                    controlNps.TextPromptMin.Text = GetString(questionQuestion["questionPromptMin"], questionQuestion["questionPrompt0"], Resource.VeneerNpsPromptMin);
                    AutomationProperties.SetName(controlNps.ButtonNps0, $"{Resource.NarratorNps0}, {controlNps.TextPromptMin.Text}");
                    controlNps.TextPromptMax.Text = GetString(questionQuestion["questionPromptMax"], questionQuestion["questionPrompt10"], Resource.VeneerNpsPromptMax);
                    AutomationProperties.SetName(controlNps.ButtonNps10, $"{Resource.NarratorNps10}, {controlNps.TextPromptMax.Text}");
                    controlNps.Value = responseAnswerIds.Count() > 0 ? int.Parse(responseAnswerIds[0]) : -1;
                    // Checks the button whose integer Content equals the restored score. Each
                    // button's Content must therefore parse as an int.
                    foreach (RadioButton button in controlNps.Nps.Children)
                    {
                        button.IsChecked = (int.Parse(button.Content.ToString()) == controlNps.Value);
                    }
                    // The enabled state is judged from the restored answer list, not from
                    // controlNps.Value.
                    controlNps.ButtonPrimary.IsEnabled = responseAnswerIds.Count() > 0 && responseAnswerIds[0] != "-1" || !questionRequired;
                    SetButtons("", controlNps.ButtonPrimary, controlNps.ButtonSecondary, controlNps.ButtonSnooze, controlNps.ButtonsSpacer, controlNps.ButtonsRight);

                    control = controlNps;
                    controlNarration = controlNps.TextQuestion.Text;
                    controlFocus = controlNps.ButtonNps0;
                }
                else if (questionType == "notification")
                {
                    controlNotification.TextTitle.Text = questionTitle;
                    controlNotification.TextTitle.Visibility = controlNotification.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlNotification.Progress.Value = percent;
                    controlNotification.Progress.Visibility = campaignProgressShow ? Visibility.Visible : Visibility.Collapsed;
                    controlNotification.Value.Clear();
                    controlNotification.TextQuestion.Inlines.Clear();

                    // The button bar shows when the list has more than one question, or when
                    // snoozing is still possible (fewer snoozes than the maximum, menu items
                    // present, not urgent). && binds tighter than ||.
                    if (campaignQuestionList.Count > 1
                        || SnoozeCurrentCount < SnoozeMaxCount && snoozeMenu.Items.Count > 0 && !PulseUrgent)
                    {
                        controlNotification.DialogTop.CornerRadius = new CornerRadius(4, 4, 0, 0);
                        controlNotification.Buttons.Visibility = Visibility.Visible;
                        controlNotification.ButtonPrimary.IsEnabled = true;
                        // The primary label is null for a single question and "Next" before the
                        // last question. On the last question it is null for a notification-only
                        // campaign, otherwise "Submit".
                        SetButtons(campaignQuestionList.Count == 1 ? null : campaignProgressIndex != campaignProgressTotal ? Resource.VeneerButtonNext : campaignNotificationOnly ? null : Resource.VeneerButtonSubmit, controlNotification.ButtonPrimary, controlNotification.ButtonSecondary, controlNotification.ButtonSnooze, controlNotification.ButtonsSpacer, controlNotification.ButtonsRight);
                    }
                    else
                    {
                        // Without buttons, all four corners are rounded. Hidden keeps the bar's
                        // layout space.
                        controlNotification.DialogTop.CornerRadius = new CornerRadius(4);
                        controlNotification.Buttons.Visibility = Visibility.Hidden;
                    }

                    string controlTextPlain = "";
                    // Matches either [label](scheme:url "title"), where the quoted title is
                    // optional, or <scheme:url>. A scheme is letters, then letters, digits, '-',
                    // '+' or '.', then ':'. Group 1 is the label, 2 the URL, 5 the title and 6 an
                    // angle-bracket URL.
                    var regexMarkdown = new System.Text.RegularExpressions.Regex(@"(?:\[[ \t]*([^\]]*?)[ \t]*\][ \t]*\([ \t]*<?[ \t]*([a-z]+[a-z0-9\-\+\.]*:(?:\/?\/?).+?)[ \t]*>?[ \t]*((['""])(.*?)\4[ \t]*)?\))|<[ \t]*([a-z]+[a-z0-9\-\+\.]*:(?:\/?\/?).+?)[ \t]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var regexMatch = regexMarkdown.Match(@questionText);
                    while (regexMatch.Success)
                    {
                        // Text before the link is added as a plain run and to the narration
                        // string.
                        string controlTextPrefix = @questionText.Substring(0, regexMatch.Index);
                        controlTextPlain += controlTextPrefix;
                        controlNotification.TextQuestion.Inlines.Add(controlTextPrefix);

                        Hyperlink controlTextCustom;
                        string controlTextCustomUrlEncoded = regexMatch.Groups[6].Value;
                        string controlTextCustomMarkdown;
                        string controlTextCustomMarkdownTooltip = "";
                        // An angle-bracket link shows its URL as the text. A bracket link shows
                        // its label, or the URL when the label is empty, and uses the title as its
                        // tooltip.
                        if (controlTextCustomUrlEncoded != "")
                        {
                            controlTextCustomMarkdown = controlTextCustomUrlEncoded;
                        }
                        else
                        {
                            controlTextCustomUrlEncoded = regexMatch.Groups[2].Value;
                            controlTextCustomMarkdown = regexMatch.Groups[1].Value == "" ? controlTextCustomUrlEncoded : regexMatch.Groups[1].Value;
                            controlTextCustomMarkdownTooltip = regexMatch.Groups[5].Value.ToString();
                        }
                        // When the question has a non-empty pulseSurveyUrl, every link navigates
                        // there instead of its own URL, while still showing its own label. The
                        // target goes through ReplaceVariables before becoming a Uri.
                        controlTextCustom = new Hyperlink(new Run(controlTextCustomMarkdown))
                        {
                            NavigateUri = new Uri(ReplaceVariables((String.IsNullOrEmpty((string)questionQuestion["pulseSurveyUrl"]) ? controlTextCustomUrlEncoded : ((string)questionQuestion["pulseSurveyUrl"]).ToString())))
                        };

                        controlTextPlain += controlTextCustomMarkdown;
                        if (controlTextCustomMarkdownTooltip != "")
                        {
                            ToolTipService.SetToolTip(controlTextCustom, controlTextCustomMarkdownTooltip);
                        }
                        controlTextCustom.RequestNavigate += controlNotification.Link_Click;

                        // Tracks links by the final URL string, so links sharing a target share
                        // one clicked flag.
                        string controlTextCustomUrl = controlTextCustom.NavigateUri.ToString();
                        controlNotification.Value[controlTextCustomUrl] = false;
                        controlNotification.TextQuestion.Inlines.Add(controlTextCustom);
                        // Links clicked earlier are marked true again and shown in purple.
                        if (notificationLinks.ContainsKey(controlTextCustomUrl) && notificationLinks[controlTextCustomUrl])
                        {
                            controlNotification.Value[controlTextCustomUrl] = true;
                            controlTextCustom.Foreground = System.Windows.Media.Brushes.Purple;
                        }

                        // The field questionText is cut down to the text after the match, and the
                        // search resumes there. After this branch, it holds only the tail that
                        // follows the last link.
                        questionText = questionText.Substring(regexMatch.Index + regexMatch.Length);
                        regexMatch = regexMarkdown.Match(@questionText);
                    }
                    // The text after the last link closes the paragraph, and the view scrolls to
                    // the top.
                    controlNotification.TextQuestion.Inlines.Add(questionText);
                    controlTextPlain += questionText;
                    controlNotification.ScrollQuestion.ScrollToTop();

                    control = controlNotification;
                    controlNarration = controlTextPlain;
                    // Focus goes to the primary button when it is visible, otherwise to the
                    // secondary button.
                    controlFocus = controlNotification.ButtonPrimary.Visibility == Visibility.Visible ? controlNotification.ButtonPrimary : controlNotification.ButtonSecondary;
                }

                // SetControl receives the filled control, its narration text and its focus target.
                // Every recognised type sets all three. An unrecognised type reaches here with all
                // three still null.
                SetControl(control, controlNarration, controlFocus);

                return true;
            }

            // Reached when no questions remain, including any dependents just inserted.
            return false;
        }
    }
}
