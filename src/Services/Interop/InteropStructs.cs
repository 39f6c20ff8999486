using System.Runtime.InteropServices;

namespace GarmeTo.POS.Services.Interop
{
    /// <summary>
    /// Each record below is read straight from native memory; Pack = 1 and field order are part of
    /// the contract, so fields must not be moved, resized or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropAppliedDiscountInfo
    {
        public int     Id;
        public int     TicketId;
        public int     Sequence;
        public int     DeductionId;
        /// <summary>
        /// With Pack = 1 this double starts at offset 16 without padding; the native side must pack
        /// the same way.
        /// </summary>
        public double  Amount;
        public int     Payer;
        public int     EmployeeId;
        public int     DiscTime;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashDepositInfo
    {
        public int     Date;
        public int     DetailNo;
        /// <summary>
        /// Int then double then ints: unpadded, Amount sits at offset 8 and the record is 28 bytes
        /// before the description.
        /// </summary>
        public double  Amount;
        public int     EmployeeId;
        public int     Time;
        public int     RegisterId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashFormulaInfo
    {
        /// <summary>
        /// All four numeric fields are doubles here even though they hold line, type and ordering
        /// values; the native record defines them that way.
        /// </summary>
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

        /// <summary>
        /// Fixed 256-character slot; longer native text is cut at 255 characters plus the
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string CashCalc;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropCashLogEntry
    {
        public int     Id;
        public int     BusinessDate;

        /// <summary>
        /// A string between numeric fields is stored inline, so its fixed size sets the offset of
        /// Amount and everything after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string EventType;

        public double  Amount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     EmployeeId;
        public int     Timestamp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropGarmeToEntryInfo
    {
        /// <summary>
        /// Every numeric field in this record is a double, dates and sequence numbers included,
        /// matching the native layout.
        /// </summary>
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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropConfigEntry
    {
        /// <summary>
        /// Slot sizes count the terminator: keys hold up to 99 characters, values and descriptions
        /// up to 499.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string Key;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string Value;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropDailySummary
    {
        /// <summary>
        /// Dates and times in these records are plain ints as stored natively; converting them is
        /// up to the callers.
        /// </summary>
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
        /// <summary>
        /// An int in the middle of the doubles; with Pack = 1 the doubles after it are not 8-byte
        /// aligned.
        /// </summary>
        public int     PaymentTypeCount;
        public double  DepositsTaken;
        public double  DepositsApplied;
    }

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
        /// <summary>
        /// Stored as an int flag; nonzero means a counted amount was entered, so Counted and
        /// OverShort are meaningful only then.
        /// </summary>
        public int     CountedEntered;
        public double  ChangeFund;
        public int     DepositCount;
    }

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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropItemCourse
    {
        public int     ItemId;
        public int     ItemParent;
        public int     Course;
        public int     SentToKitchen;
    }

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

        /// <summary>
        /// Description sits between numeric fields, so changing its size moves ItemParent and
        /// SentToKitchen.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     ItemParent;
        public int     SentToKitchen;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropKmsClass
    {
        public int     ClassNo;
        public int     ItemCount;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SampleItem;
    }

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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropOccasionInfo
    {
        public int     OccasionId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        public int     Show;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPayCodeInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPaymentBreakdownInfo
    {
        public int     PayType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;

        public int     Count;
        public double  Total;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPinChange
    {
        public int     BackofficeId;

        /// <summary>
        /// Sizes leave one slot for the terminator: 64 characters of hash and 32 of salt.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string PinHash;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string PinSalt;

        public int     PinIterations;
        public int     ChangedAt;
    }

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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropPrinterPurpose
    {
        public int     PurposeId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Description;
    }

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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropRoleInfo
    {
        public int     Id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;

        /// <summary>
        /// Permission fields are int flags from native code, nonzero meaning granted, not
        /// marshalled bools.
        /// </summary>
        public int     CanVoid;
        public int     CanTender;
        public int     CanDiscount;
        public int     CanManageCash;
        public int     CanClockInOut;
        public int     CanViewReports;
        public int     IsManager;
        public int     SecurityLevel;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropRoomInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string RoomName;

        /// <summary>
        /// Colours arrive as raw ints; how they are packed is decided by the native side.
        /// </summary>
        public int     BackgroundColor;
        public int     ForegroundColor;
        public int     TableCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropSalesByGroupInfo
    {
        public int     Plgrp;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;

        public int     ItemCount;
        public double  TotalSales;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropSalesByHourInfo
    {
        public int     Hour;
        public int     TicketCount;
        public double  TotalSales;
    }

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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InteropTimePunchChange
    {
        public int     Id;
        public int     PunchId;
        public int     EmployeeId;
        public int     BusinessDate;

        /// <summary>
        /// Inline 16-character slot between ints; its size fixes the offsets of all the old and new
        /// values after it.
        /// </summary>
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
}
