/*
 * A menu item automation peer that reports no child elements, because GetChildrenCore returns
 * null.
 */
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TordeTec
{
    public class AccessibleMenuItemAutomationPeer : MenuItemAutomationPeer
    {
        public AccessibleMenuItemAutomationPeer(MenuItem owner) : base(owner)
        {
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            return null;
        }
    }
}
