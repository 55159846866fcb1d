/*
 * Builds a placeholder answer for one question. It finds the question's first response whose
 * answerText is "-1" and appends that response's answerId and answerText, with the questionId, to
 * respQuestionList.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace CyroVel
{
    public partial class PopUPScreen : Window
    {
        private void CreateEmptyPayload(int iIndex)
        {
            // A negative index adds nothing.
            if (iIndex > -1)
            {
                var responseItem = questionList[iIndex];
                // Also replaces the responseList field, which the loop then reads.
                responseList = responseItem["responseList"];

                int nKeyId = responseItem["questionId"];
                for (int i = 0; i < responseList.Count; i++)
                {
                    if (responseList[i]["answerText"] == "-1")
                    {
                        JObject oAnswer = new JObject();
                        JObject oResponseJson = new JObject();

                        oResponseJson.Add("answerId", responseList[i]["answerId"]);
                        oResponseJson.Add("answerText", responseList[i]["answerText"]);

                        oAnswer["answerList"] = oResponseJson;
                        oAnswer["questionId"] = nKeyId;

                        respQuestionList.Add(oAnswer);

                        // Stops at the first match, so each call appends at most one entry.
                        break;
                    }
                }
            }
        }
    }
}
