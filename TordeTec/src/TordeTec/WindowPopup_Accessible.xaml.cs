/*
 * WPF control subclasses that swap in custom UI Automation peers. The button, progress bar and
 * text block peers report their owner as a control element only while it is not Collapsed. As a
 * result, automation clients skip collapsed ones, while Hidden elements still count.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TordeTec
{
    public class AccessibleButton : Button
    {
        /// <summary>
        /// WPF calls this when the automation tree needs a peer for the control.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleButtonAutomationPeer(this);
        }
    }

    public class AccessibleButtonAutomationPeer : ButtonAutomationPeer
    {
        public AccessibleButtonAutomationPeer(Button owner) : base(owner) { }
        /// <summary>
        /// Returning null gives the button no automation children, so its inner content is not
        /// exposed as separate elements.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore() { return null; }
        protected override bool IsControlElementCore() { return !(Owner.Visibility == Visibility.Collapsed); }
    }


    public class AccessibleProgressBar : ProgressBar
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleProgressBarAutomationPeer(this);
        }
    }

    public class AccessibleProgressBarAutomationPeer : ProgressBarAutomationPeer
    {
        public AccessibleProgressBarAutomationPeer(ProgressBar owner) : base(owner) { }
        protected override bool IsControlElementCore() { return !(Owner.Visibility == Visibility.Collapsed); }
    }


    public class AccessibleTextBlock : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleTextBlockAutomationPeer(this);
        }
    }

    public class AccessibleTextBlockAutomationPeer : TextBlockAutomationPeer
    {
        public AccessibleTextBlockAutomationPeer(TextBlock owner) : base(owner) { }
        protected override bool IsControlElementCore() { return !(Owner.Visibility == Visibility.Collapsed); }
    }


    public class AccessibleMenuItem : MenuItem
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleMenuItemAutomationPeer(this);
        }
    }
}
