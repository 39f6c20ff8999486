/*
 * One tab and the card record behind it, laid out sequentially with Pack = 1 for interop
 * marshaling. Read-only properties turn its int flags into bools and format the card for display.
 */
using System.Runtime.InteropServices;

namespace GarmeTo.POS.Services.Interop
{
    /// <summary>
    /// Ticket header as returned by the native database helper, including the card details of its payment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTabInfo
    {
        /// <summary>
        /// 492 bytes: thirteen ints up to offset 51, three doubles from 52 to 75, then thirteen
        /// strings from 76 to 491.
        /// </summary>
        public int     TabId;
        public int     TicketId;
        public int     TicketNumber;
        public int     Status;
        public int     HasHoldFlag;
        public int     TicketPaidFlag;
        public int     TicketVoidedFlag;
        public int     TicketDate;
        public int     OpenedAt;
        public int     OpenedBy;
        public int     ClosedAt;
        public int     ClosedBy;
        public int     PaymentId;

        public double  HoldAmount;
        public double  TicketTotal;
        public double  BalanceDue;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string TabName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string OpenedByName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Processor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string CardBrand;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string CardType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string LastFour;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string EntryMode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AuthCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Reference;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TerminalId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BatchNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string TransNo;

        public readonly bool HasHold       => HasHoldFlag != 0;
        /// <summary>
        /// Paid or voided counts as settled; either flag being non-zero is enough, and a tab with
        /// both at zero is not settled.
        /// </summary>
        public readonly bool TicketSettled => TicketPaidFlag != 0 || TicketVoidedFlag != 0;

        public readonly string Card
        {
            get
            {
                // A blank LastFour gives the brand alone, for example "Debit"; with digits it
                // gives "Debit ••••1234". A null brand yields "" or " ••••1234", the latter
                // keeping its leading space.
                if (!string.IsNullOrWhiteSpace(LastFour))
                    return (CardBrand ?? string.Empty).Trim() + " ••••" + LastFour.Trim();

                return (CardBrand ?? string.Empty).Trim();
            }
        }
    }
}
