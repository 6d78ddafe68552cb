/*
 * Declares master-data access for employees, customers, categories, suppliers and the branch. Each
 * kind has get-all, get-by-id, add and update methods, and one SaveAsync is shared by all of them.
 * Suppliers also get search, a duplicate check by name, phone and tax number, and a create call.
 * GetBranchAsync takes no id and returns one branch or null.
 */
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories.Local
{


    public interface ISetupRepository
    {
        // Employees
        Task<List<Employees>> GetAllEmployeesAsync();
        Task<Employees?> GetEmployeeByIdAsync(long id);
        Task AddEmployeeAsync(Employees employee);
        Task UpdateEmployeeAsync(Employees employee);

        // Customers
        Task<List<Customers>> GetAllCustomersAsync();
        Task<Customers?> GetCustomerByIdAsync(long id);
        Task AddCustomerAsync(Customers customer);
        Task UpdateCustomerAsync(Customers customer);

        // Categories
        Task<List<MainCategories>> GetAllCategoriesAsync();
        Task<MainCategories?> GetCategoryByIdAsync(long id);
        Task AddCategoryAsync(MainCategories category);
        Task UpdateCategoryAsync(MainCategories category);

        // Suppliers
        Task<List<Suppliers>> GetSuppliers();
        Task<Suppliers?> GetSupplierByIdAsync(long id);
        Task AddSupplierAsync(Suppliers supplier);
        Task UpdateSupplierAsync(Suppliers supplier);

        Task<List<Suppliers>> SearchSuppliersAsync(string keyword, int take = 50);
        Task<Suppliers?> FindDuplicateSupplierAsync(string name, string phone, string taxNumber, long excludeId = 0);
        /// <summary>
        /// Unlike AddSupplierAsync, which returns only a Task, this method hands back a Suppliers
        /// value.
        /// </summary>
        Task<Suppliers> CreateSupplierAsync(Suppliers supplier);

        // Branches
        Task<Branches?> GetBranchAsync();
        Task AddBranchAsync(Branches branch);
        Task UpdateBranchAsync(Branches branch);

        // Common
        Task SaveAsync();
    }
}
