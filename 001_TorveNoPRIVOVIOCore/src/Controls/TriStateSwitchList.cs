/*
 * Shows a list of tags with one button per row. Each tap on the button steps the row item's Value
 * from not set to yes to no and back to not set, and the button shows the value as "-", "Yes" or
 * "No" through ValueText. The item raises PropertyChanged on every set, which keeps the one-way
 * bound button text in step with taps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// One tag: Value 1 it applies, -1 it doesn't, 0 not set.
    /// </summary>
    public class TriStateSwitchItem : INotifyPropertyChanged
    {
        private long _Value;

        public string ID { get; set; }
        public string Name { get; set; }

        public long Value
        {
            get { return _Value; }
            // The event fires on every set, even when the value is unchanged. The bound button
            // text can only follow a tap because this event is raised.
            set { _Value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// A list of tags, a row each with its name and a control that steps through not set, yes and no.
    /// </summary>
    public class TriStateSwitchList : ListView
    {
        public TriStateSwitchList(string id, IEnumerable<TriStateSwitchItem> items)
        {
            AutomationId = id;
            ItemsSource = items;
            RowHeight = 50;
            ItemTemplate = new DataTemplate(() =>
            {
                Label name = new Label { FontSize = Lib.FontSize(NamedSize.Default), VerticalOptions = LayoutOptions.Center };
                name.SetBinding(Label.TextProperty, "Name");
                Button state = new Button { TextColor = Color.White, BackgroundColor = Lib.ThemeColour };
                state.SetBinding(Button.TextProperty, "Value", converter: new ValueText());
                state.Clicked += (sender, e) =>
                {
                    // The button takes the row item as its BindingContext from the ViewCell, so
                    // the cast assumes the list holds TriStateSwitchItem objects.
                    TriStateSwitchItem item = (TriStateSwitchItem)state.BindingContext;
                    // Traced: 0 becomes 1 (Yes), 1 becomes -1 (No), and -1 becomes 0 (-). The
                    // converter expects Value to stay between -1 and 1.
                    item.Value = item.Value == 1 ? -1 : item.Value + 1;
                };
                return new ViewCell { View = CF.CreateGridRow(name, state, 0, 80, 5) };
            });
        }

        private class ValueText : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Value plus 1 picks the text: -1 gives index 0, "No"; 0 gives "-"; 1 gives "Yes".
                // The cast needs the bound value to be a boxed long.
                return new[] { "No", "-", "Yes" }[(long)value + 1];
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The binding is one-way, so the text is never converted back.
                throw new NotSupportedException();
            }
        }
    }
}
