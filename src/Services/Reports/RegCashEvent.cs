namespace GarmeTo.POS.Services.Reports;

/// <summary>Register drawer action codes, as the engine keeps them.</summary>
public static class RegCashEvent
{
	/// <summary>The drawer opened with no sale. Never sent to Back Office.</summary>
	public const int NoSale = 1;
}
