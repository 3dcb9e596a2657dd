/*
 * Builds the app's Xamarin.Forms screens in code and reads or writes their controls by
 * AutomationId. The builders create themed headers, inputs and links, plus a page shell that
 * places the content under a hidden overlay. FindControl walks a built tree depth first to reach a
 * control by its AutomationId. The Get and Set helpers cast what FindControl returns to the
 * control type they expect. The progress overlay's Cancel button writes the static DB.cancel_sync
 * flag, which ties this UI to the sync state held in DB.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// Holds only static builders and lookups, so it keeps no state of its own, and each builder
    /// call returns new controls.
    /// </summary>
    internal class CF
    {

        /// <summary>
        ///  Find UI Control
        /// </summary>
        public static Object FindControl(Object container, string id)
        {
            // The cast requires container to be a View. The node's own AutomationId is tested
            // before its children, so a container can match itself.
            View v = (View)container;

            if (v.AutomationId == id)
            {
                return v;
            }
            Object o = null;
            // Dispatch is on the full runtime type name, so only these exact types are descended
            // into. Any other view, including types derived from these, is tested only on its own
            // AutomationId, and the method then returns null.
            switch (container.GetType().ToString())
            {
                case "Xamarin.Forms.StackLayout":
                    
                    // Children are searched in the order they were added, and the first
                    // depth-first match wins, so duplicate ids resolve to the earliest one.
                    foreach (View i in ((StackLayout)container).Children)
                    {
                        o = FindControl(i, id);
                        if (o != null)
                        {
                            return o;
                        }                            
                    }
                    break;
                case "Xamarin.Forms.AbsoluteLayout":
                    foreach (View i in ((AbsoluteLayout)container).Children)
                    {
                        o = FindControl(i, id);
                        if (o != null)                          
                        {
                            return o;
                        }
                    }
                    break;
                case "Xamarin.Forms.Frame":
                    // Frame and ScrollView hold a single Content view, which is searched in place
                    // of a child list.
                    o = FindControl(((Frame)container).Content, id);
                    if (o != null)                      
                    {
                        return o;
                    }
                    break;
                case "Xamarin.Forms.ScrollView":
                    o = FindControl(((ScrollView)container).Content, id);
                    if (o != null)                       
                    {
                        return o;
                    }
                    break;
                // Here the ItemsSource items are compared on ID rather than AutomationId, so the
                // object returned is a CheckBoxItem data item, not a view, and callers must cast
                // it to that type.
                case "TorveNo.PRIVOVIO.Core.CheckBoxList":
                    foreach (CheckBoxItem c in ((ListView)container).ItemsSource)
                        if (c.ID == id)
                        {
                            return c;
                        }
                    break;
                case "Xamarin.Forms.Grid":
                    foreach (View i in ((Grid)container).Children)
                    {
                        o = FindControl(i, id);
                        if (o != null)
                        {
                            return o;
                        }
                    }
                    break;
            }           
            // Null means not found. The Get helpers fall back to an empty string on null, and the
            // Set helpers do nothing.
            return null;
        }

        /// <summary>
        /// Create Header
        /// </summary>
        public static StackLayout CreateHeader(string title, bool logbutton=false)
        {
            // Icon and title sit side by side on the theme colour. The space in front of the title
            // separates it from the icon.
            StackLayout header = new StackLayout
            {
                BackgroundColor = Lib.ThemeColour,
                Padding = new Thickness(10,0,0,5),
                Orientation = StackOrientation.Horizontal,
                Children =
                {           
                    new Image
                    {
                        AutomationId="imgHeader",
                        Source="icon.png",
                        WidthRequest=50,
                        HeightRequest=50
                    },
                    new Label
                    {
                        AutomationId="lblHeader",
                        Text=" " +title,
                        FontSize=Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                        VerticalOptions=LayoutOptions.CenterAndExpand,
                        TextColor=Color.White
                    }
                }
            };

            // Display Sync Log button
            if(logbutton)
            {
                // EndAndExpand takes the remaining width, which pushes this icon to the right edge
                // of the header. No tap action is attached here, so one has to be added afterwards
                // by finding imgSubmitLog.
                header.Children.Add(new Image
                {
                    AutomationId = "imgSubmitLog",
                    Source = "submit_log.png",
                    WidthRequest = 25,
                    HeightRequest = 25,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Margin=new Thickness(0, 0, 10, 0)
                    
                });
            }

            return header;
        }

        /// <summary>
        /// Generic Screen Failure Panel
        /// </summary>

        public static StackLayout FormLayoutError(string header)
        {
            // Stands in for a screen's content: the header keeps the title visible, and a fixed
            // message replaces the content.
            StackLayout stackLayout = new StackLayout();
            stackLayout.Children.Add(CreateHeader(header));           
            stackLayout.Children.Add(CreateLabel("lblFailed", $"Failed to load content. Please try again."));
            return stackLayout;
            
        }

        /// <summary>
        /// Create Form Layout
        /// </summary>
        public static AbsoluteLayout CreateFormLayout(StackLayout content)
        {
            // The content is stretched so that it can fill the AbsoluteLayout returned as the page
            // body. On Android it is also pushed down by a top margin.
            content.HorizontalOptions = LayoutOptions.FillAndExpand;
            content.VerticalOptions = LayoutOptions.FillAndExpand;

            if (Device.RuntimePlatform == "Android")
            {
                content.Margin = new Thickness(0, 45, 0, 0);
            }
            AbsoluteLayout abs = new AbsoluteLayout();
            abs.BackgroundColor = Color.White;
            // Rectangle(0,0,1,1) with AbsoluteLayoutFlags.All is read proportionally, so the
            // content fills the whole layout from the top-left corner at 100% width and height.
            abs.Children.Add(content, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            // This overlay is added after the content, so it is drawn above it. Its position
            // 0.5,0.5 is proportional, which centres it, and the -1 sizes leave it at its own
            // requested size. It starts hidden until a caller finds LoadingPanel and shows it.
            abs.Children.Add(CF.CreateLoadingOverlay(), new Rectangle(0.5, 0.5, -1, -1), AbsoluteLayoutFlags.PositionProportional);            
            return abs;
        }


        /// <summary>
        /// Builds the same shell as CreateFormLayout, but the overlay is the cancellable progress
        /// panel instead of the spinner.
        /// </summary>
        public static AbsoluteLayout CreateSyncFormLayout(StackLayout content)
        {
            content.HorizontalOptions = LayoutOptions.FillAndExpand;
            content.VerticalOptions = LayoutOptions.FillAndExpand;

            if (Device.RuntimePlatform == "Android")
            {
                content.Margin = new Thickness(0, 45, 0, 0);
            }
            AbsoluteLayout abs = new AbsoluteLayout();
            abs.BackgroundColor = Color.White;
            abs.Children.Add(content, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            abs.Children.Add(CF.CreateProgressOverlay(), new Rectangle(0.5, 0.5, -1, -1), AbsoluteLayoutFlags.PositionProportional);
            return abs;
        }


        /// <summary>
        ///  Create Empty Loading Overlay       
        /// </summary>
        public static Frame CreateLoadingOverlay()
        {
            // The lblLoadingStatus label starts empty and is filled later through SetLabelValue.
            // The spinner is always running but can be seen only while the frame is visible.
            StackLayout panel = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 200,
                HeightRequest = 75,
                Children =
                {
                    new ActivityIndicator{ Color=Lib.ThemeColour, IsRunning=true, IsVisible=true, HeightRequest=40 },
                    new Label{ AutomationId="lblLoadingStatus", Margin=new Thickness(0,0,0,10), HorizontalTextAlignment=TextAlignment.Center,FontSize=Lib.FontSize(NamedSize.Medium) }
                }
            };
            // IsVisible false keeps the overlay out of sight at first. FindControl can still reach
            // it and its label through AbsoluteLayout, Frame and StackLayout.
            Frame panel_frame = new Frame
            {
                AutomationId = "LoadingPanel",
                Content = panel,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.WhiteSmoke,
                BorderColor = Lib.ThemeColour,
                HasShadow = true,
                Padding = new Thickness(10),
                IsVisible = false
            };
            return panel_frame;
        }


        /// <summary>
        /// Create Progress Bar
        /// </summary>
        public static Frame CreateProgressOverlay()
        {
            // Reuses the standard themed button, then lowers its height from 50 to 40 to fit the
            // panel.
            Button btn_cancel = CreateButton("btnNewCode", "Cancel");
            btn_cancel.HeightRequest = 40;

            StackLayout panel = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest=200,
                Children =
                {                   
                    new Label{ AutomationId="lblProgressStatus", Margin=new Thickness(5),  HorizontalTextAlignment=TextAlignment.Center,FontSize=Lib.FontSize(NamedSize.Medium) },
                    new ProgressBar{ AutomationId="ProgressBar", Margin=new Thickness(5,0,5,5)},
                    btn_cancel,
                }
            };
            // The handler closes over panel, so SetLabelValue searches only this overlay for
            // lblProgressStatus. It then raises the shared DB.cancel_sync flag, and any actual
            // stop is left to whatever reads that flag.
            btn_cancel.Clicked += (sender, e) =>
            {
                SetLabelValue(panel, "lblProgressStatus", "Cancelling...");
                DB.cancel_sync = true;
            };
            // Starts hidden like the loading overlay. Callers reach it through the ProgressPanel,
            // ProgressBar and lblProgressStatus ids to show it and report progress.
            Frame panel_frame = new Frame
            {
                AutomationId = "ProgressPanel",
                Content = panel,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.WhiteSmoke,
                BorderColor = Lib.ThemeColour,
                HasShadow = true,
                Padding = new Thickness(10),
                IsVisible = false
            };
            return panel_frame;
        }


        /// <summary>
        /// Add Padding to Stack Layout
        /// </summary>
        public static StackLayout CreateStackLayout()
        {
            // Returns a new container with 10 units of padding on every side that fills its parent
            // in both directions.
            StackLayout layout = new StackLayout
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };           
           return layout;
        }


        /// <summary>
        ///  Create Frame Control
        /// </summary>
        public static Frame CreateFrame(View ctrl)
        {
            // Wraps a control in a thin theme-coloured border, with 1 unit of padding inside and 5
            // units of margin outside.
            Frame frm = new Frame
            {
                Content = ctrl,
                BackgroundColor = Color.White,
                BorderColor = Lib.ThemeColour,
                HasShadow = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(1),
                Margin = new Thickness(5)
            };
            return frm;
        }


        /// <summary>
        /// Create Scroll View
        /// </summary>
        public static ScrollView CreateScrollView(View ctrl)
        {
            // The control is placed inside a StackLayout so that the ScrollView's content can
            // expand vertically.
            StackLayout content = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand            
            };

            content.Children.Add(ctrl);            
            return new ScrollView()
            {
                Content = content
            };

        }

        /// <summary>
        /// Create Grid Row
        /// </summary>
        public static Grid CreateGridRow(View left, View right, double leftWidth=0, double rightWidth=0, double padding= 0)
        {
            Grid grid = new Grid();
            // A positive width becomes a fixed GridLength through implicit conversion, and zero or
            // less gives a star column. For example, leftWidth 100 with rightWidth 0 gives a
            // 100-unit left column, and the right column takes the rest. With both at 0, the two
            // columns split the width equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = leftWidth>0 ? leftWidth : GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = rightWidth > 0 ? rightWidth : GridLength.Star });
            grid.Padding = new Thickness(padding);
            // left lands in column 0, row 0 by default, and right is placed explicitly in column
            // 1, row 0.
            grid.Children.Add(left);
            grid.Children.Add(right, 1, 0);
            return grid;
            
        }

        /// <summary>
        /// Create Button
        /// </summary>
        public static Button CreateButton(string AutomationId, string Text)
        {
            // Every button built here has height 50 and white text on the theme colour. Callers
            // change these afterwards if needed, as the progress overlay does.
            return new Button()
            {
                AutomationId = AutomationId,            
                Text = Text,
                HeightRequest=50,                
                TextColor=Color.White,
                BackgroundColor=Lib.ThemeColour
            };
        }

        /// <summary>
        /// Create TextBox
        /// </summary>
        public static Entry CreateTextBox(string Id, string text)
        {
            return new Entry()
            {
                AutomationId = Id,
                Text = text,              
                HorizontalOptions = LayoutOptions.FillAndExpand,         
                BackgroundColor = Color.Transparent,
            };
        }

        /// <summary>
        /// Create Password TextBox
        /// </summary>
        public static Entry CreatePasswordBox(string Id, string text)
        {
            // Identical to CreateTextBox except that IsPassword masks the typed characters.
            return new Entry()
            {
                AutomationId = Id,
                Text = text,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,                
                IsPassword =true
            };
        }

        /// <summary>
        /// Create Memo TextBox
        /// </summary>
        public static Editor CreateMemoBox(string Id, string text)
        {
            return new Editor()
            {
                AutomationId = Id,
                Text = text,           
                HorizontalOptions = LayoutOptions.FillAndExpand,  
                VerticalOptions=LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent                         
            };

        }


        /// <summary>
        /// Create Label
        /// </summary>
        public static Label CreateLabel(string Id, string text = "", TextAlignment align= TextAlignment.Start, FontAttributes attributes= FontAttributes.None)
        {
            // The font size comes from Lib.FontSize rather than a fixed number, which matches the
            // overlay labels.
            return new Label()
            {
                AutomationId = Id,
                Text = text,
                FontSize=Lib.FontSize(NamedSize.Default),
                HorizontalTextAlignment= align,
                FontAttributes =attributes
            };
        }

        /// <summary>
        /// Styled in the theme colour, and opens its own text as a URI when tapped.
        /// </summary>
        public static Label CreateHyperLink(string Id, string text, TextAlignment align = TextAlignment.Start)
        {           
            Label link = CreateLabel(Id , text, align);
            link.TextColor = Lib.ThemeColour;
            TapGestureRecognizer tap_gesture = new TapGestureRecognizer();
            tap_gesture.Tapped += (s, e) =>
            {
               // The sender's Text is read at tap time, so later changes to the label take effect.
               // The text must be an absolute URI, or the Uri constructor throws.
               Device.OpenUri(new Uri(((Label)s).Text));
            };
            link.GestureRecognizers.Add(tap_gesture);
            return link;
        }


        public static Label CreateEmailLink(string Id, string text, TextAlignment align = TextAlignment.Start)
        {
            Label link = CreateLabel(Id, text, align);
            link.TextColor = Lib.ThemeColour;
            TapGestureRecognizer tap_gesture = new TapGestureRecognizer();
            tap_gesture.Tapped += (s, e) =>
            {
                // The label text is meant to be a bare address, and mailto: is put in front of it
                // to form the URI that is opened.
                Device.OpenUri(new Uri("mailto:" + ((Label)s).Text));
            };
            link.GestureRecognizers.Add(tap_gesture);
            return link;
        }


        /// <summary>
        ///  Get control's value
        /// </summary>
        public static string GetTextBoxValue(object container, string id)
        {
            // The explicit cast lets null through, so a missing id returns an empty string. A
            // control with that id that is not an Entry throws InvalidCastException.
            Entry ctrl = (Entry)FindControl(container, id);
            if (ctrl != null)
            {
                return ctrl.Text;
            }
            return "";
        }

        /// <summary>
        /// Set control's value
        /// </summary>
        public static void SetTextBoxValue(Object container, string id, string value)
        {
            // A missing id is ignored without error, and the same cast rule applies.
            Entry ctrl = (Entry)FindControl(container, id);
            if (ctrl != null)
            {
                ctrl.Text = value;
            }
        }

        /// <summary>
        /// Label
        /// </summary>
        public static void SetLabelValue(Object container, string id, string value)
        {
            // The progress overlay's Cancel handler uses this to show its status text. A missing
            // id is ignored.
            Label ctrl = (Label)FindControl(container, id);
            if(ctrl != null)
            {
                ctrl.Text = value;
            }
        }

        /// <summary>
        ///  Get control's value
        /// </summary>
        public static string GetMemoBoxValue(object container, string id)
        {
            // The Editor counterpart of GetTextBoxValue: a missing id returns an empty string, and
            // a wrong control type throws on the cast.
            Editor ctrl = (Editor)FindControl(container, id);
            if (ctrl != null)
            {
                return ctrl.Text;
            }
            return "";
        }

        /// <summary>
        /// Set control's value
        /// </summary>
        public static void SetMemoBoxValue(Object container, string id, string value)
        {
            // Writes nothing when the id is missing.
            Editor ctrl = (Editor)FindControl(container, id);
            if (ctrl != null)
            {
                ctrl.Text = value;
            }
        }

    }
}
