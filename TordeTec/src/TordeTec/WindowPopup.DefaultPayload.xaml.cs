/*
 * Turns the popup's current control state into answer entries for the active question, chosen by
 * questionType, and merges them into responseAnswers. Each branch looks up the matching item in
 * questionAnswers and builds one object holding questionId and an answerList object with the
 * answer's id and text, plus extra fields per type. All branches append to questionPreviousAnswer,
 * which is rebuilt on each call. The final count of that array decides between merging it and
 * calling CreateEmptyPayload.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for WindowPopup.xaml
    /// </summary>
    public partial class WindowPopup : Window
    {
        private void CreateDefaultPayload()
        {
            // questionId is read before CheckExistingPayload runs, so the id passed in and the id
            // written into every entry below are the same value.
            int questionId = questionQuestion["questionId"];
            CheckExistingPayload(questionId, true);

            // A new array is made on each call, so entries from an earlier call never reach the
            // merge at the end.
            questionPreviousAnswer = new JArray();
            if (questionType == "thumbs")
            {
                // A thumbs value of "-1" counts as no choice, so no entry is built. Any other
                // value is matched against answerText, not answerId, and the first match wins.
                if (controlThumbs.Value != "-1")
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        if (controlThumbs.Value == (string)questionAnswers[i]["answerText"])
                        {
                            JObject answerPayload = new JObject();
                            JObject answerContent = new JObject();
                            answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                            answerPayload.Add("answerText", questionAnswers[i]["answerText"]);
                            answerContent["answerList"] = answerPayload;
                            answerContent["questionId"] = questionId;
                            questionPreviousAnswer.Add(answerContent);
                            break;
                        }
                    }
                }
            }
            else if (questionType == "singleselect" || questionType == "scriptrunner")
            {
                // Single select and script runner match the selected id against answerId. "-1" is
                // skipped as no selection.
                if (controlSelect.GetValueSingleId() != "-1")
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        if (controlSelect.GetValueSingleId() == (string)questionAnswers[i]["answerId"])
                        {
                            JObject answerPayload = new JObject();
                            JObject answerContent = new JObject();
                            answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                            answerPayload.Add("answerText", questionAnswers[i]["answerText"]);

                            // Free-text input is attached only when the user typed something, and
                            // it goes through Escape before it is stored.
                            if (!String.IsNullOrEmpty(controlSelect.GetValueSingleInput()))
                            {
                                answerPayload.Add("answerInput", Escape(controlSelect.GetValueSingleInput()));
                            }

                            // Only script runner questions copy the matched answer's answerScript
                            // into the payload.
                            if (questionType == "scriptrunner")
                            {
                                answerPayload.Add("answerScript", questionAnswers[i]["answerScript"]);
                            }

                            answerContent["answerList"] = answerPayload;
                            answerContent["questionId"] = questionId;
                            questionPreviousAnswer.Add(answerContent);
                            break;
                        }
                    }
                }
            }
            else if (questionType == "multiselect")
            {
                // Multiselect can add several entries. The outer loop walks questionAnswers, so
                // the output follows answer order, not selection order. For example, answers A, B,
                // C with C and A selected give entries A then C.
                List<ControlSelect.ValueStruct> listValues = controlSelect.GetValueMulti();
                if (listValues.Count > 0)
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        for (int j = 0; j < listValues.Count; j++)
                        {
                            // The break stops after the first selected value that matches this
                            // answer, so one answer never yields two entries.
                            if (listValues[j].id == (string)questionAnswers[i]["answerId"])
                            {
                                JObject answerPayload = new JObject();
                                JObject answerContent = new JObject();
                                answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                                answerPayload.Add("answerText", questionAnswers[i]["answerText"]);

                                if (!String.IsNullOrEmpty(listValues[j].input))
                                {
                                    answerPayload.Add("answerInput", Escape(listValues[j].input));
                                }

                                answerContent["answerList"] = answerPayload;
                                answerContent["questionId"] = questionId;
                                questionPreviousAnswer.Add(answerContent);
                                break;
                            }
                        }
                    }
                }
            }
            else if (questionType == "text")
            {
                controlText.Value = controlText.Value;
                // An empty text box yields no entry, which leads to the empty-payload path at the
                // end.
                if (controlText.Value != "")
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        // The first answer whose text is not "-1" supplies the answerId. Its text
                        // is replaced by the escaped typed value.
                        if ("-1" != (string)questionAnswers[i]["answerText"])
                        {
                            JObject answerPayload = new JObject();
                            JObject answerContent = new JObject();
                            answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                            answerPayload.Add("answerText", Escape(controlText.Value));
                            answerContent["answerList"] = answerPayload;
                            answerContent["questionId"] = questionId;
                            questionPreviousAnswer.Add(answerContent);
                            break;
                        }
                    }
                }
            }
            else if (questionType == "stars")
            {
                // A star value of -1 means no rating. Otherwise the rating is compared with each
                // answerText converted to int, so every answerText checked before the match must
                // hold a number.
                if (controlStars.Value != -1)
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        if (controlStars.Value == (int)questionAnswers[i]["answerText"])
                        {
                            JObject answerPayload = new JObject();
                            JObject answerContent = new JObject();

                            answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                            answerPayload.Add("answerText", questionAnswers[i]["answerText"]);
                            answerContent["answerList"] = answerPayload;
                            answerContent["questionId"] = questionId;
                            questionPreviousAnswer.Add(answerContent);
                            break;
                        }
                    }
                }
            }
            else if (questionType == "slider")
            {
                // The slider has no "no value" check, so an entry is built whenever some answer's
                // text is not "-1". Its text is the slider value turned into a string.
                for (int i = 0; i < questionAnswers.Count; i++)
                {
                    if ("-1" != (string)questionAnswers[i]["answerText"])
                    {
                        JObject answerPayload = new JObject();
                        JObject answerContent = new JObject();

                        answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                        answerPayload.Add("answerText", controlSlider.Value.ToString());
                        answerContent["answerList"] = answerPayload;
                        answerContent["questionId"] = questionId;
                        questionPreviousAnswer.Add(answerContent);
                        break;
                    }
                }
            }
            else if(questionType == "nps")
            {
                // NPS follows the same path as stars: -1 means no score, and a match is found by
                // integer answerText.
                if (controlNps.Value != -1)
                {
                    for (int i = 0; i < questionAnswers.Count; i++)
                    {
                        if (controlNps.Value == (int)questionAnswers[i]["answerText"])
                        {
                            JObject answerPayload = new JObject();
                            JObject answerContent = new JObject();

                            answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                            answerPayload.Add("answerText", questionAnswers[i]["answerText"]);
                            answerContent["answerList"] = answerPayload;
                            answerContent["questionId"] = questionId;
                            questionPreviousAnswer.Add(answerContent);
                            break;
                        }
                    }
                }
            }
            else if (questionType == "notification")
            {
                // Every notification preference is copied into jobjPrefs, and uriCount counts the
                // ones set to true. The two are compared below to tell "all enabled" from "some
                // disabled".
                JObject jobjPrefs = new JObject();
                int uriCount = 0;

                foreach (KeyValuePair<string, bool> kvp in controlNotification.Value)
                {
                    jobjPrefs.Add(kvp.Key, kvp.Value);
                    if (kvp.Value == true)
                    {
                        uriCount++;
                    }
                }

                JObject answerPayload = new JObject();
                JObject answerContent = new JObject();
                for (int i = 0; i < questionAnswers.Count; i++)
                {
                    // When every preference is true, the first answer whose text is neither "-1"
                    // nor "0" is chosen. Otherwise the answer with text "0" is chosen. For
                    // example, 3 preferences with 2 true give 2 != 3, so the "0" answer is used.
                    // With no preferences, 0 == 0 takes the first branch.
                    if ((uriCount == jobjPrefs.Count && "-1" != (string)questionAnswers[i]["answerText"] && "0" != (string)questionAnswers[i]["answerText"])
                        || (uriCount != jobjPrefs.Count && "0" == (string)questionAnswers[i]["answerText"]))
                    {
                        answerPayload.Add("answerId", questionAnswers[i]["answerId"]);
                        answerPayload.Add("answerText", questionAnswers[i]["answerText"]);
                        break;
                    }
                }

                // The preference map is attached only when there is at least one preference, even
                // if no answer matched above.
                if (jobjPrefs.Count > 0)
                {
                    answerPayload.Add("answerUris", jobjPrefs);
                }

                // The payload can be empty when no answer matched and there were no preferences.
                // In that case nothing is added, and the empty path below runs.
                if (answerPayload.Count > 0)
                {
                    answerContent["answerList"] = answerPayload;
                    answerContent["questionId"] = questionId;
                    questionPreviousAnswer.Add(answerContent);
                }
            }

            // Only a non-empty result is merged, so an unanswered question never adds an empty
            // array to responseAnswers.
            if (questionPreviousAnswer.Count > 0)
            {
                responseAnswers.Merge(questionPreviousAnswer);
            }
            else
            {
                // With no entries built, CreateEmptyPayload is called instead, but only when
                // questionQuestion is set.
                if (questionQuestion != null)
                {
                    CreateEmptyPayload();
                }
            }
        }
    }
}
