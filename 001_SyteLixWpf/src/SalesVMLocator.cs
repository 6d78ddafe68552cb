/*
 * Central factory for the WPF view models. The constructor fills a Ninject kernel with bindings
 * for the database context, repositories, a card-terminal payment service and several view models,
 * and each public property asks the kernel for an instance. Bindings made with ToSelf or To have
 * Ninject's default transient scope, so each property read builds a fresh view model with freshly
 * resolved dependencies. Each SyteLixContext comes from a new DbContextFactory.CreateContext call.
 * Disposing the locator disposes the kernel.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Ninject;
using SyteLix.Data;
using SyteLix.Data.Context;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using SyteLix.WPF.Helpers;
using SyteLix.Wpf.MadaIntegration;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf
{
    /// <summary>
    /// هذا كلاس خاص لإنشاء نسخ من الموديلات في 
    /// المودلز جميعا
    /// يمكننا استخدام طريقة واحده في كل التطبيق
    /// </summary>
    public class SalesVMLocator : IDisposable
    {
        /// <summary>
        /// كل البينج 
        /// </summary>
        private readonly IKernel ninjectKernel;
        /// <summary>
        /// Registration order matters for the guarded bindings below: an interface already bound
        /// earlier in this constructor keeps that first binding.
        /// </summary>
        public SalesVMLocator()
        {
            //انشاء نسخه من ااياند
            ninjectKernel = new StandardKernel();

            //انشاء نسخه من داتا بيز كونتكست في مكان واحد
            ninjectKernel.Bind<SyteLixContext>().ToMethod(ctx => DbContextFactory.CreateContext());

            // ToSelf lets the kernel construct the class itself and fill its constructor
            // parameters from the other bindings.
            ninjectKernel.Bind<ItemsModuleVM>().ToSelf();
     
            ninjectKernel.Bind<ISalesReportRepository>().To<SalesReportRepository>();
            ninjectKernel.Bind<ISellBillRepository>().To<SellBillRepository>();
            ninjectKernel.Bind<SalesReportVM>().ToSelf();
            ninjectKernel.Bind<PosReportsVM>().ToSelf();
            ninjectKernel.Bind<ZatcaModuleVM>().ToSelf();

            // Each guard adds a binding only when the interface has none yet, so repeated
            // registration cannot leave two bindings, which Ninject would report as ambiguous on
            // Get.
            if (!ninjectKernel.GetBindings(typeof(IStockItemRepository)).Any())
                ninjectKernel.Bind<IStockItemRepository>().To<StockItemRepository>();
            if (!ninjectKernel.GetBindings(typeof(ICustomerRepository)).Any())
                ninjectKernel.Bind<ICustomerRepository>().To<CustomerRepository>();
            if (!ninjectKernel.GetBindings(typeof(IEmployeeRepository)).Any())
                ninjectKernel.Bind<IEmployeeRepository>().To<EmployeeRepository>();
            if (!ninjectKernel.GetBindings(typeof(ISellBillRepository)).Any())
                ninjectKernel.Bind<ISellBillRepository>().To<SellBillRepository>();
            if (!ninjectKernel.GetBindings(typeof(IReturnSellBillRepository)).Any())
                ninjectKernel.Bind<IReturnSellBillRepository>().To<ReturnSellBillRepository>();
            if (!ninjectKernel.GetBindings(typeof(IBranchRepository)).Any())
                ninjectKernel.Bind<IBranchRepository>().To<BranchRepository>();
            if (!ninjectKernel.GetBindings(typeof(INotificationProxy)).Any())
                ninjectKernel.Bind<INotificationProxy>().To<NotificationProxy>();
            if (!ninjectKernel.GetBindings(typeof(ISetupRepository)).Any())
                ninjectKernel.Bind<ISetupRepository>().To<SetupRepository>();

            if (!ninjectKernel.GetBindings(typeof(IBuyBillRepository)).Any())
                ninjectKernel.Bind<IBuyBillRepository>().To<BuyBillRepository>();

            if (!ninjectKernel.GetBindings(typeof(IReportsRepository)).Any())
                ninjectKernel.Bind<IReportsRepository>().To<ReportsRepository>();

            if (!ninjectKernel.GetBindings(typeof(IAccountingRepository)).Any())
                ninjectKernel.Bind<IAccountingRepository>().To<AccountingRepository>();

            if (!ninjectKernel.GetBindings(typeof(IShiftSessionRepository)).Any())
                ninjectKernel.Bind<IShiftSessionRepository>().To<ShiftSessionRepository>();

            if (!ninjectKernel.GetBindings(typeof(IPermissionRepository)).Any())
                ninjectKernel.Bind<IPermissionRepository>().To<PermissionRepository>();
            
            if (!ninjectKernel.GetBindings(typeof(IZatcaRepository)).Any())
                ninjectKernel.Bind<IZatcaRepository>().To<ZatcaRepository>();

            if (!ninjectKernel.GetBindings(typeof(ITerminalPaymentService)).Any())
            {
                ITerminalPaymentService terminalService = null;
                // Reads appsettings.json from the application's base directory; optional: true
                // turns a missing file into an empty configuration instead of an exception, so the
                // section check below simply fails.
                var terminalSection = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .Build()
                    .GetSection("PaymentTerminal");
                if (terminalSection.Exists())
                {
                    var settings = new PaymentTerminalSettings();
                    // Bind copies the section's keys by name onto the settings object's properties
                    // before it is passed to TerminalServiceFactory.Create.
                    terminalSection.Bind(settings);
                    terminalService = TerminalServiceFactory.Create(settings);
                }
                // ToConstant shares one instance across every resolution. Without the section, or
                // when the factory yields null, the NullTerminalPaymentService object is bound
                // instead, so consumers never receive null.
                ninjectKernel.Bind<ITerminalPaymentService>().ToConstant(terminalService ?? new NullTerminalPaymentService());
            }

            #region "Bind ViewModels For Sales Section"

            ninjectKernel.Bind<NewSalesModuleVM>().ToSelf();

            #endregion
        }

        #region Sales Section

        /// <summary>
        /// Each read calls Get, so two reads return two separate instances, not a cached one.
        /// </summary>
        public NewSalesModuleVM salesModuleVM => ninjectKernel.Get<NewSalesModuleVM>();

        #endregion

        #region Purchases Section

        /// <summary>
        /// لوحدة الأصناف
        /// </summary>
        public ItemsModuleVM itemsModuleVM => ninjectKernel.Get<ItemsModuleVM>();
        /// <summary>
        /// Several of these types have no explicit binding above; StandardKernel resolves such
        /// concrete classes through Ninject's implicit self-binding.
        /// </summary>
        public ReturnSalesModuleVM returnSalesModuleVM => ninjectKernel.Get<ReturnSalesModuleVM>();
        public SalesReportVM salesReportVM => ninjectKernel.Get<SalesReportVM>();
        public PosReportsVM posReportsVM => ninjectKernel.Get<PosReportsVM>();
        public SettingsVM settingsVM => ninjectKernel.Get<SettingsVM>();
        public BuyBillModuleVM buyBillModuleVM => ninjectKernel.Get<BuyBillModuleVM>();
        public ReportsVM reportsVM => ninjectKernel.Get<ReportsVM>();
        public AccountingVM accountingVM => ninjectKernel.Get<AccountingVM>();
        public ZatcaModuleVM zatcaModuleVM => ninjectKernel.Get<ZatcaModuleVM>();

        #endregion

        #region Dispose

        /// <summary>
        /// Releases the kernel only on the explicit Dispose path; the class defines no finalizer of
        /// its own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ninjectKernel.Dispose();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Tells the runtime not to run a finalizer for this object once cleanup has been done.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
