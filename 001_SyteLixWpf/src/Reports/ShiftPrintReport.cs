/*
 * Builds an 80 mm thermal shift-settlement report entirely in the constructor. Every control goes
 * into one detail band at an explicit vertical offset y that grows down the page. AddRow attaches
 * its table to the band itself and returns the next free y. CreateLabel and CreateLine only return
 * a control, so the constructor adds it and advances y by hand. Whether the shift counts as open
 * changes the header, the actual-cash row and the difference row, and the band height is set to
 * the final y.
 */
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using SyteLix.Data.Dto;
using System;
using System.Drawing;

namespace SyteLix.Wpf.Reports
{
    /// <summary>
    /// تقرير ورق الحراري لتسوية الوردية - يطبع بحجم 80mm
    /// </summary>
    public class ShiftPrintReport : XtraReport
    {
        /// <summary>
        /// HTML hex colours, turned into Color values by ColorTranslator.FromHtml in the helpers;
        /// Red marks returns and shortages, Amber a surplus, Green a match or net sales.
        /// </summary>
        private const string Red = "#DC2626";
        private const string Green = "#0F9F6E";
        private const string Amber = "#F59E0B";
        private const string Gray = "#808080";
        private const string Blue = "#0B4A8B";

        public ShiftPrintReport(ShiftSessionDto shift, string companyName)
        {
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            // MillimetersToPixels yields hundredths of an inch, XtraReport's default unit,
            // truncated to int: 80 mm gives 314 and 297 mm gives 1169.
            PageWidth = MillimetersToPixels(80);
            PageHeight = MillimetersToPixels(297);
            // Margins use the same units, so every full-width control is PageWidth minus 20, which
            // is 294.
            Margins = new System.Drawing.Printing.Margins(10, 10, 10, 10);
            RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;

            var detailBand = new DetailBand();
            Bands.Add(detailBand);

            // Only the exact, case-sensitive status "Closed" counts as closed; null or any other
            // value prints as an open shift.
            bool isOpen = shift.Status != "Closed";
            int y = 0;

            // ——— رأس ———
            if (!string.IsNullOrWhiteSpace(companyName))
            {
                detailBand.Controls.Add(CreateLabel(companyName, y, bold: true, fontSize: 13, centered: true));
                // A 13-point label is 23 high (fontSize + 10), so 26 leaves a 3-unit gap before
                // the rule, and the 10 after the rule leaves space below it.
                y += 26;
                detailBand.Controls.Add(CreateLine(y));
                y += 10;
            }

            detailBand.Controls.Add(CreateLabel($"تسوية وردية #{shift.Id}",
                y, bold: true, fontSize: 14, centered: true, colorHex: Blue));
            y += 22;

            detailBand.Controls.Add(CreateLabel(shift.EmpName, y, fontSize: 11, centered: true));
            y += 18;

            if (isOpen)
            {
                detailBand.Controls.Add(CreateLabel($"مفتوحة   |   من {shift.OpenDate:yyyy-MM-dd HH:mm}",
                    y, fontSize: 9, centered: true, colorHex: Gray));
                y += 18;
            }
            else
            {
                detailBand.Controls.Add(CreateLabel("مغلقة",
                    y, bold: true, fontSize: 9, centered: true, colorHex: Gray));
                y += 16;
                // A closed shift without a close date prints a dash in place of the end time.
                string closeTxt = shift.CloseDate.HasValue ? $"{shift.CloseDate:yyyy-MM-dd HH:mm}" : "—";
                detailBand.Controls.Add(CreateLabel($"من {shift.OpenDate:yyyy-MM-dd HH:mm}  إلى {closeTxt}",
                    y, fontSize: 8, centered: true, colorHex: Gray));
                y += 18;
            }

            // ——— المبيعات ———
            y += 6;
            // Each AddRow call returns the y for the next row: 21 below a normal 18-high row, 26
            // below a bold 22-high one.
            y = AddRow(detailBand, y, "عدد الفواتير", shift.TotalSalesCount.ToString());
            y = AddRow(detailBand, y, "نقدي", Money(shift.TotalCashSales));
            y = AddRow(detailBand, y, "شبكة", Money(shift.TotalMadaSales));
            y = AddRow(detailBand, y, "آجل", Money(shift.TotalAjelSales));
            y = AddRow(detailBand, y, "إجمالي المبيعات", Money(shift.TotalSalesAmount), bold: true);

            // ——— المرتجعات ———
            detailBand.Controls.Add(CreateLine(y));
            y += 10;
            y = AddRow(detailBand, y, "مرتجع نقدي", Money(shift.TotalCashReturns), colorHex: Red);
            y = AddRow(detailBand, y, "مرتجع شبكة", Money(shift.TotalMadaReturns), colorHex: Red);
            // Credit returns get a row only when positive, while cash and card returns always
            // print, even at zero.
            if (shift.TotalAjelReturns > 0)
                y = AddRow(detailBand, y, "مرتجع آجل", Money(shift.TotalAjelReturns), colorHex: Red);
            y = AddRow(detailBand, y, "إجمالي المرتجعات", Money(shift.TotalReturns), colorHex: Red);

            // ——— الصافي ———
            detailBand.Controls.Add(CreateLine(y));
            y += 10;
            y = AddRow(detailBand, y, "صافي المبيعات", Money(shift.NetSalesAmount), bold: true, colorHex: Green);
            y = AddRow(detailBand, y, "صافي الشبكة (مدى)", Money(shift.NetMadaSales));

            // ——— الصندوق ———
            detailBand.Controls.Add(CreateLine(y));
            y += 10;
            y = AddRow(detailBand, y, "الرصيد الافتتاحي", Money(shift.OpeningCash));
            y = AddRow(detailBand, y, "+ المبيعات النقدية", Money(shift.TotalCashSales));
            y = AddRow(detailBand, y, "− المرتجع النقدي", Money(shift.TotalCashReturns), colorHex: Red);
            y = AddRow(detailBand, y, "الكاش المتوقع", Money(shift.ExpectedClosingCash), bold: true, colorHex: Blue);

            if (isOpen)
            {
                y = AddRow(detailBand, y, "الكاش الفعلي", "لم تُقفل بعد", colorHex: Gray);
            }
            else
            {
                // A closed shift with no recorded actual cash shows 0.00 here and is taken as zero
                // in the difference below.
                y = AddRow(detailBand, y, "الكاش الفعلي", Money(shift.ActualClosingCash ?? 0));
            }

            detailBand.Controls.Add(CreateLine(y));
            y += 10;

            if (isOpen)
            {
                y = AddRow(detailBand, y, "الفرق (عجز/زيادة)", "—", bold: true, colorHex: Gray);
            }
            else
            {
                double actual = shift.ActualClosingCash ?? 0;
                // The difference is actual minus expected, rounded to two decimals, so negative
                // means shortage: actual 95 against expected 100 gives -5, printed in red as a
                // shortage of 5.00.
                double diff = Math.Round(actual - shift.ExpectedClosingCash, 2);
                string diffTxt; string diffColor;
                // The 0.005 tolerance absorbs floating-point residue: actual 100 against expected
                // 100.004 rounds to -0, which counts as matching and prints in green.
                if (Math.Abs(diff) < 0.005) { diffTxt = "مطابق"; diffColor = Green; }
                else if (diff < 0) { diffTxt = $"عجز {Math.Abs(diff):N2} ريال"; diffColor = Red; }
                else { diffTxt = $"زيادة {diff:N2} ريال"; diffColor = Amber; }
                y = AddRow(detailBand, y, "الفرق (عجز/زيادة)", diffTxt, bold: true, colorHex: diffColor);

                if (!string.IsNullOrWhiteSpace(shift.Notes))
                {
                    y += 4;
                    // Notes print only for closed shifts; the wrapping label starts 32 high and y
                    // advances by that plus a 4-unit gap.
                    var n = CreateLabel("ملاحظات: " + shift.Notes, y, fontSize: 8, colorHex: Gray);
                    n.WordWrap = true;
                    n.CanGrow = true;
                    n.HeightF = 32;
                    detailBand.Controls.Add(n);
                    y += 36;
                }
            }

            // ——— تذييل ———
            y += 14;
            // The stamp is the local clock at the moment the report object is built, not either of
            // the shift's dates.
            detailBand.Controls.Add(CreateLabel($"طُبع: {DateTime.Now:yyyy-MM-dd HH:mm}",
                y, fontSize: 8, centered: true, colorHex: Gray));
            y += 20;

            // Setting the band height to the final y makes the single band tall enough for every
            // control placed above.
            detailBand.HeightF = y;
        }

        /// <summary>
        /// N2 uses the current culture's separators and two decimals, so 1234.5 prints as 1,234.50
        /// in an English culture, followed by the riyal word.
        /// </summary>
        private static string Money(double v) => $"{v:N2} ريال";

        /// <summary>
        /// Lays out one label/value line as a single-row table across the printable width, with the
        /// label cell taking 1.2 of 2.2 weight units, about 55 percent. Bold rows get a black label
        /// and a larger bold value, and normal rows a grey label. colorHex tints only the value
        /// cell.
        /// </summary>
        private int AddRow(DetailBand band, int y, string label, string value,
            bool bold = false, string colorHex = "#000000")
        {
            var table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, y),
                WidthF = PageWidth - Margins.Left - Margins.Right,
                HeightF = bold ? 22 : 18
            };

            var row = new XRTableRow { Weight = 1 };
            table.Rows.Add(row);

            var lblCell = new XRTableCell
            {
                Text = label,
                Weight = 1.2,
                Font = new DevExpress.Drawing.DXFont("Arial", 9, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
                ForeColor = ColorTranslator.FromHtml(bold ? "#000000" : Gray),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(4, 4, 2, 2)
            };
            var valCell = new XRTableCell
            {
                Text = value,
                Weight = 1,
                Font = new DevExpress.Drawing.DXFont("Arial", bold ? 11 : 9, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
                ForeColor = ColorTranslator.FromHtml(colorHex),
                TextAlignment = TextAlignment.MiddleLeft,
                Padding = new PaddingInfo(2, 4, 2, 2)
            };
            row.Cells.Add(lblCell);
            row.Cells.Add(valCell);
            band.Controls.Add(table);

            return y + (bold ? 26 : 21);
        }

        /// <summary>
        /// Returns an unattached label at y across the printable width, fontSize + 10 high, so a
        /// 9-point label is 19 high; without centered it aligns right.
        /// </summary>
        private XRLabel CreateLabel(string text, int y, bool bold = false, int fontSize = 9,
            bool centered = false, string colorHex = "#000000")
        {
            var lbl = new XRLabel
            {
                Text = text,
                LocationF = new DevExpress.Utils.PointFloat(0, y),
                WidthF = PageWidth - Margins.Left - Margins.Right,
                HeightF = fontSize + 10,
                Font = new DevExpress.Drawing.DXFont("Arial", fontSize, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
                TextAlignment = centered ? TextAlignment.MiddleCenter : TextAlignment.MiddleRight,
                ForeColor = ColorTranslator.FromHtml(colorHex)
            };
            return lbl;
        }

        /// <summary>
        /// A one-unit-high horizontal rule between sections; the caller adds it and advances y.
        /// </summary>
        private XRLine CreateLine(int y) => new XRLine
        {
            LocationF = new DevExpress.Utils.PointFloat(0, y),
            WidthF = PageWidth - Margins.Left - Margins.Right,
            HeightF = 1
        };

        /// <summary>
        /// 25.4 mm per inch times 100 gives hundredths of an inch; the cast truncates instead of
        /// rounding.
        /// </summary>
        private static int MillimetersToPixels(double mm) =>
            (int)(mm * 100.0 / 25.4);
    }
}
