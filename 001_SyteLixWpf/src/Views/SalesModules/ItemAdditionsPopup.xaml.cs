/*
 * Lets the user pick additions for one item from a fixed list of check boxes plus a free-text box,
 * and returns them as one comma-separated string. The constructor splits the prior string, checks
 * each fixed entry it contains and puts the leftover pieces into the custom box. Confirm rebuilds
 * the string from the checked boxes followed by the custom text. Callers read Confirmed and
 * ResultAdditionsText after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SyteLix.Wpf.Views.SalesModules
{
    public partial class ItemAdditionsPopup : Window
    {
        public bool Confirmed { get; private set; }
        public string ResultAdditionsText { get; private set; } = string.Empty;

        private static readonly string[] CommonAdditions = new[]
        {
            "بدون سكر", "زيادة سكر", "بدون حليب", "زيادة حليب", "بدون ثلج",
            "حار", "بدون بصل", "بدون طماطم", "زيادة جبن", "صوص إضافي"
        };

        private readonly List<CheckBox> _checkBoxes = new();

        public ItemAdditionsPopup(string itemName, string existingAdditions)
        {
            InitializeComponent();
            ItemNameText.Text = itemName;

            // Pieces are only trimmed, not filtered, so an empty piece from "a,,b" is kept and
            // passes into the custom text.
            var existing = string.IsNullOrWhiteSpace(existingAdditions)
                ? new List<string>()
                : existingAdditions.Split(',').Select(x => x.Trim()).ToList();

            foreach (var addition in CommonAdditions)
            {
                var cb = new CheckBox
                {
                    Content = addition,
                    Style = (Style)FindResource("AdditionCheckBox"),
                    IsChecked = existing.Contains(addition)
                };
                _checkBoxes.Add(cb);
                AdditionsPanel.Children.Add(cb);
            }

            // Remaining existing text goes to the custom addition text box
            var checkedSet = new HashSet<string>(CommonAdditions);
            var remaining = existing.Where(x => !checkedSet.Contains(x)).ToList();
            if (remaining.Any())
                CustomAdditionTB.Text = string.Join(", ", remaining);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var selected = _checkBoxes
                .Where(cb => cb.IsChecked == true)
                .Select(cb => cb.Content.ToString()!)
                .ToList();

            // The custom text is added as one entry after the checked ones and keeps any commas
            // inside it. A blank box adds nothing.
            if (!string.IsNullOrWhiteSpace(CustomAdditionTB.Text))
                selected.Add(CustomAdditionTB.Text.Trim());

            // Example: checked boxes A and B plus custom text "c" give "A, B, c". With nothing
            // selected the result is an empty string.
            ResultAdditionsText = string.Join(", ", selected);
            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // ResultAdditionsText stays empty here, because only Confirm sets it.
            Confirmed = false;
            DialogResult = false;
            Close();
        }
    }
}
