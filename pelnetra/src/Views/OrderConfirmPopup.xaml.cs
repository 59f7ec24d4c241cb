/*
 * Shows a modal dialog in which staff either accept an order with a time or cancel it with a
 * reason, depending on the OrderPopupMode passed in. BuildUI fills the shared panels for that
 * mode. The three accept modes show time buttons and a free-text box, and every other mode shows
 * reason buttons and a reason box. Each option button stores its code in Tag, and clicking it
 * records that code in _selectedValue. OnConfirmClick turns the chosen code or typed text into
 * Receipt1 or Receipt3 and Selminute, sets IsConfirmed and closes. The static Show opens the
 * dialog and returns those results as a tuple.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pelnetra.Models;

namespace pelnetra.Views
{
    public partial class OrderConfirmPopup : Window
    {
        /// <summary>
        /// Fixed at construction. BuildUI and OnConfirmClick both branch on it, so they must agree
        /// on which modes count as accepting.
        /// </summary>
        private readonly OrderPopupMode _mode;
        /// <summary>
        /// Tag of the last clicked option button, or null until one is clicked. Time and reason
        /// buttons share it because only one group is visible in a given mode.
        /// </summary>
        private string? _selectedValue;

        /// <summary>
        /// Only OnConfirmClick sets this to true, so closing by the close button or the title bar
        /// leaves it false.
        /// </summary>
        public bool IsConfirmed { get; private set; }
        /// <summary>
        /// Receipt1 is filled only in accept modes and Receipt3 only in cancel modes, so the other
        /// one stays empty.
        /// </summary>
        public string Receipt1 { get; private set; } = "";
        public string Receipt3 { get; private set; } = "";
        /// <summary>
        /// Holds the typed text or the chosen minute count in store and takeout accept modes, and
        /// is empty for a delivery button choice.
        /// </summary>
        public string Selminute { get; private set; } = "";

        public OrderConfirmPopup(OrderDto order, OrderPopupMode mode)
        {
            InitializeComponent();
            _mode = mode;
            // Runs after InitializeComponent because BuildUI writes to the named XAML elements.
            BuildUI();
        }

        private void BuildUI()
        {
            // Only these three modes accept; any other mode value falls to the cancel branch.
            var isAccept = _mode == OrderPopupMode.AcceptStore
                        || _mode == OrderPopupMode.AcceptTakeout
                        || _mode == OrderPopupMode.AcceptDelivery;

            if (isAccept)
            {
                TitleText.Text = "주문접수";
                ConfirmButton.Content = "접수완료";
                ConfirmButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));

                TimeButtonsPanel.Visibility = Visibility.Visible;
                DirectInputSection.Visibility = Visibility.Visible;
                CancelReasonsPanel.Visibility = Visibility.Collapsed;
                CancelInputSection.Visibility = Visibility.Collapsed;

                if (_mode == OrderPopupMode.AcceptStore)
                {
                    SubtitleText.Text = "소비자에게 준비 완료 예상시간을 전달합니다.";
                    // Tags are the minute counts themselves, so choosing "15" later yields
                    // Selminute "15".
                    AddTimeButtons("5", "10", "15", "20", "25", "30");
                }
                else if (_mode == OrderPopupMode.AcceptTakeout)
                {
                    SubtitleText.Text = "소비자에게 픽업 가능 시간을 전달합니다.";
                    AddTimeButtons("5", "10", "15", "20", "30", "40");
                }
                else
                {
                    SubtitleText.Text = "소비자에게 배달완료 예상시간을 전달합니다.";
                    // Delivery offers two fixed choices tagged "0" and "1" instead of minute
                    // counts.
                    AddDeliveryTimeButtons();
                }
            }
            else
            {
                TitleText.Text = "주문취소";
                SubtitleText.Text = "소비자에게 주문취소사유를 전달합니다.";
                ConfirmButton.Content = "취소완료";
                ConfirmButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));

                TimeButtonsPanel.Visibility = Visibility.Collapsed;
                DirectInputSection.Visibility = Visibility.Collapsed;
                CancelReasonsPanel.Visibility = Visibility.Visible;
                CancelInputSection.Visibility = Visibility.Visible;

                // Each entry is "code:label". AddCancelButtons splits it, and the code must match
                // a case in the Get...CancelMsg method for the same mode.
                if (_mode == OrderPopupMode.CancelStore)
                    AddCancelButtons("0:좌석/대기 혼잡", "1:재료 소진", "2:업소 사정상 주문 불가");
                else if (_mode == OrderPopupMode.CancelTakeout)
                    AddCancelButtons("0:재료 소진", "1:포장 준비 지연", "2:업소 사정상 주문 불가");
                else
                    AddCancelButtons("0:배달가능 지역이 아닙니다.", "1:배달 지연으로 취소", "2:주소 확인 불가", "3:업소 사정상 주문 불가");
            }
        }

        private void AddTimeButtons(params string[] minutes)
        {
            foreach (var min in minutes)
            {
                var btn = CreateOptionButton($"{min}분후", min, "#FF9800");
                btn.Width = 180;
                btn.Height = 48;
                btn.Margin = new Thickness(6);
                btn.FontSize = 15;
                btn.Click += (s, e) =>
                {
                    // Reads the tag back from the sender, then repaints every button gray before
                    // highlighting the clicked one.
                    _selectedValue = (string?)((Button)s!).Tag;
                    ClearTimeButtonSelection();
                    ((Button)s!).Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                    // Choosing a time clears the typed value. Typing after a click does not clear
                    // _selectedValue, so OnConfirmClick resolves that case by preferring the typed
                    // text.
                    DirectInputBox.Clear();
                };
                TimeButtonsPanel.Children.Add(btn);
            }
        }

        private void AddDeliveryTimeButtons()
        {
            // Tags "0" and "1" pick between the two delivery sentences in OnConfirmClick.
            var options = new[]
            {
                ("0", "요청하신 시간"),
                ("1", "요청하신 시간보다 약간 늦게")
            };
            foreach (var (tag, label) in options)
            {
                var btn = CreateOptionButton(label, tag, "#FF9800");
                btn.Width = 390;
                btn.Height = 48;
                btn.Margin = new Thickness(0, 6, 0, 6);
                btn.FontSize = 15;
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                btn.Click += (s, e) =>
                {
                    _selectedValue = (string?)((Button)s!).Tag;
                    ClearTimeButtonSelection();
                    ((Button)s!).Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                    DirectInputBox.Clear();
                };
                TimeButtonsPanel.Children.Add(btn);
            }
        }

        private void AddCancelButtons(params string[] options)
        {
            foreach (var opt in options)
            {
                // Splitting only at the first colon keeps later colons inside the label: "0:a:b"
                // gives tag "0" and label "a:b".
                var parts = opt.Split(':', 2);
                var tag = parts[0];
                // Without a colon, the whole string serves as both tag and label.
                var label = parts.Length > 1 ? parts[1] : opt;

                var btn = CreateOptionButton(label, tag, "#F44336");
                btn.Height = 48;
                btn.Margin = new Thickness(0, 6, 0, 0);
                btn.FontSize = 15;
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                btn.Click += (s, e) =>
                {
                    _selectedValue = (string?)((Button)s!).Tag;
                    ClearCancelButtonSelection();
                    ((Button)s!).Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
                    // Clicking a reason clears the typed reason, the same way the time buttons
                    // clear the typed time.
                    CancelReasonBox.Clear();
                };
                CancelReasonsPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Every option starts gray (#666666), which is also the unselected color that the
        /// Clear...Selection methods restore.
        /// </summary>
        private static Button CreateOptionButton(string content, string tag, string hoverColor)
        {
            var btn = new Button
            {
                Content = content,
                Tag = tag,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                Foreground = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };

            // The template replaces the default button chrome, so only the rounded border and the
            // centered content are drawn.
            btn.Template = CreateRoundedButtonTemplate((Color)ColorConverter.ConvertFromString(hoverColor));

            return btn;
        }

        private static ControlTemplate CreateRoundedButtonTemplate(Color hoverColor)
        {
            var hoverBrush = new SolidColorBrush(hoverColor);
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "bdr";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            // The border takes its color from the button's Background, so setting btn.Background
            // in the click handlers repaints it.
            borderFactory.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenter);

            template.VisualTree = borderFactory;

            // Hover trigger
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // While the mouse is over the button, this setter paints the named border with the
            // hover color in place of the bound background. The hover color is the same as the
            // selected color.
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBrush) { TargetName = "bdr" });
            template.Triggers.Add(trigger);

            return template;
        }

        /// <summary>
        /// Resets every button in the panel to gray, and the caller then highlights the clicked
        /// one.
        /// </summary>
        private void ClearTimeButtonSelection()
        {
            foreach (var child in TimeButtonsPanel.Children)
            {
                if (child is Button b)
                    b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"));
            }
        }

        private void ClearCancelButtonSelection()
        {
            foreach (var child in CancelReasonsPanel.Children)
            {
                if (child is Button b)
                    b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666"));
            }
        }

        /// <summary>
        /// Validation runs before any result property is written, so a rejected click leaves all
        /// results unchanged and the dialog open.
        /// </summary>
        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            var isAccept = _mode == OrderPopupMode.AcceptStore
                        || _mode == OrderPopupMode.AcceptTakeout
                        || _mode == OrderPopupMode.AcceptDelivery;

            if (isAccept)
            {
                var directInput = DirectInputBox.Text?.Trim() ?? "";

                // Rejects only when no button was chosen and the text is empty. Text made only of
                // whitespace counts as empty after Trim.
                if (string.IsNullOrEmpty(_selectedValue) && string.IsNullOrEmpty(directInput))
                {
                    string label;
                    if (_mode == OrderPopupMode.AcceptStore) label = "준비 완료 예정시간";
                    else if (_mode == OrderPopupMode.AcceptTakeout) label = "픽업 가능 시간";
                    else label = "배달완료 예정시간";
                    MessageBox.Show($"{label}을 선택해 주시거나 직접입력을 입력해 주세요.", "알림");
                    return;
                }

                // Typed text wins over a button choice and is stored unchanged in both Receipt1
                // and Selminute; typing "12" gives Receipt1 "12".
                if (!string.IsNullOrEmpty(directInput))
                {
                    Receipt1 = directInput;
                    Selminute = directInput;
                }
                else if (_mode == OrderPopupMode.AcceptDelivery)
                {
                    // Tag "0" gives the on-time sentence, and "1" or any other tag gives the
                    // slightly-late one.
                    Receipt1 = _selectedValue == "0" ? "업소에서 요청하신 시간에 맞게 배달예정입니다." : "업소에서 요청하신 시간보다 약간 늦게 배달예정입니다.";
                    Selminute = "";
                }
                else
                {
                    // Wraps the minutes in the customer sentence; tag "20" gives "...20분후 완료됩니다.".
                    Receipt1 = $"주문해주셔서 감사합니다. {_selectedValue}분후 완료됩니다.";
                    Selminute = _selectedValue ?? "";
                }
            }
            else
            {
                var reason = CancelReasonBox.Text?.Trim() ?? "";

                if (string.IsNullOrEmpty(_selectedValue) && string.IsNullOrEmpty(reason))
                {
                    MessageBox.Show("주문취소 사유를 선택해 주시거나 입력해 주세요.", "알림");
                    return;
                }

                // A typed reason is sent as it is. Otherwise the button code is mapped to a fixed
                // sentence for the current mode.
                if (!string.IsNullOrEmpty(reason))
                {
                    Receipt3 = reason;
                }
                else
                {
                    if (_mode == OrderPopupMode.CancelStore)
                        Receipt3 = GetStoreCancelMsg(_selectedValue);
                    else if (_mode == OrderPopupMode.CancelTakeout)
                        Receipt3 = GetTakeoutCancelMsg(_selectedValue);
                    else
                        Receipt3 = GetDeliveryCancelMsg(_selectedValue);
                }
            }

            IsConfirmed = true;
            Close();
        }

        /// <summary>
        /// Maps a store cancel code to its sentence. This and the other two mappers return "기타" for
        /// a code with no case, including null.
        /// </summary>
        private static string GetStoreCancelMsg(string? code) => code switch
        {
            "0" => "좌석/대기 혼잡 주문을 받을 수 없습니다.",
            "1" => "재료 소진 주문을 받을 수 없습니다.",
            "2" => "업소사정상 주문을 받을 수 없습니다.",
            _ => "기타"
        };

        private static string GetTakeoutCancelMsg(string? code) => code switch
        {
            "0" => "재료 소진으로 주문을 받을 수 없습니다.",
            "1" => "포장 준비 지연으로 주문을 받을 수 없습니다.",
            "2" => "업소사정상 주문을 받을 수 없습니다.",
            _ => "기타"
        };

        private static string GetDeliveryCancelMsg(string? code) => code switch
        {
            "0" => "배달가능지역이 아닙니다.",
            "1" => "배달 지연으로 주문을 받을 수 없습니다.",
            "2" => "주소 확인 불가로 주문을 받을 수 없습니다.",
            "3" => "업소사정상 주문을 받을 수 없습니다.",
            _ => "기타"
        };

        /// <summary>
        /// Closes without a result, so Show returns false along with empty strings.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers the popup over the owner only when the owner exists, is visible and is not
            // minimized. Otherwise the placement chosen in Show stays.
            if (Owner != null && Owner.IsVisible && Owner.WindowState != WindowState.Minimized)
            {
                // ActualWidth can still be 0 at this point, so the XAML size of 460 by 640 is used
                // as the fallback.
                double popupWidth = ActualWidth > 0 ? ActualWidth : 460;
                double popupHeight = ActualHeight > 0 ? ActualHeight : 640;
                // With the owner at Left 100 and Width 1000 and a popup 460 wide, Left is 100 +
                // (1000 - 460) / 2 = 370.
                // A maximized owner's Left, Top, Width and Height are its restored bounds, so the
                // work area it fills is used instead.
                var area = Owner.WindowState == WindowState.Maximized ? SystemParameters.WorkArea
                    : new Rect(Owner.Left, Owner.Top, Owner.Width, Owner.Height);
                Left = area.Left + (area.Width - popupWidth) / 2;
                Top = area.Top + (area.Height - popupHeight) / 2;
            }
        }

        /// <summary>
        /// Blocks until the dialog closes, then returns its results. Confirmed is false unless the
        /// confirm button passed validation.
        /// </summary>
        public static (bool Confirmed, string Receipt1, string Receipt3, string Selminute) Show(OrderDto order, OrderPopupMode mode)
        {
            var popup = new OrderConfirmPopup(order, mode);
            if (Application.Current?.MainWindow != null &&
                Application.Current.MainWindow.IsVisible)
            {
                popup.Owner = Application.Current.MainWindow;
                // Manual placement lets Window_Loaded center the popup over the main window.
                popup.WindowStartupLocation = WindowStartupLocation.Manual;
            }
            else
            {
                // With no visible main window there is no owner, so Window_Loaded does nothing and
                // the screen center is used.
                popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            popup.ShowDialog();
            return (popup.IsConfirmed, popup.Receipt1, popup.Receipt3, popup.Selminute);
        }
    }
}
