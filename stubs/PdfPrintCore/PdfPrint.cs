// Stand-in for the PdfPrintCore printing package (not served here; no printers on this machine): only
// the members the program calls. It has one printer, which "prints" each PDF it is sent as a file in
// the folder named by the setting PELRIVAN_PRINTER_DIR (default: PelriVanPrinter in the temp folder).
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
    public static List<string> ListPrinters() => new() { PdfPrint.PrinterName };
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
    /// <summary>Prints to the named printer; an empty name means the default (the only) printer.</summary>
    public async Task PrintAsync(string printerName)
    {
        if (!string.IsNullOrEmpty(printerName) && printerName != PdfPrint.PrinterName)
            throw new InvalidOperationException($"Printer '{printerName}' not found.");
        string dir = PdfPrint.OutputFolder;
        Directory.CreateDirectory(dir);
        string path;
        int n = 0;
        do path = Path.Combine(dir, $"print_{DateTime.Now:yyyyMMdd_HHmmss}_{++n}.pdf");
        while (File.Exists(path));
        await File.WriteAllBytesAsync(path, document.Bytes);
    }
}
