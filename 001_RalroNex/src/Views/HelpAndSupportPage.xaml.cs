using System;
using System.Globalization;
using RalroNex.Resx;
using RalroNex.UserControls;
using RalroNex.Utils;
using RalroNex.ViewModels;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpAndSupportPage : ContentPage
    {
        private HelpAndSupportPage HelpAndSupport;
        private BorderlessPicker SubjectSelection;
        private Entry NameEntry;
        private Entry EmailEntry;
        private Editor SupportTextEditor;
        private Switch DataFilesSwitch;
        private Switch CoordinatesFilesSwitch;
        private Switch LogFilesSwitch;
        private Switch AnnotationsFilesSwitch;
        private Label AttachedFilesLabel;
        private StackLayout HelpForm;
        private Button ProductPageButton;
        private Button QuickGuideButton;

        public HelpAndSupportPage()
        {
            InitializeComponent();
            BindingContext = new HelpAndSupportViewModel();
            SubjectSelection.ItemsSource = HelpAndSupportViewModel.Subjects;
            AttachedFilesLabel.IsVisible = HelpAndSupportViewModel.userManager.CurrentUser.SettingDataFiles
                || HelpAndSupportViewModel.userManager.CurrentUser.SettingCoordinatesFiles
                || HelpAndSupportViewModel.userManager.CurrentUser.SettingLogFiles
                || HelpAndSupportViewModel.userManager.CurrentUser.SettingAnnotationFiles;
            DataFilesSwitch.Toggled += DataFilesToggleOnToggled;
            CoordinatesFilesSwitch.Toggled += DataFilesToggleOnToggled;
            LogFilesSwitch.Toggled += DataFilesToggleOnToggled;
            AnnotationsFilesSwitch.Toggled += DataFilesToggleOnToggled;
        }

        private void InitializeComponent()
        {
            var headingColor = Color.FromHex("#454545");
            double mediumFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            Span PlainSpan(string text) => new Span { Text = text };
            Span BoldSpan(string text) => new Span { Text = text, FontAttributes = FontAttributes.Bold };

            Label ValidationLabel(string text, string isVisiblePath)
            {
                var label = new Label
                {
                    Text = text,
                    TextColor = Color.Red,
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 500
                };
                label.SetBinding(VisualElement.IsVisibleProperty, isVisiblePath, BindingMode.TwoWay);
                return label;
            }

            StackLayout FileSwitchRow(string text, Switch fileSwitch, string isToggledPath)
            {
                fileSwitch.HorizontalOptions = LayoutOptions.Start;
                fileSwitch.SetBinding(Switch.IsToggledProperty, isToggledPath);
                return new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Label { Text = text, VerticalOptions = LayoutOptions.Center, WidthRequest = 175 },
                        fileSwitch
                    }
                };
            }

            StackLayout ConnectionStateBlock(string text, string imageSource)
            {
                return new StackLayout
                {
                    Children =
                    {
                        new Label { Text = text },
                        new Frame
                        {
                            Padding = new Thickness(0),
                            BackgroundColor = Color.Transparent,
                            BorderColor = Color.Black,
                            Content = new Image
                            {
                                HeightRequest = 46,
                                HorizontalOptions = LayoutOptions.Start,
                                Scale = 0.8,
                                Source = ImageSource.FromFile(imageSource)
                            }
                        }
                    }
                };
            }

            Label StepLabel(params Span[] spans)
            {
                var formattedText = new FormattedString();
                foreach (var span in spans)
                {
                    formattedText.Spans.Add(span);
                }

                return new Label { Margin = new Thickness(0, -2, 0, 0), FormattedText = formattedText };
            }

            HelpAndSupport = this;
            Title = "HelpAndSupport";
            NavigationPage.SetTitleView(this, new Header());

            // Request form
            SubjectSelection = new BorderlessPicker
            {
                AutomationId = "SubjectPicker",
                BackgroundColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Picker)),
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 500
            };
            SubjectSelection.SetBinding(Picker.ItemsSourceProperty, "SubjectChoices");
            SubjectSelection.SetBinding(Picker.SelectedIndexProperty, "SubjectChoicesIndex", BindingMode.TwoWay);
            SubjectSelection.SelectedIndexChanged += SubjectSelection_OnSelectedIndexChanged;

            NameEntry = new Entry
            {
                AutomationId = "HelpAndSupportNameEntry",
                BackgroundColor = Color.White,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                HorizontalOptions = LayoutOptions.End,
                Placeholder = AppResources.Name,
                WidthRequest = 500
            };
            NameEntry.Completed += Entry_OnCompleted;
            NameEntry.SetBinding(Entry.TextProperty, "Name", BindingMode.TwoWay);

            EmailEntry = new Entry
            {
                AutomationId = "HelpAndSupportEmailEntry",
                BackgroundColor = Color.White,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                HorizontalOptions = LayoutOptions.End,
                Placeholder = AppResources.Email,
                WidthRequest = 500
            };
            EmailEntry.Completed += Entry_OnCompleted;
            EmailEntry.SetBinding(Entry.TextProperty, "Email", BindingMode.TwoWay);

            SupportTextEditor = new Editor
            {
                AutomationId = "SupportTextEditor",
                BackgroundColor = Color.White,
                HeightRequest = 150,
                HorizontalOptions = LayoutOptions.End,
                IsVisible = true,
                Placeholder = AppResources.DescribeReason,
                TextColor = Color.Black,
                WidthRequest = 500
            };
            SupportTextEditor.Completed += Entry_OnCompleted;
            SupportTextEditor.SetBinding(Editor.TextProperty, "SupportText", BindingMode.TwoWay);

            DataFilesSwitch = new Switch();
            CoordinatesFilesSwitch = new Switch();
            LogFilesSwitch = new Switch();
            AnnotationsFilesSwitch = new Switch();

            AttachedFilesLabel = new Label
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 500
            };
            AttachedFilesLabel.SetBinding(Label.TextProperty, "AttachedFilesName");

            var attachedFilesLayout = new StackLayout
            {
                Children =
                {
                    new Label { Text = AppResources.ChooseFilesInclude },
                    FileSwitchRow(AppResources.DataFiles, DataFilesSwitch, "DataFilesToggle"),
                    FileSwitchRow(AppResources.CoordinateFiles, CoordinatesFilesSwitch, "CoordinatesFilesToggle"),
                    FileSwitchRow(AppResources.LogFiles, LogFilesSwitch, "LogFilesToggle"),
                    FileSwitchRow(AppResources.AnnotationFiles, AnnotationsFilesSwitch, "AnnotationsFilesToggle"),
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { AttachedFilesLabel } }
                }
            };
            attachedFilesLayout.SetBinding(VisualElement.IsVisibleProperty, "AttachedFilesVisible");

            var attachButton = new Button { AutomationId = "AttachButton", HorizontalOptions = LayoutOptions.Start };
            attachButton.SetBinding(Button.CommandProperty, "GetProjectNameCmd");
            attachButton.SetBinding(Button.TextProperty, "AttachButtonText");

            var sendButton = new Button
            {
                Margin = new Thickness(285, 0, 0, 0),
                AutomationId = "SendButton",
                HorizontalOptions = LayoutOptions.End,
                Text = AppResources.Send
            };
            sendButton.SetBinding(Button.CommandProperty, "SendMailCmd");

            HelpForm = new StackLayout
            {
                Margin = new Thickness(20, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 1,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = AppResources.ThixIsWhereContact, VerticalOptions = LayoutOptions.Start, WidthRequest = 500 }
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = AppResources.PleaseEnterFeedback, VerticalOptions = LayoutOptions.Start, WidthRequest = 500 }
                        }
                    },
                    new StackLayout
                    {
                        Margin = new Thickness(0, 0, 0, 5),
                        Orientation = StackOrientation.Horizontal,
                        Children = { SubjectSelection }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new StackLayout
                            {
                                Margin = new Thickness(0, 0, 0, 5),
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    NameEntry,
                                    ValidationLabel(AppResources.Pleaseenteraname, "ShowNameTextNull")
                                }
                            }
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new StackLayout
                            {
                                Margin = new Thickness(0, 0, 0, 5),
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    EmailEntry,
                                    ValidationLabel(AppResources.EnterEmail, "ShowEmailTextNull"),
                                    ValidationLabel(AppResources.InvalidEmail, "ShowEmailInvalid")
                                }
                            }
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    SupportTextEditor,
                                    ValidationLabel(AppResources.EnterDescription, "ShowSupportTextNull")
                                }
                            }
                        }
                    },
                    attachedFilesLayout,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        WidthRequest = 500,
                        Children = { attachButton, sendButton }
                    }
                }
            };
            HelpForm.SetBinding(VisualElement.IsVisibleProperty, "SentRequest", BindingMode.TwoWay);

            // Request sent
            var failureToAttachLabel = new Label { Text = AppResources.Data2, TextColor = headingColor };
            failureToAttachLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowFailureToAttach", BindingMode.TwoWay);

            var failureToAttachDataLabel = new Label { Text = AppResources.Data1, TextColor = headingColor };
            failureToAttachDataLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowFailureToAttachData", BindingMode.TwoWay);

            var sendAnotherRequestButton = new Button
            {
                AutomationId = "SendAnotherRequestButton",
                HorizontalOptions = LayoutOptions.Center,
                Text = AppResources.Sendanotherrequest
            };
            sendAnotherRequestButton.SetBinding(Button.CommandProperty, "CleanupForResendCmd");

            var thanksLayout = new StackLayout
            {
                Margin = new Thickness(20, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 1,
                Children =
                {
                    new Label { FontSize = mediumFontSize, Text = AppResources.ThanksForRequest, TextColor = headingColor },
                    failureToAttachLabel,
                    failureToAttachDataLabel,
                    sendAnotherRequestButton
                }
            };
            thanksLayout.SetBinding(VisualElement.IsVisibleProperty, "ThanksVisible", BindingMode.TwoWay);

            // Request failed
            var tryAgainButton = new Button
            {
                AutomationId = "AnotherRequestTryAgainButton",
                HorizontalOptions = LayoutOptions.Center,
                Text = AppResources.Tryagain
            };
            tryAgainButton.SetBinding(Button.CommandProperty, "CleanupForResendCmd");

            var unableToSendLayout = new StackLayout
            {
                Margin = new Thickness(20, 0, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 1,
                Children =
                {
                    new Label { FontSize = mediumFontSize, Text = AppResources.UnableToSendRequest, TextColor = headingColor },
                    tryAgainButton
                }
            };
            unableToSendLayout.SetBinding(VisualElement.IsVisibleProperty, "UnableToSendRequest", BindingMode.TwoWay);

            var requestSupportLayout = new StackLayout
            {
                Margin = new Thickness(20, 20, 0, 0),
                Children =
                {
                    new Label
                    {
                        FontAttributes = FontAttributes.Bold,
                        FontSize = mediumFontSize,
                        Text = AppResources.REQUESTSUPPORT,
                        TextColor = headingColor
                    },
                    HelpForm,
                    thanksLayout,
                    unableToSendLayout
                }
            };

            // Product support
            ProductPageButton = new Button { AutomationId = "ProductPageButton", Text = AppResources.Productpage };
            ProductPageButton.SetBinding(Button.CommandProperty, "ProductPageCmd");

            QuickGuideButton = new Button { AutomationId = "QuickGuideButton", Text = AppResources.Quickguide };
            QuickGuideButton.SetBinding(Button.CommandProperty, "QuickGuideCmd");

            var connectivityTroubleshootingButton = new Button
            {
                AutomationId = "ConnectivityTroubleshootingButton",
                Text = AppResources.Connectivitytroubleshooting
            };
            connectivityTroubleshootingButton.SetBinding(Button.CommandProperty, "ConnectivityTroubleshootingCmd");

            var productSupportLayout = new StackLayout
            {
                Margin = new Thickness(20, 20, 0, 0),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    new Label
                    {
                        FontAttributes = FontAttributes.Bold,
                        FontSize = mediumFontSize,
                        Text = AppResources.PRODUCTSUPPORT,
                        TextColor = headingColor
                    },
                    ProductPageButton,
                    QuickGuideButton,
                    connectivityTroubleshootingButton
                }
            };

            var helpFormLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { requestSupportLayout, productSupportLayout }
            };
            helpFormLayout.SetBinding(VisualElement.IsVisibleProperty, "HelpForm", BindingMode.TwoWay);

            // Connectivity troubleshooting
            var backArrowImage = new Image
            {
                HeightRequest = 25,
                HorizontalOptions = LayoutOptions.Start,
                Source = ImageSource.FromFile("singleArrowLeft.png")
            };
            backArrowImage.SetValue(IconTintColorEffect.TintColorProperty, Color.Black);

            var showHelpFormTap = new TapGestureRecognizer();
            showHelpFormTap.SetBinding(TapGestureRecognizer.CommandProperty, "ShowHelpFormCmd");

            var backLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    backArrowImage,
                    new Label
                    {
                        FontAttributes = FontAttributes.Bold,
                        FontSize = mediumFontSize,
                        Text = AppResources.WIRELESSCONNECTION,
                        TextColor = headingColor
                    }
                }
            };
            backLayout.GestureRecognizers.Add(showHelpFormTap);

            var wirelessConnectionLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                WidthRequest = 500,
                Children =
                {
                    backLayout,
                    new StackLayout
                    {
                        Margin = new Thickness(20, 0, 0, 0),
                        Children =
                        {
                            new Label { Text = AppResources.Conn1 },
                            ConnectionStateBlock(AppResources.Successfulconnection, "connection.png"),
                            ConnectionStateBlock(AppResources.Noconnection, "noconnection.png"),
                            new Label
                            {
                                FormattedText = new FormattedString
                                {
                                    Spans = { PlainSpan(AppResources.Conn2), PlainSpan(AppResources.Conn3) }
                                }
                            },
                            new Label
                            {
                                FormattedText = new FormattedString
                                {
                                    Spans = { PlainSpan(AppResources.Conn4), PlainSpan(AppResources.Conn5) }
                                }
                            }
                        }
                    }
                }
            };

            var stepsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    new Label
                    {
                        FontAttributes = FontAttributes.Bold,
                        FontSize = mediumFontSize,
                        Text = AppResources.Conn6,
                        TextColor = headingColor
                    },
                    new StackLayout
                    {
                        Margin = new Thickness(20, 0, 20, 0),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new Label { Text = AppResources.Conn6point5 },
                            new Label
                            {
                                FormattedText = new FormattedString
                                {
                                    Spans = { BoldSpan("1. "), PlainSpan(AppResources.Conn7), BoldSpan(AppResources.Conn8) }
                                }
                            },
                            new Label { Margin = new Thickness(15, -5, 0, 0), Text = AppResources.Conn9 },
                            new Label { Margin = new Thickness(15, -5, 0, 0), Text = AppResources.Conn10 },
                            new Label
                            {
                                Margin = new Thickness(15, 0, 0, 0),
                                FormattedText = new FormattedString
                                {
                                    Spans = { PlainSpan(AppResources.Conn11), BoldSpan("<device-wifi-password>") }
                                }
                            },
                            new Label { Margin = new Thickness(15, 0, 0, 0), Text = AppResources.Conn12 },
                            StepLabel(BoldSpan("2. "), PlainSpan(AppResources.Conn13), BoldSpan(AppResources.Conn14),
                                PlainSpan(AppResources.Conn15)),
                            StepLabel(BoldSpan("3. "), PlainSpan(AppResources.Conn16), BoldSpan(AppResources.Conn17),
                                PlainSpan(AppResources.Conn18)),
                            StepLabel(BoldSpan("4. "), BoldSpan(AppResources.Conn19), PlainSpan(AppResources.Conn20),
                                BoldSpan(AppResources.Conn21), PlainSpan(AppResources.Conn22),
                                BoldSpan(AppResources.Conn23), PlainSpan(AppResources.Conn24)),
                            StepLabel(BoldSpan("5. "), PlainSpan(AppResources.Conn25), BoldSpan(AppResources.Conn26),
                                PlainSpan(AppResources.Conn27)),
                            StepLabel(BoldSpan("6. "), PlainSpan(AppResources.Conn28), BoldSpan(AppResources.Conn29),
                                PlainSpan(AppResources.Conn30)),
                            StepLabel(BoldSpan("7. "), BoldSpan(AppResources.Conn31), PlainSpan(AppResources.Conn32),
                                BoldSpan(AppResources.Conn33), PlainSpan(AppResources.Conn34),
                                BoldSpan(AppResources.Conn35), PlainSpan(AppResources.Conn36)),
                            StepLabel(BoldSpan("8. "), PlainSpan(AppResources.Conn37), BoldSpan(AppResources.Conn38),
                                PlainSpan(AppResources.Conn39)),
                            StepLabel(BoldSpan("9. "), PlainSpan(AppResources.Conn40))
                        }
                    }
                }
            };

            var connectivityTroubleshootingLayout = new StackLayout
            {
                Margin = new Thickness(20, 20, 0, 0),
                Orientation = StackOrientation.Horizontal,
                Children = { wirelessConnectionLayout, stepsLayout }
            };
            connectivityTroubleshootingLayout.SetBinding(VisualElement.IsVisibleProperty, "ConnectivityTroubleshooting", BindingMode.TwoWay);

            var scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Content = new StackLayout
                {
                    Children = { helpFormLayout, connectivityTroubleshootingLayout }
                }
            };
            Grid.SetRow(scrollView, 1);

            var statusBar = new StatusBar();
            Grid.SetRow(statusBar, 2);

            var grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = new GridLength(35) }
                }
            };
            grid.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Children =
                {
                    new BoxView { BackgroundColor = Color.FromHex("#F47C1C"), HeightRequest = 2 },
                    new BoxView { BackgroundColor = Color.Black, HeightRequest = 2, Opacity = 0.1 }
                }
            });
            grid.Children.Add(scrollView);
            grid.Children.Add(statusBar);

            Content = grid;
        }

        private void SubjectSelection_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            // The view model follows the choice through the SelectedIndex binding; the picker only
            // gives up the focus.
            SubjectSelection.Unfocus();
        }

        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            if (SupportTextEditor.IsFocused)
            {
                return;
            }

            if (sender is Entry entry)
            {
                entry.Unfocus();
            }
        }

        private void DataFilesToggleOnToggled(object sender, ToggledEventArgs e)
        {
            AttachedFilesLabel.IsVisible = e.Value
                || DataFilesSwitch.IsToggled
                || CoordinatesFilesSwitch.IsToggled
                || LogFilesSwitch.IsToggled
                || AnnotationsFilesSwitch.IsToggled;
        }

        private async void ProductPage_OnClicked(object sender, EventArgs e)
        {
            string appInfo = string.Empty;
#if DEBUG
            appInfo = "\r\n\r\n" + AppResources.AppName;
#endif
            Clipboard.SetTextAsync($"{AppInfo.VersionString}-{AppInfo.BuildString}{appInfo}");
            await HelpHelper.DisplayToastAsync(AppResources.VersionCopiedToClipboard);
            HelpHelper.OpenWebsiteInExternalBrowser(AppResources.ProductPageHelpUrl);
        }

        private void QuickGuide_OnClicked(object sender, EventArgs e)
        {
            string quickGuideUrl = AppResources.QuickGuideHelpUrl;
            //if the quick guide is available for the current lang, append the lang code to the url
            const string quickGuideLangs = "de|es|fr";
            string langCode = (AppResources.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.ToLower();
            quickGuideUrl = string.IsNullOrEmpty(langCode) || !quickGuideLangs.Contains(langCode)
                ? quickGuideUrl
                : $"{quickGuideUrl}_{langCode}.html";
            HelpHelper.OpenWebsiteInExternalBrowser(quickGuideUrl);
        }

        private void ConnectivityTroubleshooting_OnClicked(object sender, EventArgs e)
        {
            HelpHelper.OpenWebsiteInExternalBrowser(AppResources.ConnectivityTroubleshootingHelpUrl);
        }
    }
}
