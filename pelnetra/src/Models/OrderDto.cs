/*
 * Order models for display. OrderDto raises PropertyChanged from most setters, and also for the
 * derived text properties that depend on them. A bound view therefore refreshes AmountText,
 * PaymentText, OrderTypeKorText and the creation-time texts when their sources change. The shop
 * fields, BasicSide, Cutlery, MdeliveryId and Items are plain auto-properties and raise nothing.
 * OrderItemDto and OrderOptionDto are plain records for the ordered menus and their options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace pelnetra.Models
{
    public class OrderDto : INotifyPropertyChanged
    {
        // ===============================
        // 기본 속성들
        // ===============================

        private long _orderId;
        public long OrderId
        {
            get => _orderId;
            set { _orderId = value; OnPropertyChanged(); }
        }

        private string _orderNum = "";
        public string OrderNum
        {
            get => _orderNum;
            set { _orderNum = value; OnPropertyChanged(); }
        }

        public string ShopName { get; set; } = "";
        public string ShopTel { get; set; } = "";
        public string BizNum { get; set; } = "";
        public string ShopAddress { get; set; } = "";
        public string BasicSide { get; set; } = "";
        public string Cutlery { get; set; } = "";

        private string _customerName = "";
        public string CustomerName
        {
            get => _customerName;
            set { _customerName = value; OnPropertyChanged(); }
        }

        private string _address = "";
        public string Address
        {
            get => _address;
            set { _address = value; OnPropertyChanged(); }
        }

        private string _phoneNumber = "";
        public string PhoneNumber
        {
            get => _phoneNumber;
            set { _phoneNumber = value; OnPropertyChanged(); }
        }

        private string _pickupTime = "";
        public string PickupTime
        {
            get => _pickupTime;
            set { _pickupTime = value; OnPropertyChanged(); }
        }

        private string _requestNote = "";
        public string RequestNote
        {
            get => _requestNote;
            set { _requestNote = value; OnPropertyChanged(); }
        }

        private string _riderRequestNote = "";
        public string RiderRequestNote
        {
            get => _riderRequestNote;
            set { _riderRequestNote = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts as NEW; nothing here limits which values it may take.
        /// </summary>
        private string _status = "NEW";
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Defaults to the local time at which the object is constructed.
        /// </summary>
        private DateTime _createdAt = DateTime.Now;
        public DateTime CreatedAt
        {
            get => _createdAt;
            set
            {
                _createdAt = value;
                OnPropertyChanged();
                // Both formatted texts read CreatedAt, so they must be re-announced here, or bound
                // views keep the old time.
                OnPropertyChanged(nameof(CreatedAtKorText));
                OnPropertyChanged(nameof(CreatedAtShortText));
            }
        }

        // 화면(UI)에서 쓰기 좋게 잘라낸 값들
        private string _pickupDateText = "오늘";
        /// <summary>
        /// These defaults are display placeholders, shown until real values are assigned.
        /// </summary>
        public string PickupDateText
        {
            get => _pickupDateText;
            set { _pickupDateText = value; OnPropertyChanged(); }
        }

        private string _pickupTimeRangeText = "오후10시~오후11시";
        public string PickupTimeRangeText
        {
            get => _pickupTimeRangeText;
            set { _pickupTimeRangeText = value; OnPropertyChanged(); }
        }

        // ---- 주문 타입 ----
        public enum OrderTypeEnum
        {
            Store = 0,     // 매장주문
            Takeout = 1,   // 포장주문
            Delivery = 2   // 배달주문
        }

        private OrderTypeEnum _orderType;
        public OrderTypeEnum OrderType
        {
            get => _orderType;
            set { _orderType = value; OnPropertyChanged(); OnPropertyChanged(nameof(OrderTypeKorText)); }
        }

        // UI에 한글로 찍을 때 쓰는 프로퍼티
        public string OrderTypeKorText
        {
            get
            {
                // Any OrderType outside 0 to 2, for example a cast 5, shows 기타.
                switch (OrderType)
                {
                    case OrderTypeEnum.Store: return "매장";
                    case OrderTypeEnum.Takeout: return "포장";
                    case OrderTypeEnum.Delivery: return "배달";
                    default: return "기타";
                }
            }
        }

        // ---- 총 금액 ----
        private int _totalAmount;
        public int TotalAmount
        {
            get => _totalAmount;
            // AmountText is derived from TotalAmount, so it is announced along with it.
            set { _totalAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(AmountText)); }
        }

        /// <summary>
        /// N0 formats with the current culture, so 12500 gives 12,500원 under a comma-grouping
        /// culture. Zero or a negative amount shows nothing.
        /// </summary>
        public string AmountText => TotalAmount > 0 ? $"{TotalAmount:N0}원" : "";

        private string _paymentMethod = "";
        public string PaymentMethod
        {
            get => _paymentMethod;
            set { _paymentMethod = value; OnPropertyChanged(); OnPropertyChanged(nameof(PaymentText)); }
        }

        private bool _isPaid = false;
        public bool IsPaid
        {
            get => _isPaid;
            // PaymentText depends on IsPaid, PaymentMethod and StatusCode, so each of those three
            // setters raises it.
            set { _isPaid = value; OnPropertyChanged(); OnPropertyChanged(nameof(PaymentText)); }
        }

        // 주문 상태 코드 (기본 1)
        private int _statusCode = 1;
        public int StatusCode
        {
            get => _statusCode;
            set { _statusCode = value; OnPropertyChanged(); OnPropertyChanged(nameof(PaymentText)); }
        }

        public string PaymentText
        {
            get
            {
                // Unpaid orders show nothing. A paid order with StatusCode 6 shows only the
                // method, which may be empty. Otherwise it shows 결제 완료, followed by · and the
                // method when one is set.
                if (!IsPaid) return "";
                if (StatusCode == 6)
                {
                    return PaymentMethod;
                }
                if (!string.IsNullOrEmpty(PaymentMethod))
                {
                    return $"결제 완료 · {PaymentMethod}";
                }
                return "결제 완료";
            }
        }

        private string _tableNumber = "";
        public string TableNumber
        {
            get => _tableNumber;
            set { _tableNumber = value; OnPropertyChanged(); }
        }

        private string _menuSummary = "";
        public string MenuSummary
        {
            get => _menuSummary;
            set { _menuSummary = value; OnPropertyChanged(); }
        }

        private string _deliveryTimeText = "";
        public string DeliveryTimeText
        {
            get => _deliveryTimeText;
            set { _deliveryTimeText = value; OnPropertyChanged(); }
        }

        public long MdeliveryId { get; set; }

        public string CreatedAtShortText
        {
            get
            {
                var dt = CreatedAt;
                int hour = dt.Hour;                     // 원래 24시간
                // 00:05 gives 오전 12:05, 12:30 gives 오후 12:30, and 13:07 gives 오후 1:07; the minute
                // is zero-padded but the hour is not.
                int hour12 = hour == 0 ? 12 : (hour > 12 ? hour - 12 : hour);  // 12시간제로 변환
                string period = hour < 12 ? "오전" : "오후";

                return $"{dt:MM-dd} {period} {hour12}:{dt.Minute:D2}";
            }
        }

        public string CreatedAtKorText
        {
            get
            {
                var dt = CreatedAt;
                int hour = dt.Hour;
                bool isAm = hour < 12;
                int h12 = hour == 0 ? 12 : (hour > 12 ? hour - 12 : hour);
                string tag = isAm ? "오전" : "오후";

                // No spaces separate the tag, hour and minute: 9:05 in the morning gives the date
                // followed by 오전9시05분.
                return $"{dt:yyyy-MM-dd} {tag}{h12}시{dt.Minute:D2}분";
            }
        }

        /// <summary>
        /// Starts empty; adding items raises no change notification.
        /// </summary>
        public List<OrderItemDto> Items { get; set; } = new List<OrderItemDto>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// TotalPrice is stored as received; it is not computed here from Qty, Price or Options.
    /// </summary>
    public class OrderItemDto
    {
        public string MenuName { get; set; } = "";
        public int Qty { get; set; }
        public int Price { get; set; }
        public List<OrderOptionDto> Options { get; set; } = new List<OrderOptionDto>();
        public int TotalPrice { get; set; }
    }

    public class OrderOptionDto
    {
        public string Name { get; set; } = "";
        public int Price { get; set; }

        public string DisplayPrice
        {
            get
            {
                // Zero or negative prices show 0원 without parentheses; 500 shows (+500원).
                if (Price <= 0) return "0원";
                return $"(+{Price:N0}원)";
            }
        }
    }
}
