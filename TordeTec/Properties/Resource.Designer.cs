using System.Resources;

namespace CyroVel.Properties
{
    /// <summary>
    /// The strings of Resource.resx (and of its culture satellites). Written by hand, because the
    /// XAML that names them is compiled before a generated class would exist.
    /// </summary>
    public class Resource
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("CyroVel.Properties.Resource", typeof(Resource).Assembly);

        public static string NarratorWindowTitle { get { return resourceManager.GetString("NarratorWindowTitle"); } }
        public static string NarratorNps0 { get { return resourceManager.GetString("NarratorNps0"); } }
        public static string NarratorNps10 { get { return resourceManager.GetString("NarratorNps10"); } }
        public static string NarratorStarsSingular { get { return resourceManager.GetString("NarratorStarsSingular"); } }
        public static string NarratorStarsPlural { get { return resourceManager.GetString("NarratorStarsPlural"); } }
        public static string VeneerButtonNext { get { return resourceManager.GetString("VeneerButtonNext"); } }
        public static string VeneerButtonSubmit { get { return resourceManager.GetString("VeneerButtonSubmit"); } }
        public static string VeneerSnoozeHour { get { return resourceManager.GetString("VeneerSnoozeHour"); } }
        public static string VeneerSnoozeHours { get { return resourceManager.GetString("VeneerSnoozeHours"); } }
        public static string VeneerStarsPromptMin { get { return resourceManager.GetString("VeneerStarsPromptMin"); } }
        public static string VeneerStarsPromptMax { get { return resourceManager.GetString("VeneerStarsPromptMax"); } }
        public static string VeneerNpsPromptMin { get { return resourceManager.GetString("VeneerNpsPromptMin"); } }
        public static string VeneerNpsPromptMax { get { return resourceManager.GetString("VeneerNpsPromptMax"); } }
        public static string VeneerTextErrorMax { get { return resourceManager.GetString("VeneerTextErrorMax"); } }
        public static string VeneerThanksMessage { get { return resourceManager.GetString("VeneerThanksMessage"); } }
        public static string VGT_FLIP_UI_TITLE { get { return resourceManager.GetString("VGT_FLIP_UI_TITLE"); } }
        public static string VGT_FLIP_UI_OK { get { return resourceManager.GetString("VGT_FLIP_UI_OK"); } }
        public static string VGT_FLIP_UI_SUCCESS { get { return resourceManager.GetString("VGT_FLIP_UI_SUCCESS"); } }
        public static string VGT_FLIP_UI_AUTOMATION_NAME { get { return resourceManager.GetString("VGT_FLIP_UI_AUTOMATION_NAME"); } }
        public static string VGT_FLIP_UI_ITEM_HPLOGO { get { return resourceManager.GetString("VGT_FLIP_UI_ITEM_HPLOGO"); } }
        public static string VGT_FLIP_UI_ITEM_SECURITYCODE { get { return resourceManager.GetString("VGT_FLIP_UI_ITEM_SECURITYCODE"); } }
        public static string VGT_FLIP_UI_ITEM_SNOOZE { get { return resourceManager.GetString("VGT_FLIP_UI_ITEM_SNOOZE"); } }
        public static string VGT_FLIP_UI_ITEM_ENTER { get { return resourceManager.GetString("VGT_FLIP_UI_ITEM_ENTER"); } }
        public static string VGT_FLIP_UI_ITEM_REJECT { get { return resourceManager.GetString("VGT_FLIP_UI_ITEM_REJECT"); } }
        public static string IDS_VALIDATION_PROMPT { get { return resourceManager.GetString("IDS_VALIDATION_PROMPT"); } }
        public static string IDS_VALIDATION_COMPANY_NAME { get { return resourceManager.GetString("IDS_VALIDATION_COMPANY_NAME"); } }
        public static string IDS_VALIDATION_SNOOZE_15_MIN { get { return resourceManager.GetString("IDS_VALIDATION_SNOOZE_15_MIN"); } }
        public static string IDS_VALIDATION_SNOOZE_30_MIN { get { return resourceManager.GetString("IDS_VALIDATION_SNOOZE_30_MIN"); } }
        public static string IDS_VALIDATION_SNOOZE_1_HR { get { return resourceManager.GetString("IDS_VALIDATION_SNOOZE_1_HR"); } }
        public static string IDS_VALIDATION_SNOOZE_2_HR { get { return resourceManager.GetString("IDS_VALIDATION_SNOOZE_2_HR"); } }
        public static string IDS_VALIDATION_SNOOZE_REBOOT { get { return resourceManager.GetString("IDS_VALIDATION_SNOOZE_REBOOT"); } }
        public static string IDS_ENTER_SECURITY_CODE { get { return resourceManager.GetString("IDS_ENTER_SECURITY_CODE"); } }
        public static string IDS_ENTER_CORRECT_SECURITY_CODE { get { return resourceManager.GetString("IDS_ENTER_CORRECT_SECURITY_CODE"); } }
    }
}
