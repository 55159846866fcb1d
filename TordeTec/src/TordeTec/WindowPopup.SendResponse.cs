/*
 * Finishes a campaign survey by filling in the remaining questions with empty answers, attaching
 * the answer list and the user or device identifier to the response payload, then either showing a
 * thanks control or closing the dialog. The logging helpers pass messages on to optional
 * delegates.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Shell;

namespace TordeTec
{
    public partial class WindowPopup : Window
    {
        internal void SendResponse(bool bSubmit)
        {
            IsCampaignSurveyDone = bSubmit;
            if (campaignQuestions != null)
            {
                // CreateEmptyPayload runs once for each question not yet reached; for example,
                // index 2 of total 5 handles questions 2, 3 and 4, leaving the index at 5.
                if (campaignProgressIndex < campaignProgressTotal)
                {
                    do
                    {
                        questionQuestion = campaignQuestionList.ElementAt(campaignProgressIndex);
                        CreateEmptyPayload();
                        campaignProgressIndex++;
                    }
                    while (campaignProgressIndex < campaignProgressTotal);
                }
                responsePayload["questionList"] = responseAnswers;
                responsePayload[campaignIsDevice ? "deviceId" : "userId"] = campaignUserOrDevice;
                responseExit = 1;
            }
            // The thanks control appears only when submitting with showThanks set; otherwise
            // setting DialogResult closes a window shown through ShowDialog.
            if (showThanks & bSubmit)
            {
                SetControl(controlThanks, controlThanks.TextQuestion.Text, controlThanks.ButtonClose);
            }
            else
            {
                DialogResult = true;
            }
        }

        protected void LogInfo(string sMessage)
        {
            // Logging does nothing when no delegate is assigned.
            delegateLogInfo?.Invoke(sMessage);
        }

        protected void LogError(string sMessage)
        {
            delegateLogError?.Invoke(sMessage);
        }
    }
}
