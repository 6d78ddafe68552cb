using System.Text;
using SyteLix.Wpf.Helpers;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The e-invoice QR payload (Base64 of tag-length-value fields) decodes back to the five fields.
/// </summary>
public class ZatcaQrTests
{
    private static Dictionary<int, string> Decode(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        var fields = new Dictionary<int, string>();
        for (int i = 0; i < bytes.Length;)
        {
            // Each field is one tag byte, one length byte, then that many UTF-8 bytes. The length
            // counts bytes, not characters, and cannot exceed 255.
            int tag = bytes[i], length = bytes[i + 1];
            // A byte reads as 0–255, so a length over 127 stays positive.
            fields[tag] = Encoding.UTF8.GetString(bytes, i + 2, length);
            i += 2 + length;
        }
        return fields;
    }

    [Fact]
    public void Qr_decodes_to_the_five_fields()
    {
        // 138 bytes: a length byte over 127, which is no single UTF-8 character.
        const string sellerName = "شركة النور المتحدة للتجارة العامة والمقاولات والاستيراد والتصدير المحدودة";
        var qr = new FatooraGenerateQrCode
        {
            SellerName = sellerName,
            SellerTaxNumber = "300000000000003",
            InvoiceDate = "2026-01-15T10:30:00Z",
            InvoiceTotalAmount = "115.00",
            InvoiceTaxAmount = "15.00"
        };

        var fields = Decode(qr.Result);

        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, fields.Keys);
        Assert.Equal(sellerName, fields[1]);
        Assert.Equal("300000000000003", fields[2]);
        Assert.Equal("2026-01-15T10:30:00Z", fields[3]);
        Assert.Equal("115.00", fields[4]);
        Assert.Equal("15.00", fields[5]);
    }
}
