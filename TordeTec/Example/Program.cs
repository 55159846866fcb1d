using System;
using TordeTec;

namespace CyroVelExample
{
    /// <summary>
    /// Does the host's part for the survey pop-up: shows a two-question campaign and prints what
    /// the pop-up returns. Runs on Windows only (WPF).
    /// </summary>
    public static class Program
    {
        private const string Campaign = @"{""job"":{""userId"":""example-user"",""campaignId"":""example"",""company"":""Example Company"",""title"":""Example survey"",
            ""questionList"":[
                {""questionId"":1,""optionType"":""thumbs"",""questionText"":""Did the last update go well?"",
                 ""responseList"":[{""answerId"":11,""answerText"":""Like""},{""answerId"":12,""answerText"":""Dislike""},{""answerId"":13,""answerText"":""-1""}]},
                {""questionId"":2,""optionType"":""text"",""questionText"":""What could be better?"",""questionRequired"":false,
                 ""responseList"":[{""answerId"":21,""answerText"":""text""},{""answerId"":22,""answerText"":""-1""}]}]}}";

        [STAThread]
        public static void Main()
        {
            WindowPopup.Initialize();
            var popup = new WindowPopup
            {
                CampaignPayload = Campaign,
                SnoozeCurrentCount = 0,
                delegateLogInfo = Console.WriteLine,
                delegateLogError = Console.Error.WriteLine
            };
            Console.WriteLine("ShowPopup: " + popup.ShowPopup());
            Console.WriteLine("ResponsePayload: " + popup.ResponsePayload);
        }
    }
}
