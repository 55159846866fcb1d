/*
 * Builds a borderless, topmost, non-activating WPF window docked to the right edge of the screen
 * work area. It shows a campaign's questions one at a time through embedded user controls and
 * returns an exit code. The constructor creates every control and a scaled two-row grid, then
 * sizes and positions the window. ShowPopup parses the payload, builds the snooze menu, renders
 * the first question through Next_Click, and blocks in ShowDialog while display and high-contrast
 * handlers are attached. SetControl swaps the active control into the grid, SetButtons picks the
 * visible buttons from the progress index, and SetAccessibility reloads style and colour
 * dictionaries whenever high contrast toggles.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordeTec
{
    public partial class WindowPopup : Window
    {

        public string logoPath;
        /// <summary>
        /// The constructor sets all three delegates to null, so a caller assigns them after
        /// construction.
        /// </summary>
        public DelegateGetManufacturer delegateGetManufacturer;
        public DelegateLogInfo delegateLogInfo;
        public DelegateLogError delegateLogError;

        // inputs
        protected string campaignCompany;
        protected string campaignTitle;
        protected string campaignUserOrDevice;
        protected bool campaignIsDevice;
        protected dynamic campaignQuestions;
        protected bool campaignProgressShow;
        protected int campaignProgressIndex;
        protected int campaignProgressTotal;
        protected bool campaignNotificationOnly;
        /// <summary>
        /// ReplaceVariables reads the keys tenantId, dataCenter, lengthOfOwnership and repType with
        /// the indexer, so all four must be present or a KeyNotFoundException is thrown.
        /// </summary>
        protected Dictionary<string, string> campaignBackend = new Dictionary<string, string>();
        /// <summary>
        /// ShowPopup opens the window only when ParsePayload succeeds and this list holds at least
        /// one entry.
        /// </summary>
        protected LinkedList<JObject> campaignQuestionList = new LinkedList<JObject>();

        // outputs
        protected int responseExit;
        /// <summary>
        /// Starts at 0 in the constructor, becomes -99 when ShowPopup skips rendering for a busy
        /// user, and is whatever it holds when ShowPopup returns.
        /// </summary>
        protected JArray responseAnswers;
        protected JObject responsePayload;
        protected dynamic questionQuestion;
        protected dynamic questionAnswers;
        protected JArray questionPreviousAnswer;
        protected int questionId;
        protected string questionType;
        protected bool questionRequired;
        protected string questionTitle;
        protected string questionText;
        public int questionStarsCount;
        protected CyroVel.SystemDetails systemDetails;
        /// <summary>
        /// SetButtons offers the snooze button only while SnoozeCurrentCount is below this value.
        /// </summary>
        public int SnoozeMaxCount { get; set; } = 3; // 3 max snooze
        /// <summary>
        /// ShowPopup turns each entry into one snooze menu item whose Tag holds the hour count.
        /// </summary>
        public int[] SnoozeHours { get; set; } = new int[] { 1, 2, 4, 6 }; //1, 2, 4 or 6 hr

        // controls
        protected ControlThanks controlThanks;
        protected ControlThumbs controlThumbs;
        protected ControlSelect controlSelect;
        protected ControlText controlText;
        protected ControlStars controlStars;
        protected ControlSlider controlSlider;
        protected ControlNps controlNps;
        protected ControlNotification controlNotification;
        protected bool showThanks;
        protected Grid contentGrid;
        /// <summary>
        /// Placed in the star-sized row 0, which takes up the spare height so the active control in
        /// the auto-sized row 1 sits at the bottom of the full-height window; SetControl re-adds it
        /// after every Clear.
        /// </summary>
        protected TextBlock contentGridBuffer = new SilentTextBlock();
        /// <summary>
        /// A single menu shared by all controls: SetButtons attaches it to whichever snooze button
        /// is shown, and SetAccessibility restyles it with the controls.
        /// </summary>
        protected ContextMenu snoozeMenu = new ContextMenu();

        // get screen resolution
        public Rect GetScreen()
        {
            // returns the part of the screen without the taskbar
            System.Windows.Forms.Screen scr = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(0, 0));
            // Uses the screen containing point (0,0) and converts its working area from pixels to
            // device-independent units. For example, a 1920-pixel-wide work area at 150% DPI gives
            // 1280. X and Y stay 0, so Top is 0 and Bottom equals Height.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            return new Rect
            {
                Width = scr.WorkingArea.Width / dpi.DpiScaleX,
                Height = scr.WorkingArea.Height / dpi.DpiScaleY
            };
        }

        // get scale equates to 1 per 1080p, 2 for 4k and 0.66 for 768p
        public double GetScale()
        {
            // Divides the DIP width by 1920 (4 × 480) and clamps the result to 0.6666–2. For
            // example, 1920 gives 1.0, 3840 gives 2.0, 1366 gives about 0.711, and 1024 gives
            // 0.533, which is raised to 0.6666.
            return Math.Min(Math.Max(GetScreen().Width / 4 / 480, 0.6666), 2);
        }

        // source: http://www.unicode.org/Public/emoji/11.0/emoji-data.txt
        // category list: https://msdn.microsoft.com/en-us/library/system.globalization.unicodecategory
        public static string StripEmoji(string text)
        {
            // Null text throws at text.Length, since no null check runs first.
            StringBuilder result = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                // Each UTF-16 unit is tested on its own. Both halves of a surrogate pair are
                // dropped, so every character outside the Basic Multilingual Plane goes, not just
                // emoji. Variation selectors (NonSpacingMark) and the zero-width joiner (Format)
                // go too, so "Hi 👍" becomes "Hi ". Decomposed accent marks are removed as well.
                switch (CharUnicodeInfo.GetUnicodeCategory(c))
                {
                    case UnicodeCategory.OtherSymbol:
                    case UnicodeCategory.NonSpacingMark:
                    case UnicodeCategory.EnclosingMark:
                    case UnicodeCategory.Format:
                    case UnicodeCategory.Surrogate:
                        break;

                    default:
                        result.Append(c);
                        break;
                }
            }

            return result.ToString();
        }

        // return the first non-empty object as a string
        private string GetString(params object[] strings)
        {
            if (strings != null)
            {
                foreach (object s in strings)
                {
                    // Null entries count as empty. Non-string objects are judged by their
                    // ToString, and the match is returned trimmed. For example, GetString(null, "
                    // ", " a ") returns "a", and all-blank input returns "".
                    if (!String.IsNullOrWhiteSpace((s ?? "").ToString())) { return s.ToString().Trim(); }
                }
            }
            return "";
        }

        string ReplaceVariables(string url)
        {
            // Placeholders are applied in the listed order, matched case-insensitively. A filled
            // value replaces its placeholder after Uri.EscapeDataString, so serial "AB 1" turns
            // "?sn=%serialnumber%" into "?sn=AB%201". An empty or null value removes the
            // placeholder together with the nearest preceding ? or & and the text between them, so
            // "x?a=1&sn=%serialnumber%" becomes "x?a=1".
            return new Dictionary<string, string> {
                { "%langcode%", systemDetails.Lang },
                { "%inservicedate%", systemDetails.BornOnDate },
                { "%productnumber%", systemDetails.SKUModel },
                { "%serialnumber%", systemDetails.SerialNumber },
                { "%countrycode%", systemDetails.CountryCode },
                { "%manufacturer%", systemDetails.Manufacturer },
                { "%formfactor%", systemDetails.FormFactor },
                { "%subsysboardid%", systemDetails.SysBoardID },
                { "%modelname%", systemDetails.UnitModel },
                { "%companyname%", campaignCompany },
                { "%tenantid%", campaignBackend["tenantId"] },
                { "%datacenter%", campaignBackend["dataCenter"] },
                { "%lengthofownership%", campaignBackend["lengthOfOwnership"] },
                { "%reptype%", campaignBackend["repType"] }
            }
            .Aggregate(url, (current, kvp) => string.IsNullOrEmpty(kvp.Value) ?
                Regex.Replace(current, @"[\?\&][^\?\&]*?" + kvp.Key, "", RegexOptions.IgnoreCase) : Regex.Replace(current, kvp.Key, Uri.EscapeDataString(kvp.Value), RegexOptions.IgnoreCase));
        }

        string Unescape(string text)
        {
            // "\\r\\n" must be replaced before "\\n". Otherwise the pair would become a
            // backslash-r plus a newline, and then "\r\n" instead of a single "\n".
            return text
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\f", "\f")
                .Replace("\\t", "\t")
                .Replace("\\b", "\b");
        }

        string Escape(string text)
        {
            // CRLF is handled first so it becomes one "\\n" rather than "\\r\\n". As a result, a
            // CRLF round-tripped through Escape and Unescape comes back as a lone "\n".
            return text
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\f", "\\f")
                .Replace("\t", "\\t")
                .Replace("\b", "\\b");
        }

        /// <summary>
        /// The constructor configures a transparent, chromeless window that does not take focus.
        /// The embedded controls are created before SetAccessibility, because that method styles
        /// each of them.
        /// </summary>
        public WindowPopup()
        {
            Title = CyroVel.Properties.Resource.NarratorWindowTitle; // default title

            // window properties
            ShowInTaskbar = false;
            Background = Brushes.Transparent;
            BorderBrush = Brushes.Transparent;
            BorderThickness = new Thickness(8);
            WindowStyle = WindowStyle.None;
            Topmost = true;
            ShowActivated = false;          // Do not steal focus 
            // WPF accepts AllowsTransparency only with WindowStyle.None, which is set above.
            AllowsTransparency = true;      // Rounded corners
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // setup embedded controls
            controlThanks = new ControlThanks(this);
            controlThumbs = new ControlThumbs(this);
            controlSelect = new ControlSelect(this);
            controlText = new ControlText(this);
            controlStars = new ControlStars(this);
            controlSlider = new ControlSlider(this);
            controlNps = new ControlNps(this);
            controlNotification = new ControlNotification(this);

            // setup accessibility
            SetAccessibility();

            // size and position
            double scale = GetScale();

            contentGrid = new Grid();
            // The grid is laid out in 480-unit logical width and scaled as a whole, matching the
            // window width of 480 × scale set below.
            contentGrid.LayoutTransform = new ScaleTransform(scale, scale);
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
            contentGrid.HorizontalAlignment = HorizontalAlignment.Stretch;

            Content = contentGrid;

            var questionRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            contentGrid.RowDefinitions.Add(questionRow);
            contentGrid.Children.Add(contentGridBuffer);

            var thanksRow = new RowDefinition { Height = GridLength.Auto };
            contentGrid.RowDefinitions.Add(thanksRow);
            Grid.SetRow(controlThanks, 1);
            contentGrid.Children.Add(controlThanks);

            // With a 1920×1040 DIP work area at scale 1.0, the window is 1040 high, 480 wide, at
            // Top 0 and Left 1440.
            Rect workArea = GetScreen();
            Height = workArea.Bottom - workArea.Top;
            Width = 480 * scale;
            Top = workArea.Top;
            Left = workArea.Right - Width;
            WindowState = WindowState.Normal;

            responsePayload = new JObject();
            responseAnswers = new JArray();
            responseExit = 0;

            // eventing
            delegateGetManufacturer = null;
            delegateLogInfo = null;
            delegateLogError = null;
        }

        /// <summary>
        /// Serves satellite resource assemblies from resources embedded in the executing assembly.
        /// The handler takes effect only after Initialize has registered it.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);

            CultureInfo ci = assemblyName.CultureInfo;
            // The resource name is built from the requested culture with '-' replaced by '_', for
            // example "fr-CA" becomes "CyroVel.Resources.fr_CA.CyroVel.resources.dll".
            string resourceName = "CyroVel.Resources." + ci.Name.Replace("-", "_") + ".CyroVel.resources.dll";

            // unfortunately, we cannot load resources from a satellite assembly - we have to load it as a byte array and load in memory
            // https://stackoverflow.com/questions/2384592/loading-localized-resources-from-satellite-dll-in-c-sharp-net
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            byte[] content;
            using (var ms = new MemoryStream())
            {
                // A missing resource leaves the stream null, so the memory stream stays empty and
                // the length check below returns null.
                if (stream != null) { stream.CopyTo(ms); }
                content = ms.ToArray();
            }
            // When no embedded resource matches, null lets the runtime go on with its own lookup.
            return content.Length > 0 ? Assembly.Load(content) : null;
        }

        public static void Initialize()
        {
            // Registers on the whole AppDomain, and each call adds another subscription, so it is
            // meant to be called once before localized resources are loaded.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Repeats the constructor's scale and geometry steps so the window follows resolution or
        /// DPI changes; the two blocks must be kept in step.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            double scale = GetScale();
            contentGrid.LayoutTransform = new ScaleTransform(scale, scale);

            Rect workArea = GetScreen();
            Height = workArea.Bottom - workArea.Top;
            Width = 480 * scale;
            Top = workArea.Top;
            Left = workArea.Right - Width;
            WindowState = WindowState.Normal;
            InvalidateVisual();
        }

        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a HighContrast change triggers a restyle; other system parameter changes are
            // ignored.
            if (e.PropertyName == "HighContrast") { SetAccessibility(); }
        }

        private void SetAccessibility()
        {
            // The shared styles stay the same, and the colour file is ResourcesColorsContrast.xaml
            // or ResourcesColorsDefault.xaml depending on the current high-contrast setting.
            var resource = new ResourceDictionary { Source = new Uri($"CyroVel;component/Veneer/Resources.xaml", UriKind.Relative) };
            var colors = new ResourceDictionary { Source = new Uri($"CyroVel;component/Veneer/ResourcesColors{(SystemParameters.HighContrast ? "Contrast" : "Default")}.xaml", UriKind.Relative) };
            foreach (var control in new UserControl[] { controlThanks, controlThumbs, controlSelect, controlText, controlStars, controlSlider, controlNps, controlNotification })
            {
                // Clearing before adding keeps repeated calls, one per high-contrast toggle, from
                // stacking duplicate dictionaries.
                control.Resources.MergedDictionaries.Clear();
                control.Resources.MergedDictionaries.Add(resource);
                control.Resources.MergedDictionaries.Add(colors);

                // The snooze button, looked up by name, gets its own copy of both dictionaries as
                // well.
                if (control.FindName("ButtonSnooze") is AccessibleButtonSnooze button)
                {
                    button.Resources.MergedDictionaries.Clear();
                    button.Resources.MergedDictionaries.Add(resource);
                    button.Resources.MergedDictionaries.Add(colors);
                }

                // The select control re-applies accessibility to each child it currently holds,
                // and the text control refreshes its own.
                if (control == controlSelect)
                { foreach (UIElement child in controlSelect.Questions.Children) { controlSelect.UpdateAccessibility(child); } }
                else if (control == controlText)
                { controlText.UpdateAccessibility(); }
            }

            snoozeMenu.Resources.MergedDictionaries.Clear();
            snoozeMenu.Resources.MergedDictionaries.Add(resource);
            snoozeMenu.Resources.MergedDictionaries.Add(colors);
        }

        // show popup info and grab responses
        public int ShowPopup()
        {
            LogInfo("UICulture : " + Thread.CurrentThread.CurrentUICulture.Name);

            // If parsing fails, no window is shown and the exit code keeps its earlier value, 0
            // after construction.
            if (ParsePayload())
            {
                if (!PulseUrgent && Busy.IsUserBusy()) { responseExit = -99; } // fake result since we weren't able to render
                else if (campaignQuestionList.Count > 0)
                {
                    // The menu is rebuilt on every call, and Clear stops items from accumulating
                    // across calls.
                    snoozeMenu.Items.Clear();
                    foreach (int hours in SnoozeHours)
                    {
                        // remember that items exist in multiple visual trees, so multiple parents are not allowed -- the context menu needs its own instances
                        var menuItem = new AccessibleMenuItem { Header = $"{hours} {(hours == 1 ? CyroVel.Properties.Resource.VeneerSnoozeHour : CyroVel.Properties.Resource.VeneerSnoozeHours)}", Tag = hours };
                        menuItem.Click += new RoutedEventHandler(Snooze_Click);
                        snoozeMenu.Items.Add(menuItem);
                    }
                    snoozeMenu.Placement = PlacementMode.Bottom;
                    snoozeMenu.HorizontalOffset = -40;
                    snoozeMenu.VerticalOffset = -4;

                    // Renders the first question before the window is shown, which is why it gets
                    // null sender and event arguments.
                    Next_Click(null, null);
                    // The static event handlers are attached only while the dialog is open and
                    // detached once it closes, so the static events stop referencing the window.
                    SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
                    SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
                    // Runs again after Next_Click so controls populated for the first question,
                    // such as select children, and the current contrast state are styled before
                    // display.
                    SetAccessibility();
                    ShowDialog();   // keeps focus on this window
                    SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
                    SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
                }
            }

            LogInfo("Pop-up response exit: " + responseExit.ToString());

            return responseExit;
        }

        /// <summary>
        /// A null primary text hides the primary button. An empty string shows it as Submit on the
        /// last question (index equals total) or Next otherwise. For example, at 3 of 3 with "",
        /// the labels read Submit and the secondary button shows.
        /// </summary>
        public void SetButtons(string buttonPrimaryText, Button buttonPrimary, Button buttonSecondary, Button buttonSnooze, ColumnDefinition buttonMarginSpace, ColumnDefinition buttonPrimarySpace)
        {
            // render primary
            if (buttonPrimaryText == null)
            { buttonPrimary.Visibility = Visibility.Collapsed; }
            else
            {
                if (buttonPrimaryText == "") { buttonPrimaryText = campaignProgressIndex == campaignProgressTotal ? CyroVel.Properties.Resource.VeneerButtonSubmit : CyroVel.Properties.Resource.VeneerButtonNext; }
                buttonPrimary.Visibility = Visibility.Visible;
                (buttonPrimary.Content as TextBlock).Text = buttonPrimaryText;
            }

            // render secondary
            if (campaignProgressIndex == 1 && SnoozeCurrentCount < SnoozeMaxCount && snoozeMenu.Items.Count > 0 && !PulseUrgent)
            {
                buttonSnooze.ContextMenu = snoozeMenu;
                buttonSnooze.ContextMenu.PlacementTarget = buttonSnooze;
                buttonSecondary.Visibility = Visibility.Collapsed;
                buttonSnooze.Visibility = Visibility.Visible;
            }
            else if (campaignProgressIndex > 1)
            {
                buttonSecondary.Visibility = Visibility.Visible;
                buttonSnooze.Visibility = Visibility.Collapsed;
            }
            else
            {
                buttonSecondary.Visibility = Visibility.Collapsed;
                buttonSnooze.Visibility = Visibility.Collapsed;
            }

            // align and stretch primary
            if (buttonPrimaryText == null && buttonSnooze.Visibility == Visibility.Visible)
            {
                buttonMarginSpace.Width = new GridLength(0);
                buttonPrimarySpace.Width = new GridLength(0);
            }
            else
            {
                buttonMarginSpace.Width = new GridLength(12);
                buttonPrimarySpace.Width = new GridLength(1, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Places the control in row 1 after clearing the grid, so exactly two children remain: the
        /// buffer and the new control.
        /// </summary>
        private void SetControl(UIElement control, string question, UIElement focus)
        {
            Grid.SetRow(control, 1);
            contentGrid.Children.Clear();
            contentGrid.Children.Add(contentGridBuffer);
            contentGrid.Children.Add(control);

            // layout then focus, but skip during constructor phase -- only necessary for fields being updated with prior answer text
            InvalidateMeasure();
            InvalidateArrange();
            // Layout runs synchronously so a text box has its final size before the caret and
            // scroll position are set below.
            UpdateLayout();
            // Focus and announcement handling run only when a prior answer exists, so focus must
            // be non-null in that case.
            if (questionPreviousAnswer != null)
            {
                // Prefixes the accessible name with the question and a " ,,, " marker so a screen
                // reader announces the question with the control.
                AutomationProperties.SetName(focus, question + " ,,, " + AutomationProperties.GetName(focus));
                // The timer stops itself on its first tick, so it fires once after 100 ms. The
                // greedy pattern then strips everything up to the last marker, restoring the
                // control's own name.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) }; // let first notification get processed before revealing prior answer
                timer.Tick += (sender, e) =>
                {
                    (sender as DispatcherTimer).Stop();
                    AutomationProperties.SetName(focus, Regex.Replace(AutomationProperties.GetName(focus), "^.* ,,, ", ""));
                };
                // Moves the caret and scroll to the end so the prior answer's last text is visible
                // and typing continues after it.
                if (focus is TextBox)
                {
                    (focus as TextBox).CaretIndex = (focus as TextBox).Text.Length;
                    (focus as TextBox).ScrollToEnd();
                }
                focus.Focus();
                timer.Start();
            }
        }
    }
}
