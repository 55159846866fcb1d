/*
 * Turns the user's answer to the current popup question into JSON entries appended to
 * respQuestionList. CreateAnsPayload reads the question index, the option type and the option list
 * in responseList. It also reads the control state: the star count, the toggle buttons or the
 * like/dislike value. It maps the chosen option text back to its answerId and adds one object
 * holding answerList and questionId per chosen option. When a selection or thumbs question has no
 * answer, it defers to CreateEmptyPayload with the same index.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Management;
using Newtonsoft.Json;


namespace CyroVel
{
    /// <summary>
    /// Interaction logic for PopUPScreen.xaml
    /// </summary>
    public partial class PopUPScreen : Window
    {



        #region  Ans Payload Creation

        /// <summary>
        /// Entries are appended, never replaced, so calling this twice for the same question leaves
        /// duplicate entries in respQuestionList.
        /// </summary>
        private void CreateAnsPayload()
        {
            // An index of -1 or below means no question is active, and nothing is added at all.
            if(iQuestion > -1)
            {
                switch (optionType)
                {
                    case "Satisfaction":
                    case "Stars":
                        {
                            // A star count of zero or less becomes "-1", so with iStarSelected 4
                            // the loop looks for an option whose text is "4", and with 0 it looks
                            // for an option text "-1".
                            string  strSelected = iStarSelected > 0 ? iStarSelected.ToString() : "-1";
                            for ( int i = 0; i < responseList.Count; i++ )
                            {
                                JObject jObject = new JObject();
                                JObject answerObject = new JObject();
                                // Only the first matching option is used; if no option text equals
                                // strSelected, nothing is appended for this question and no empty
                                // payload is created.
                                if ( responseList[i]["answerText"].ToString() == strSelected )
                                {
                                    answerObject.Add("answerId", responseList[i]["answerId"]);
                                    answerObject.Add("answerText", responseList[i]["answerText"]);
                                    jObject["answerList"] = answerObject;
                                    jObject["questionId"] = questionID;
                                    respQuestionList.Add(jObject);

                                    break;
                                }

                            }
                        }
                        break;
                    case "Multiselect":
                    case "SingleSelect":
                    case "radio":
                        {
                            bool bNoAnswer = true;
                            // Each checked toggle adds its own entry with the same questionId, so
                            // a multiselect with two boxes ticked yields two entries.
                            foreach (UIElement uiElem in questionCtrl.ResponseList.Children)
                            {
                                if (uiElem is ToggleButton)
                                {
                                    ToggleButton tbtn = uiElem as ToggleButton;
                                    if (tbtn.IsChecked == true)
                                    {

                                        JObject jObject = new JObject();
                                        JObject answerObject = new JObject();
                                        // The entry built here is appended after the loop whether
                                        // or not an option matched, in which case answerObject
                                        // stays empty.
                                        for (int i = 0; i < responseList.Count; i++)
                                        {
                                            if (responseList[i]["answerText"] == (tbtn.Content as TextBlock).Text)
                                            {
                                                answerObject.Add("answerId", responseList[i]["answerId"]);
                                                answerObject.Add("answerText", responseList[i]["answerText"]);
                                                break;
                                            }

                                        }
                                        jObject["answerList"] = answerObject;
                                        jObject["questionId"] = questionID;
                                        respQuestionList.Add(jObject);
                                        bNoAnswer = false;
                                    }

                                }

                            }
                            // Any checked toggle clears this flag, so the empty payload is created
                            // only when none of the buttons is checked.
                            if (bNoAnswer)
                            {
                                CreateEmptyPayload(iQuestion);
                            }
                        }
                        break;
                    case "Thumbs":
                        // Thumbs type
                        if (likeDislike.Value != "-1")
                        {
                            // A likeDislike value of "-1" means neither thumb was chosen, which
                            // routes to CreateEmptyPayload instead of this lookup.
                            JObject jObject = new JObject();
                            JObject answerObject = new JObject();
                            for (int i = 0; i < responseList.Count; i++)
                            {
                                if (responseList[i]["answerText"] == likeDislike.Value)
                                {
                                    answerObject.Add("answerId", responseList[i]["answerId"]);
                                    answerObject.Add("answerText", responseList[i]["answerText"]);
                                    break;
                                }

                            }
                            // answerList holds a single object rather than an array, the same
                            // shape the other branches produce.
                            jObject["answerList"] = answerObject;
                            jObject["questionId"] = questionID;
                            respQuestionList.Add(jObject);
                        }
                        else
                           CreateEmptyPayload(iQuestion);
                        break;
                    // Any other option type, including case or spelling variants of the names
                    // above, adds nothing to respQuestionList.
                    default:
                        break;
    
                }

            }


        }
    }
    #endregion

}
