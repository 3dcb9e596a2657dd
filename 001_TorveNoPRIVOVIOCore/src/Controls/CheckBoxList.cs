using System.Collections.Generic;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// One on/off option; CF.FindControl returns it by ID from a CheckBoxList.
    /// </summary>
    public class CheckBoxItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>
    /// A list of options, a row each with its name and a switch bound to Selected.
    /// </summary>
    public class CheckBoxList : ListView
    {
        public CheckBoxList(string id, IEnumerable<CheckBoxItem> items)
        {
            AutomationId = id;
            ItemsSource = items;
            RowHeight = 50;
            ItemTemplate = new DataTemplate(() =>
            {
                Label name = new Label { FontSize = Lib.FontSize(NamedSize.Default), VerticalOptions = LayoutOptions.Center };
                name.SetBinding(Label.TextProperty, "Name");
                Switch toggle = new Switch { OnColor = Lib.ThemeColour };
                toggle.SetBinding(Switch.IsToggledProperty, "Selected", BindingMode.TwoWay);
                return new ViewCell { View = CF.CreateGridRow(name, toggle, 0, 60, 5) };
            });
        }
    }
}
