using System.IO.Ports;

namespace GarmeTo.POS.Services;

/// <summary>The printers and serial ports this PC has, for the printer setup's pickers.</summary>
public static class LocalDevices
{
	/// <summary>Printers installed in Windows; none elsewhere.</summary>
	public static List<string> WindowsPrinters()
	{
		if (!OperatingSystem.IsWindows()) return new();
		return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
	}

	public static List<string> SerialPorts() => SerialPort.GetPortNames().OrderBy(p => p).ToList();
}
