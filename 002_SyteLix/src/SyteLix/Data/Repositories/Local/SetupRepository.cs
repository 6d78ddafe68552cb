using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;

namespace SyteLix.Data.Repositories.Local
{
    /// <summary>
    /// بيانات الإعداد (الموظفون، العملاء، الفئات، الموردون، الفرع) لشاشة الإعدادات وما يشبهها.
    /// الإضافة والتعديل يجهّزان التغيير فقط، و SaveAsync يكتبه، مثل باقي المستودعات.
    /// </summary>
    public class SetupRepository : ISetupRepository
    {
        private readonly SyteLixContext _context;
        private readonly EmployeeRepository _employees;
        private readonly CustomerRepository _customers;
        private readonly MainCategoriesRepository _categories;
        private readonly SupplierRepository _suppliers;
        private readonly BranchRepository _branches;

        /// <summary>
        /// All inner repositories share this context, so SaveAsync writes whatever any of them
        /// staged.
        /// </summary>
        public SetupRepository(SyteLixContext context)
        {
            _context = context;
            _employees = new EmployeeRepository(context);
            _customers = new CustomerRepository(context);
            _categories = new MainCategoriesRepository(context);
            _suppliers = new SupplierRepository(context);
            _branches = new BranchRepository(context);
        }

        // Employees
        public async Task<List<Employees>> GetAllEmployeesAsync() => await _employees.GetAllAsync() ?? new List<Employees>();

        public Task<Employees?> GetEmployeeByIdAsync(long id)
            => _context.Employees.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

        public Task AddEmployeeAsync(Employees employee) => _employees.AddAsync(employee);

        public Task UpdateEmployeeAsync(Employees employee)
        {
            // Update attaches the whole object as modified, so all its columns are written at
            // SaveAsync. It throws if another instance with the same key is already tracked.
            _context.Employees.Update(employee);
            return Task.CompletedTask;
        }

        // Customers
        public Task<List<Customers>> GetAllCustomersAsync() => _customers.GetAllAsync();

        public Task<Customers?> GetCustomerByIdAsync(long id) => _customers.GetById(id);

        public Task AddCustomerAsync(Customers customer) => _customers.AddAsync(customer);

        public Task UpdateCustomerAsync(Customers customer)
        {
            _context.Customers.Update(customer);
            return Task.CompletedTask;
        }

        // Categories
        public Task<List<MainCategories>> GetAllCategoriesAsync()
            => _context.MainCategories.AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.CategryName).ToListAsync();

        public Task<MainCategories?> GetCategoryByIdAsync(long id)
            => _context.MainCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

        public Task AddCategoryAsync(MainCategories category) => _categories.AddAsync(category);

        public Task UpdateCategoryAsync(MainCategories category)
        {
            _context.MainCategories.Update(category);
            return Task.CompletedTask;
        }

        // Suppliers
        public Task<List<Suppliers>> GetSuppliers() => _suppliers.GetAllAsync();

        public Task<Suppliers?> GetSupplierByIdAsync(long id)
            => _context.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

        public Task AddSupplierAsync(Suppliers supplier) => _suppliers.AddAsync(supplier);

        public Task UpdateSupplierAsync(Suppliers supplier)
        {
            _context.Suppliers.Update(supplier);
            return Task.CompletedTask;
        }

        public async Task<List<Suppliers>> SearchSuppliersAsync(string keyword, int take = 50)
        {
            // A blank keyword returns no suppliers, not all of them.
            if (string.IsNullOrWhiteSpace(keyword))
                return new List<Suppliers>();
            keyword = keyword.Trim();

            // Matching runs in the database, so case follows its collation. At most take rows come
            // back.
            return await _context.Suppliers.AsNoTracking()
                .Where(x => (x.SupplierName != null && x.SupplierName.Contains(keyword)) ||
                            (x.Phone != null && x.Phone.Contains(keyword)) ||
                            (x.TaxNumber != null && x.TaxNumber.Contains(keyword)))
                .OrderBy(x => x.SupplierName)
                .Take(take)
                .ToListAsync();
        }

        /// <summary>
        /// A supplier with the same name, or the same phone or tax number when those are given.
        /// </summary>
        public async Task<Suppliers?> FindDuplicateSupplierAsync(string name, string phone, string taxNumber, long excludeId = 0)
        {
            // Null inputs count as empty, and an empty field never matches, so all three blank
            // finds nothing. When editing, pass the supplier's own id as excludeId so it does not
            // match itself.
            name = (name ?? "").Trim();
            phone = (phone ?? "").Trim();
            taxNumber = (taxNumber ?? "").Trim();

            return await _context.Suppliers.AsNoTracking()
                .Where(x => x.Id != excludeId)
                .FirstOrDefaultAsync(x =>
                    (name != "" && x.SupplierName.Trim() == name) ||
                    (phone != "" && x.Phone.Trim() == phone) ||
                    (taxNumber != "" && x.TaxNumber.Trim() == taxNumber));
        }

        public async Task<Suppliers> CreateSupplierAsync(Suppliers supplier)
        {
            // Unlike the other Add methods, this one saves at once. It writes every other pending
            // change and clears the tracker too.
            await _suppliers.AddAsync(supplier);
            await SaveAsync();
            return supplier;
        }

        // Branches
        public Task<Branches?> GetBranchAsync() => _branches.GetBranchAsync();

        public Task AddBranchAsync(Branches branch) => _branches.AddAsync(branch);

        public Task UpdateBranchAsync(Branches branch) => _branches.UpdateAsync(branch);

        // Common
        public async Task SaveAsync()
        {
            // Nulls on added and modified rows are filled first: strings become empty and dates
            // become the current time.
            _context.FixNullValues();
            await _context.SaveChangesAsync();
            // The lists are read untracked: forget the saved rows so a reloaded row can be updated.
            _context.ChangeTracker.Clear();
        }
    }
}
