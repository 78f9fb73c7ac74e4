/*
 * Turns a list of invoice lines into a FlowDocument sized for an 80 mm receipt, adding one block
 * per line in list order. A line's style and whether it has right-hand text choose the block.
 * Divider lines become empty paragraphs with a bottom border, and lines with RightText become
 * two-column tables. All other lines become single aligned paragraphs. SizeOf and AlignOf map the
 * line's style and alignment values to font sizes and text alignment, falling back to 12 and
 * centred.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ElteDor.Core.Domain;

namespace ElteDor.App.Printing
{
    /// <summary>
    /// Dựng hóa đơn khổ nhỏ (80mm) từ các dòng in của InvoiceContentBuilder.
    /// </summary>
    public static class InvoiceFlowDocumentBuilder
    {
        /// <summary>
        /// The width is in device-independent units of 1/96 inch, so 302 is about 80 mm (302 / 96 ≈
        /// 3.15 in). ColumnWidth is set to the same value so the receipt stays in a single column.
        /// </summary>
        private const double PageWidth = 302;

        public static FlowDocument Build(List<InvoiceLine> lines)
        {
            var doc = new FlowDocument
            {
                PageWidth = PageWidth,
                ColumnWidth = PageWidth,
                PagePadding = new Thickness(8),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = SizeOf(InvoiceLineStyle.Normal),
                Background = Brushes.White,
                Foreground = Brushes.Black
            };

            foreach (var line in lines)
            {
                // Divider is tested before RightText, so a divider line's text and right text are
                // never printed. FontSize 1 keeps the empty paragraph almost zero high, so only
                // its border shows.
                if (line.Style == InvoiceLineStyle.Divider)
                {
                    doc.Blocks.Add(new Paragraph
                    {
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Margin = new Thickness(0, 2, 0, 4),
                        FontSize = 1
                    });
                }
                else if (line.RightText != null)
                {
                    doc.Blocks.Add(BuildRow(line));
                }
                else
                {
                    // A null Text is printed as an empty line.
                    doc.Blocks.Add(new Paragraph(new Run(line.Text ?? ""))
                    {
                        FontSize = SizeOf(line.Style),
                        FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                        TextAlignment = AlignOf(line.Align),
                        Margin = new Thickness(0, 1, 0, 1)
                    });
                }
            }
            return doc;
        }

        private static Block BuildRow(InvoiceLine line)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1), FontSize = SizeOf(line.Style) };
            // Star widths split the row 3:2. On the 286-unit content width (302 minus 8 of padding
            // on each side), the left text gets about 172 units and the right text about 114.
            table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

            var row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(line.Text ?? ""))
            {
                FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0)
            }));
            // RightText is non-null here, because Build calls BuildRow only when it is set.
            row.Cells.Add(new TableCell(new Paragraph(new Run(line.RightText))
            {
                FontWeight = line.BoldRight ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            }));

            var group = new TableRowGroup();
            group.Rows.Add(row);
            table.RowGroups.Add(group);
            return table;
        }

        private static double SizeOf(InvoiceLineStyle style)
        {
            switch (style)
            {
                case InvoiceLineStyle.Title: return 16;
                case InvoiceLineStyle.Header: return 13;
                case InvoiceLineStyle.Small: return 10;
                // Normal and any style not listed fall back to 12, the document's base size.
                default: return 12;
            }
        }

        private static TextAlignment AlignOf(InvoiceAlign align)
        {
            switch (align)
            {
                case InvoiceAlign.Left: return TextAlignment.Left;
                case InvoiceAlign.Right: return TextAlignment.Right;
                // Center is the fallback, so any alignment value not listed is centred.
                default: return TextAlignment.Center;
            }
        }
    }
}
