/*
 * Text blocks and images whose automation peers report no name and are never control elements, so
 * UI Automation clients reading the control view skip them. ControlSelect types each
 * MetadataStruct.promptText as SilentTextBlock.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation.Peers;

namespace TordeTec
{
    public class SilentTextBlock : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new SilentTextBlockAutomationPeer(this);
        }
    }

    public class SilentTextBlockAutomationPeer : TextBlockAutomationPeer
    {
        public SilentTextBlockAutomationPeer(TextBlock owner) : base(owner) { }
        protected override String GetNameCore() { return null; }
        protected override bool IsControlElementCore() { return false; }
    }


    public class SilentImage : Image
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new SilentImageAutomationPeer(this);
        }
    }

    public class SilentImageAutomationPeer : ImageAutomationPeer
    {
        public SilentImageAutomationPeer(Image owner) : base(owner) { }
        protected override String GetNameCore() { return null; }
        protected override bool IsControlElementCore() { return false; }
    }
}
