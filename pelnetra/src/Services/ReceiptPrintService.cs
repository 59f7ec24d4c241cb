/*
 * Prints receipts on a serial printer by building one ESC/POS byte buffer in memory and writing it
 * to the port in a single call. Text is encoded as EUC-KR. The layout helpers measure widths in
 * encoded bytes rather than characters, because each Hangul syllable takes two bytes there and
 * ASCII takes one. PrintOrderAsync lays out a full order receipt, and PrintTestAsync sends a short
 * fixed message. Both open the port inside a using block, so it is closed on every path. Both
 * report errors as a (false, message) tuple instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;
using pelnetra.Models;

namespace pelnetra.Services
{
    public class ReceiptPrintService
    {
        /// <summary>
        /// Inserts line breaks so no line exceeds maxByteCount encoded bytes, counting each
        /// character's own byte length. Existing '\n' characters reset the count. A character that
        /// would overflow starts the new line and becomes its first counted bytes. Example with max
        /// 4 in EUC-KR: "가" and "나" reach 4 bytes, and "다" would make 6, so the output is "가나\n다".
        /// Breaks fall between any two characters, including inside words.
        /// </summary>
        private string WrapText(string text, int maxByteCount, Encoding encoding)
        {
            if (string.IsNullOrEmpty(text)) return "";
            
            StringBuilder sb = new StringBuilder();
            int currentByteCount = 0;
            
            foreach (char c in text)
            {
                int charBytes = encoding.GetByteCount(c.ToString());
                
                if (c == '\n')
                {
                    sb.Append(c);
                    currentByteCount = 0;
                    continue;
                }

                // If adding this char exceeds limit, add a newline
                if (currentByteCount + charBytes > maxByteCount)
                {
                    sb.Append('\n');
                    currentByteCount = charBytes;
                }
                else
                {
                    currentByteCount += charBytes;
                }
                
                sb.Append(c);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Uses the current culture's group separator and no decimals, for example 25000 becomes
        /// "25,000" where the separator is a comma.
        /// </summary>
        private string FmtNum(int num)
        {
            return num.ToString("N0");
        }

        private string RightAlign(string text, int width, Encoding enc)
        {
            int bytes = enc.GetByteCount(text);
            int padding = width - bytes;
            if (padding < 0) padding = 0;
            return new string(' ', padding) + text;
        }

        /// <summary>
        /// Pads the space between left and right so their combined encoded length fills width
        /// bytes. Example at width 42: "결제금액" is 8 bytes and "25,000원" is 6 ASCII bytes plus 2, so
        /// 8 bytes, which leaves a gap of 26 spaces. If the two texts add up to more than width, a
        /// single space still separates them and the line runs longer than width.
        /// </summary>
        private string BothAlign(string left, string right, int width, Encoding enc)
        {
            int lBytes = enc.GetByteCount(left);
            int rBytes = enc.GetByteCount(right);
            int gap = width - lBytes - rBytes;
            if (gap < 0) gap = 1;
            return left + new string(' ', gap) + right;
        }

        /// <summary>시간 문자열의 오전/오후, 시, 분 주변 공백을 줄인다.</summary>
        private static string NormalizeTimeSpaces(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }

            return s.Replace(" 오후 ", "오후")
                .Replace(" 오전 ", "오전")
                .Replace(" 시 ", "시")
                .Replace("시 ", "시")
                .Replace(" 분", "분")
                .TrimEnd();
        }

        /// <summary>
        /// Pads text on both sides with '=' to fill width bytes, with the odd extra on the right.
        /// Example at width 42: "[고객 요청사항]" is 15 bytes, which leaves 27, so 13 go on the left and
        /// 14 on the right. Text already at or over width is returned unpadded.
        /// </summary>
        private string CenterInEquals(string text, int width, Encoding enc)
        {
            int bytes = enc.GetByteCount(text);
            if (bytes >= width) return text;
            int totalPadding = width - bytes;
            int left = totalPadding / 2;
            int right = totalPadding - left;
            return new string('=', left) + text + new string('=', right);
        }

        /// <summary>
        /// Builds and sends the whole order receipt. The port is opened before any layout work, so
        /// a busy or missing port fails first. Open, encoding and write errors all come back as
        /// (false, exception message), and success returns (true, "").
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> PrintOrderAsync(OrderDto order, string branchName, string portName = "COM1", int baudRate = 9600, int paperWidth = 80, string receiptType = "")
        {
            try
            {
                using (SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One))
                {
                    port.Open();
                    // On .NET Core and later, the code pages provider must be registered before
                    // GetEncoding can return euc-kr.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    Encoding enc = Encoding.GetEncoding("euc-kr");
                    List<byte> cmds = new List<byte>();

                    // Initialize
                    cmds.AddRange(new byte[] { 0x1B, 0x40 });

                    // Line width in encoded bytes: 32 when paperWidth is 58, and 42 for any other
                    // value, including the 80 default.
                    int textWidth = paperWidth == 58 ? 32 : 42;
                    string divider = new string('-', textWidth);
                    string doubleDivider = new string('=', textWidth);

                    // Title (Big)
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x11 }); // Double Height + Width
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // Center Align
                    cmds.AddRange(new byte[] { 0x1B, 0x45, 0x01 }); // Bold On
                    // The optional receipt type is the only text printed at double height and
                    // width.
                    if (!string.IsNullOrEmpty(receiptType))
                    {
                        cmds.AddRange(enc.GetBytes(receiptType + "\n"));
                    }
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                    cmds.AddRange(enc.GetBytes("[빨래박스앱] 세탁 수거 주문 접수\n"));
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size
                    cmds.AddRange(new byte[] { 0x1B, 0x45, 0x00 }); // Bold Off

                    // Order Basic Info
                    cmds.AddRange(enc.GetBytes("주문시간 : " + order.CreatedAtKorText + "\n"));
                    if (!string.IsNullOrEmpty(order.OrderNum))
                    {
                        cmds.AddRange(enc.GetBytes("주문번호 : " + order.OrderNum + "\n"));
                    }
                    cmds.AddRange(enc.GetBytes(divider + "\n"));
                    // The center alignment set for the title stays in effect up to here, so the
                    // time, order number and divider print centered.
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x00 }); // Left Align

                    // Customer & Pickup Info
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                    if (!string.IsNullOrEmpty(order.CustomerName))
                    {
                        cmds.AddRange(enc.GetBytes(WrapText("고객명 : " + order.CustomerName, textWidth, enc) + "\n"));
                    }
                    // Unlike the customer name, the phone and address lines print even when the
                    // value is null or empty, leaving only the label.
                    cmds.AddRange(enc.GetBytes(WrapText("연락처 : " + order.PhoneNumber, textWidth, enc) + "\n"));
                    cmds.AddRange(enc.GetBytes(WrapText("주소 : " + order.Address, textWidth, enc) + "\n"));
                    
                    string hopeTime = order.PickupDateText + " " + order.PickupTimeRangeText;
                    cmds.AddRange(enc.GetBytes(WrapText("수거 희망 : " + hopeTime, textWidth, enc) + "\n"));
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size

                    // Special Request Note
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // Center Align
                    cmds.AddRange(enc.GetBytes(CenterInEquals("[고객 요청사항]", textWidth, enc) + "\n"));
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x00 }); // Left Align
                    // A missing note prints a fixed placeholder line. Otherwise the note is
                    // wrapped, and any line breaks it already has are kept.
                    cmds.AddRange(enc.GetBytes(string.IsNullOrEmpty(order.RequestNote) ? "요청사항 없음\n" : WrapText(order.RequestNote, textWidth, enc) + "\n"));

                    // Menu Items
                    if (!string.IsNullOrEmpty(order.MenuSummary))
                    {
                        cmds.AddRange(enc.GetBytes(doubleDivider + "\n"));
                        cmds.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // Center Align
                        cmds.AddRange(enc.GetBytes(CenterInEquals("[세탁물 내역]", textWidth, enc) + "\n"));
                        cmds.AddRange(new byte[] { 0x1B, 0x61, 0x00 }); // Left Align
                        cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                        cmds.AddRange(enc.GetBytes(WrapText(order.MenuSummary, textWidth, enc) + "\n"));
                        cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size
                    }

                    // Payment/Total
                    if (order.TotalAmount > 0)
                    {
                        cmds.AddRange(enc.GetBytes(divider + "\n"));
                        cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                        cmds.AddRange(enc.GetBytes(BothAlign("결제금액", FmtNum(order.TotalAmount) + "원", textWidth, enc) + "\n"));
                        cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size
                        
                        // Example: method "CARD" with IsPaid true prints "CARD(완료)". No method
                        // prints "-", with the same suffix when the order is paid.
                        string payStatus = string.IsNullOrEmpty(order.PaymentMethod) ? "-" : order.PaymentMethod;
                        if (order.IsPaid) payStatus += "(완료)";
                        cmds.AddRange(enc.GetBytes(BothAlign("결제방법", payStatus, textWidth, enc) + "\n"));
                    }

                    // Footer (Center)
                    cmds.AddRange(enc.GetBytes(divider + "\n"));
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // Center Align
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                    // The shop name from the order wins, and branchName is used only when that
                    // name is null or empty.
                    string shopName = string.IsNullOrEmpty(order.ShopName) ? branchName : order.ShopName;
                    cmds.AddRange(enc.GetBytes(shopName + "\n"));
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size
                    if (!string.IsNullOrEmpty(order.ShopTel))
                    {
                        cmds.AddRange(enc.GetBytes("전화번호 : " + order.ShopTel + "\n"));
                    }
                    cmds.AddRange(enc.GetBytes("\n\n\n"));

                    // Feed and Cut
                    cmds.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });

                    // The whole receipt goes out in one write and is flushed before the using
                    // block closes the port.
                    await port.BaseStream.WriteAsync(cmds.ToArray(), 0, cmds.Count);
                    await port.BaseStream.FlushAsync();
                    return (true, "");
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Sends a fixed centered message followed by a cut, using the same port settings, encoding
        /// and error tuple as PrintOrderAsync. It takes no paper width because nothing here is
        /// wrapped or aligned by byte count.
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> PrintTestAsync(string portName = "COM1", int baudRate = 9600)
        {
            try
            {
                using (SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One))
                {
                    port.Open();
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    Encoding enc = Encoding.GetEncoding("euc-kr");
                    List<byte> cmds = new List<byte>();

                    // Initialize
                    cmds.AddRange(new byte[] { 0x1B, 0x40 });
                    cmds.AddRange(enc.GetBytes("\n\n"));

                    // Title
                    cmds.AddRange(new byte[] { 0x1B, 0x61, 0x01 }); // Center Align
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x01 }); // Double Width
                    cmds.AddRange(enc.GetBytes("빨래박스앱 포스의 테스트 출력입니다.\n"));
                    cmds.AddRange(new byte[] { 0x1D, 0x21, 0x00 }); // Normal Size

                    cmds.AddRange(enc.GetBytes("\n\n"));

                    // Feed and Cut
                    cmds.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });

                    await port.BaseStream.WriteAsync(cmds.ToArray(), 0, cmds.Count);
                    await port.BaseStream.FlushAsync();
                    return (true, "");
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
