// Stand-in for the PdfPrintCore printing package (not served here; no printers on this machine): only
// the members the program calls. Its default printer "prints" each PDF it is sent as a file in the
// folder named by the setting PELRIVAN_PRINTER_DIR (default: PelriVanPrinter in the temp folder); each
// subfolder there is one more printer, by the subfolder's name, that keeps its PDFs in that subfolder.
namespace PdfPrintCore;

public static class PdfPrint
{
    public const string PrinterName = "Stand-in PDF Printer";

    public static string OutputFolder =>
        Environment.GetEnvironmentVariable("PELRIVAN_PRINTER_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Path.GetTempPath(), "PelriVanPrinter");
}

public static class PrinterService
{
    public static List<string> ListPrinters() =>
        [PdfPrint.PrinterName, .. Directory.Exists(PdfPrint.OutputFolder)
            ? Directory.GetDirectories(PdfPrint.OutputFolder).Select(Path.GetFileName).Order() : Enumerable.Empty<string?>()];
}

public sealed class PdfDocument : IDisposable
{
    internal readonly byte[] Bytes;

    public PdfDocument(byte[] pdfBytes)
    {
        if (pdfBytes.Length < 5 || System.Text.Encoding.ASCII.GetString(pdfBytes, 0, 5) != "%PDF-")
            throw new ArgumentException("The data is not a PDF document.", nameof(pdfBytes));
        Bytes = pdfBytes;
    }

    public void Dispose() { }
}

public class PrintingService(PdfDocument document)
{
    /// <summary>Prints to the named printer; an empty name means the default printer.</summary>
    public async Task PrintAsync(string printerName)
    {
        if (string.IsNullOrEmpty(printerName)) printerName = PdfPrint.PrinterName;
        if (!PrinterService.ListPrinters().Contains(printerName))
            throw new InvalidOperationException($"Printer '{printerName}' not found.");
        string dir = printerName == PdfPrint.PrinterName ? PdfPrint.OutputFolder : Path.Combine(PdfPrint.OutputFolder, printerName);
        Directory.CreateDirectory(dir);
        string path;
        int n = 0;
        do path = Path.Combine(dir, $"print_{DateTime.Now:yyyyMMdd_HHmmss}_{++n}.pdf");
        while (File.Exists(path));
        await File.WriteAllBytesAsync(path, document.Bytes);
    }
}
