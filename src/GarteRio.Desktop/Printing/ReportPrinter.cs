/*
 * Builds a printable table report from any sequence of objects and sends it to a printer the user
 * picks. Columns come from the public properties of the first row's runtime type, with a bold
 * header row of property names. Each value is turned into text by Fmt. The document is built in
 * full before the print dialog is shown, and nothing is printed if the dialog is cancelled.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GarteRio.Desktop.Printing;

/// <summary>
/// Prints a report (title + rows as a table) on a wide page via WPF PrintDialog.
/// </summary>
public static class ReportPrinter
{
    public static void Print(string companyName, string title, string subtitle, IEnumerable rows)
    {
        // The rows are enumerated once into a list so they can be counted and used again.
        var list = rows.Cast<object>().ToList();

        // An infinite ColumnWidth keeps the text in one column across the 1050-unit page.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), PagePadding = new Thickness(40),
            ColumnWidth = double.PositiveInfinity, PageWidth = 1050, FontSize = 10
        };
        doc.Blocks.Add(Para(companyName, 16, true));
        doc.Blocks.Add(Para(title, 13, true));
        if (!string.IsNullOrWhiteSpace(subtitle)) doc.Blocks.Add(Para(subtitle, 10, false));

        if (list.Count > 0)
        {
            // Indexed properties are skipped because GetValue would need index arguments for them.
            // Every row is read with the first row's property list.
            var props = list[0].GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0).ToArray();

            var table = new Table { CellSpacing = 0, FontSize = 10 };
            foreach (var _ in props) table.Columns.Add(new TableColumn());
            var head = new TableRowGroup();
            var hr = new TableRow();
            foreach (var p in props) hr.Cells.Add(Cell(p.Name, true));
            head.Rows.Add(hr);
            table.RowGroups.Add(head);

            var body = new TableRowGroup();
            foreach (var r in list)
            {
                var tr = new TableRow();
                // Each cell reads the property by reflection and formats it with Fmt.
                foreach (var p in props) tr.Cells.Add(Cell(Fmt(p.GetValue(r)), false));
                body.Rows.Add(tr);
            }
            table.RowGroups.Add(body);
            doc.Blocks.Add(table);
        }
        else
        {
            doc.Blocks.Add(Para("No data for the selected criteria.", 11, false));
        }

        var pd = new PrintDialog();
        // The report title becomes the print job's description.
        if (pd.ShowDialog() == true)
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
    }

    /// <summary>
    /// Null becomes blank, and dates use current-culture month names. Decimals get grouping and two
    /// places, so 1234.5m prints as "1,234.50". Other types, doubles included, use their own
    /// ToString.
    /// </summary>
    private static string Fmt(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("dd-MMM-yyyy"),
        decimal m => m.ToString("#,##0.00"),
        _ => v.ToString() ?? ""
    };

    private static TableCell Cell(string t, bool head)
    {
        // The right margin of 6 is wider than the left margin of 2, which separates adjacent
        // columns because CellSpacing is 0.
        var p = new Paragraph(new Run(t)) { Margin = new Thickness(2, 1, 6, 1) };
        p.FontWeight = head ? FontWeights.Bold : FontWeights.Normal;
        return new TableCell(p);
    }

    private static Paragraph Para(string t, double size, bool bold, TextAlignment align = TextAlignment.Left)
    {
        var p = new Paragraph(new Run(t)) { FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align };
        p.Margin = new Thickness(0, 1, 0, 3);
        return p;
    }
}
