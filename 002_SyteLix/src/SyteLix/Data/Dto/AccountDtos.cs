/*
 * Carries data for screens: one row of a customer or supplier account statement, with separate
 * debit and credit amounts and a balance field, and a fixed list pairing each expense category
 * value with an Arabic label for selection lists.
 */
using System;
using System.Collections.Generic;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// سطر كشف حساب عميل/مورد
    /// </summary>
    public class AccountStatementRowDto
    {
        public DateTime Date { get; set; }
        public string Description { get; set; }
        public double Debit { get; set; }     // مدين (فواتير مبيعات/مشتريات)
        public double Credit { get; set; }    // دائن (سندات قبض/صرف)
        public double Balance { get; set; }   // الرصيد المتجمع
    }

    /// <summary>
    /// عنصر قائمة فئات المصروفات للعرض في الشاشات
    /// </summary>
    public class ExpenseCategoryItem
    {
        public ExpenseCategory Value { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Expression-bodied, so every read builds a fresh list of six items in this order; changes
        /// a caller makes to the returned list never reach other callers.
        /// </summary>
        public static List<ExpenseCategoryItem> All => new List<ExpenseCategoryItem>
        {
            new ExpenseCategoryItem { Value = ExpenseCategory.Transportation, Name = "مواصلات" },
            new ExpenseCategoryItem { Value = ExpenseCategory.Rent, Name = "إيجار" },
            new ExpenseCategoryItem { Value = ExpenseCategory.Maintenance, Name = "صيانة" },
            new ExpenseCategoryItem { Value = ExpenseCategory.Utilities, Name = "مرافق (كهرباء/ماء/اتصالات)" },
            new ExpenseCategoryItem { Value = ExpenseCategory.Salaries, Name = "رواتب" },
            new ExpenseCategoryItem { Value = ExpenseCategory.Other, Name = "أخرى" },
        };
    }
}
