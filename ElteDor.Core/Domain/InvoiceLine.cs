/*
 * Describes one printed invoice line as plain text, a left and right pair, or a divider, with each
 * static factory setting only the fields its kind uses and leaving the rest at their defaults.
 */
namespace ElteDor.Core.Domain
{
    // Một dòng in trên hóa đơn.
    public class InvoiceLine
    {
        /// <summary>
        /// Holds the single text of a TextLine or the left side of a Row.
        /// </summary>
        public string Text { get; set; }
        public string RightText { get; set; }
        public InvoiceLineStyle Style { get; set; } = InvoiceLineStyle.Normal;
        public bool Bold { get; set; }
        /// <summary>
        /// Only TextLine sets this; Row and DividerLine keep Center.
        /// </summary>
        public InvoiceAlign Align { get; set; } = InvoiceAlign.Center;
        /// <summary>
        /// Applies to RightText, set only through Row, while Bold is set only through TextLine.
        /// </summary>
        public bool BoldRight { get; set; }

        public static InvoiceLine TextLine(string text, InvoiceLineStyle style = InvoiceLineStyle.Normal, bool bold = false, InvoiceAlign align = InvoiceAlign.Center)
        {
            return new InvoiceLine { Text = text, Style = style, Bold = bold, Align = align };
        }

        /// <summary>
        /// A left and right text pair; alignment keeps its Center default.
        /// </summary>
        public static InvoiceLine Row(string left, string right, InvoiceLineStyle style = InvoiceLineStyle.Normal, bool boldRight = false)
        {
            return new InvoiceLine { Text = left, RightText = right, Style = style, BoldRight = boldRight };
        }

        public static InvoiceLine DividerLine()
        {
            // Text and RightText stay null here.
            return new InvoiceLine { Style = InvoiceLineStyle.Divider };
        }
    }
}
