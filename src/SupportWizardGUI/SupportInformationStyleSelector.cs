/*
 * Picks a WPF style for each displayed item: GroupStyle for ISupportInformationGroup items,
 * CategoryStyle for ISupportInformationCategory items, and InformationStyle for anything else,
 * including null. The group test runs first, so an item implementing both interfaces gets
 * GroupStyle.
 */
using System.Windows;
using System.Windows.Controls;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    class SupportInformationStyleSelector : StyleSelector
    {
        internal Style GroupStyle { get; set; }
        internal Style CategoryStyle { get; set; }
        internal Style InformationStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            Style style = InformationStyle;
            if(item is ISupportInformationGroup)
            {
                style = GroupStyle;
            }
            else if(item is ISupportInformationCategory)
            {
                style = CategoryStyle;
            }
            return style;
        }
    }
}
