/*
 * A text box whose automation peer reports its localized control type as "text", so accessibility
 * clients see that type instead of the one the base text box peer reports.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace JalteDor.Windows.Automation
{
    public class ConsoleTextBox : TextBox
    {
        protected override AutomationPeer OnCreateAutomationPeer ()
        {
            return new ConsoleTextBoxAutomationPeer (this);
        }
    }

    class ConsoleTextBoxAutomationPeer : TextBoxAutomationPeer
    {
        protected override string GetLocalizedControlTypeCore () => "text";

        public ConsoleTextBoxAutomationPeer (TextBox owner) : base (owner)
        {
        }
    }
}
