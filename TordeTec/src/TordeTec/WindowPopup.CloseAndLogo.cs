/*
 * Handles the popup's close paths and campaign logo loading. OnClose builds a default payload and
 * sends it; SnoozeOnClose sets responseExit to -1 and ends the dialog with a true result. LoadLogo
 * reads a campaign's .bin file as an image, or returns null when the file is absent or unreadable.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TordeTec
{
    public partial class WindowPopup : Window
    {
        internal void OnClose()
        {
            CreateDefaultPayload();
            // The flag is true only when there is exactly one question and its optionType, trimmed
            // and lowercased, equals notification.
            SendResponse(campaignQuestionList.Count() == 1 && campaignQuestionList.ElementAt(0)["optionType"].ToString().ToLower().Trim() == "notification");
        }

        internal void SnoozeOnClose()
        {
            responseExit = -1;
            DialogResult = true;
        }

        private BitmapImage LoadLogo(string campaignId)
        {
            // Since + binds tighter than ??, the CommonApplicationData subfolder is used only when
            // logoPath is null.
            string imagePath = System.IO.Path.Combine(logoPath ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\IXVEVO PelroRa UIUser\\Campaign\\", campaignId + ".bin");
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            if (System.IO.File.Exists(imagePath))
            {
                try
                {
                    using (var stream = System.IO.File.OpenRead(imagePath))
                    {
                        // OnLoad decodes the image during EndInit, so the bitmap stays usable
                        // after the stream is disposed.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = stream;
                        img.EndInit();
                    }
                }
                catch (Exception e)
                {
                    LogError("Unable to load logo image: " + imagePath + " - " + e.Message);
                    img = null;
                }
            }
            else
            {
                img = null;
            }

            return img;
        }
    }
}
