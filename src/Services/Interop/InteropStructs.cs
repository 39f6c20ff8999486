/*
 * Fixed-layout records for interop marshaling. Every struct is sequential with Pack = 1, so fields
 * lie back to back in declaration order with no alignment padding. Every string is a ByValTStr
 * stored inline in exactly SizeConst bytes, one byte per character under the default Ansi
 * character set. The byte sizes and offsets quoted here follow from that, so reordering, inserting
 * or resizing a field moves every later offset. The read-only properties hold no storage and only
 * reinterpret fields, mostly turning an int into a bool by testing it against zero.
 */
using System.Runtime.InteropServices;

namespace GarmeTo.POS.Services.Interop
{
    /// <summary>
    /// Marshal.SizeOf gives 164 bytes: four ints (0–15), the double Amount at offset 16, three more
    /// ints up to 35, then 128 bytes of Description.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropAppliedDiscountInfo
    {
        public int     Id;
        public int     TicketId;
        public int     Sequence;
        public int     DeductionId;
        public double  Amount;
        public int     Payer;
        public int     EmployeeId;
        public int     DiscTime;

        /// <summary>
        /// ByValTStr keeps the text inline; a longer string is cut so that the terminating null
        /// still fits, which leaves at most 127 characters here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    /// <summary>
    /// 108 bytes: Amount sits at offset 8, the three trailing ints at 16 to 27, and the 80-byte
    /// Description starts at offset 28.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashDepositInfo
    {
        public int     Date;
        public int     DetailNo;
        public double  Amount;
        public int     EmployeeId;
        public int     Time;
        public int     RegisterId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string Description;
    }

    /// <summary>
    /// Every number here is an 8-byte double, so the four take 32 bytes. The four strings add 464,
    /// for 496 in all, and CashCalc alone allows up to 255 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashFormulaInfo
    {
        public double  CashLine;
        public double  Type;
        public double  Sequence;
        public double  Parent;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string CashCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string CashName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string CashCalc;
    }

    /// <summary>
    /// EventType is inlined between the two leading ints and Amount, so Amount starts at offset 40
    /// rather than 8. The total size is 184 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashLogEntry
    {
        public int     Id;
        public int     BusinessDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string EventType;

        public double  Amount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     EmployeeId;
        public int     Timestamp;
    }

    /// <summary>
    /// Six doubles fill offsets 0 to 47, CashCode follows at 48 and Description at 64, giving 192
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropGarmeToEntryInfo
    {
        public double  CashDate;
        public double  CashLine;
        public double  Parent;
        public double  DetailAmount;
        public double  DetailNo;
        public double  Sequence;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string CashCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    /// <summary>
    /// There are no strings: three ints, two doubles and a final int make 32 bytes. With Pack = 1
    /// the first double stays at offset 12 instead of being padded out to 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropClosedDayInfo
    {
        public int     BusinessDate;
        public int     ClosedBy;
        public int     ClosedTime;
        public double  TotalSales;
        public double  TotalPayments;
        public int     TotalTickets;
    }

    /// <summary>
    /// Four ints then a 256-byte Text, 272 bytes in all; Text holds up to 255 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCommentInfo
    {
        public int     CommentId;
        public int     TicketId;
        public int     ItemId;
        public int     Sequence;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Text;
    }

    /// <summary>
    /// There are only strings: 100 + 500 + 500 = 1100 bytes, so Key keeps up to 99 characters and
    /// Value and Description up to 499 each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropConfigEntry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string Key;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string Value;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string Description;
    }

    /// <summary>
    /// 108 bytes: four ints, then nine doubles from GrossSales through CashOverShort at offsets 16
    /// to 87. The int PaymentTypeCount follows at 88, and the two deposit doubles sit at 92 and
    /// 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDailySummary
    {
        public int     BusinessDate;
        public int     TotalTickets;
        public int     TotalPaid;
        public int     TotalVoided;
        public double  GrossSales;
        public double  TotalTax;
        public double  TotalDiscounts;
        public double  TotalDeductions;
        public double  TotalAdjustments;
        public double  NetSales;
        public double  TotalPayments;
        public double  TotalTips;
        public double  CashOverShort;
        public int     PaymentTypeCount;
        public double  DepositsTaken;
        public double  DepositsApplied;
    }

    /// <summary>
    /// 60 bytes: four ticket counts, four doubles at offsets 16 to 47, then three ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDashboardSummary
    {
        public int     TotalTickets;
        public int     PaidTickets;
        public int     VoidedTickets;
        public int     OpenTickets;
        public double  TotalSales;
        public double  TotalPayments;
        public double  TotalTips;
        public double  TotalChange;
        public int     PaymentCount;
        public int     MenuItemCount;
        public int     BusinessDate;
    }

    /// <summary>
    /// 32 bytes; Amount is the only double, at offset 8, between two leading ints and four trailing
    /// ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDrawerEventInfo
    {
        public int     RegisterId;
        public int     Action;
        public double  Amount;
        public int     EmployeeId;
        public int     Time;
        public int     Date;
        public int     RowId;
    }

    /// <summary>
    /// 88 bytes. Nine doubles fill 0 to 71. The int CountedEntered sits between them, so ChangeFund
    /// starts at offset 76, which Pack = 1 leaves unaligned, and DepositCount ends the record at
    /// 84.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDrawerExpected
    {
        public double  OpeningFloat;
        public double  CashSales;
        public double  CashRefunds;
        public double  PaidIn;
        public double  PaidOut;
        public double  Deposits;
        public double  Expected;
        public double  Counted;
        public double  OverShort;
        public int     CountedEntered;
        public double  ChangeFund;
        public int     DepositCount;
    }

    /// <summary>
    /// 152 bytes: an int, two doubles at offsets 4 and 12, an int at 20, then Description at 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropHotListItem
    {
        public int     ItemNumber;
        public double  QuantitySold;
        public double  Revenue;
        public int     TicketCount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    /// <summary>
    /// Four ints, 16 bytes, with no strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropItemCourse
    {
        public int     ItemId;
        public int     ItemParent;
        public int     Course;
        public int     SentToKitchen;
    }

    /// <summary>
    /// 148 bytes: three ints, Amount at offset 12 and Description at 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropItemDeductionInfo
    {
        public int     ItemId;
        public int     Sequence;
        public int     DeductionId;
        public double  Amount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    /// <summary>
    /// 216 bytes. Six doubles fill offsets 16 to 63 and four ints fill 64 to 79, then Description
    /// takes 80 to 207. ItemParent and SentToKitchen therefore lie after the string, at 208 and
    /// 212, not with the other ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropItemInfo
    {
        public int     ItemId;
        public int     TicketId;
        public int     ItemNumber;
        public int     Sequence;
        public double  Quantity;
        public double  GrossPrice;
        public double  SubTotal;
        public double  Tax;
        public double  Discounts;
        public double  Deductions;
        public int     Modifier;
        public int     Voided;
        public int     SeatNumber;
        public int     Payer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     ItemParent;
        public int     SentToKitchen;
    }

    /// <summary>
    /// 136 bytes: two ints, then SampleItem.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropKmsClass
    {
        public int     ClassNo;
        public int     ItemCount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SampleItem;
    }

    /// <summary>
    /// 420 bytes: three 128-byte descriptions follow ItemNo, which puts Price at offset 388 and the
    /// six trailing ints at 396 onward.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropMenuItemInfo
    {
        public int     ItemNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string TicketDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ReceiptDescription;

        public double  Price;
        public int     ClassNo;
        public int     SizeNo;
        public int     BaseNo;
        public int     ProductNo;
        public int     SortOrder;
        public int     Tax;
    }

    /// <summary>
    /// 72 bytes. Show stays a raw int; no property converts it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropOccasionInfo
    {
        public int     OccasionId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        public int     Show;
    }

    /// <summary>
    /// There are only two strings, 160 bytes; Code keeps up to 31 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPayCodeInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    /// <summary>
    /// 80 bytes: PayType, a 64-byte Description, Count at offset 68 and Total at 72.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPaymentBreakdownInfo
    {
        public int     PayType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        public int     Count;
        public double  Total;
    }

    /// <summary>
    /// 110 bytes. The odd string sizes put PinIterations at offset 102 and ChangedAt at 106; only
    /// Pack = 1 keeps them unpadded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPinChange
    {
        public int     BackofficeId;

        /// <summary>
        /// 65 bytes hold up to 64 characters plus the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string PinHash;

        /// <summary>
        /// Likewise, 33 bytes hold up to 32 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string PinSalt;

        public int     PinIterations;
        public int     ChangedAt;
    }

    /// <summary>
    /// 220 bytes: PrinterId, then strings of 64, 16 and 128 bytes, then OwnerRegister at 212 and
    /// Active at 216.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPrinterInfo
    {
        public int     PrinterId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Transport;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Connection;

        public int     OwnerRegister;
        public int     Active;
    }

    /// <summary>
    /// 100 bytes: PurposeId, then Code and Description.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPrinterPurpose
    {
        public int     PurposeId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;
    }

    /// <summary>
    /// 152 bytes: two ints, then QuantitySold and Revenue at offsets 8 and 16, then
    /// GroupDescription at 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropProductMixItem
    {
        public int     Plgrp;
        public int     ItemCount;
        public double  QuantitySold;
        public double  Revenue;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string GroupDescription;
    }

    /// <summary>
    /// 60 bytes: four counts, five doubles at offsets 16 to 55, then DrawerEvents at 56.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropRegisterSummary
    {
        public int     RegisterNumber;
        public int     TicketCount;
        public int     OpenTickets;
        public int     VoidedCount;
        public double  GrossSales;
        public double  TotalTax;
        public double  TotalPayments;
        public double  TotalTips;
        public double  DrawerNet;
        public int     DrawerEvents;
    }

    /// <summary>
    /// 100 bytes: Id, a 64-byte Name, then eight ints from CanVoid to SecurityLevel at offsets 68
    /// to 99. None of them has a bool property.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropRoleInfo
    {
        public int     Id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;

        public int     CanVoid;
        public int     CanTender;
        public int     CanDiscount;
        public int     CanManageCash;
        public int     CanClockInOut;
        public int     CanViewReports;
        public int     IsManager;
        public int     SecurityLevel;
    }

    /// <summary>
    /// 76 bytes; the string comes first, so BackgroundColor is at offset 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropRoomInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string RoomName;

        public int     BackgroundColor;
        public int     ForegroundColor;
        public int     TableCount;
    }

    /// <summary>
    /// 144 bytes: Plgrp, Description, ItemCount at 132 and TotalSales at 136.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropSalesByGroupInfo
    {
        public int     Plgrp;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     ItemCount;
        public double  TotalSales;
    }

    /// <summary>
    /// 16 bytes with no strings; TotalSales starts at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropSalesByHourInfo
    {
        public int     Hour;
        public int     TicketCount;
        public double  TotalSales;
    }

    /// <summary>
    /// 156 bytes: three ints, then two strings of 128 and 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropSlsgrpInfo
    {
        public int     Plgrp;
        public int     Cashln;
        public int     Type;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Pldesc;
    }

    /// <summary>
    /// 136 bytes: two ints, then two 64-byte names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTableServer
    {
        public int     EmployeeId;
        public int     AssignedAt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string TableName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string EmployeeName;
    }

    /// <summary>
    /// 328 bytes. Old and new values each run int, int, double: OldTips sits at 40 and NewTips at
    /// 56. ChangedBy follows at 64, and the two names start at 72 and 200.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTimePunchChange
    {
        public int     Id;
        public int     PunchId;
        public int     EmployeeId;
        public int     BusinessDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string ChangeType;

        public int     OldTimeIn;
        public int     OldTimeOut;
        public double  OldTips;
        public int     NewTimeIn;
        public int     NewTimeOut;
        public double  NewTips;
        public int     ChangedBy;
        public int     ChangedAt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EmployeeName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ChangedByName;
    }

    /// <summary>
    /// 172 bytes: three ints, four doubles from offset 12, and EmployeeName at 44.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTipsByEmployee
    {
        public int     EmployeeId;
        public int     PaymentCount;
        public int     PendingSlips;
        public double  CardTips;
        public double  OtherTips;
        public double  TotalTips;
        public double  TippedSales;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EmployeeName;
    }

    /// <summary>
    /// 84 bytes; IsCard is a raw int with no bool property, and Tips sits at offset 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTipsByTender
    {
        public int     PayType;
        public int     PaymentCount;
        public int     IsCard;
        public double  Tips;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;
    }

    /// <summary>
    /// One ticket header: numbers, dates, flags and totals.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTicketInfo
    {
        /// <summary>
        /// 152 bytes: sixteen ints fill offsets 0 to 63, seven doubles 64 to 119, and TableNumber
        /// 120 to 151. IsPaid and IsVoided add no bytes, and they read any non-zero value, not only
        /// 1, as true.
        /// </summary>
        public int     TicketId;
        public int     TicketNumber;
        public int     DateCreated;
        public int     TimeCreated;
        public int     TimeStamp;
        public int     Employee;
        public int     GuestCount;
        public int     Occasion;
        public int     Paid;
        public int     Voided;
        public int     SentToKitchen;
        public int     TaxExempt;
        public int     DeliveryTime;
        public int     CustomerId;
        public int     Parked;
        public int     IsFuture;
        public double  SubTotal;
        public double  Tax;
        public double  Total;
        public double  TotalDiscounts;
        public double  TotalDeductions;
        public double  PaymentAdjustment;
        public double  BalanceDue;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        public readonly bool IsPaid   => Paid != 0;
        public readonly bool IsVoided => Voided != 0;
    }

    /// <summary>
    /// One payment or refund line on a ticket.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPaymentInfo
    {
        /// <summary>
        /// 256 bytes: eight ints, four doubles from offset 32, Label at 64 and RefundReason at 128.
        /// </summary>
        public int     PaymentId;
        public int     TicketId;
        public int     PayType;
        public int     Payer;
        public int     EmployeeId;
        public int     TenderTime;
        public int     IsRefund;
        public int     RefundOf;
        public double  Amount;
        public double  Tips;
        public double  Adjustment;
        public double  ChangeGiven;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Label;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string RefundReason;

        public readonly bool IsRefundLine => IsRefund != 0;
    }

    /// <summary>
    /// One tender type the register accepts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPayTypeInfo
    {
        /// <summary>
        /// 96 bytes: PayType, Description (64) and PayKey (16), then three ints from offset 84.
        /// HasTips and IsCreditCard read the first two of those ints.
        /// </summary>
        public int     PayType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string PayKey;

        public int     AskForTips;
        public int     AcceptCard;
        public int     GLine;

        public readonly bool HasTips      => AskForTips != 0;
        public readonly bool IsCreditCard => AcceptCard != 0;
    }

    /// <summary>
    /// A ticket's price when paid with one tender, with that tender's surcharge or discount.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTenderPrice
    {
        /// <summary>
        /// 92 bytes: three doubles, AppliesFlag at 24 and Label at 28. Nothing here computes Total
        /// from Base and Adjustment.
        /// </summary>
        public double  Base;
        public double  Adjustment;
        public double  Total;
        public int     AppliesFlag;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Label;

        public readonly bool Applies => AppliesFlag != 0;
    }

    /// <summary>
    /// The card record kept for one card payment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCardDetails
    {
        /// <summary>
        /// 408 bytes: four ints, Amount at offset 16, then fourteen strings from 24 to 407. Found
        /// stays a raw int; only Voided gets a bool property.
        /// </summary>
        public int     Found;
        public int     PaymentId;
        public int     TicketId;
        public int     Voided;
        public double  Amount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Processor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string CardBrand;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string CardType;

        /// <summary>
        /// 8 bytes hold up to 7 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string LastFour;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string EntryMode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AuthCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Reference;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string EmvAid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string EmvTvr;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string EmvTsi;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TerminalId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BatchNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string TransNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string VoidReference;

        public readonly bool IsVoided => Voided != 0;
    }

    /// <summary>
    /// One menu button, or a menu itself when returned as a parent or root.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropMenuInfo
    {
        /// <summary>
        /// 292 bytes: two ints, five strings from offset 8 to 235, twelve ints from NextMenu to
        /// Height, and Price at 284.
        /// </summary>
        public int     Id;
        public int     MenuNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Caption;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Image;

        /// <summary>
        /// Four bytes leave room for three characters. IsItem and IsSubMenu trim and upper-case the
        /// value, so " i" counts as an item.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string ActionType;

        /// <summary>
        /// IsSubMenu needs this to parse as an int after trimming, so a non-numeric value keeps an
        /// M, P or S button from counting as a submenu.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string MenuAction;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Action;

        public int     NextMenu;
        /// <summary>
        /// Colours are 0x00BBGGRR: red in the low byte, blue in the third.
        /// </summary>
        public int     BgColor;
        /// <summary>
        /// Uses the same 0x00BBGGRR layout as BgColor.
        /// </summary>
        public int     FgColor;
        public int     Security;
        public int     SecurityType;
        public int     PosType;
        public int     ButtonType;
        public int     Show;
        public int     XLeft;
        public int     Ytop;
        public int     Width;
        public int     Height;
        public double  Price;

        /// <summary>
        /// Bytes are taken low to high. For example, 0x00FF8000 gives red 00, green 80 and blue FF,
        /// so "#0080FF"; the top byte is ignored.
        /// </summary>
        public readonly string BgColorHex => $"#{BgColor & 0xff:X2}{(BgColor >> 8) & 0xff:X2}{(BgColor >> 16) & 0xff:X2}";
        public readonly string FgColorHex => $"#{FgColor & 0xff:X2}{(FgColor >> 8) & 0xff:X2}{(FgColor >> 16) & 0xff:X2}";
        /// <summary>
        /// A null ActionType becomes empty, so it is neither an item nor a submenu, and the two
        /// properties can never both be true. An ActionType of "s" with a MenuAction of " 12 "
        /// makes IsSubMenu true.
        /// </summary>
        public readonly bool   IsItem     => (ActionType ?? "").Trim().ToUpperInvariant() == "I";
        /// <summary>
        /// M, P and S buttons lead to the menu numbered in MenuAction.
        /// </summary>
        public readonly bool   IsSubMenu  => (ActionType ?? "").Trim().ToUpperInvariant() is "M" or "P" or "S"
                                             && int.TryParse(MenuAction?.Trim(), out _);
    }

    /// <summary>
    /// A menu's own settings: type, item limits and pizza defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropMenuHeader
    {
        /// <summary>
        /// 136 bytes: MenuNo and the Description and MenuType strings fill up to offset 75, then
        /// fifteen ints run from 76 to 135, ending with PizzaMenu.
        /// </summary>
        public int     MenuNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string MenuType;

        public int     Security;
        public int     SecurityType;
        public int     MinItems;
        public int     MaxItems;
        public int     NextMenu;
        public int     StartTime;
        public int     EndTime;
        public int     DefaultSize;
        public int     DefaultBase;
        public int     DefaultProd;
        public int     DefaultClass;
        public int     DefaultTopp;
        public int     BgColor;
        public int     FgColor;
        public int     PizzaMenu;

        public readonly bool IsPizzaMenu => PizzaMenu != 0;
    }

    /// <summary>
    /// One discount or coupon definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDeductionInfo
    {
        /// <summary>
        /// 152 bytes; Value is the last field, at offset 144. CouponCode is an int, not text.
        /// </summary>
        public int     Id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     Kind;
        public int     UserSelectable;
        public int     CouponCode;
        public double  Value;

        public readonly bool IsUserSelectable => UserSelectable != 0;
    }

    /// <summary>
    /// One employee with role name and rights.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropEmployeeInfo
    {
        /// <summary>
        /// 252 bytes: three ints, four strings from offset 12 to 219, then eight ints from CanVoid
        /// to SecurityLevel.
        /// </summary>
        public int     Id;
        public int     BackofficeId;
        public int     RoleId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string EmployeeNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string FirstName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string LastName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string RoleName;

        public int     CanVoid;
        public int     CanTender;
        public int     CanDiscount;
        public int     CanManageCash;
        public int     CanClockInOut;
        public int     CanViewReports;
        public int     IsManager;
        public int     SecurityLevel;

        /// <summary>
        /// The names are joined with a space and trimmed, so a null or empty first name gives just
        /// the last name, and two empty names give "".
        /// </summary>
        public readonly string FullName => $"{FirstName} {LastName}".Trim();
    }

    /// <summary>
    /// The tenant and store this register is enrolled with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPosIdentity
    {
        /// <summary>
        /// 176 bytes: TenantId, TenantName, StoreId at 132, StoreNumber at 136, then RegisterNumber
        /// and Enrolled at 168 and 172.
        /// </summary>
        public int     TenantId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string TenantName;

        public int     StoreId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StoreNumber;

        public int     RegisterNumber;
        public int     Enrolled;

        public readonly bool IsEnrolled => Enrolled != 0;
    }

    /// <summary>
    /// Database connection settings; the password is never part of it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDbConfig
    {
        /// <summary>
        /// 280 bytes: Backend and Host, Port at 144, Database and User at 148 and 212, and
        /// HasPassword at 276, which stays a raw int.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Backend;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Host;

        public int     Port;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Database;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string User;

        public int     HasPassword;
    }

    /// <summary>
    /// What stands in the way of closing a business day.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropEodValidation
    {
        /// <summary>
        /// Eight ints, 32 bytes, with no bool properties. CanClose sits beside the individual
        /// conditions, and nothing in this struct derives it from them.
        /// </summary>
        public int     BusinessDate;
        public int     CanClose;
        public int     AlreadyClosed;
        public int     HasOpenTickets;
        public int     HasUnprocessedFuture;
        public int     MissingDeposit;
        public int     MissingChangeFund;
        public int     ClockedIn;
    }

    /// <summary>
    /// One future order and when it is due.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropFutureOrderInfo
    {
        /// <summary>
        /// 208 bytes: ten ints, Total at offset 40, TableNumber at 48 and Note at 80.
        /// </summary>
        public int     TicketId;
        public int     TicketNumber;
        public int     FutureDate;
        public int     FutureTime;
        public int     ExtraTime;
        public int     DateEntered;
        public int     TimeEntered;
        public int     Processed;
        public int     Occasion;
        public int     Paid;
        public double  Total;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Note;

        public readonly bool IsPaid => Paid != 0;
    }

    /// <summary>
    /// One deposit sheet line with its formula value worked out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropGarmeToComputedInfo
    {
        /// <summary>
        /// 216 bytes: seven doubles, four ints from offset 56, CashCode at 72 and Description at
        /// 88. Only FormulaFlag has a bool property; the other three ints stay raw.
        /// </summary>
        public double  CashDate;
        public double  CashLine;
        public double  Type;
        public double  Parent;
        public double  Sequence;
        public double  ComputedValue;
        public double  StoredValue;
        public int     IsCalculated;
        public int     IsMaintainable;
        public int     IsTotal;
        public int     FormulaFlag;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string CashCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public readonly bool IsFormula => FormulaFlag != 0;
    }

    /// <summary>
    /// One barcode of a menu item.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropItemBarcode
    {
        /// <summary>
        /// 68 bytes; Barcode holds up to 63 characters.
        /// </summary>
        public int     ItemNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Barcode;
    }

    /// <summary>
    /// One barcode change waiting to be sent on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropBarcodeOutbox
    {
        /// <summary>
        /// 224 bytes: four ints, then Target, Barcode and LastError from offset 16.
        /// </summary>
        public int     ItemNo;
        public int     Refused;
        public int     Attempts;
        public int     QueuedAt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Target;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Barcode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string LastError;

        public readonly bool IsRefused => Refused != 0;
    }

    /// <summary>
    /// One table in a room, with its position and the ticket open on it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTableInfo
    {
        /// <summary>
        /// 104 bytes; TableName comes first, so TicketId starts at offset 64 and the four edges
        /// follow at 72 to 87.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string TableName;

        public int     TicketId;
        public int     Occupied;
        public int     Left;
        public int     Top;
        public int     Right;
        public int     Bottom;
        public int     BgColor;
        public int     FgColor;
        public int     HasSeats;
        public int     EmployeeId;

        public readonly bool IsOccupied => Occupied != 0;
        /// <summary>
        /// Width and Height come from the edges, for example Left 10 and Right 110 give a Width of
        /// 100. The struct stores no width or height of its own.
        /// </summary>
        public readonly int  Width      => Right - Left;
        public readonly int  Height     => Bottom - Top;
    }

    /// <summary>
    /// One parked ticket.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropParkedTicketInfo
    {
        /// <summary>
        /// 120 bytes: four ints, Total at 16, TableNumber at 24 and ParkedLabel at 56.
        /// </summary>
        public int     TicketId;
        public int     TicketNumber;
        public int     ParkedAt;
        public int     ItemCount;
        public double  Total;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ParkedLabel;
    }

    /// <summary>
    /// Item counts of one course on a ticket.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCourseSummary
    {
        /// <summary>
        /// Five ints, 20 bytes. Nothing here ties ItemCount to UnsentCount plus SentCount.
        /// </summary>
        public int     Course;
        public int     ItemCount;
        public int     UnsentCount;
        public int     SentCount;
        public int     Held;

        public readonly bool IsHeld => Held != 0;
    }

    /// <summary>
    /// One ticket on a kitchen screen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropKitchenOrderInfo
    {
        /// <summary>
        /// 120 bytes: six ints, then TableNumber at 24 and OccasionDescription at 56.
        /// </summary>
        public int     TicketId;
        public int     TicketNumber;
        public int     Occasion;
        public int     SentAt;
        public int     ElapsedSeconds;
        public int     ItemCount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string OccasionDescription;

        /// <summary>
        /// Minutes and seconds, e.g. 125 seconds gives "2:05".
        /// </summary>
        public readonly string ElapsedDisplay => $"{ElapsedSeconds / 60}:{ElapsedSeconds % 60:00}";
    }

    /// <summary>
    /// One item line on a kitchen screen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropKitchenItemInfo
    {
        /// <summary>
        /// 164 bytes: seven ints, Quantity at offset 28 and Description at 36.
        /// </summary>
        public int     ItemId;
        public int     TicketId;
        public int     Sequence;
        public int     ItemParent;
        public int     SeatNumber;
        public int     Course;
        public int     Bumped;
        public double  Quantity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public readonly bool IsBumped  => Bumped != 0;
        /// <summary>
        /// Any ItemParent above zero marks a sub-item; zero or a negative value means a top-level
        /// line.
        /// </summary>
        public readonly bool IsSubItem => ItemParent > 0;
    }

    /// <summary>
    /// One kitchen display station.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropKmsStation
    {
        /// <summary>
        /// 76 bytes: StationId, Name, then Active and ClassCount at 68 and 72.
        /// </summary>
        public int     StationId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;

        public int     Active;
        public int     ClassCount;

        /// <summary>
        /// A station with no classes assigned shows every item.
        /// </summary>
        public readonly bool ShowsEverything => ClassCount == 0;
    }

    /// <summary>
    /// One customer with address and order history totals.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCustomerInfo
    {
        /// <summary>
        /// 584 bytes: CustomerId, nine strings from offset 4 to 563, three ints up to 575, and
        /// TotalSpent last at 576.
        /// </summary>
        public int     CustomerId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Phone;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Address1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Address2;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
        public string City;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string State;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Zip;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Directions;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Special;

        public int     TaxExempt;
        public int     NoChecks;
        public int     OrderCount;
        public double  TotalSpent;

        /// <summary>
        /// Any non-zero TaxExempt counts as exempt. NoChecks stays a raw int.
        /// </summary>
        public readonly bool   IsTaxExempt => TaxExempt != 0;
        /// <summary>
        /// The non-blank address parts joined with ", ", e.g. "1 Main St, Springfield, IL 62701".
        /// </summary>
        public readonly string FullAddress => string.Join(", ", new[] { Address1, Address2, City, $"{State} {Zip}" }
            .Select(p => p?.Trim()).Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>
    /// One past ticket of a customer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCustomerOrderInfo
    {
        /// <summary>
        /// 28 bytes; Total, the only double, comes last at offset 20.
        /// </summary>
        public int     TicketId;
        public int     TicketNumber;
        public int     DateCreated;
        public int     TimeCreated;
        public int     Paid;
        public double  Total;

        public readonly bool IsPaid => Paid != 0;
    }

    /// <summary>
    /// One clock-in/clock-out punch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTimePunchInfo
    {
        /// <summary>
        /// 168 bytes: six ints, HoursWorked at 24, Tips at 32 and EmployeeName at 40.
        /// </summary>
        public int     Id;
        public int     EmployeeId;
        public int     JobCode;
        public int     DateWorked;
        public int     TimeIn;
        /// <summary>
        /// IsOpen treats zero and any negative value here as no clock-out.
        /// </summary>
        public int     TimeOut;
        public double  HoursWorked;
        public double  Tips;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EmployeeName;

        /// <summary>
        /// A punch with no clock-out time is still open.
        /// </summary>
        public readonly bool IsOpen => TimeOut <= 0;
    }

    /// <summary>
    /// One card payment whose tip can be entered or adjusted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTipSlip
    {
        /// <summary>
        /// 244 bytes: nine ints, Amount at 36 and Tips at 44, then seven strings from 52.
        /// Adjustable and Owned stay raw ints; only Entered has a bool property.
        /// </summary>
        public int     PaymentId;
        public int     TicketId;
        public int     TicketNumber;
        public int     PayType;
        public int     ServerEmployee;
        public int     TenderEmployee;
        public int     Adjustable;
        public int     Owned;
        public int     Entered;
        public double  Amount;
        public double  Tips;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TableNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServerName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string CardBrand;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string LastFour;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TerminalId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BatchNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string TransNo;

        public readonly bool IsEntered => Entered != 0;
    }

    /// <summary>
    /// Outcome of a payment terminal sale, void, refund or tip adjust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCardResult
    {
        /// <summary>
        /// 216 bytes; Approved and ResultCode are raw ints with no bool property, and the four
        /// strings start at offset 24.
        /// </summary>
        public int     Approved;
        public int     ResultCode;
        public double  Amount;
        public double  Tips;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AuthCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string CardBrand;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string LastFour;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Message;
    }

    /// <summary>
    /// State of the payment terminal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDeviceStatus
    {
        /// <summary>
        /// 168 bytes; Connected and Busy are raw ints, Processor sits at 8 and Message at 40.
        /// </summary>
        public int     Connected;
        public int     Busy;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Processor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Message;
    }

    /// <summary>
    /// Hours and tips of one employee for a day.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropLaborSummary
    {
        /// <summary>
        /// 152 bytes: EmployeeId, Hours at 4, Tips at 12, PunchCount at 20 and EmployeeName at 24.
        /// </summary>
        public int     EmployeeId;
        public double  Hours;
        public double  Tips;
        public int     PunchCount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EmployeeName;
    }

    /// <summary>
    /// One scheduled shift.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropScheduledShift
    {
        /// <summary>
        /// 152 bytes: six ints, then EmployeeName at 24.
        /// </summary>
        public int     ShiftId;
        public int     EmployeeId;
        public int     JobCode;
        public int     ShiftDate;
        public int     StartTime;
        public int     EndTime;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EmployeeName;
    }
}
