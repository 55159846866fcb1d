/*
 * Reads the JSON campaign payload in CampaignPayload into the popup's campaign state: backend
 * settings, the target user or device, the logo, the title, the queue of top-level questions, and
 * the flags for progress and thank-you display. It also gives every question control the shared
 * logo and its "ControlStyle" style. It returns true whenever the payload is non-empty, even if
 * parsing threw partway through, so the state may be only partly set.
 */
using System;
using System.Windows;
using CyroVel;
using CyroVel.Properties;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using System.Management;

namespace TordeTec
{
    public partial class WindowPopup : Window
    {
        public bool ParsePayload()
        {
            if (CampaignPayload.Length > 0)
            {
                // Manufacturer starts from a fresh SystemDetails and goes through the optional
                // delegate, which may replace it.
                systemDetails = new SystemDetails();
                if (delegateGetManufacturer != null)
                    systemDetails.Manufacturer = delegateGetManufacturer(systemDetails.Manufacturer);
                try
                {
                    dynamic campaignData = JsonConvert.DeserializeObject(CampaignPayload);
                    var job = campaignData["job"];

                    foreach (var i in new [] { "tenantId", "dataCenter", "lengthOfOwnership", "repType" })
                    {
                        // For each key, a value under job.backend overrides the top-level job
                        // value; a key missing from both ends up null.
                        campaignBackend[i] = job[i]?.ToString();
                        if (job["backend"] != null && job["backend"][i] != null)
                            campaignBackend[i] = job["backend"][i]?.ToString();
                    }

                    campaignUserOrDevice = (string)job["userId"];
                    campaignIsDevice = false;
                    // An empty or missing userId falls back to deviceId and marks the campaign as
                    // device-targeted.
                    if (String.IsNullOrEmpty(campaignUserOrDevice))
                    {
                        campaignUserOrDevice = (string)job["deviceId"];
                        campaignIsDevice = true;
                    }

                    string cid="";
                    // A failure reading campaignId is logged and leaves cid empty, so the logo is
                    // then loaded with an empty id.
                    try
                    {
                        cid = (string)job["campaignId"];
                    }
                    catch (Exception e)
                    {
                        LogError("Exception while reading campaignId" + e.Message);
                        LogError("PayLoad Object" + campaignData);
                    }

                    BitmapImage bmp = LoadLogo(cid);
                    // Every control shares one bitmap; when none loads, the logos are collapsed
                    // rather than left blank.
                    foreach (Image controlLogo in new [] { controlThanks.Logo, controlThumbs.Logo, controlSelect.Logo, controlText.Logo, controlStars.Logo, controlSlider.Logo, controlNps.Logo, controlNotification.Logo })
                    {
                        if (bmp != null)
                            controlLogo.Source=bmp;
                        else
                            controlLogo.Visibility=System.Windows.Visibility.Collapsed;
                    }
                    if (bmp != null)
                        bmp.UriSource = null;

                    campaignCompany = (string)GetString(job["company"]);
                    campaignTitle = (string)GetString(job["title"]);
                    campaignProgressIndex = 0;
                    campaignProgressTotal = 0;
                    campaignProgressShow = true;
                    campaignQuestions = job["questionList"] ?? new JArray();
                    campaignNotificationOnly = true;


                    // Only questions without dependentQuestion are queued and counted toward
                    // progress. Any optionType other than "notification", after trimming and
                    // lowercasing, clears campaignNotificationOnly; for example, three
                    // notification items keep it true.
                    for (int i = 0; campaignQuestions.Count > i; i++)
                    {
                        JObject item = (JObject)campaignQuestions[i];
                        if (item["dependentQuestion"] == null)
                        {
                            campaignQuestionList.AddLast(job["questionList"][i]);
                            campaignProgressTotal++;
                        }
                        if (((string)item["optionType"]).ToLower().Trim() != "notification")
                            campaignNotificationOnly = false;
                    }

                    // Without progressShow, progress shows only when there is more than one
                    // top-level question: a count of 2 gives true, and 1 gives false.
                    campaignProgressShow = job["progressShow"] ?? (campaignProgressTotal>1);

                    foreach (UserControl item in new UserControl[] { controlThanks, controlThumbs, controlSelect, controlText, controlStars, controlSlider, controlNps, controlNotification })
                        item.Style = item.Resources["ControlStyle"] as Style;

                    // Without thanksShow, the thank-you screen is shown unless every question is a
                    // notification.
                    showThanks = job["thanksShow"] ?? (!campaignNotificationOnly);
                    controlThanks.TextTitle.Text = "";
                    // The title has just been cleared, so it always collapses here.
                    controlThanks.TextTitle.Visibility = controlThanks.TextTitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    controlThanks.TextQuestion.Text = (string)GetString(job["thanksMessage"], Resource.VeneerThanksMessage);
                }
                catch (Exception ex)
                {
                    // Errors are only logged; fields set before the failure keep their values and
                    // true is still returned.
                    LogError("Exception in parsing job payload : " + ex.Message);
                }

                return true;
            }
            return false;
        }
    }
}
