/*
 * Drives question-by-question navigation in the popup and keeps the answers as JSON. Next and
 * Previous first record the current question through CreateDefaultPayload, then call ShowQuestion,
 * and Next calls SendResponse(true) once ShowQuestion returns false. Answers live in
 * responseAnswers, a JArray of objects keyed by questionId, which CheckExistingPayload searches or
 * prunes and CreateEmptyPayload appends to.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for WindowPopup.xaml
    /// </summary>
    public partial class WindowPopup : Window
    {
        public string CampaignPayload { get; set; }
        public string ResponsePayload { get { return responsePayload.ToString(); } }
        public bool IsCampaignSurveyDone { get; set; }
        public bool IsQuestionRequired { get { return questionRequired; } }
        public int SnoozeCurrentCount { get; set; }
        public bool PulseUrgent { get; set; }

        internal void Next_Click(object sender, RoutedEventArgs e)
        {
            if (questionQuestion != null) CreateDefaultPayload();
            if (!ShowQuestion()) SendResponse(true);
        }

        internal void Previous_Click(object sender, RoutedEventArgs e)
        {
            if (questionQuestion != null) CreateDefaultPayload();
            campaignProgressIndex -= 2;
            ShowQuestion();
        }

        internal void Snooze_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag must hold integer text, and it is stored negated: a Tag of "15"
            // gives a responseExit of -15. Setting DialogResult then closes the dialog.
            responseExit = -(int.Parse((sender as AccessibleMenuItem).Tag.ToString()));
            this.DialogResult = true;
        }

        /// <summary>
        /// Returns true when responseAnswers holds an entry for questionId. With remove set, it
        /// instead rebuilds responseAnswers from the entries that don't match and always returns
        /// false, so a null list becomes an empty JArray.
        /// </summary>
        private bool CheckExistingPayload(int questionId, bool remove = false)
        {
            var response = false;

            var remainingAnswers = new JArray();
            if (responseAnswers != null)
            {
                foreach (JObject z in responseAnswers)
                {
                    if ((int)z["questionId"] != questionId)
                    {
                        remainingAnswers.Add(z);
                    }
                    else
                    {
                        response = true;
                    }
                }
            }

            if (remove)
            {
                responseAnswers = remainingAnswers;

                return false;
            }

            return response;
        }

        private void CreateEmptyPayload()
        {
            var responseList = questionQuestion["responseList"];
            var questionId = (int)questionQuestion["questionId"];

            // Adds nothing if the question already has an answer. Otherwise only the first
            // responseList entry whose answerText compares equal to "-1" is copied, as a single
            // object under answerList rather than an array, and nothing is added if no entry
            // matches.
            if (!CheckExistingPayload(questionId))
            {
                for (var i = 0; i < responseList.Count; i++)
                {
                    if (responseList[i]["answerText"] == "-1")
                    {
                        var blankAnswer = new JObject();
                        var answerSingle = new JObject();

                        answerSingle.Add("answerId", responseList[i]["answerId"]);
                        answerSingle.Add("answerText", responseList[i]["answerText"]);

                        blankAnswer["answerList"] = answerSingle;
                        blankAnswer["questionId"] = questionId;

                        responseAnswers.Add(blankAnswer);

                        return;
                    }
                }
            }
        }
    }
}
