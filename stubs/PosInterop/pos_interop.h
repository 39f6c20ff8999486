/*
 * pos_interop.h — stand-in for the native PosInterop engine (libPosInterop).
 *
 * This header is the C side of the P/Invoke surface in
 * src/Services/Interop/PosInteropNative.cs. Every struct mirrors its C# twin in
 * src/Services/Interop/InteropStructs.cs, InteropTabInfo.cs and PosInterop.cs
 * field for field: LayoutKind.Sequential with Pack = 1, C# int = int32_t,
 * double = double, ByValTStr SizeConst N = char[N] (UTF-8, NUL-terminated).
 * C#-computed properties (IsPaid, FullName, ...) have no bytes here.
 */
#ifndef POS_INTEROP_H
#define POS_INTEROP_H

#include <stdint.h>

#ifdef __cplusplus
#define POS_STATIC_ASSERT static_assert
extern "C" {
#else
#define POS_STATIC_ASSERT _Static_assert
#endif

#if defined(__GNUC__)
#define POS_EXPORT __attribute__((visibility("default")))
#else
#define POS_EXPORT
#endif

#define POS_OK 0
#define POS_NOT_FOUND 1
#define POS_ERROR (-1)

#pragma pack(push, 1)

typedef struct InteropAppliedDiscountInfo {
    int32_t Id;
    int32_t TicketId;
    int32_t Sequence;
    int32_t DeductionId;
    double  Amount;
    int32_t Payer;
    int32_t EmployeeId;
    int32_t DiscTime;
    char    Description[128];
} InteropAppliedDiscountInfo;
POS_STATIC_ASSERT(sizeof(InteropAppliedDiscountInfo) == 164, "InteropAppliedDiscountInfo size");

typedef struct InteropCashDepositInfo {
    int32_t Date;
    int32_t DetailNo;
    double  Amount;
    int32_t EmployeeId;
    int32_t Time;
    int32_t RegisterId;
    char    Description[80];
} InteropCashDepositInfo;
POS_STATIC_ASSERT(sizeof(InteropCashDepositInfo) == 108, "InteropCashDepositInfo size");

typedef struct InteropCashFormulaInfo {
    double  CashLine;
    double  Type;
    double  Sequence;
    double  Parent;
    char    CashCode[16];
    char    CashName[64];
    char    Description[128];
    char    CashCalc[256];
} InteropCashFormulaInfo;
POS_STATIC_ASSERT(sizeof(InteropCashFormulaInfo) == 496, "InteropCashFormulaInfo size");

typedef struct InteropCashLogEntry {
    int32_t Id;
    int32_t BusinessDate;
    char    EventType[32];
    double  Amount;
    char    Description[128];
    int32_t EmployeeId;
    int32_t Timestamp;
} InteropCashLogEntry;
POS_STATIC_ASSERT(sizeof(InteropCashLogEntry) == 184, "InteropCashLogEntry size");

typedef struct InteropGarmeToEntryInfo {
    double  CashDate;
    double  CashLine;
    double  Parent;
    double  DetailAmount;
    double  DetailNo;
    double  Sequence;
    char    CashCode[16];
    char    Description[128];
} InteropGarmeToEntryInfo;
POS_STATIC_ASSERT(sizeof(InteropGarmeToEntryInfo) == 192, "InteropGarmeToEntryInfo size");

typedef struct InteropClosedDayInfo {
    int32_t BusinessDate;
    int32_t ClosedBy;
    int32_t ClosedTime;
    double  TotalSales;
    double  TotalPayments;
    int32_t TotalTickets;
} InteropClosedDayInfo;
POS_STATIC_ASSERT(sizeof(InteropClosedDayInfo) == 32, "InteropClosedDayInfo size");

typedef struct InteropCommentInfo {
    int32_t CommentId;
    int32_t TicketId;
    int32_t ItemId;
    int32_t Sequence;
    char    Text[256];
} InteropCommentInfo;
POS_STATIC_ASSERT(sizeof(InteropCommentInfo) == 272, "InteropCommentInfo size");

typedef struct InteropConfigEntry {
    char    Key[100];
    char    Value[500];
    char    Description[500];
} InteropConfigEntry;
POS_STATIC_ASSERT(sizeof(InteropConfigEntry) == 1100, "InteropConfigEntry size");

typedef struct InteropDailySummary {
    int32_t BusinessDate;
    int32_t TotalTickets;
    int32_t TotalPaid;
    int32_t TotalVoided;
    double  GrossSales;
    double  TotalTax;
    double  TotalDiscounts;
    double  TotalDeductions;
    double  TotalAdjustments;
    double  NetSales;
    double  TotalPayments;
    double  TotalTips;
    double  CashOverShort;
    int32_t PaymentTypeCount;
    double  DepositsTaken;
    double  DepositsApplied;
} InteropDailySummary;
POS_STATIC_ASSERT(sizeof(InteropDailySummary) == 108, "InteropDailySummary size");

typedef struct InteropDashboardSummary {
    int32_t TotalTickets;
    int32_t PaidTickets;
    int32_t VoidedTickets;
    int32_t OpenTickets;
    double  TotalSales;
    double  TotalPayments;
    double  TotalTips;
    double  TotalChange;
    int32_t PaymentCount;
    int32_t MenuItemCount;
    int32_t BusinessDate;
} InteropDashboardSummary;
POS_STATIC_ASSERT(sizeof(InteropDashboardSummary) == 60, "InteropDashboardSummary size");

typedef struct InteropDrawerEventInfo {
    int32_t RegisterId;
    int32_t Action;
    double  Amount;
    int32_t EmployeeId;
    int32_t Time;
    int32_t Date;
    int32_t RowId;
} InteropDrawerEventInfo;
POS_STATIC_ASSERT(sizeof(InteropDrawerEventInfo) == 32, "InteropDrawerEventInfo size");

typedef struct InteropDrawerExpected {
    double  OpeningFloat;
    double  CashSales;
    double  CashRefunds;
    double  PaidIn;
    double  PaidOut;
    double  Deposits;
    double  Expected;
    double  Counted;
    double  OverShort;
    int32_t CountedEntered;
    double  ChangeFund;
    int32_t DepositCount;
} InteropDrawerExpected;
POS_STATIC_ASSERT(sizeof(InteropDrawerExpected) == 88, "InteropDrawerExpected size");

typedef struct InteropHotListItem {
    int32_t ItemNumber;
    double  QuantitySold;
    double  Revenue;
    int32_t TicketCount;
    char    Description[128];
} InteropHotListItem;
POS_STATIC_ASSERT(sizeof(InteropHotListItem) == 152, "InteropHotListItem size");

typedef struct InteropItemCourse {
    int32_t ItemId;
    int32_t ItemParent;
    int32_t Course;
    int32_t SentToKitchen;
} InteropItemCourse;
POS_STATIC_ASSERT(sizeof(InteropItemCourse) == 16, "InteropItemCourse size");

typedef struct InteropItemDeductionInfo {
    int32_t ItemId;
    int32_t Sequence;
    int32_t DeductionId;
    double  Amount;
    char    Description[128];
} InteropItemDeductionInfo;
POS_STATIC_ASSERT(sizeof(InteropItemDeductionInfo) == 148, "InteropItemDeductionInfo size");

typedef struct InteropItemInfo {
    int32_t ItemId;
    int32_t TicketId;
    int32_t ItemNumber;
    int32_t Sequence;
    double  Quantity;
    double  GrossPrice;
    double  SubTotal;
    double  Tax;
    double  Discounts;
    double  Deductions;
    int32_t Modifier;
    int32_t Voided;
    int32_t SeatNumber;
    int32_t Payer;
    char    Description[128];
    int32_t ItemParent;
    int32_t SentToKitchen;
} InteropItemInfo;
POS_STATIC_ASSERT(sizeof(InteropItemInfo) == 216, "InteropItemInfo size");

typedef struct InteropKmsClass {
    int32_t ClassNo;
    int32_t ItemCount;
    char    SampleItem[128];
} InteropKmsClass;
POS_STATIC_ASSERT(sizeof(InteropKmsClass) == 136, "InteropKmsClass size");

typedef struct InteropMenuItemInfo {
    int32_t ItemNo;
    char    Description[128];
    char    TicketDescription[128];
    char    ReceiptDescription[128];
    double  Price;
    int32_t ClassNo;
    int32_t SizeNo;
    int32_t BaseNo;
    int32_t ProductNo;
    int32_t SortOrder;
    int32_t Tax;
} InteropMenuItemInfo;
POS_STATIC_ASSERT(sizeof(InteropMenuItemInfo) == 420, "InteropMenuItemInfo size");

typedef struct InteropOccasionInfo {
    int32_t OccasionId;
    char    Description[64];
    int32_t Show;
} InteropOccasionInfo;
POS_STATIC_ASSERT(sizeof(InteropOccasionInfo) == 72, "InteropOccasionInfo size");

typedef struct InteropPayCodeInfo {
    char    Code[32];
    char    Description[128];
} InteropPayCodeInfo;
POS_STATIC_ASSERT(sizeof(InteropPayCodeInfo) == 160, "InteropPayCodeInfo size");

typedef struct InteropPaymentBreakdownInfo {
    int32_t PayType;
    char    Description[64];
    int32_t Count;
    double  Total;
} InteropPaymentBreakdownInfo;
POS_STATIC_ASSERT(sizeof(InteropPaymentBreakdownInfo) == 80, "InteropPaymentBreakdownInfo size");

typedef struct InteropPinChange {
    int32_t BackofficeId;
    char    PinHash[65];
    char    PinSalt[33];
    int32_t PinIterations;
    int32_t ChangedAt;
} InteropPinChange;
POS_STATIC_ASSERT(sizeof(InteropPinChange) == 110, "InteropPinChange size");

typedef struct InteropPrinterInfo {
    int32_t PrinterId;
    char    Name[64];
    char    Transport[16];
    char    Connection[128];
    int32_t OwnerRegister;
    int32_t Active;
} InteropPrinterInfo;
POS_STATIC_ASSERT(sizeof(InteropPrinterInfo) == 220, "InteropPrinterInfo size");

typedef struct InteropPrinterPurpose {
    int32_t PurposeId;
    char    Code[32];
    char    Description[64];
} InteropPrinterPurpose;
POS_STATIC_ASSERT(sizeof(InteropPrinterPurpose) == 100, "InteropPrinterPurpose size");

typedef struct InteropProductMixItem {
    int32_t Plgrp;
    int32_t ItemCount;
    double  QuantitySold;
    double  Revenue;
    char    GroupDescription[128];
} InteropProductMixItem;
POS_STATIC_ASSERT(sizeof(InteropProductMixItem) == 152, "InteropProductMixItem size");

typedef struct InteropRegisterSummary {
    int32_t RegisterNumber;
    int32_t TicketCount;
    int32_t OpenTickets;
    int32_t VoidedCount;
    double  GrossSales;
    double  TotalTax;
    double  TotalPayments;
    double  TotalTips;
    double  DrawerNet;
    int32_t DrawerEvents;
} InteropRegisterSummary;
POS_STATIC_ASSERT(sizeof(InteropRegisterSummary) == 60, "InteropRegisterSummary size");

typedef struct InteropRoleInfo {
    int32_t Id;
    char    Name[64];
    int32_t CanVoid;
    int32_t CanTender;
    int32_t CanDiscount;
    int32_t CanManageCash;
    int32_t CanClockInOut;
    int32_t CanViewReports;
    int32_t IsManager;
    int32_t SecurityLevel;
} InteropRoleInfo;
POS_STATIC_ASSERT(sizeof(InteropRoleInfo) == 100, "InteropRoleInfo size");

typedef struct InteropRoomInfo {
    char    RoomName[64];
    int32_t BackgroundColor;
    int32_t ForegroundColor;
    int32_t TableCount;
} InteropRoomInfo;
POS_STATIC_ASSERT(sizeof(InteropRoomInfo) == 76, "InteropRoomInfo size");

typedef struct InteropSalesByGroupInfo {
    int32_t Plgrp;
    char    Description[128];
    int32_t ItemCount;
    double  TotalSales;
} InteropSalesByGroupInfo;
POS_STATIC_ASSERT(sizeof(InteropSalesByGroupInfo) == 144, "InteropSalesByGroupInfo size");

typedef struct InteropSalesByHourInfo {
    int32_t Hour;
    int32_t TicketCount;
    double  TotalSales;
} InteropSalesByHourInfo;
POS_STATIC_ASSERT(sizeof(InteropSalesByHourInfo) == 16, "InteropSalesByHourInfo size");

typedef struct InteropSlsgrpInfo {
    int32_t Plgrp;
    int32_t Cashln;
    int32_t Type;
    char    Description[128];
    char    Pldesc[16];
} InteropSlsgrpInfo;
POS_STATIC_ASSERT(sizeof(InteropSlsgrpInfo) == 156, "InteropSlsgrpInfo size");

typedef struct InteropTableServer {
    int32_t EmployeeId;
    int32_t AssignedAt;
    char    TableName[64];
    char    EmployeeName[64];
} InteropTableServer;
POS_STATIC_ASSERT(sizeof(InteropTableServer) == 136, "InteropTableServer size");

typedef struct InteropTimePunchChange {
    int32_t Id;
    int32_t PunchId;
    int32_t EmployeeId;
    int32_t BusinessDate;
    char    ChangeType[16];
    int32_t OldTimeIn;
    int32_t OldTimeOut;
    double  OldTips;
    int32_t NewTimeIn;
    int32_t NewTimeOut;
    double  NewTips;
    int32_t ChangedBy;
    int32_t ChangedAt;
    char    EmployeeName[128];
    char    ChangedByName[128];
} InteropTimePunchChange;
POS_STATIC_ASSERT(sizeof(InteropTimePunchChange) == 328, "InteropTimePunchChange size");

typedef struct InteropTipsByEmployee {
    int32_t EmployeeId;
    int32_t PaymentCount;
    int32_t PendingSlips;
    double  CardTips;
    double  OtherTips;
    double  TotalTips;
    double  TippedSales;
    char    EmployeeName[128];
} InteropTipsByEmployee;
POS_STATIC_ASSERT(sizeof(InteropTipsByEmployee) == 172, "InteropTipsByEmployee size");

typedef struct InteropTipsByTender {
    int32_t PayType;
    int32_t PaymentCount;
    int32_t IsCard;
    double  Tips;
    char    Description[64];
} InteropTipsByTender;
POS_STATIC_ASSERT(sizeof(InteropTipsByTender) == 84, "InteropTipsByTender size");

typedef struct InteropTicketInfo {
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t DateCreated;
    int32_t TimeCreated;
    int32_t TimeStamp;
    int32_t Employee;
    int32_t GuestCount;
    int32_t Occasion;
    int32_t Paid;
    int32_t Voided;
    int32_t SentToKitchen;
    int32_t TaxExempt;
    int32_t DeliveryTime;
    int32_t CustomerId;
    int32_t Parked;
    int32_t IsFuture;
    double  SubTotal;
    double  Tax;
    double  Total;
    double  TotalDiscounts;
    double  TotalDeductions;
    double  PaymentAdjustment;
    double  BalanceDue;
    char    TableNumber[32];
} InteropTicketInfo;
POS_STATIC_ASSERT(sizeof(InteropTicketInfo) == 152, "InteropTicketInfo size");

typedef struct InteropPaymentInfo {
    int32_t PaymentId;
    int32_t TicketId;
    int32_t PayType;
    int32_t Payer;
    int32_t EmployeeId;
    int32_t TenderTime;
    int32_t IsRefund;
    int32_t RefundOf;
    double  Amount;
    double  Tips;
    double  Adjustment;
    double  ChangeGiven;
    char    Label[64];
    char    RefundReason[128];
} InteropPaymentInfo;
POS_STATIC_ASSERT(sizeof(InteropPaymentInfo) == 256, "InteropPaymentInfo size");

typedef struct InteropPayTypeInfo {
    int32_t PayType;
    char    Description[64];
    char    PayKey[16];
    int32_t AskForTips;
    int32_t AcceptCard;
    int32_t GLine;
} InteropPayTypeInfo;
POS_STATIC_ASSERT(sizeof(InteropPayTypeInfo) == 96, "InteropPayTypeInfo size");

typedef struct InteropTenderPrice {
    double  Base;
    double  Adjustment;
    double  Total;
    int32_t AppliesFlag;
    char    Label[64];
} InteropTenderPrice;
POS_STATIC_ASSERT(sizeof(InteropTenderPrice) == 92, "InteropTenderPrice size");

typedef struct InteropCardDetails {
    int32_t Found;
    int32_t PaymentId;
    int32_t TicketId;
    int32_t Voided;
    double  Amount;
    char    Processor[32];
    char    CardBrand[24];
    char    CardType[16];
    char    LastFour[8];
    char    EntryMode[16];
    char    AuthCode[32];
    char    Reference[64];
    char    EmvAid[40];
    char    EmvTvr[16];
    char    EmvTsi[8];
    char    TerminalId[32];
    char    BatchNo[16];
    char    TransNo[16];
    char    VoidReference[64];
} InteropCardDetails;
POS_STATIC_ASSERT(sizeof(InteropCardDetails) == 408, "InteropCardDetails size");

typedef struct InteropMenuInfo {
    int32_t Id;
    int32_t MenuNo;
    char    Caption[64];
    char    Image[64];
    char    ActionType[4];
    char    MenuAction[32];
    char    Action[64];
    int32_t NextMenu;
    int32_t BgColor;
    int32_t FgColor;
    int32_t Security;
    int32_t SecurityType;
    int32_t PosType;
    int32_t ButtonType;
    int32_t Show;
    int32_t XLeft;
    int32_t Ytop;
    int32_t Width;
    int32_t Height;
    double  Price;
} InteropMenuInfo;
POS_STATIC_ASSERT(sizeof(InteropMenuInfo) == 292, "InteropMenuInfo size");

typedef struct InteropMenuHeader {
    int32_t MenuNo;
    char    Description[64];
    char    MenuType[8];
    int32_t Security;
    int32_t SecurityType;
    int32_t MinItems;
    int32_t MaxItems;
    int32_t NextMenu;
    int32_t StartTime;
    int32_t EndTime;
    int32_t DefaultSize;
    int32_t DefaultBase;
    int32_t DefaultProd;
    int32_t DefaultClass;
    int32_t DefaultTopp;
    int32_t BgColor;
    int32_t FgColor;
    int32_t PizzaMenu;
} InteropMenuHeader;
POS_STATIC_ASSERT(sizeof(InteropMenuHeader) == 136, "InteropMenuHeader size");

typedef struct InteropDeductionInfo {
    int32_t Id;
    char    Description[128];
    int32_t Kind;
    int32_t UserSelectable;
    int32_t CouponCode;
    double  Value;
} InteropDeductionInfo;
POS_STATIC_ASSERT(sizeof(InteropDeductionInfo) == 152, "InteropDeductionInfo size");

typedef struct InteropEmployeeInfo {
    int32_t Id;
    int32_t BackofficeId;
    int32_t RoleId;
    char    EmployeeNumber[16];
    char    FirstName[64];
    char    LastName[64];
    char    RoleName[64];
    int32_t CanVoid;
    int32_t CanTender;
    int32_t CanDiscount;
    int32_t CanManageCash;
    int32_t CanClockInOut;
    int32_t CanViewReports;
    int32_t IsManager;
    int32_t SecurityLevel;
} InteropEmployeeInfo;
POS_STATIC_ASSERT(sizeof(InteropEmployeeInfo) == 252, "InteropEmployeeInfo size");

typedef struct InteropPosIdentity {
    int32_t TenantId;
    char    TenantName[128];
    int32_t StoreId;
    char    StoreNumber[32];
    int32_t RegisterNumber;
    int32_t Enrolled;
} InteropPosIdentity;
POS_STATIC_ASSERT(sizeof(InteropPosIdentity) == 176, "InteropPosIdentity size");

typedef struct InteropDbConfig {
    char    Backend[16];
    char    Host[128];
    int32_t Port;
    char    Database[64];
    char    User[64];
    int32_t HasPassword;
} InteropDbConfig;
POS_STATIC_ASSERT(sizeof(InteropDbConfig) == 280, "InteropDbConfig size");

typedef struct InteropEodValidation {
    int32_t BusinessDate;
    int32_t CanClose;
    int32_t AlreadyClosed;
    int32_t HasOpenTickets;
    int32_t HasUnprocessedFuture;
    int32_t MissingDeposit;
    int32_t MissingChangeFund;
    int32_t ClockedIn;
} InteropEodValidation;
POS_STATIC_ASSERT(sizeof(InteropEodValidation) == 32, "InteropEodValidation size");

typedef struct InteropFutureOrderInfo {
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t FutureDate;
    int32_t FutureTime;
    int32_t ExtraTime;
    int32_t DateEntered;
    int32_t TimeEntered;
    int32_t Processed;
    int32_t Occasion;
    int32_t Paid;
    double  Total;
    char    TableNumber[32];
    char    Note[128];
} InteropFutureOrderInfo;
POS_STATIC_ASSERT(sizeof(InteropFutureOrderInfo) == 208, "InteropFutureOrderInfo size");

typedef struct InteropGarmeToComputedInfo {
    double  CashDate;
    double  CashLine;
    double  Type;
    double  Parent;
    double  Sequence;
    double  ComputedValue;
    double  StoredValue;
    int32_t IsCalculated;
    int32_t IsMaintainable;
    int32_t IsTotal;
    int32_t FormulaFlag;
    char    CashCode[16];
    char    Description[128];
} InteropGarmeToComputedInfo;
POS_STATIC_ASSERT(sizeof(InteropGarmeToComputedInfo) == 216, "InteropGarmeToComputedInfo size");

typedef struct InteropItemBarcode {
    int32_t ItemNo;
    char    Barcode[64];
} InteropItemBarcode;
POS_STATIC_ASSERT(sizeof(InteropItemBarcode) == 68, "InteropItemBarcode size");

typedef struct InteropBarcodeOutbox {
    int32_t ItemNo;
    int32_t Refused;
    int32_t Attempts;
    int32_t QueuedAt;
    char    Target[16];
    char    Barcode[64];
    char    LastError[128];
} InteropBarcodeOutbox;
POS_STATIC_ASSERT(sizeof(InteropBarcodeOutbox) == 224, "InteropBarcodeOutbox size");

typedef struct InteropTableInfo {
    char    TableName[64];
    int32_t TicketId;
    int32_t Occupied;
    int32_t Left;
    int32_t Top;
    int32_t Right;
    int32_t Bottom;
    int32_t BgColor;
    int32_t FgColor;
    int32_t HasSeats;
    int32_t EmployeeId;
} InteropTableInfo;
POS_STATIC_ASSERT(sizeof(InteropTableInfo) == 104, "InteropTableInfo size");

typedef struct InteropParkedTicketInfo {
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t ParkedAt;
    int32_t ItemCount;
    double  Total;
    char    TableNumber[32];
    char    ParkedLabel[64];
} InteropParkedTicketInfo;
POS_STATIC_ASSERT(sizeof(InteropParkedTicketInfo) == 120, "InteropParkedTicketInfo size");

typedef struct InteropCourseSummary {
    int32_t Course;
    int32_t ItemCount;
    int32_t UnsentCount;
    int32_t SentCount;
    int32_t Held;
} InteropCourseSummary;
POS_STATIC_ASSERT(sizeof(InteropCourseSummary) == 20, "InteropCourseSummary size");

typedef struct InteropKitchenOrderInfo {
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t Occasion;
    int32_t SentAt;
    int32_t ElapsedSeconds;
    int32_t ItemCount;
    char    TableNumber[32];
    char    OccasionDescription[64];
} InteropKitchenOrderInfo;
POS_STATIC_ASSERT(sizeof(InteropKitchenOrderInfo) == 120, "InteropKitchenOrderInfo size");

typedef struct InteropKitchenItemInfo {
    int32_t ItemId;
    int32_t TicketId;
    int32_t Sequence;
    int32_t ItemParent;
    int32_t SeatNumber;
    int32_t Course;
    int32_t Bumped;
    double  Quantity;
    char    Description[128];
} InteropKitchenItemInfo;
POS_STATIC_ASSERT(sizeof(InteropKitchenItemInfo) == 164, "InteropKitchenItemInfo size");

typedef struct InteropKmsStation {
    int32_t StationId;
    char    Name[64];
    int32_t Active;
    int32_t ClassCount;
} InteropKmsStation;
POS_STATIC_ASSERT(sizeof(InteropKmsStation) == 76, "InteropKmsStation size");

typedef struct InteropCustomerInfo {
    int32_t CustomerId;
    char    Name[64];
    char    Phone[32];
    char    Address1[64];
    char    Address2[64];
    char    City[48];
    char    State[16];
    char    Zip[16];
    char    Directions[128];
    char    Special[128];
    int32_t TaxExempt;
    int32_t NoChecks;
    int32_t OrderCount;
    double  TotalSpent;
} InteropCustomerInfo;
POS_STATIC_ASSERT(sizeof(InteropCustomerInfo) == 584, "InteropCustomerInfo size");

typedef struct InteropCustomerOrderInfo {
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t DateCreated;
    int32_t TimeCreated;
    int32_t Paid;
    double  Total;
} InteropCustomerOrderInfo;
POS_STATIC_ASSERT(sizeof(InteropCustomerOrderInfo) == 28, "InteropCustomerOrderInfo size");

typedef struct InteropTimePunchInfo {
    int32_t Id;
    int32_t EmployeeId;
    int32_t JobCode;
    int32_t DateWorked;
    int32_t TimeIn;
    int32_t TimeOut;
    double  HoursWorked;
    double  Tips;
    char    EmployeeName[128];
} InteropTimePunchInfo;
POS_STATIC_ASSERT(sizeof(InteropTimePunchInfo) == 168, "InteropTimePunchInfo size");

typedef struct InteropTipSlip {
    int32_t PaymentId;
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t PayType;
    int32_t ServerEmployee;
    int32_t TenderEmployee;
    int32_t Adjustable;
    int32_t Owned;
    int32_t Entered;
    double  Amount;
    double  Tips;
    char    TableNumber[32];
    char    ServerName[64];
    char    CardBrand[24];
    char    LastFour[8];
    char    TerminalId[32];
    char    BatchNo[16];
    char    TransNo[16];
} InteropTipSlip;
POS_STATIC_ASSERT(sizeof(InteropTipSlip) == 244, "InteropTipSlip size");

typedef struct InteropCardResult {
    int32_t Approved;
    int32_t ResultCode;
    double  Amount;
    double  Tips;
    char    AuthCode[32];
    char    CardBrand[24];
    char    LastFour[8];
    char    Message[128];
} InteropCardResult;
POS_STATIC_ASSERT(sizeof(InteropCardResult) == 216, "InteropCardResult size");

typedef struct InteropDeviceStatus {
    int32_t Connected;
    int32_t Busy;
    char    Processor[32];
    char    Message[128];
} InteropDeviceStatus;
POS_STATIC_ASSERT(sizeof(InteropDeviceStatus) == 168, "InteropDeviceStatus size");

typedef struct InteropLaborSummary {
    int32_t EmployeeId;
    double  Hours;
    double  Tips;
    int32_t PunchCount;
    char    EmployeeName[128];
} InteropLaborSummary;
POS_STATIC_ASSERT(sizeof(InteropLaborSummary) == 152, "InteropLaborSummary size");

typedef struct InteropScheduledShift {
    int32_t ShiftId;
    int32_t EmployeeId;
    int32_t JobCode;
    int32_t ShiftDate;
    int32_t StartTime;
    int32_t EndTime;
    char    EmployeeName[128];
} InteropScheduledShift;
POS_STATIC_ASSERT(sizeof(InteropScheduledShift) == 152, "InteropScheduledShift size");

typedef struct InteropTabInfo {
    int32_t TabId;
    int32_t TicketId;
    int32_t TicketNumber;
    int32_t Status;
    int32_t HasHoldFlag;
    int32_t TicketPaidFlag;
    int32_t TicketVoidedFlag;
    int32_t TicketDate;
    int32_t OpenedAt;
    int32_t OpenedBy;
    int32_t ClosedAt;
    int32_t ClosedBy;
    int32_t PaymentId;
    double  HoldAmount;
    double  TicketTotal;
    double  BalanceDue;
    char    TabName[64];
    char    TableNumber[32];
    char    OpenedByName[64];
    char    Processor[32];
    char    CardBrand[24];
    char    CardType[16];
    char    LastFour[8];
    char    EntryMode[16];
    char    AuthCode[32];
    char    Reference[64];
    char    TerminalId[32];
    char    BatchNo[16];
    char    TransNo[16];
} InteropTabInfo;
POS_STATIC_ASSERT(sizeof(InteropTabInfo) == 492, "InteropTabInfo size");

typedef struct InteropVoidReasonInfo {
    int32_t ReasonCode;
    char    Description[128];
    int32_t Show;
} InteropVoidReasonInfo;
POS_STATIC_ASSERT(sizeof(InteropVoidReasonInfo) == 136, "InteropVoidReasonInfo size");

typedef struct InteropVoidDetailInfo {
    int32_t TicketId;
    int32_t ReasonCode;
    char    ReasonDescription[128];
    int32_t OpenEmployee;
    int32_t AuthorizingEmployee;
    char    Comment[256];
    int32_t VoidTime;
} InteropVoidDetailInfo;
POS_STATIC_ASSERT(sizeof(InteropVoidDetailInfo) == 404, "InteropVoidDetailInfo size");

#pragma pack(pop)

/* ---- exported functions (every one returns int; see PosInteropNative.cs) ---- */

/* lifecycle, machine config (core.cpp) */
POS_EXPORT int pos_set_config_path(const char* path);
POS_EXPORT int pos_machine_get(const char* name, unsigned char* outBuf, int outSize);
POS_EXPORT int pos_machine_set(const char* name, const char* value);
POS_EXPORT int pos_machine_get_secret(const char* name, unsigned char* outBuf, int outSize);
POS_EXPORT int pos_machine_set_secret(const char* name, const char* secret);
POS_EXPORT int pos_machine_delete(const char* name);
POS_EXPORT int pos_set_db_key(const unsigned char* key, int len);
POS_EXPORT int pos_db_is_encrypted(void);
POS_EXPORT int pos_encrypt_database(const char* dbPath);
POS_EXPORT int pos_initialize(const char* dbPath);
POS_EXPORT int pos_get_last_error(unsigned char* outBuf, int bufSize);
POS_EXPORT int pos_get_schema_version(void);
POS_EXPORT int pos_get_expected_schema_version(void);
POS_EXPORT int pos_get_db_config(InteropDbConfig* out);
POS_EXPORT int pos_set_db_config(const InteropDbConfig* cfg);
POS_EXPORT int pos_set_db_password(const char* password);
POS_EXPORT int pos_check_database(void);
POS_EXPORT int pos_describe_database(unsigned char* outBuf, int bufSize);

/* backup export/import (backup.cpp) */
POS_EXPORT int pos_export_database(const char* destPath, const unsigned char* passphraseUtf8);
POS_EXPORT int pos_import_database(const char* srcPath, const unsigned char* passphraseUtf8, const char* stagingPath);

/* config, quote times, business date, register, ticket series, identity (settings.cpp) */
POS_EXPORT int pos_get_config(const char* key, unsigned char* outValue, int maxLen);
POS_EXPORT int pos_set_config(const char* key, const char* value);
POS_EXPORT int pos_get_config_entries(InteropConfigEntry* out, int max, int* outCount);
POS_EXPORT int pos_get_cook_time(void);
POS_EXPORT int pos_get_delivery_time(void);
POS_EXPORT int pos_set_cook_time(int minutes);
POS_EXPORT int pos_set_delivery_time(int minutes);
POS_EXPORT int pos_get_quote_time(int occasion);
POS_EXPORT int pos_get_business_date(int* outDate);
POS_EXPORT int pos_set_business_date(int date);
POS_EXPORT int pos_get_register_number(void);
POS_EXPORT int pos_set_register_number(int registerNumber);
POS_EXPORT int pos_is_back_office(void);
POS_EXPORT int pos_set_ticket_series(int seriesBase, int block, int next);
POS_EXPORT int pos_get_ticket_register(int ticketId);
POS_EXPORT int pos_get_identity(InteropPosIdentity* out);
POS_EXPORT int pos_set_identity(int tenantId, const char* tenantName, int storeId, const char* storeNumber);

/* employees, roles, permissions, approval, PIN (staff.cpp) */
POS_EXPORT int pos_employee_login(int pin, InteropEmployeeInfo* out);
POS_EXPORT int pos_begin_self_checkout(InteropEmployeeInfo* out);
POS_EXPORT int pos_employee_logout(void);
POS_EXPORT int pos_get_current_employee(InteropEmployeeInfo* out);
POS_EXPORT int pos_get_employees(InteropEmployeeInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_roles(InteropRoleInfo* out, int max, int* outCount);
POS_EXPORT int pos_check_permission(const char* permission);
POS_EXPORT int pos_check_security_level(int level);
POS_EXPORT int pos_authorize(const char* permission, int pin, const char* action, int ticketId, double amount, int* outApproverId);
POS_EXPORT int pos_approval_clear(void);
POS_EXPORT int pos_change_pin(int employeeId, int oldPin, int newPin);
POS_EXPORT int pos_reset_pin(int employeeId, int newPin);
POS_EXPORT int pos_get_pin_changes(int since, InteropPinChange* out, int max, int* outCount);
POS_EXPORT int pos_get_employee_backoffice_id(int employeeId);

/* catalog batch and menu reads (catalog.cpp) */
POS_EXPORT int pos_catalog_begin(const char* version);
POS_EXPORT int pos_catalog_section(const char* name);
POS_EXPORT int pos_catalog_menu_header(int menuNo, const char* desc, const char* menuType, int security, int minItems, int maxItems, int nextMenu, int startTime, int endTime, int dftSize, int dftBase, int dftProd, int dftClass, int dftTopp, int bcolor, int fcolor, const char* image, int securityType);
POS_EXPORT int pos_catalog_menu_button(int menuNo, const char* caption, const char* image, int bcolor, int fcolor, const char* action, const char* actionType, const char* menuAction, int nextMenu, int posType, int buttonType, int security, int securityType, int show, int xleft, int ytop, int width, int height);
POS_EXPORT int pos_catalog_menu_item(int itemNo, const char* itmDesc, const char* tktDesc, const char* recDesc, double price, int sizeNo, int baseNo, int prodNo, int classNo, int toppNo, int allowDisc, int cookTime, int plgrp, int tax, int sortOrder, const char* barcode);
POS_EXPORT int pos_catalog_tax(int id, const char* description, double rate);
POS_EXPORT int pos_catalog_pay_type(int payType, const char* description, int askForTips, const char* payKey, int acceptCard, int gline);
POS_EXPORT int pos_catalog_occasion(int occasion, const char* description, int show, const char* signField, int package);
POS_EXPORT int pos_catalog_void_reason(int reason, const char* description, int show);
POS_EXPORT int pos_catalog_cash_formula(const char* cashcd, int cashline, const char* cashname, const char* description, const char* cashcalc, int type, int csseq, int parent, const char* totals, const char* maint, const char* detail, const char* posovr, int glmaj, int glmin, int glsub);
POS_EXPORT int pos_catalog_occasion_gline(int occasion, int meal_time, const char* cash_code, int cash_line, int type);
POS_EXPORT int pos_catalog_role(int backofficeId, const char* name, int canVoid, int canTender, int canDiscount, int canManageCash, int canClockInOut, int canViewReports, int isManager, int securityLevel);
POS_EXPORT int pos_catalog_employee(int backofficeId, const char* employeeNumber, const char* firstName, const char* lastName, int roleBackofficeId, const char* pinHash, const char* pinSalt, int pinIterations);
POS_EXPORT int pos_catalog_room(const char* name, int bcolor, int fcolor);
POS_EXPORT int pos_catalog_table(const char* room, const char* name, int bcolor, int fcolor, int left, int top, int right, int bottom, int hasSeats);
POS_EXPORT int pos_catalog_config(const char* key, const char* value);
POS_EXPORT int pos_catalog_commit(void);
POS_EXPORT int pos_catalog_abort(void);
POS_EXPORT int pos_get_root_menu(InteropMenuInfo* out);
POS_EXPORT int pos_get_parent_menus(InteropMenuInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_menu_header(int menuNo, InteropMenuHeader* out);
POS_EXPORT int pos_get_menu_buttons(int menuNo, InteropMenuInfo* out, int max, int* outCount);

/* tickets, lines, pricing, comments, courses, splits, park, future orders, voids (tickets.cpp) */
POS_EXPORT int pos_create_ticket(int occasion, InteropTicketInfo* out);
POS_EXPORT int pos_get_ticket(int ticketId, InteropTicketInfo* out);
POS_EXPORT int pos_update_ticket(int ticketId, const InteropTicketInfo* in);
POS_EXPORT int pos_save_ticket(int ticketId);
POS_EXPORT int pos_get_open_tickets(InteropTicketInfo* out, int max, int* outCount);
POS_EXPORT int pos_add_item_modified(int ticketId, int itemNo, double quantity, int modifier, int parentItemId, InteropItemInfo* out);
POS_EXPORT int pos_get_ticket_items(int ticketId, InteropItemInfo* out, int max, int* outCount);
POS_EXPORT int pos_remove_item(int ticketId, int itemSequence);
POS_EXPORT int pos_update_item(int ticketId, int itemSequence, double quantity, int modifier, int seatNumber, int payer);
POS_EXPORT int pos_add_comment(int ticketId, int itemId, const char* text);
POS_EXPORT int pos_get_ticket_comments(int ticketId, InteropCommentInfo* out, int max, int* outCount);
POS_EXPORT int pos_set_item_course(int itemId, int course);
POS_EXPORT int pos_get_ticket_courses(int ticketId, InteropItemCourse* out, int max, int* outCount);
POS_EXPORT int pos_get_course_summary(int ticketId, InteropCourseSummary* out, int max, int* outCount);
POS_EXPORT int pos_split_item_to_payer(int ticketId, int itemSequence, int newPayer);
POS_EXPORT int pos_split_by_seat(int ticketId);
POS_EXPORT int pos_get_payer_total(int ticketId, int payer, double* outSubtotal, double* outTax, double* outTotal);
POS_EXPORT int pos_combine_tickets(int sourceTicketId, int destTicketId);
POS_EXPORT int pos_park_ticket(int ticketId, const char* label);
POS_EXPORT int pos_retrieve_ticket(int ticketId);
POS_EXPORT int pos_get_parked_tickets(InteropParkedTicketInfo* out, int max, int* outCount);
POS_EXPORT int pos_is_future_order(int ticketId, int* outIsFuture);
POS_EXPORT int pos_make_future_order(int ticketId, int futureDate, int futureTime, int extraTime);
POS_EXPORT int pos_release_future_order(int ticketId, int* released);
POS_EXPORT int pos_get_void_reasons(InteropVoidReasonInfo* out, int max, int* outCount);
POS_EXPORT int pos_void_item_with_reason(int ticketId, int itemSequence, int reasonCode, int authorizingEmployee, const char* comment);
POS_EXPORT int pos_void_ticket_with_reason(int ticketId, int reasonCode, int authorizingEmployee, const char* comment);

/* pay types, payments, card records, discounts, tabs, drawer events (payments.cpp) */
POS_EXPORT int pos_get_pay_types(InteropPayTypeInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_ticket_payments(int ticketId, InteropPaymentInfo* out, int max, int* outCount);
POS_EXPORT int pos_add_payment(int ticketId, int payType, double amount, double tips, int payer, InteropPaymentInfo* out);
POS_EXPORT int pos_add_terminal_payment(int ticketId, int payType, double amount, double tips, double adjustment, const char* label, InteropPaymentInfo* out);
POS_EXPORT int pos_remove_payment(int paymentId);
POS_EXPORT int pos_price_for_tender(int ticketId, int payType, InteropTenderPrice* out);
POS_EXPORT int pos_record_card_details(int ticketId, int paymentId, double amount, const char* processor, const char* cardBrand, const char* cardType, const char* lastFour, const char* entryMode, const char* authCode, const char* reference, const char* emvAid, const char* emvTvr, const char* emvTsi, const char* terminalId, const char* batchNo, const char* transNo, const char* token);
POS_EXPORT int pos_get_deductions(InteropDeductionInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_coupon_discounts(int couponCode, int* outIds, int max, int* outCount);
POS_EXPORT int pos_get_applied_discounts(int ticketId, InteropAppliedDiscountInfo* out, int max, int* outCount);
POS_EXPORT int pos_add_discount(int ticketId, int deductionId, double amount, int payer, InteropAppliedDiscountInfo* out);
POS_EXPORT int pos_remove_discount(int ticketId, int sequence);
POS_EXPORT int pos_open_tab(int ticketId, const char* tabName, int* tabId);
POS_EXPORT int pos_tab_rename(int tabId, const char* tabName);
POS_EXPORT int pos_tab_can_hold(int ticketId, int tabId);
POS_EXPORT int pos_tab_set_hold(int tabId, double holdAmount, const char* processor, const char* cardBrand, const char* cardType, const char* lastFour, const char* entryMode, const char* authCode, const char* reference, const char* terminalId, const char* batchNo, const char* transNo, const char* token);
POS_EXPORT int pos_get_ticket_tab(int ticketId, InteropTabInfo* out);
POS_EXPORT int pos_tab_charge(int tabId, int payType, double amount, double tips, double adjustment, const char* label, const char* processor, const char* cardBrand, const char* cardType, const char* lastFour, const char* entryMode, const char* authCode, const char* reference, const char* terminalId, const char* batchNo, const char* transNo, const char* token, InteropPaymentInfo* out);
POS_EXPORT int pos_tab_release(int tabId, int holdVoided, const char* note);
POS_EXPORT int pos_add_register_drawer_event(int registerId, int action, double amount, int employeeId);

/* menu item reads, pizza resolution, occasions, rooms (catalog.cpp) */
POS_EXPORT int pos_get_menu_item(int itemNo, InteropMenuItemInfo* out);
POS_EXPORT int pos_resolve_item(int classNo, int baseNo, int sizeNo, int prodNo, int* outItemNumber, int* outMatchCount);
POS_EXPORT int pos_resolve_pizza_base(int classNo, int baseNo, int sizeNo, int* outItemNumber, int* outMatchCount);
POS_EXPORT int pos_get_modifier(int modifier, double* outFactor, int* outSideCode, char* outShort, int shortSize);
POS_EXPORT int pos_item_is_pizza_topping(int itemNo, int* outIsTopping);
POS_EXPORT int pos_find_item_by_barcode(const char* barcode, int* outItemNumber, int* outMatchCount);
POS_EXPORT int pos_get_occasions(InteropOccasionInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_rooms(InteropRoomInfo* out, int max, int* outCount);

/* time clock, closed days (timeclock.cpp) */
POS_EXPORT int pos_clock_in(int employeeId, int jobCode);
POS_EXPORT int pos_clock_out_with_tips(int employeeId, double tips);
POS_EXPORT int pos_is_clocked_in(int employeeId);
POS_EXPORT int pos_get_open_punch(int employeeId, InteropTimePunchInfo* out);
POS_EXPORT int pos_get_time_punches(int date, InteropTimePunchInfo* out, int max, int* outCount);
POS_EXPORT int pos_eod_is_day_closed(int date);
POS_EXPORT int pos_eod_unlock_day(int date, int managerPin);

/* printer routing, printing, receipt, kitchen and tip-slip lines (print.cpp) */
POS_EXPORT int pos_get_printer_for_purpose(int registerNumber, const char* purposeCode, InteropPrinterInfo* out);
POS_EXPORT int pos_print_for_purpose(int registerNumber, const char* purposeCode, const unsigned char* data, int len);
POS_EXPORT int pos_format_receipt(int ticketId, unsigned char* out, int maxLines, int* outCount);
POS_EXPORT int pos_format_kitchen_ticket(int ticketId, int unsentOnly, unsigned char* out, int maxLines, int* outCount);
POS_EXPORT int pos_format_tip_slip(int ticketId, int paymentId, unsigned char* out, int maxLines, int* outCount);

/* time punch edits and their trail (timeclock.cpp) */
POS_EXPORT int pos_edit_time_punch(int punchId, int timeIn, int timeOut, double tips);
POS_EXPORT int pos_add_time_punch(int employeeId, int date, int timeIn, int timeOut, double tips);
POS_EXPORT int pos_delete_time_punch(int punchId);
POS_EXPORT int pos_get_time_punch_changes(int fromDate, int toDate, InteropTimePunchChange* out, int max, int* outCount);

/* tip slips and tip totals (tips.cpp) */
POS_EXPORT int pos_get_tip_slips(int date, int employeeId, int pendingOnly, InteropTipSlip* out, int max, int* outCount);
POS_EXPORT int pos_count_pending_tip_slips(int date, int* outCount);
POS_EXPORT int pos_confirm_tip(int paymentId);
POS_EXPORT int pos_adjust_tip(int paymentId, double tipAmount);
POS_EXPORT int pos_get_tips_by_employee(int date, InteropTipsByEmployee* out, int max, int* outCount);
POS_EXPORT int pos_get_tips_by_tender(int date, InteropTipsByTender* out, int max, int* outCount);

/* customers (customers.cpp) */
POS_EXPORT int pos_get_customer(int customerId, InteropCustomerInfo* out);
POS_EXPORT int pos_get_customer_by_phone(const char* phone, InteropCustomerInfo* out);
POS_EXPORT int pos_search_customers(const char* query, InteropCustomerInfo* out, int max, int* outCount);
POS_EXPORT int pos_add_customer(const InteropCustomerInfo* info, int* outCustomerId);
POS_EXPORT int pos_update_customer(int customerId, const InteropCustomerInfo* info);
POS_EXPORT int pos_get_customer_orders(int customerId, InteropCustomerOrderInfo* out, int max, int* outCount);
POS_EXPORT int pos_assign_customer_to_ticket(int ticketId, int customerId);

/* tables, servers (tables.cpp) */
POS_EXPORT int pos_get_room_tables(const char* roomName, int date, InteropTableInfo* out, int max, int* outCount);
POS_EXPORT int pos_assign_table(int ticketId, const char* tableName);
POS_EXPORT int pos_move_ticket_to_table(int ticketId, const char* tableName, int* occupantTicketId);
POS_EXPORT int pos_set_ticket_server(int ticketId, int employeeId);
POS_EXPORT int pos_get_table_servers(InteropTableServer* out, int max, int* outCount);
POS_EXPORT int pos_assign_table_server(const char* tableName, int employeeId);
POS_EXPORT int pos_clear_table_servers(void);

/* kitchen: sending, courses, the KMS queue and stations (kitchen.cpp) */
POS_EXPORT int pos_send_to_kitchen(int ticketId);
POS_EXPORT int pos_fire_course(int ticketId, int course, int* fired);
POS_EXPORT int pos_bump_kitchen_item(int ticketId, int itemSequence);
POS_EXPORT int pos_bump_kitchen_order(int ticketId);
POS_EXPORT int pos_recall_kitchen_order(int ticketId);
POS_EXPORT int pos_kms_list_stations(InteropKmsStation* out, int max, int* outCount);
POS_EXPORT int pos_kms_add_station(const char* name, int* outStationId);
POS_EXPORT int pos_kms_set_station_active(int stationId, int active);
POS_EXPORT int pos_kms_list_menu_classes(InteropKmsClass* out, int max, int* outCount);
POS_EXPORT int pos_kms_get_station_classes(int stationId, int* outClasses, int max, int* outCount);
POS_EXPORT int pos_kms_assign_class(int stationId, int classNo, int on);
POS_EXPORT int pos_kms_get_orders(int stationId, InteropKitchenOrderInfo* out, int max, int* outCount);
POS_EXPORT int pos_kms_get_items(int stationId, int ticketId, InteropKitchenItemInfo* out, int max, int* outCount);

/* printer registry, purposes, routing, test print, kitchen lines by course (print.cpp) */
POS_EXPORT int pos_list_printers(InteropPrinterInfo* out, int max, int* outCount);
POS_EXPORT int pos_add_printer(const char* name, const char* transport, const char* connection, int ownerRegister, int* outPrinterId);
POS_EXPORT int pos_update_printer(int printerId, const char* name, const char* transport, const char* connection, int ownerRegister);
POS_EXPORT int pos_delete_printer(int printerId);
POS_EXPORT int pos_set_printer_active(int printerId, int active);
POS_EXPORT int pos_list_printer_purposes(InteropPrinterPurpose* out, int max, int* outCount);
POS_EXPORT int pos_assign_printer(int registerNumber, const char* purposeCode, int printerId);
POS_EXPORT int pos_override_printer(int registerNumber, const char* purposeCode, int printerId);
POS_EXPORT int pos_get_printer_assignment(int registerNumber, const char* purposeCode, int* outPrinterId, int* outOverrideId);
POS_EXPORT int pos_test_printer(int printerId);
POS_EXPORT int pos_format_kitchen_ticket_course(int ticketId, int course, unsigned char* out, int maxLines, int* outCount);

/* future orders (future.cpp) */
POS_EXPORT int pos_create_future_order(int occasion, int futureDate, int futureTime, int extraTime, InteropTicketInfo* out);
POS_EXPORT int pos_get_future_orders(InteropFutureOrderInfo* out, int max, int* outCount);
POS_EXPORT int pos_reschedule_future_order(int ticketId, int futureDate, int futureTime, int extraTime, const char* note);
POS_EXPORT int pos_cancel_future_order(int ticketId);

/* Engine 2: menu items and barcodes, ticket lists and online stamps, refunds, card records, tabs (catalog.cpp, tickets.cpp, payments.cpp) */
POS_EXPORT int pos_get_all_menu_items(InteropMenuItemInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_item_barcodes(InteropItemBarcode* out, int max, int* outCount);
POS_EXPORT int pos_set_item_barcode(int itemNo, const char* barcode);
POS_EXPORT int pos_queue_item_barcode(int itemNo, const char* barcode);
POS_EXPORT int pos_get_barcode_outbox(InteropBarcodeOutbox* out, int max, int* outCount);
POS_EXPORT int pos_clear_barcode_outbox(int itemNo);
POS_EXPORT int pos_fail_barcode_outbox(int itemNo, const char* error, int terminal);
POS_EXPORT int pos_can_void_ticket(int ticketId);
POS_EXPORT int pos_void_ticket(int ticketId, int employeeId, const char* reason);
POS_EXPORT int pos_price_ticket(int ticketId);
POS_EXPORT int pos_get_recent_tickets(int limit, InteropTicketInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_tickets_by_date(int date, InteropTicketInfo* out, int max, int* outCount);
POS_EXPORT int pos_set_ticket_online(int ticketId, const char* source, const char* reference, const char* orderId);
POS_EXPORT int pos_find_ticket_by_online_order(const char* orderId, int* outTicketId);
POS_EXPORT int pos_refund_payment(int ticketId, int paymentId, double amount, const char* reason, int employeeId, InteropPaymentInfo* out);
POS_EXPORT int pos_get_ticket_refunds(int dateFrom, int dateTo, int* ticketIds, double* collected, double* refunded, int maxRows, int* count);
POS_EXPORT int pos_add_online_payment(int ticketId, int payType, double amount, double tips, InteropPaymentInfo* out);
POS_EXPORT int pos_get_card_details(int paymentId, InteropCardDetails* out);
POS_EXPORT int pos_record_card_void(int paymentId, const char* reference);
POS_EXPORT int pos_record_card_refund(int ticketId, int paymentId, double amount, const char* processor, const char* cardBrand, const char* cardType, const char* lastFour, const char* entryMode, const char* authCode, const char* reference, const char* terminalId, const char* batchNo, const char* transNo);
POS_EXPORT int pos_find_card_payment(const char* terminalId, const char* batchNo, const char* transNo, int* outTicketId, int* outPaymentId);
POS_EXPORT int pos_get_tabs(InteropTabInfo* out, int max, int* outCount);

/* cash drawer, end of day, reports, GarmeTo sheet (drawer.cpp, eod.cpp, reports.cpp, garmeto.cpp) */
POS_EXPORT int pos_get_register_drawer(int registerId, int date, InteropDrawerEventInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_drawer_expected(int date, int registerId, InteropDrawerExpected* out);
POS_EXPORT int pos_save_drawer_count(int date, double counted, double changeFund, int employeeId);
POS_EXPORT int pos_add_cash_deposit(double amount, const char* reference, int employeeId, InteropCashDepositInfo* out);
POS_EXPORT int pos_get_cash_deposits(int date, InteropCashDepositInfo* out, int max, int* outCount);
POS_EXPORT int pos_void_cash_deposit(int date, int detailNo, int employeeId);
POS_EXPORT int pos_add_paid_in_out(int cashLine, double amount, const char* note, int employeeId);
POS_EXPORT int pos_get_cash_log(int date, InteropCashLogEntry* out, int max, int* outCount);
POS_EXPORT int pos_eod_validate(int date, InteropEodValidation* out);
POS_EXPORT int pos_eod_close_day(int date, int employeeId);
POS_EXPORT int pos_eod_get_daily_summary(int date, InteropDailySummary* out);
POS_EXPORT int pos_eod_get_closed_days(InteropClosedDayInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_clocked_in_count(void);
POS_EXPORT int pos_clock_out_all(void);
POS_EXPORT int pos_get_payment_breakdown(int date, InteropPaymentBreakdownInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_sales_by_group(int date, InteropSalesByGroupInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_sales_by_hour(int date, InteropSalesByHourInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_dashboard_summary(int date, InteropDashboardSummary* out);
POS_EXPORT int pos_get_recent_payments(InteropPaymentInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_garmeto_entries(double cashDate, InteropGarmeToEntryInfo* out, int max, int* outCount);
POS_EXPORT int pos_get_garmeto_computed(double cashDate, InteropGarmeToComputedInfo* out, int max, int* outCount);
POS_EXPORT int pos_refresh_garmeto_from_sales(double cashDate);
POS_EXPORT int pos_save_garmeto_entry(double cashDate, double cashLine, const char* cashCode, double amount, double parent, double sequence);

#ifdef __cplusplus
}
#endif

#endif /* POS_INTEROP_H */
