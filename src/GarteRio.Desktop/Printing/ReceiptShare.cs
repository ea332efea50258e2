/*
 * Renders a receipt FlowDocument to a single PNG image and hands it off, either by opening a
 * WhatsApp chat or by showing the saved file in Explorer. Both public entry points render with
 * RenderToBitmap and write the image with SavePng before anything else, so the file exists even
 * when later steps fail. Clipboard, browser and Explorer failures are caught and reported in the
 * returned message rather than thrown.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace GarteRio.Desktop.Printing;

/// <summary>Share a receipt: render to a PNG, copy it to the clipboard so it can be pasted into
/// WhatsApp (Ctrl+V), and open WhatsApp for that contact. Also offers a plain Save to file.</summary>
public static class ReceiptShare
{
    /// <summary>
    /// Rendering uses 96 × 2 = 192 dpi, so each layout unit becomes two pixels and the image is
    /// sharper when pasted.
    /// </summary>
    private const double DpiScale = 2.0; // renders at 192 dpi

    /// <summary>Render, copy image to clipboard, open wa.me chat. Returns a short result message.</summary>
    public static string ShareToWhatsApp(FlowDocument doc, string baseName, string phone, string caption)
    {
        var bmp = RenderToBitmap(doc);
        string path = SavePng(bmp, baseName);

        bool copied = false;
        // If the clipboard fails, copied stays false and the message tells the user to drag the
        // saved file into the chat instead.
        try { Clipboard.SetImage(bmp); copied = true; } catch { /* clipboard not available */ }

        // Only digits are kept, so "+91 98765-43210" becomes "919876543210". A null or digit-free
        // phone gives an empty string, and the chat opens without a contact.
        string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        // The caption must not be null, because Uri.EscapeDataString throws on null.
        string url = "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(caption);
        bool opened = false;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); opened = true; } catch { /* no browser */ }

        // The first part of the message says whether the shell launch worked and whether a contact
        // number was available.
        string who = !opened ? "WhatsApp could not be opened"
                   : digits.Length > 0 ? "WhatsApp opened" : "WhatsApp opened — no phone saved, pick the contact";
        if (copied)
            return who + ". Receipt image copied — press Ctrl+V in the chat to send. Saved to " + path + ".";
        return who + ". Receipt saved to " + path + " — drag it into the chat to send.";
    }

    /// <summary>Save just the PNG and reveal it in Explorer; returns the path.</summary>
    public static string SaveAndReveal(FlowDocument doc, string baseName)
    {
        var bmp = RenderToBitmap(doc);
        string path = SavePng(bmp, baseName);
        // The /select switch opens the folder with the file highlighted. The path is quoted so
        // spaces in it survive, and launch failures are ignored because the path is still
        // returned.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); } catch { }
        return path;
    }

    private static string SavePng(BitmapSource bmp, string baseName)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bravivia Receipts");
        Directory.CreateDirectory(dir);
        // Invalid file-name characters are cut out and the pieces joined with "_", so "INV/12:3"
        // becomes "INV_12_3.png". FileMode.Create overwrites an earlier receipt with the same
        // name.
        string path = Path.Combine(dir, string.Join("_", baseName.Split(Path.GetInvalidFileNameChars())) + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = new FileStream(path, FileMode.Create);
        encoder.Save(fs);
        return path;
    }

    private static BitmapSource RenderToBitmap(FlowDocument doc)
    {
        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // An unset PageWidth is NaN and fails the > 0 test, so a 280-unit receipt width is used.
        double pageWidth = doc.PageWidth > 0 ? doc.PageWidth : 280;
        // A very tall page keeps the whole receipt on page 0, the only page that is rendered.
        paginator.PageSize = new Size(pageWidth, 100000);
        paginator.ComputePageCount();
        var page = paginator.GetPage(0);

        Visual v = page.Visual;
        double contentH = page.ContentBox.Height > 0 ? page.ContentBox.Height : page.Size.Height;
        // 16 units of bottom padding are added. For content 400 high, h is 416, and the bitmap at
        // width 280 becomes 560 × 832 pixels.
        double h = Math.Min(contentH + 16, 100000);

        var rtb = new RenderTargetBitmap((int)Math.Ceiling(pageWidth * DpiScale),
            (int)Math.Ceiling(h * DpiScale), 96 * DpiScale, 96 * DpiScale, PixelFormats.Pbgra32);

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Pbgra32 starts fully transparent, so a white fill is drawn first to keep the PNG
            // readable on dark chat backgrounds.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidth, h)); // opaque white
            // With no stretching and top-left alignment, the page is drawn at its own 1:1 size and
            // cropped to the bitmap.
            dc.DrawRectangle(new VisualBrush(v) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                null, new Rect(0, 0, pageWidth, h));
        }
        rtb.Render(dv);
        return rtb;
    }
}
