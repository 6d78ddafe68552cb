/*
 * Bundles the data for a sell-bill report: the bill entity, company and customer details, Arabic
 * and English titles, a formatted date and a VAT flag. It also carries an XtraReport that the
 * constructor creates empty.
 */
using DevExpress.XtraReports.UI;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.Helpers
{
    public class SellBillDataSource
    {
        public SellBillDataSource()
        {
            xtraReport = new XtraReport();
        }
        public string FormattedBillDateTimeEn { get; set; }
        public string TitelReportAr { get; set; }
        public string TitelReportEn { get; set; }
        /// <summary>
        /// Nullable, so null is a third state separate from true and false.
        /// </summary>
        public bool? EnableVat { get; set; }
        public SellBill SellBill { get; set; }
        public CompanyInfoDto companyInfo { get; set; }
        public CustomersDto customersInfo { get; set; }
        public XtraReport xtraReport { get; set; }
    }
}
