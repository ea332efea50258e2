/*
 * Builds WPF FlowDocuments for sales invoices, payment receipts and customer statements, and sends
 * them to a printer. Each public entry point calls a private builder that returns a fresh
 * document, then either shows the system print dialog through Print or sends the document straight
 * to the first local queue whose name contains "PDF". Invoices take one of two layouts: a narrow
 * receipt for thermal printers or a bordered A4 page whose colours and framing follow the
 * company's template number. The shared static helpers Center, Line, Row and Cell build
 * paragraphs, rows and cells, and some builders shadow them with local functions of the same name.
 * No state is kept between calls.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GarteRio.Core;
using GarteRio.Localization;

namespace GarteRio.Desktop.Printing;

/// <summary>
/// The two printed formats the invoice screen offers:
///  • Thermal receipt (80mm) — compact, for cash counters.
///  • A4 invoice — full bill with tax breakdown and totals.
///
/// Both are built as FlowDocuments and printed via the system dialog — the user picks the
/// target printer (or any printer) and can select the paper size. No printer LIBRARY needed:
/// PDF output is handled by whatever "Print to PDF" driver is installed, and thermal
/// hardware (USB/serial) printers show up as normal Windows printer queues.
/// </summary>
public static class DocumentPrinter
{
    /// <summary>
    /// Builds the narrow receipt layout and passes it to Print, so nothing is printed if the user
    /// cancels the dialog; the title becomes the print job name.
    /// </summary>
    public static void PrintReceipt(SalesInvoice inv, CompanySettings s) =>
        Print(Build(inv, s, receipt: true), $"Receipt {inv.Number}");

    /// <summary>
    /// Same flow as PrintReceipt but through BuildA4, with the job named after the invoice number.
    /// </summary>
    public static void PrintA4(SalesInvoice inv, CompanySettings s) =>
        Print(Build(inv, s, receipt: false), $"Invoice {inv.Number}");

    /// <summary>Preview = just the FlowDocument; the screen shows it in a viewer.</summary>
    public static FlowDocument ReceiptDocument(SalesInvoice inv, CompanySettings s) => Build(inv, s, receipt: true);

    // ---------- Payment receipt ----------
    public static void PrintPaymentReceipt(Payment p, string customerName, decimal balanceBefore, decimal balanceAfter, CompanySettings s) =>
        Print(BuildPaymentReceipt(p, customerName, balanceBefore, balanceAfter, s), $"Payment {p.Number}");

    /// <summary>
    /// Returns the same document that PrintPaymentReceipt prints, so a preview matches the printed
    /// output. Both balances come from the caller and are not worked out here.
    /// </summary>
    public static FlowDocument PaymentReceiptDocument(Payment p, string customerName, decimal balanceBefore, decimal balanceAfter, CompanySettings s) =>
        BuildPaymentReceipt(p, customerName, balanceBefore, balanceAfter, s);

    /// <summary>
    /// Lays out a narrow payment slip with the same page setup as the invoice receipt. The two
    /// balances are printed exactly as passed; the method does not check them against the payment
    /// amount.
    /// </summary>
    private static FlowDocument BuildPaymentReceipt(Payment p, string customerName, decimal balanceBefore, decimal balanceAfter, CompanySettings s)
    {
        // The currency comes from the company's country profile, and every amount below goes
        // through its Format, so all figures share one style.
        var cur = CountryProfile.Get(s.Country).Currency;
        string M(decimal v) => cur.Format(v);
        // The four known payment methods get fixed English labels. Any other enum value falls back
        // to its member name from ToString.
        string method = p.Method switch
        {
            PaymentMethod.Cash => "Cash",
            PaymentMethod.Card => "Card",
            PaymentMethod.BankTransfer => "Bank Transfer",
            PaymentMethod.Cheque => "Cheque",
            _ => p.Method.ToString(),
        };
        // PageWidth 280 is in WPF units of 1/96 inch, about 74 mm (280 / 96 × 25.4), which fits an
        // 80 mm roll. An infinite ColumnWidth keeps the text in one column. The flow direction
        // follows Loc.IsRtl, so right-to-left languages mirror the whole slip.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), PagePadding = new Thickness(8),
            ColumnWidth = double.PositiveInfinity, PageWidth = 280, FontSize = 11,
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // The company name is always printed; the address and tax ID lines appear only when those
        // settings are not blank.
        doc.Blocks.Add(Center(s.CompanyName, bold: true, size: 14));
        if (!string.IsNullOrWhiteSpace(s.AddressLine)) doc.Blocks.Add(Center(s.AddressLine));
        // The label before the tax number comes from the country profile, so it changes with
        // s.Country.
        if (!string.IsNullOrWhiteSpace(s.TaxRegistrationNumber))
            doc.Blocks.Add(Center($"{CountryProfile.Get(s.Country).TaxIdLabel}: {s.TaxRegistrationNumber}"));
        doc.Blocks.Add(Center("PAYMENT RECEIPT", bold: true, size: 13));

        // PaymentDate is printed as stored, with no time-zone conversion. The month abbreviation
        // follows the current culture.
        doc.Blocks.Add(Line($"No: {p.Number}    Date: {p.PaymentDate:dd-MMM-yyyy HH:mm}"));
        doc.Blocks.Add(Line($"Received from: {customerName}"));
        doc.Blocks.Add(Line($"Method: {method}"));
        // The payment note is printed as a reference line only when it has text.
        if (!string.IsNullOrWhiteSpace(p.Note)) doc.Blocks.Add(Line($"Ref: {p.Note}"));
        // A row of dashes stands in for a rule, because the slip uses plain paragraphs and draws
        // no borders.
        doc.Blocks.Add(Center("- - - - - - - - - - - - - - -"));
        doc.Blocks.Add(Line($"Previous balance: {M(balanceBefore)}"));
        // The amount received and the remaining balance are bold because they are the figures the
        // customer checks.
        doc.Blocks.Add(Line($"Amount received: {M(p.Amount)}", bold: true));
        doc.Blocks.Add(Line($"Remaining balance: {M(balanceAfter)}", bold: true));
        doc.Blocks.Add(Center("- - - - - - - - - - - - - - -"));
        // When no invoice footer is set, a fixed "Thank you" line closes the slip, so the slip
        // never ends without a closing line.
        if (!string.IsNullOrWhiteSpace(s.InvoiceFooter)) doc.Blocks.Add(Center(s.InvoiceFooter, size: 10));
        else doc.Blocks.Add(Center("Thank you", size: 10));
        return doc;
    }

    /// <summary>
    /// Builds the A4 invoice and prints it to a PDF queue with no dialog shown. If several queues
    /// match, the order of enumeration decides which one is used.
    /// </summary>
    public static void SaveAsPdf(SalesInvoice inv, CompanySettings s)
    {
        var doc = Build(inv, s, receipt: false);
        // The using declarations dispose the print server and the queue collection when the method
        // returns, after PrintDocument has run.
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues();
        PrintQueue? pdf = null;
        foreach (var q in queues)
            if (q.Name.Contains("PDF", StringComparison.OrdinalIgnoreCase)) { pdf = q; break; }
        // Callers must catch this exception to tell the user why nothing was produced.
        if (pdf is null)
            throw new InvalidOperationException("No PDF printer found. Enable \"Microsoft Print to PDF\" in Windows Features, or use Print and pick a PDF printer there.");
        // ShowDialog is never called here. Setting PrintQueue before PrintDocument points the job
        // at the chosen queue instead of the default printer.
        var dlg = new PrintDialog();
        dlg.PrintQueue = pdf;
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"Invoice {inv.Number}");
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, and only true prints. Cancelling or closing the dialog
    /// drops the document without an error.
    /// </summary>
    private static void Print(FlowDocument doc, string title)
    {
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() == true) dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
    }

    // ---------- Premium A4 statement of account ----------

    /// <summary>Open a print dialog with the statement for a customer or supplier.</summary>
    public static void PrintStatement(Customer c, GarteRio.Services.StatementResult st, DateTime from, DateTime to,
        GarteRio.Core.CompanySettings s)
    {
        // The job is named after the party, so a printer queue lists statements by customer name.
        Print(BuildStatement(c, st, from, to, s), $"Statement {c.Name}");
    }

    /// <summary>
    /// Uses the same PDF-queue lookup as SaveAsPdf but with the statement document, and its error
    /// message leaves out the hint to print manually.
    /// </summary>
    public static void SaveStatementPdf(Customer c, GarteRio.Services.StatementResult st, DateTime from, DateTime to,
        GarteRio.Core.CompanySettings s)
    {
        var doc = BuildStatement(c, st, from, to, s);

        using var server = new System.Printing.LocalPrintServer();
        using var queues = server.GetPrintQueues();
        System.Printing.PrintQueue? pdf = null;
        foreach (var q in queues)
            if (q.Name.Contains("PDF", StringComparison.OrdinalIgnoreCase)) { pdf = q; break; }
        if (pdf is null)
            throw new InvalidOperationException("No PDF printer found. Enable \"Microsoft Print to PDF\" in Windows Features.");
        var dlg = new PrintDialog();
        dlg.PrintQueue = pdf;
        dlg.PrintDocument(
            ((IDocumentPaginatorSource)doc).DocumentPaginator,
            $"Statement {c.Name}");
    }

    /// <summary>A4 statement of account built as a FlowDocument — same technology as invoices.
    /// Shows opening balance, every transaction with running balance, totals and closing balance.</summary>
    private static FlowDocument BuildStatement(Customer c, GarteRio.Services.StatementResult st,
        DateTime from, DateTime to, GarteRio.Core.CompanySettings s)
    {
        // The purple brush is used for the company name, the header row and the closing figures;
        // the grey brush is used for secondary text.
        var cur = GarteRio.Core.CountryProfile.Get(s.Country).Currency;
        var purple = new SolidColorBrush(Color.FromRgb(0x6B, 0x3F, 0xA0));
        var muted = new SolidColorBrush(Color.FromRgb(0x66, 0x70, 0x85));

        // Unlike the invoice layouts, no PageWidth or FlowDirection is set. The table's fixed
        // columns add up to 575 units.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = 12, PagePadding = new Thickness(50),
            ColumnWidth = double.PositiveInfinity,
        };

        // ----- Header -----
        doc.Blocks.Add(new Paragraph(new Run(s.CompanyName) { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = purple }) { Margin = new Thickness(0, 0, 0, 4) });
        // The label here is the fixed text "TRN", not the country profile's tax ID label that the
        // invoices use.
        if (!string.IsNullOrWhiteSpace(s.TaxRegistrationNumber))
            doc.Blocks.Add(new Paragraph(new Run("TRN: " + s.TaxRegistrationNumber) { Foreground = muted, FontSize = 11 }) { Margin = new Thickness(0) });

        // The title always carries both the English and Arabic text, whatever language Loc is set
        // to.
        doc.Blocks.Add(new Paragraph(new Run("STATEMENT OF ACCOUNT / كشف حساب") { FontSize = 14, FontWeight = FontWeights.Bold }) { Margin = new Thickness(0, 10, 0, 2) });
        // The party line is built from separate runs so the name can be semi-bold while the phone
        // number and period are grey; the phone number is left out when blank.
        var info = new Paragraph { Margin = new Thickness(0, 0, 0, 8), FontSize = 11 };
        info.Inlines.Add(new Run($"Party: {c.Name}") { FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(c.Phone)) info.Inlines.Add(new Run($"   •   {c.Phone}") { Foreground = muted });
        // The period bounds are printed as passed, while each transaction date below is converted
        // with ToLocalTime.
        info.Inlines.Add(new Run($"   •   Period {from:dd/MM/yyyy} – {to:dd/MM/yyyy}") { Foreground = muted });
        doc.Blocks.Add(info);

        // ----- Transactions table -----
        var t = new Table { CellSpacing = 0 };
        // The six widths match the six cells every row adds: date, type, reference, debit, credit
        // and balance.
        foreach (var w in new[] { 80.0, 90, 140, 85, 85, 95 })
            t.Columns.Add(new TableColumn { Width = new GridLength(w) });

        // One row group holds the header, opening, transaction and closing rows, so row indexes
        // count from the header at 0.
        var rg = new TableRowGroup();
        t.RowGroups.Add(rg);

        // This local Row shadows the static Row helper. It only appends an empty row, and the
        // caller then fills that row by index, so each Row() call must come before its cells are
        // added.
        void Row(bool header = false)
        {
            var r = new TableRow();
            if (header) r.Background = purple;
            rg.Rows.Add(r);
        }
        // Header cells reuse the shared Cell with bold white text; the purple comes from the row
        // background that Row(header: true) sets.
        TableCell H(string txt, bool right = false) => Cell(txt, right, bold: true, fg: Brushes.White);
        string M(decimal v) => cur.Format(v);

        // The header is always row 0, so the index can be hard-coded.
        Row(header: true);
        rg.Rows[0].Cells.Add(H("Date"));
        rg.Rows[0].Cells.Add(H("Type"));
        rg.Rows[0].Cells.Add(H("Ref"));
        rg.Rows[0].Cells.Add(H("Debit", true));
        rg.Rows[0].Cells.Add(H("Credit", true));
        rg.Rows[0].Cells.Add(H("Balance", true));

        // Opening row
        Row();
        // The opening row is always index 1 and fills only the Balance column, with st.Opening.
        rg.Rows[1].Cells.Add(Cell("Opening", bold: true));
        rg.Rows[1].Cells.Add(Cell(""));
        rg.Rows[1].Cells.Add(Cell(""));
        rg.Rows[1].Cells.Add(Cell("", right: true));
        rg.Rows[1].Cells.Add(Cell("", right: true));
        rg.Rows[1].Cells.Add(Cell(M(st.Opening), right: true, bold: true));

        // Debit and Credit cells show a value only when it is above zero; the Balance cell is
        // always filled. For example, a row with Debit 0 and Credit 150 leaves the debit cell
        // blank and shows the formatted 150 as a credit.
        foreach (var r in st.Rows)
        {
            Row();
            // Transaction dates are converted to local time and then formatted day/month/year.
            rg.Rows[^1].Cells.Add(Cell(r.Date.ToLocalTime().ToString("dd/MM/yyyy")));
            rg.Rows[^1].Cells.Add(Cell(r.Type));
            rg.Rows[^1].Cells.Add(Cell(r.Reference));
            rg.Rows[^1].Cells.Add(Cell(r.Debit > 0 ? M(r.Debit) : "", right: true));
            rg.Rows[^1].Cells.Add(Cell(r.Credit > 0 ? M(r.Credit) : "", right: true));
            rg.Rows[^1].Cells.Add(Cell(M(r.Balance), right: true));
        }

        // The closing row shows st.TotalDebit, st.TotalCredit and st.Closing as supplied by the
        // statement result; nothing is summed from the rows here.
        Row();
        rg.Rows[^1].Cells.Add(Cell("Closing", bold: true, fg: purple));
        rg.Rows[^1].Cells.Add(Cell(""));
        rg.Rows[^1].Cells.Add(Cell(""));
        rg.Rows[^1].Cells.Add(Cell(M(st.TotalDebit), right: true, bold: true));
        rg.Rows[^1].Cells.Add(Cell(M(st.TotalCredit), right: true, bold: true));
        rg.Rows[^1].Cells.Add(Cell(M(st.Closing), right: true, bold: true, fg: purple));

        doc.Blocks.Add(t);

        // Only a positive closing balance prints an amount due. A zero or negative balance, for
        // example −50, prints the settled message instead.
        doc.Blocks.Add(new Paragraph(new Run(st.Closing > 0 ? $"Amount due to us: {M(st.Closing)}" : "Account settled. Thank you."))
        {
            TextAlignment = TextAlignment.Center, Foreground = muted, Margin = new Thickness(0, 14, 0, 0), FontSize = 11,
        });

        return doc;
    }

    // ---------- Premium A4 invoice ----------
    //
    // Layout reference: a bordered tax invoice with title strip, company + logo header,
    // bill-to/invoice-details split, item table (with Qty unit and VAT %), totals block
    // with Sub Total / VAT / Total / amount in words / Received / Balance, bank details,
    // signature lines. Built with FlowDocument so it renders identically on screen,
    // printer and PDF.

    private static FlowDocument Build(SalesInvoice inv, CompanySettings s, bool receipt)
    {
        // The receipt flag picks the layout: true gives the narrow receipt and false gives the A4
        // invoice.
        if (!receipt) return BuildA4(inv, s);
        return BuildReceipt(inv, s);
    }

    /// <summary>
    /// Builds the framed A4 tax invoice as a chain of fixed-width tables. The content width is 704
    /// units, and every table's columns add up to it.
    /// </summary>
    private static FlowDocument BuildA4(SalesInvoice inv, CompanySettings s)
    {
        var cur = CountryProfile.Get(s.Country).Currency;

        // The customer record is looked up from App.Db only when the invoice has a CustomerId.
        // With no id, or no matching record, the bill-to block shows just the invoice's customer
        // name.
        Customer? customer = inv.CustomerId is null ? null : App.Db.Customers.FirstOrDefault(c => c.Id == inv.CustomerId);
        // Template 2 gives purple, template 3 gives a dark colour, and any other value, including
        // 0 or 1, gives black.
        var accent = s.InvoiceTemplate switch
        {
            2 => Color.FromRgb(0x6B, 0x3F, 0xA0),   // modern — purple
            3 => Color.FromRgb(0x24, 0x1E, 0x33),   // bold — dark
            _ => Colors.Black,
        };
        // Every template except 3 is framed. Framing switches table borders between 1 and 0, the
        // hairline colour between the accent and a light tint, and whether header cells get
        // backgrounds.
        bool framed = s.InvoiceTemplate != 3;
        var accentBrush = new SolidColorBrush(accent);
        var hairline = new SolidColorBrush(framed ? accent : Color.FromRgb(0xD8, 0xD2, 0xE4));
        var muted = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        var border = new Thickness(framed ? 1 : 0);

        // 794 units is 210 mm at 96 units per inch, the width of A4. Padding of 45 on each side
        // leaves 704 units, which every table below fills exactly.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            PagePadding = new Thickness(45), ColumnWidth = double.PositiveInfinity,
            PageWidth = 794, FontSize = 12,
        };

        // ---------- Title ----------
        doc.Blocks.Add(new Paragraph(new Run("TAX INVOICE"))
        {
            FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right,
            Foreground = accentBrush, Margin = new Thickness(0, 0, 0, 8),
        });

        // ---------- Company + logo header ----------
        bool hasLogo = !string.IsNullOrWhiteSpace(s.LogoPath) && File.Exists(s.LogoPath);
        // The header gets two columns (170 + 534 = 704) only when a logo file exists; otherwise it
        // has one 704-wide column.
        var header = new Table { CellSpacing = 0, BorderBrush = hairline, BorderThickness = border };
        if (hasLogo)
        {
            header.Columns.Add(new TableColumn { Width = new GridLength(170) });
            header.Columns.Add(new TableColumn { Width = new GridLength(534) });
        }
        else header.Columns.Add(new TableColumn { Width = new GridLength(704) });
        var hrg = new TableRowGroup();
        header.RowGroups.Add(hrg);
        var hr = new TableRow();
        hrg.Rows.Add(hr);

        if (hasLogo)
        {
            var logoCell = new TableCell { Padding = new Thickness(8) };
            // Any exception raised while building the image is caught, and an empty paragraph
            // takes its place, so the row still has a cell for each column. An example is a
            // relative LogoPath, which File.Exists may accept but new Uri rejects.
            try
            {
                var img = new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(s.LogoPath)),
                    MaxHeight = 64, MaxWidth = 150, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                logoCell.Blocks.Add(new BlockUIContainer(img));
            }
            catch { logoCell.Blocks.Add(new Paragraph(new Run(""))); }
            hr.Cells.Add(logoCell);
        }

        // The company cell is always added. The address, contact and tax ID lines appear only when
        // their settings are not blank.
        var info = new TableCell { Padding = new Thickness(4, 8, 8, 8) };
        info.Blocks.Add(new Paragraph(new Run(s.CompanyName)) { FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(s.AddressLine))
            info.Blocks.Add(new Paragraph(new Run(s.AddressLine)) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
        // Phone and email are joined on one line with a bullet between them; the line is left out
        // when both are blank.
        var contact = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.Phone)) contact.Add("Phone: " + s.Phone);
        if (!string.IsNullOrWhiteSpace(s.Email)) contact.Add("Email: " + s.Email);
        if (contact.Count > 0)
            info.Blocks.Add(new Paragraph(new Run(string.Join("   •   ", contact))) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(s.TaxRegistrationNumber))
            info.Blocks.Add(new Paragraph(new Run($"{CountryProfile.Get(s.Country).TaxIdLabel}: {s.TaxRegistrationNumber}")) { FontWeight = FontWeights.SemiBold, FontSize = 11, Margin = new Thickness(0) });
        hr.Cells.Add(info);
        doc.Blocks.Add(header);

        // ---------- Bill-to / Invoice details split ----------
        var split = new Table { CellSpacing = 0, BorderBrush = hairline, BorderThickness = border, Margin = new Thickness(0, 6, 0, 6) };
        // The bill-to and details panels are two equal halves: 352 + 352 = 704.
        split.Columns.Add(new TableColumn { Width = new GridLength(352) });
        split.Columns.Add(new TableColumn { Width = new GridLength(352) });
        var srg = new TableRowGroup();
        split.RowGroups.Add(srg);
        var head = new TableRow();
        srg.Rows.Add(head);
        // Title cells get a light grey background only when framed, plus a bottom hairline that
        // separates them from the body row.
        foreach (var title in new[] { "Bill To", "Invoice Details" })
        {
            head.Cells.Add(new TableCell(new Paragraph(new Run(title)) { FontWeight = FontWeights.Bold, FontSize = 11.5, Margin = new Thickness(0) })
            {
                Padding = new Thickness(8, 4, 8, 4), Background = framed ? new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)) : Brushes.Transparent,
                BorderBrush = hairline, BorderThickness = new Thickness(0, 0, 0, 1),
            });
        }

        var body = new TableRow();
        srg.Rows.Add(body);
        // The right border on the bill-to cell acts as the divider between the two panels and is
        // drawn only when framed.
        var bill = new TableCell { Padding = new Thickness(8, 5, 8, 6), BorderBrush = hairline, BorderThickness = new Thickness(0, 0, framed ? 1 : 0, 0) };
        // The name comes from the invoice itself, so it prints even when no customer record was
        // found.
        bill.Blocks.Add(new Paragraph(new Run(inv.CustomerName)) { FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        if (customer is not null)
        {
            if (!string.IsNullOrWhiteSpace(customer.Address)) bill.Blocks.Add(new Paragraph(new Run(customer.Address)) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
            if (!string.IsNullOrWhiteSpace(customer.Phone)) bill.Blocks.Add(new Paragraph(new Run("Contact: " + customer.Phone)) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
            if (!string.IsNullOrWhiteSpace(customer.TaxRegistrationNumber)) bill.Blocks.Add(new Paragraph(new Run("TRN: " + customer.TaxRegistrationNumber)) { FontWeight = FontWeights.SemiBold, FontSize = 11, Margin = new Thickness(0) });
        }
        body.Cells.Add(bill);
        var det = new TableCell { Padding = new Thickness(8, 5, 8, 6) };
        det.Blocks.Add(new Paragraph(new Run($"No: {inv.Number}")) { Margin = new Thickness(0) });
        // The invoice date is converted to local time before formatting, like the receipt layout.
        det.Blocks.Add(new Paragraph(new Run($"Date: {inv.InvoiceDate.ToLocalTime():dd-MM-yyyy}")) { Margin = new Thickness(0) });
        // Terms and a due date appear only when PaymentTermDays is above zero. DueDate is read
        // from the invoice, not computed from the terms here.
        if (inv.PaymentTermDays > 0)
        {
            det.Blocks.Add(new Paragraph(new Run($"Terms: Net {inv.PaymentTermDays}")) { Margin = new Thickness(0) });
            det.Blocks.Add(new Paragraph(new Run($"Due Date: {inv.DueDate.ToLocalTime():dd-MM-yyyy}")) { FontWeight = FontWeights.Bold, Foreground = accentBrush, Margin = new Thickness(0) });
        }
        // The payment method is interpolated as is, without the label mapping used on payment
        // receipts.
        det.Blocks.Add(new Paragraph(new Run($"Payment: {inv.PaymentMethod}")) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
        body.Cells.Add(det);
        doc.Blocks.Add(split);

        // ---------- Item table ----------
        var t = new Table { CellSpacing = 0, FontSize = 11.5, BorderBrush = hairline, BorderThickness = border };
        // Seven widths for #, name, qty, unit, price, VAT and amount; 28 + 268 + 55 + 50 + 93 + 55
        // + 155 = 704.
        foreach (var w in new[] { 28d, 268, 55, 50, 93, 55, 155 })
            t.Columns.Add(new TableColumn { Width = new GridLength(w) });

        var rg = new TableRowGroup();
        t.RowGroups.Add(rg);
        // Only template 2 gets an accent-coloured header with white text; other templates get
        // light grey with black text. HCell drops both when the layout is not framed.
        var headBg = s.InvoiceTemplate == 2 ? accentBrush : new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2));
        var headFg = s.InvoiceTemplate == 2 ? Brushes.White : Brushes.Black;

        // This local Cell shadows the static Cell, so every Cell call inside BuildA4 binds here.
        // It puts padding on the cell, draws a hairline bottom border and can set a background.
        TableCell Cell(string text, bool right = false, bool bold = false, Brush? bg = null, Brush? fg = null)
        {
            var p = new Paragraph(new Run(text))
            {
                Margin = new Thickness(0),
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            };
            if (fg is not null) p.Foreground = fg;
            var cell = new TableCell(p) { Padding = new Thickness(6, 4, 6, 4), BorderBrush = hairline, BorderThickness = new Thickness(0, 0, 0, 1) };
            if (bg is not null) cell.Background = bg;
            return cell;
        }

        // Header cells are bold, and they take the template colours only when framed.
        TableCell HCell(string txt, bool right = false) =>
            Cell(txt, right, bold: true, bg: framed ? headBg : null, fg: framed ? headFg : null);

        var itemHeader = new TableRow();
        rg.Rows.Add(itemHeader);
        itemHeader.Cells.Add(HCell("#"));
        itemHeader.Cells.Add(HCell("Item name"));
        itemHeader.Cells.Add(HCell("Qty", true));
        itemHeader.Cells.Add(HCell("Unit"));
        itemHeader.Cells.Add(HCell("Price/Unit", true));
        itemHeader.Cells.Add(HCell("VAT %", true));
        itemHeader.Cells.Add(HCell("Amount", true));

        // An amount-only invoice, or one with no lines, prints a single "As agreed" row whose
        // price and amount are both GrandTotal. No total row follows it.
        if (inv.IsAmountOnly || inv.Lines.Count == 0)
        {
            var row = new TableRow();
            rg.Rows.Add(row);
            row.Cells.Add(Cell("1"));
            row.Cells.Add(Cell("As agreed"));
            row.Cells.Add(Cell("1", right: true));
            row.Cells.Add(Cell("-"));
            row.Cells.Add(Cell(cur.Format(inv.GrandTotal), right: true));
            row.Cells.Add(Cell("-", right: true));
            row.Cells.Add(Cell(cur.Format(inv.GrandTotal), right: true));
        }
        else
        {
            // Row numbers start at 1 and follow the order of inv.Lines.
            int i = 1;
            foreach (var line in inv.Lines)
            {
                var row = new TableRow();
                rg.Rows.Add(row);
                row.Cells.Add(Cell((i++).ToString()));
                row.Cells.Add(Cell(line.Name));
                // "0.##" keeps at most two decimals and drops trailing zeros: 3 prints "3", 2.5
                // prints "2.5" and 1.234 prints "1.23".
                row.Cells.Add(Cell(line.Quantity.ToString("0.##"), right: true));
                row.Cells.Add(Cell(line.Unit));
                row.Cells.Add(Cell(cur.Format(line.UnitPrice), right: true));
                // "0.#" shows the rate with at most one decimal, so 5 prints "5%" and 7.5 prints
                // "7.5%".
                row.Cells.Add(Cell(line.TaxRate.ToString("0.#") + "%", right: true));
                row.Cells.Add(Cell(cur.Format(line.LineTotal), right: true));
            }

            // The total row sums the line quantities but shows GrandTotal as the amount, which
            // already reflects any bill discount, rather than the sum of the line totals.
            var total = new TableRow();
            rg.Rows.Add(total);
            total.Cells.Add(Cell(""));
            total.Cells.Add(Cell("Total", bold: true));
            total.Cells.Add(Cell(inv.Lines.Sum(x => x.Quantity).ToString("0.##"), right: true, bold: true));
            total.Cells.Add(Cell(""));
            total.Cells.Add(Cell(""));
            total.Cells.Add(Cell(""));
            total.Cells.Add(Cell(cur.Format(inv.GrandTotal), right: true, bold: true));
        }
        doc.Blocks.Add(t);

        // ---------- Totals + amount in words / bank, side by side ----------
        var fin = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        // The lower section splits into bank details on the left and the money summary on the
        // right: 404 + 300 = 704.
        fin.Columns.Add(new TableColumn { Width = new GridLength(404) });
        fin.Columns.Add(new TableColumn { Width = new GridLength(300) });
        var grg = new TableRowGroup();
        fin.RowGroups.Add(grg);
        var frow = new TableRow();
        grg.Rows.Add(frow);

        // Without bank details, an empty paragraph keeps the left cell in place so the summary
        // stays in the right column.
        var left = new TableCell { Padding = new Thickness(0, 0, 12, 0) };
        if (!string.IsNullOrWhiteSpace(s.BankDetails))
        {
            left.Blocks.Add(new Paragraph(new Run("Bank Details")) { FontWeight = FontWeights.Bold, FontSize = 11.5, Margin = new Thickness(0) });
            left.Blocks.Add(new Paragraph(new Run(s.BankDetails)) { Foreground = muted, FontSize = 11, Margin = new Thickness(0) });
        }
        else left.Blocks.Add(new Paragraph(new Run("")));
        frow.Cells.Add(left);

        // Each summary line is a label followed by the bold, right-aligned formatted value. The
        // grand line is larger, in the accent colour, with a wider margin.
        Paragraph SumLine(string label, decimal v, CurrencyConfig currency, bool grand = false)
        {
            var p = new Paragraph { Margin = new Thickness(0, grand ? 4 : 1, 0, grand ? 4 : 1) };
            p.Inlines.Add(new Run(label + "   "));
            p.Inlines.Add(new Run(currency.Format(v)) { FontWeight = FontWeights.Bold });
            p.TextAlignment = TextAlignment.Right;
            if (grand)
            {
                p.FontSize = 14;
                p.Foreground = accentBrush;
            }
            return p;
        }

        var right = new TableCell();
        right.Blocks.Add(SumLine("Sub Total:", inv.Subtotal, cur));
        // The VAT percentage shown is the lines' one rate, or the company-wide s.TaxRate on an
        // amount-only bill; lines at several rates show none beside the total.
        var rates = inv.Lines.Select(l => l.TaxRate).Distinct().ToList();
        // For example, lines at 5% and 5% give " (5%)", lines at 5% and 0% give an empty string,
        // and no lines at all use s.TaxRate.
        var rate = rates.Count == 0 ? $" ({s.TaxRate:0.#}%)" : rates.Count == 1 ? $" ({rates[0]:0.#}%)" : "";
        right.Blocks.Add(SumLine($"VAT{rate}:", inv.TaxTotal, cur));
        // The pre-discount figure is rebuilt as GrandTotal + BillDiscount (95 + 5 = 100, for
        // example), and the discount is shown as −5 through a negated value.
        if (inv.BillDiscount > 0)
        {
            right.Blocks.Add(SumLine("Before discount:", inv.GrandTotal + inv.BillDiscount, cur));
            right.Blocks.Add(SumLine("Bill discount:", -inv.BillDiscount, cur));
        }
        right.Blocks.Add(SumLine("Total:", inv.GrandTotal, cur, grand: true));
        // The words come from MoneyWords using s.CurrencyCode, which is a separate setting from
        // the country profile currency that formats the figures.
        right.Blocks.Add(new Paragraph(new Run("Amount in words: " + MoneyWords.ToWords(inv.GrandTotal, s.CurrencyCode)))
        {
            FontSize = 10.5, Foreground = muted, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
        });
        right.Blocks.Add(SumLine("Received:", inv.AmountPaid, cur));
        // The balance is computed here as GrandTotal − AmountPaid, while the receipt layout reads
        // inv.Balance instead.
        right.Blocks.Add(SumLine("Balance:", inv.GrandTotal - inv.AmountPaid, cur));
        frow.Cells.Add(right);
        doc.Blocks.Add(fin);

        // ---------- Terms ----------
        if (!string.IsNullOrWhiteSpace(s.InvoiceFooter))
        {
            // The invoice footer setting prints here under a "Terms & Conditions" label, while the
            // receipts print it centred with no label.
            doc.Blocks.Add(new Paragraph
            {
                Margin = new Thickness(0, 10, 0, 0),
                Inlines = { new Run("Terms & Conditions: ") { FontWeight = FontWeights.Bold, FontSize = 11.5 }, new Run(s.InvoiceFooter) { Foreground = muted, FontSize = 11 } },
            });
        }

        // ---------- Signatures ----------
        var sign = new Table { CellSpacing = 0, BorderBrush = hairline, BorderThickness = border, Margin = new Thickness(0, 12, 0, 0) };
        // The two signature boxes split the width equally. The top padding of 24 leaves room to
        // sign, and the left box draws a divider only when framed.
        sign.Columns.Add(new TableColumn { Width = new GridLength(352) });
        sign.Columns.Add(new TableColumn { Width = new GridLength(352) });
        var sg = new TableRowGroup();
        sign.RowGroups.Add(sg);
        var sr = new TableRow();
        sg.Rows.Add(sr);
        sr.Cells.Add(new TableCell(new Paragraph(new Run("Customer's Seal & Signature")) { TextAlignment = TextAlignment.Center, FontSize = 11, Foreground = muted, Margin = new Thickness(0) })
        {
            Padding = new Thickness(8, 24, 8, 6), BorderBrush = hairline, BorderThickness = new Thickness(0, 0, framed ? 1 : 0, 0),
        });
        sr.Cells.Add(new TableCell(new Paragraph(new Run($"For {s.CompanyName} — Authorized Signatory")) { TextAlignment = TextAlignment.Center, FontSize = 11, Foreground = muted, Margin = new Thickness(0) })
        {
            Padding = new Thickness(8, 24, 8, 6),
        });
        doc.Blocks.Add(sign);

        return doc;
    }

    /// <summary>
    /// Builds the invoice's thermal layout with the same page setup as the payment slip: header,
    /// number and customer, an item table, then the money lines.
    /// </summary>
    private static FlowDocument BuildReceipt(SalesInvoice inv, CompanySettings s)
    {
        var cur = CountryProfile.Get(s.Country).Currency;
        string M(decimal v) => cur.Format(v);
        // The tax label, for example the VAT or GST name, comes from the country profile and is
        // used in both the subtotal and tax lines.
        string tlabel = CountryProfile.Get(s.Country).TaxLabel;

        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), PagePadding = new Thickness(8),
            ColumnWidth = double.PositiveInfinity, PageWidth = 280, FontSize = 11,
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        doc.Blocks.Add(Center(s.CompanyName, bold: true, size: 14));
        if (!string.IsNullOrWhiteSpace(s.AddressLine)) doc.Blocks.Add(Center(s.AddressLine));
        if (!string.IsNullOrWhiteSpace(s.TaxRegistrationNumber))
            doc.Blocks.Add(Center($"{CountryProfile.Get(s.Country).TaxIdLabel}: {s.TaxRegistrationNumber}"));
        // The title text comes from Loc.Bilingual with a key, so its wording depends on the
        // localization setup.
        doc.Blocks.Add(Center(Loc.Bilingual("doc.tax_invoice"), bold: true, size: 12));

        // The invoice date goes through ToLocalTime, as on the A4 layout.
        doc.Blocks.Add(Line($"No: {inv.Number}    Date: {inv.InvoiceDate.ToLocalTime():dd-MMM-yyyy HH:mm}"));
        // The customer name is taken from the invoice; no database lookup is made for the receipt.
        doc.Blocks.Add(Line($"Customer: {inv.CustomerName}"));

        // Item table.
        var t = new Table { CellSpacing = 0, FontSize = doc.FontSize };
        // The four columns are item, quantity, unit price and line total.
        t.Columns.Add(new TableColumn { Width = new GridLength(120) });
        t.Columns.Add(new TableColumn { Width = new GridLength(40) });
        t.Columns.Add(new TableColumn { Width = new GridLength(55) });
        t.Columns.Add(new TableColumn { Width = new GridLength(55) });
        // The header row sits in its own row group and the item rows in a second one; both use the
        // static Row helper.
        var rg = new TableRowGroup();
        rg.Rows.Add(Row(true, "Item", "Qty", "Price", "Total"));
        t.RowGroups.Add(rg);
        var itemRows = new TableRowGroup();
        // Every invoice line becomes a row. There is no "As agreed" fallback here, so an invoice
        // with no lines shows only the header row.
        foreach (var x in inv.Lines)
            itemRows.Rows.Add(Row(false, x.Name, x.Quantity.ToString("0.##"), M(x.UnitPrice), M(x.LineTotal)));
        t.RowGroups.Add(itemRows);
        doc.Blocks.Add(t);

        // The subtotal is labelled as excluding tax, and the tax total follows on its own line.
        doc.Blocks.Add(Line($"Subtotal (excl. {tlabel}): {M(inv.Subtotal)}"));
        doc.Blocks.Add(Line($"{tlabel}: {M(inv.TaxTotal)}"));
        if (inv.BillDiscount > 0)
        {
            doc.Blocks.Add(Line($"Before discount: {M(inv.GrandTotal + inv.BillDiscount)}"));
            doc.Blocks.Add(Line($"Discount: -{M(inv.BillDiscount)}"));
        }
        doc.Blocks.Add(Line($"TOTAL: {M(inv.GrandTotal)}", bold: true));
        // Paid and Balance share one line, and the balance is read from inv.Balance rather than
        // computed here.
        doc.Blocks.Add(Line($"Paid: {M(inv.AmountPaid)}    Balance: {M(inv.Balance)}"));
        // A footer is printed only when set; unlike the payment slip, there is no fallback text.
        if (!string.IsNullOrWhiteSpace(s.InvoiceFooter)) doc.Blocks.Add(Center(s.InvoiceFooter, size: 10));
        return doc;
    }

    /// <summary>
    /// Builds a plain row with one cell per string, bold when head is true, with no padding or
    /// borders. BuildStatement's local Row shadows it, so only the receipt uses this one.
    /// </summary>
    private static TableRow Row(bool head, params string[] cells)
    {
        var r = new TableRow();
        foreach (var c in cells)
        {
            var p = new Paragraph(new Run(c)) { Margin = new Thickness(0), FontWeight = head ? FontWeights.Bold : FontWeights.Normal };
            r.Cells.Add(new TableCell(p));
        }
        return r;
    }

    /// <summary>
    /// A size of 0 or less falls back to 11, so callers can omit size and get the receipt's base
    /// font size.
    /// </summary>
    private static Paragraph Center(string t, bool bold = false, double size = 0) => new(new Run(t))
    {
        TextAlignment = TextAlignment.Center,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontSize = size > 0 ? size : 11, Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// Line paragraphs keep the document's font size and flow direction, differing only in weight.
    /// </summary>
    private static Paragraph Line(string t, bool bold = false) => new(new Run(t))
    {
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// The statement table uses this static cell builder. Spacing comes from the paragraph margin,
    /// and each cell gets its own new brush for the light bottom border.
    /// </summary>
    internal static TableCell Cell(string text, bool right = false, bool bold = false, Brush? fg = null)
    {
        var p = new Paragraph(new Run(text))
        {
            Margin = new Thickness(6, 3, 6, 3),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        if (fg is not null) p.Foreground = fg;
        return new TableCell(p)
        { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE0, 0xEE)), BorderThickness = new Thickness(0, 0, 0, 1) };
    }
}
