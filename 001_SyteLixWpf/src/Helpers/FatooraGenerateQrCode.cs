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

        // Converts an integer to a string holding the character with that byte value

        private string ToHexString(int taglength)
        {
            // Format the integer as a 2-character uppercase hexadecimal string
            string hexStr = string.Format("{0:X2}", taglength);

            // Get the length of the hex string
            int len = hexStr.Length;

            // Create a byte array to hold the hex values
            byte[] bytes = new byte[len / 2];

            // Convert hex characters to bytes
            for (int i = 0; i < len; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexStr.Substring(i, 2), 16);
            }

            // Convert byte array to a UTF-8 string and return
            return Encoding.UTF8.GetString(bytes);
        }

        // Applies TLV (Tag-Length-Value) encoding to a string value
        private string TagLengthValueProcess(int tag, string value)
        {
            // Format: [tag][length][value]
            // - tag: 1-byte identifier for the data field
            // - length: total byte length of the value string
            // - value: the actual string content
            return $"{ToHexString(tag)}{ToHexString(Encoding.UTF8.GetBytes(value).Length)}{value}";
        }

        // Generates a Base64-encoded string from the e-invoice fields using TLV format
        public string Result
        {
            // Tags must stay 1–5 in this order. Each call re-encodes the current property values.
            // For example, SellerName "ABC" yields the characters U+0001, U+0003, A, B, C before
            // the tag 2 field.
            get
            {
                // TLV-encoded fields for the QR code (based on Saudi Fatoora specification)
                string[] inputs = new string[]
                {
            TagLengthValueProcess(1, SellerName),              // Tag 1: Seller Name
            TagLengthValueProcess(2, SellerTaxNumber),         // Tag 2: Tax Number
            TagLengthValueProcess(3, InvoiceDate),             // Tag 3: Invoice Date
            TagLengthValueProcess(4, InvoiceTotalAmount),      // Tag 4: Total Amount (including tax)
            TagLengthValueProcess(5, InvoiceTaxAmount)         // Tag 5: Tax Amount
                };

                // Combine all fields into a single string and convert to Base64 for QR generation
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("", inputs)));
            }
        }
    }






}
