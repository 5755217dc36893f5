/*
 * A tab entry that stores its label text and a selected flag as dependency properties. Setting the
 * flag through IsSelected also restyles the entry's container and moves its side bar.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalteDor.Windows.Controls
{
    /// <summary>
    /// Interaction logic for VerticalTabMenuItem.xaml
    /// </summary>
    public partial class VerticalTabMenuItem : UserControl
    {
        private const string DefaultBarText = "Default";

        public static readonly DependencyProperty IsSelectedProperty
            = DependencyProperty.Register(
                "VTabMenuItemIsSelected",
                typeof(bool),
                typeof(VerticalTabMenuItem),
                new UIPropertyMetadata(false));

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(
                "VTabMenuItemText",
                typeof(string),
                typeof(VerticalTabMenuItem),
                new UIPropertyMetadata(DefaultBarText));

        public string Text
        {
            get { return GetValue(SourceProperty) as string; }
            set { SetValue(SourceProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set
            {
                // The restyling below runs only when IsSelected is assigned directly, as
                // VerticalTabMenu does. A binding or a SetValue call on the property bypasses this
                // setter and skips it.
                SetValue(IsSelectedProperty, value);
                // Finds the style by key through the resource tree. FindResource throws if the key
                // is missing.
                this.ItemContainer.Style = this.FindResource(value ? "VerticalTabMenuItemSelectedBackground" : "VerticalTabMenuItemBackground") as Style;
                // A selected entry shows its bar on the left edge; an unselected entry shows it on
                // the right.
                this.leftBar.HorizontalAlignment =  value ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            }
        }

        public VerticalTabMenuItem()
        {
            InitializeComponent();
        }
    }
}
