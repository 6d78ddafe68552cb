/*
 * Describes a customer record for forms and lists. It mixes contact and address data, balance and
 * discount settings, subscription and contract dates, student and parent details, loyalty point
 * counters and payment fields. Only CustomerName is required by validation, and its message
 * inserts the Arabic Display label through the {0} placeholder. Three read-only properties build
 * list text by joining the name with the code or the phone. Everything else is stored as assigned,
 * so balances, points and fee amounts are never recomputed here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Data.Dto
{
    public class CustomersDto
    {
        public long Id { get; set; }
        /// <summary>
        /// When the name is missing, a DataAnnotations validator reports the ErrorMessage with {0}
        /// replaced by this Display label.
        /// </summary>
        [Display(Name = "اسم العميل")]
        [Required(ErrorMessage = "{0} حقل مطلوب")]
        public string CustomerName { get; set; }
        [Display(Name = "رقم الهاتف")]
        public string Phone { get; set; }
        [Display(Name = "البريد الالكتروني")]
        public string Email { get; set; }
        [Display(Name = "الرقم الضريبي")]
        public string TaxNumber { get; set; }
        [Display(Name = "العنوان")]
        public string Address { get; set; }
        public string AccountNumber { get; set; }
        [Display(Name = "الرصيد الافتتاحي")]
        public double InitialBalance { get; set; }
        [Display(Name = "الحد المسموح")]
        public double Allowablebalance { get; set; }
        public long CustomerGroupId { get; set; }
        /// <summary>
        /// Built on every read. CustomerName "Ali" and CustomerCode "C01" give "Ali-C01", and a
        /// null part concatenates as empty, so a null code gives "Ali-". Name and CustomerNameCode
        /// return the same text.
        /// </summary>
        public string Name => CustomerName + "-" + CustomerCode;
        public string CustomerNameCode => CustomerName + "-" + CustomerCode;
        /// <summary>
        /// Phone "0500" gives "Ali-0500"; a null phone leaves "Ali-".
        /// </summary>
        public string CustomerNamePhone => CustomerName + "-" + Phone;
        [Display(Name = "رقم المبنى")]
        public string BuildingNo { get; set; }
        [Display(Name = "إسم الشارع")]
        public string StreetName { get; set; }
        [Display(Name = "الحي")]
        public string Neighborhood { get; set; }
        [Display(Name = "المدينه")]
        public string City { get; set; }
        [Display(Name = "البلد")]
        public string Country { get; set; }
        [Display(Name = "الرمز البريدي")]
        public string PostalCode { get; set; }
        [Display(Name = "معلومات اضافيه")]
        public string AdditionalNo { get; set; }

        public int AreaId { get; set; }
        public string AreaName { get; set; }

        public int ResponsibleEmpId { get; set; }
        public string ResponsibleEmpName { get; set; }
        public long BranchId { get; set; }
        public string BranchName { get; set; }
        public string commercialRegister { get; set; }
        public bool IsMarketCustomer { get; set; }
        /// <summary>
        /// The rate is stored next to its optional start and end dates; nothing here checks that it
        /// applies only between them, or that the end follows the start.
        /// </summary>
        public double DiscountRate { get; set; }
        public DateTime? EndDateContract { get; set; }
        public DateTime? StartDateContract { get; set; }
        public DateTime? DiscountStartDate { get; set; }
        public DateTime? DiscountEndDate { get; set; }
        public bool AlertRaseed { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsActivateSubscriptions { get; set; }

        public DateTime? EndDateSubscriptions { get; set; }
        public DateTime? StartDateSubscriptions { get; set; }
        public string TypeSubscriptionsId { get; set; }
        public string? TypeSubscriptionsName { get; set; }
        public string StatusSubscriptionsId { get; set; }
        public string? StatusSubscriptionsName { get; set; }
        /// <summary>
        /// SubscriptionAmounts has only a Display label and no range attribute, so zero or negative
        /// amounts pass validation.
        /// </summary>
        [Display(Name = "مبلغ الاشتراك")]
        public double SubscriptionAmounts { get; set; }
        public double AttendLat { get; set; }
        public double AttendLang { get; set; }
        public string CustomerCode { get; set; }
        public int AvailableRaseedDays { get; set; }
        public int TahseelDiscount { get; set; }
        public int AllowDaysTahseelDiscount { get; set; }
        [Display(Name = "الجنس")]
        public string? GenderName { get; set; }
        [Display(Name = "تاريخ الميلاد")]
        public DateTime? DateOfBirth { get; set; }
        [Display(Name = "رقم هوية الطالب")]
        public string? StudentIDNo { get; set; }
        [Display(Name = "مؤهل الاب")]
        public string? QualificationName { get; set; }
        [Display(Name = "وظيفة الاب")]
        public string? Jop { get; set; }
        [Display(Name = "اسم الاب")]
        public string? FatherName { get; set; }
        [Display(Name = "رقم  هاتف الاب")]
        public string? FatherPhoneNo { get; set; }
        [Display(Name = "رقم  هوية الاب")]
        public string? FatherIDNo { get; set; }
        [Display(Name = "تاريخ انتهاء  هوية الاب")]
        public string? FatherIdentityType { get; set; }
        [Display(Name = "تاريخ انتهاء هوية")]
        public DateTime? FatherDateEndIDNo { get; set; }
        [Display(Name = "اسم الام")]
        public string? MotherName { get; set; }
        [Display(Name = "هاتف الام")]
        public string? MotherPhoneNo { get; set; }
        [Display(Name = "رقم هوية الام")]
        public string? MotherIDNo { get; set; }
        [Display(Name = "رقم هاتف الطوارئ")]
        public string? EmergencyPhoneNo { get; set; }
        [Display(Name = "المرحلة الدراسية")]
        public string? EducationalPhase { get; set; }
        /// <summary>
        /// StudyFeesAfterDiscount is its own stored value, not StudyFees minus DiscountStudyFees.
        /// With fees 1000 and discount 200, it stays 0 until the caller assigns 800.
        /// </summary>
        [Display(Name = "الرسوم الدراسية")]
        public double StudyFees { get; set; }
        [Display(Name = "خصم الرسوم الدراسية")]
        public double DiscountStudyFees { get; set; }
        [Display(Name = "الرسوم بعد الخصم")]
        public double StudyFeesAfterDiscount { get; set; }
        [Display(Name = "سبب الخصم")]
        public string? ReasonDiscount { get; set; }
        [Display(Name = "العام الدراسي")]
        public string? AcademicYear { get; set; }
        public string? NationalityId { get; set; }
        [Display(Name = "الجنسية")]
        public string? NationalityName { get; set; }
        [Display(Name = "الديانة")]
        public string? Religion { get; set; }
        public string PayMethod { get; set; }
        public string PayMethodAr { get; set; }
        [Display(Name = "العام الدراسي")]
        public string? SchoolYear { get; set; }
        public DateTime AddDate { get; set; }
        public string Website { get; set; }
        public string AlertMsg { get; set; }
        public int TypeAlert { get; set; }
        public bool Hasalert { get; set; }
        /// <summary>
        /// Raseed, InitialBalance and Allowablebalance are stored independently, and this class
        /// runs no check of the balance against the allowed limit.
        /// </summary>
        public double Raseed { get; set; }
        public DateTime LastVisit { get; set; }
        public string CustomerNameEng { get; set; }
        public string AddressEng { get; set; }
        /// <summary>
        /// These four flags are independent bools, and Percentag and NoBill are separate doubles;
        /// this class does not ensure that only one flag is set.
        /// </summary>
        public bool IsPercentageBill { get; set; }
        public bool IsFixedNoBill { get; set; }
        public bool IsCustomerCredit { get; set; }
        public bool IsAllBill { get; set; }
        public double Percentag { get; set; }
        public double NoBill { get; set; }
        public int BoxId { get; set; }
        public int BankId { get; set; }
        public int CostCenterId { get; set; }
        public string CheckNo { get; set; }
        public string BankName { get; set; }
        public string BoxName { get; set; }
        public string Coastcentername { get; set; }
        /// <summary>
        /// CashPayed and Madapayed are separate amounts, and no property here adds them together.
        /// </summary>
        public double CashPayed { get; set; }
        public double Madapayed { get; set; }
        public string VisitStatusId { get; set; }
        public string VisitStatusName { get; set; }
        public bool IsDuplTaxNo { get; set; }
        public int CountBranch { get; set; }
        public string CustomerNote { get; set; }
        public string MultiBranches { get; set; }
        /// <summary>
        /// There is no initializer, so BranchesList is null on a new instance until assigned;
        /// MultiBranches is a separate string and is not parsed into this list.
        /// </summary>
        public virtual IList<string> BranchesList { get; set; }
        public bool IsStopped { get; set; }
        public bool IsSharedMoreOneBranch { get; set; }
        public string? SystemUrl { get; set; }

        public string TypeIdentityId { get; set; }
        public string TypeIdentityName { get; set; }
        public string? IdentityNo { get; set; }

        [Display(Name = "رقم القطعة")]
        public string PartNo { get; set; }
        public string VerifCode { get; set; }

        public bool IsIndividualClient { get; set; }
        public bool IsBusinessClient { get; set; }
        public bool IsPointsActive { get; set; }
        /// <summary>
        /// The point counters are stored as given, and CurrentPoints is not computed from them.
        /// With 50 points received and 20 consumed, CurrentPoints still reads 0 until it is set to
        /// 30.
        /// </summary>
        public int TotalPointsReceived { get; set; }
        public int TotalPointsConsumed { get; set; }
        /// <summary>
        /// اجمالى الكميات المشتراه بنقاط
        /// </summary>
        public int TotalAmountConsumed { get; set; }
        public int CurrentPoints { get; set; }
        /// <summary>
        /// مشترياته بالفلوس
        /// </summary>
        public int CashPurchaseAmount { get; set; }
        /// <summary>
        /// Defaults to 1 rather than the int default of 0.
        /// </summary>
        public int AmountForPoint { get; set; } = 1;
        public bool IsMarketingCustomer { get; set; }
    }
}
