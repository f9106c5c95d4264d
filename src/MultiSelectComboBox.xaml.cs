using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EVRIRIX
{
    /// <summary>
    /// Drop-down of MCU names, each with a check box, and an "ALL" entry that checks or clears
    /// every name. SelectedItems holds the names checked now, never "ALL".
    /// </summary>
    public partial class MultiSelectComboBox : UserControl
    {
        private const string AllName = "ALL";
        private readonly ObservableCollection<McuItem> items = new ObservableCollection<McuItem>();
        private ObservableCollection<string> selectedItems = new ObservableCollection<string>();

        public MultiSelectComboBox()
        {
            InitializeComponent();
            comb.ItemsSource = items;
        }

        public IEnumerable<string> MulItemsSource
        {
            get { return items.Skip(1).Select(m => m.Name).ToList(); }
            set
            {
                items.Clear();
                items.Add(new McuItem { Name = AllName });
                foreach (string name in value)
                    items.Add(new McuItem { Name = name });
                SelectedItems = selectedItems;
            }
        }

        /// <summary>
        /// Setting it checks exactly the listed names. A new collection is made on every change,
        /// so one handed to a patch thread is not changed under it.
        /// </summary>
        public ObservableCollection<string> SelectedItems
        {
            get { return selectedItems; }
            set
            {
                foreach (McuItem item in items.Skip(1))
                    item.IsChecked = value.Contains(item.Name);
                UpdateSelection();
            }
        }

        private void UpdateSelection()
        {
            var mcus = items.Skip(1).ToList();
            if (items.Count > 0)
                items[0].IsChecked = mcus.Count > 0 && mcus.All(m => m.IsChecked);
            selectedItems = new ObservableCollection<string>(mcus.Where(m => m.IsChecked).Select(m => m.Name));
            checkedText.Text = string.Join(", ", selectedItems);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var clicked = (McuItem)((CheckBox)sender).DataContext;
            if (clicked == items[0])
                foreach (McuItem item in items.Skip(1))
                    item.IsChecked = clicked.IsChecked;
            UpdateSelection();
        }

        // A row picked outside its check box would replace the closed box's text, so the pick is
        // undone; only the check boxes change the selection.
        private void comb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comb.SelectedIndex != -1)
                comb.SelectedIndex = -1;
        }

        private class McuItem : INotifyPropertyChanged
        {
            private bool isChecked;

            public string Name { get; set; }

            public bool IsChecked
            {
                get { return isChecked; }
                set
                {
                    isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
