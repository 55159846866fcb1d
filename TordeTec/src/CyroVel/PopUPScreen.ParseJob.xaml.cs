/*
 * Parses the job JSON held in JobPayload into the window's fields and controls. It reads the
 * question list, message, user or device id, company, tenant and campaign type. It then loads a
 * logo from the cache file named by campaignId, or falls back to the bundled image, and branches
 * on the campaign type. It returns true for a parsed Default, CustomURL or runnable Medallia job.
 * It returns false for an empty payload, an unhandled campaign type, or a Medallia job that cannot
 * run; in that last case it prepares an answer payload and sets ExitCode to 1.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System.Management;
using System.Windows.Interop;

namespace CyroVel
{
    public partial class PopUPScreen : Window
    {
        public bool ParseJobPayload()
        {
            // An empty payload skips all parsing and reaches the final return false.
            if (JobPayload.Length > 0)
            {
                try
                {
                    payLoadObject = JsonConvert.DeserializeObject(JobPayload);
                    var jobData = payLoadObject["job"];

                    questionList = jobData["questionList"];
                    message = jobData["message"];
                    welCtrl.Message = message;
                    userIdOrdeviceId = jobData["userId"];

                    // When campaignType is absent, the isMedalliaSurvey flag chooses between
                    // Medallia and Default. If reading or casting throws, the error is logged and
                    // iCampaignType keeps whatever value it already had.
                    try
                    {
                        if (jobData["campaignType"] != null)
                        {
                            iCampaignType = (CompaignType)jobData["campaignType"];
                        }
                        else
                        {
                            if (jobData["isMedalliaSurvey"] == true)
                            {
                                iCampaignType = CompaignType.Medallia;
                            }
                            else
                            {
                                //default
                                iCampaignType = CompaignType.Default;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        LogError("Exception while reading campaignType" + e.Message);
                        LogError("PayLoad Object" + payLoadObject);
                    }

                    // tenantId is read in its own try block, so a failure here is logged and
                    // parsing continues.
                    try
                    {
                        tenantId = jobData["tenantId"];
                    }
                    catch (Exception e)
                    {
                        LogError("Exception while reading tenantId" + e.Message);
                        LogError("PayLoad Object" + payLoadObject);
                    }

                    // userId takes priority, and deviceId is used only when userId is null or
                    // empty. bIsDeviceID records which one was taken, so the answer payload later
                    // writes the matching key.
                    if (string.IsNullOrEmpty(userIdOrdeviceId))
                    {
                        userIdOrdeviceId = jobData["deviceId"];
                        //flag to check if it has device id. "false" shows user id
                        bIsDeviceID = true;
                    }
                    else
                    {
                        bIsDeviceID = false;
                    }

                    companyName = jobData["company"];
                    if (!string.IsNullOrEmpty(companyName))
                    {
                        //Set Company Name
                        welCtrl.Company = companyName;
                    }

                    // campaignId names the cached logo file. For example, an id of abc gives the
                    // cache path with abc.bin appended.
                    string sLogo = "";
                    try
                    {
                        sLogo = jobData["campaignId"];
                    }
                    catch (Exception e)
                    {
                        LogError("Exception while reading campaignId" + e.Message);
                        LogError("PayLoad Object" + payLoadObject);
                    }

                    logoPath = GetCacheFilePath() + sLogo + ".bin";

                    // A null id counts as valid here, because the concatenation above turned it
                    // into an empty name and the path ends in just .bin. An id containing
                    // characters not allowed in file names is logged, and the bundled logo is used
                    // instead.
                    bool bLogoNameValid = sLogo == null || sLogo.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
                    if (!bLogoNameValid)
                    {
                        LogError("Invalid campaignId for logo file name: " + sLogo);
                    }

                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    if (bLogoNameValid && File.Exists(logoPath))
                    {
                        try
                        {
                            using (var stream = File.OpenRead(logoPath))
                            {
                                // OnLoad makes the decoder read the whole file during EndInit, so
                                // the image stays usable after the using block closes the stream.
                                bi.CacheOption = BitmapCacheOption.OnLoad;
                                bi.StreamSource = stream;
                                bi.EndInit();
                            }
                        }
                        catch (Exception e)
                        {
                            // If the cached file cannot be opened or decoded, a fresh BitmapImage
                            // pointed at the bundled logo replaces the one whose initialization
                            // failed.
                            LogError("Unable to load logo image: " + logoPath + " - " + e.Message);
                            bi = new BitmapImage();
                            bi.BeginInit();
                            bi.UriSource = new Uri(@"Images/HP_logo.png", UriKind.Relative);
                            bi.EndInit();
                            bi.UriSource = null;
                        }
                    }
                    else
                    {
                        bi.UriSource = new Uri(@"Images/HP_logo.png", UriKind.Relative);
                        bi.EndInit();
                    }

                    // The welcome and thank-you controls share the same image object.
                    welCtrl.Logo.Source = bi;
                    thankYouCtrl.Logo.Source = bi;
                    bi.UriSource = null;

                    switch (iCampaignType)
                    {
                        case CompaignType.Default:
                        {
                            LogInfo("Received Campaign type  :"+ iCampaignType.ToString());
                        }
                        break;
                        
                        case CompaignType.Medallia:
                        {
                            if (IsEnabledMedallia)
                            {
                                // surveyURL is preferred over medalliaSurveyURL. A missing URL is
                                // only logged and does not stop the survey.
                                if (jobData["surveyURL"] != null)
                                {
                                    medalliaURL = jobData["surveyURL"];
                                }
                                else
                                {
                                    medalliaURL = jobData["medalliaSurveyURL"];
                                }

                                if (string.IsNullOrEmpty(medalliaURL))
                                {
                                    LogError("Medallia URL missing");
                                }
                                systemDetails = new SystemDetails();
                            }

                            // When Medallia is off, the short-circuit skips
                            // systemDetails.IsDetailsAvalable. The inner null check covers a
                            // systemDetails that may not have been created in this call.
                            if(IsEnabledMedallia == false || systemDetails.IsDetailsAvalable() == false)
                            {
                                if(IsEnabledMedallia == false)
                                {
                                    LogInfo("Medallia toggled off.");
                                }

                                if(systemDetails != null && systemDetails.IsDetailsAvalable() == false)
                                {
                                    LogInfo("SKU or Model is missing");
                                }

                                // Instead of showing the survey, an answer payload is built with
                                // CreateMedalliaPayload(0). The question list is attached only if
                                // that call succeeds, and the id goes under deviceId or userId
                                // according to bIsDeviceID.
                                if (CreateMedalliaPayload(0))
                                {
                                    ansPayload["questionList"] = respQuestionList;
                                }

                                if (bIsDeviceID)
                                {
                                    ansPayload["deviceId"] = userIdOrdeviceId;
                                }
                                else
                                {
                                    ansPayload["userId"] = userIdOrdeviceId;
                                }
                                // This path sets ExitCode to 1 and returns false, whereas a
                                // Medallia job with details available breaks out of the switch and
                                // returns true.
                                ExitCode = 1;
                                return false;
                            }
                            else
                            {
                                LogInfo("SKU = \"" + systemDetails.SKUModel + "\" Model = \""+ systemDetails.UnitModel + "\"");
                            }
                        }
                        break;

                        case CompaignType.CustomURL:
                        {
                            // A missing custom URL is logged, but the method still returns true.
                            customURL = jobData["surveyURL"];
                            if (string.IsNullOrEmpty(customURL))
                            {
                                LogError("Custom URL missing");
                            }
                        }
                        break;
                        
                        default:
                            // Any campaign type matching none of the three handled cases, such as
                            // an integer with no listed member, ends parsing with false.
                            LogInfo("Received invalid Campaign type  :" + iCampaignType.ToString());
                            return false;
                    }
                }
                catch (Exception e)
                {
                    // An exception anywhere in the parse is logged, and control falls through to
                    // return true. Fields read before the failure keep their new values, and later
                    // ones keep their old values.
                    LogError("Exception in parsing job payload : " + e.Message);
                }

                return true;
            }

            return false;
        }
    }
}
