/*
 * Declares packed, fixed-size structs for passing void reason and void detail records to native
 * code.
 */
using System.Runtime.InteropServices;

namespace GarmeTo.POS.Services.Interop;

/// <summary>
/// Pack = 1 removes padding, so each field sits directly after the previous one in declaration
/// order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct InteropVoidReasonInfo
{
    public int ReasonCode;

    /// <summary>
    /// ByValTStr stores the text inline in a fixed 128-character buffer, so longer strings are cut
    /// to fit.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Description;

    public int Show;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct InteropVoidDetailInfo
{
    public int TicketId;
    public int ReasonCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string ReasonDescription;

    public int OpenEmployee;
    public int AuthorizingEmployee;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Comment;

    public int VoidTime;
}
