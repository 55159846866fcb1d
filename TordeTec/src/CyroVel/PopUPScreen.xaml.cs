/*
 * Turns a numeric choice into a response entry for the first question in questionList, and appends
 * it to the shared respQuestionList.
 */
namespace CyroVel
{
    using Newtonsoft.Json.Linq;

    public partial class PopUPScreen : System.Windows.Window
    {                
        #region Methods and Functions

        /// <summary>
        /// Returns false, adding nothing, when questionList is empty or no answer matches;
        /// responseList is still replaced by the first question's list.
        /// </summary>
        private bool CreateMedalliaPayload(int iReturn)
        {
            if (questionList.Count > 0)
            {
                var objQuestion = questionList[0];
                this.responseList = objQuestion["responseList"];
                int questionId = objQuestion["questionId"];
                for (int i = 0; i < responseList.Count; i++)
                {
                    JObject jObjQuestionResponse = new JObject();
                    JObject answerSet = new JObject();

                    // With iReturn 7, only an answer whose text is "7" matches; returning here
                    // means duplicate matches add just one entry.
                    if (responseList[i]["answerText"] == iReturn.ToString())
                    {
                        answerSet.Add("answerId", responseList[i]["answerId"]);
                        answerSet.Add("answerText", responseList[i]["answerText"]);


                        jObjQuestionResponse["answerList"] = answerSet;
                        jObjQuestionResponse["questionId"] = questionId;
                        respQuestionList.Add(jObjQuestionResponse);
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

    }
}
