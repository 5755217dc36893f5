/*
 * Wraps a ListBox of tab entries. When the user picks an entry, that entry is marked selected and
 * every other entry is cleared, and only then is SelectionChanged raised with the chosen entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace JalteDor.Windows.Controls
{
    /// <summary>
    /// Interaction logic for VerticalTabMenu.xaml
    /// </summary>
    public partial class VerticalTabMenu : System.Windows.Controls.UserControl
    {
        public VerticalTabMenu ()
        {
            InitializeComponent();
        }

        public event EventHandler<VerticalTabMenuItem> SelectionChanged;

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        [System.ComponentModel.Bindable(true)]
        public ItemCollection Items
        {
            get
            {
                // Returns null until InitializeComponent has created the ListBox; after that,
                // entries added here are the ListBox's own items.
                return this.contextListBox != null ? this.contextListBox.Items : null;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = this.contextListBox.SelectedItem as VerticalTabMenuItem;
            // A cleared selection or a non-VerticalTabMenuItem selection leaves the entry states
            // alone and raises no event.
            if (selected == null) return;
            foreach (var item in this.contextListBox.Items)
            {
                (item as VerticalTabMenuItem).IsSelected = (bool)((item as VerticalTabMenuItem) == selected);
            }
            // Raised after the states are updated, so handlers already see the new highlight.
            this.SelectionChanged?.Invoke(this, selected);
        }
    }
}
