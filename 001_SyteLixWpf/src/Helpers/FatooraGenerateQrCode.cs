using System;
using System.Linq;
using System.Text;

namespace SyteLix.Wpf.Helpers
{
    /// <summary>
    /// Builds the Base64 payload for a Saudi e-invoice QR code from five text fields.
    /// </summary>
    public class FatooraGenerateQrCode
    {
        // Public properties to hold the e-invoice data
        public string SellerName { get; set; }
        public string SellerTaxNumber { get; set; }
        public string InvoiceDate { get; set; }
        public string InvoiceTotalAmount { get; set; }
        public string InvoiceTaxAmount { get; set; }

        // Applies TLV (Tag-Length-Value) encoding to a string value, as bytes
        private static byte[] TagLengthValueProcess(int tag, string value)
        {
            // Format: [tag][length][value]
            // - tag: 1-byte identifier for the data field
            // - length: 1 byte, the byte length of the UTF-8 value
            // - value: the UTF-8 bytes of the string
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return new[] { (byte)tag, (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        // Generates a Base64-encoded string from the e-invoice fields using TLV format
        public string Result
        {
            // Tags must stay 1–5 in this order. Each call re-encodes the current property values.
            // For example, SellerName "ABC" yields the bytes 01 03 41 42 43 before the tag 2
            // field.
            get
            {
                // TLV-encoded fields for the QR code (based on Saudi Fatoora specification)
                byte[][] inputs = new byte[][]
                {
            TagLengthValueProcess(1, SellerName),              // Tag 1: Seller Name
            TagLengthValueProcess(2, SellerTaxNumber),         // Tag 2: Tax Number
            TagLengthValueProcess(3, InvoiceDate),             // Tag 3: Invoice Date
            TagLengthValueProcess(4, InvoiceTotalAmount),      // Tag 4: Total Amount (including tax)
            TagLengthValueProcess(5, InvoiceTaxAmount)         // Tag 5: Tax Amount
                };

                // Join all fields' bytes and convert to Base64 for QR generation
                return Convert.ToBase64String(inputs.SelectMany(b => b).ToArray());
            }
        }
    }






}
