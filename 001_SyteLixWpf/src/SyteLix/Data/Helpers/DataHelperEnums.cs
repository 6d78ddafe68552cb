/*
 * Audit severity from Ok to Error, and whether a bill is a purchase or a sale.
 */
namespace SyteLix.Data.Helpers
{
    public enum AuditLevel
    {
        Ok = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }

    public enum BillKind
    {
        Purchase = 0,
        Sale = 1
    }
}
