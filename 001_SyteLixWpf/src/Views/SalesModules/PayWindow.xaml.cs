using SyteLix.Data.Dto;
using SyteLix.Wpf.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SyteLix.Wpf.Views.SalesModules
{
    /// <summary>
    /// Interaction logic for PayWindow.xaml
    /// </summary>
    public partial class PayWindow : Window
    {
        private DispatcherTimer? _networkProgressTimer;
        private DateTime _networkProgressStart;
        private static readonly TimeSpan NetworkSimulationDuration = TimeSpan.FromSeconds(2.5);
        private const double ProgressBarWidth = 220;

        public PayWindow()
        {
            InitializeComponent();
            // Registered with handledEventsToo set to true, so Enter closes the window even when a
            // focused child control has already handled the key.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(PayWindow_PreviewKeyDown), true);
        }

        private void PayWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        }

        private void DicountWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            FocusActivePaymentField();
        }

        private void lstpayment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not NewSalesModuleVM vm || vm.Bill == null)
                return;

            // Mixed payment is initialised before the deferred focus runs, so the mixed cash field
            // holds its starting value when it is selected.
            if (vm.Bill.PaymentTypeID == 4)
            {
                vm.InitMixedPayment();
            }

            FocusActivePaymentField();

            if (vm.Bill.PaymentTypeID == 3)
            {
                StartNetworkSimulation();
            }
        }

        private void FocusActivePaymentField()
        {
            // Defer focus slightly so the fields are actually visible and have been updated by the Binding (if any)
            Dispatcher.BeginInvoke(new System.Action(() => 
            {
                if (DataContext is NewSalesModuleVM vm && vm.Bill != null)
                {
                    switch (vm.Bill.PaymentTypeID)
                    {
                        case 1: // Cash
                            DiscTB?.Focus();
                            DiscTB?.SelectAll();
                            break;
                        case 4: // Mixed
                            MixedCashAmountTB?.Focus();
                            MixedCashAmountTB?.SelectAll();
                            break;
                    }
                }
            }), DispatcherPriority.Input);
        }

        private void NetworkModePanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is NewSalesModuleVM vm && vm.Bill != null && vm.Bill.PaymentTypeID == 3)
                StartNetworkSimulation();
        }

        private void NetworkModePanel_Unloaded(object sender, RoutedEventArgs e)
        {
            StopNetworkTimer();
        }

        private async void StartNetworkSimulation()
        {
            // Both the selection change and the panel's Loaded event can start this, so any
            // running timer is stopped first to avoid two timers ticking. Each call still sends
            // its own terminal request.
            StopNetworkTimer();

            NetworkConnectingPanel.Visibility = Visibility.Visible;
            NetworkConnectedPanel.Visibility = Visibility.Collapsed;
            NetworkProgressFill.Width = 0;

            if (DataContext is not NewSalesModuleVM vm)
                return;

            vm.Bill.NetworkPaymentConfirmed = false;

            _networkProgressStart = DateTime.Now;
            _networkProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _networkProgressTimer.Tick += NetworkProgressTimer_Tick;
            _networkProgressTimer.Start();

            // The progress bar runs on its own 2.5 s clock and is not tied to the terminal; the
            // request's result alone decides the outcome below.
            var result = await vm.RequestTerminalPaymentAsync();

            StopNetworkTimer();

            if (result.IsSuccess)
            {
                vm.Bill.PayedMada_AmountStr = vm.Bill.Total.ToString();
                vm.Bill.NetworkPaymentConfirmed = true;
                NetworkConnectingPanel.Visibility = Visibility.Collapsed;
                NetworkConnectedPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // On failure the amount is cleared and the connecting panel stays visible.
                vm.Bill.NetworkPaymentConfirmed = false;
                vm.Bill.PayedMada_AmountStr = string.Empty;
                NetworkConnectingPanel.Visibility = Visibility.Visible;
                NetworkConnectedPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void NetworkProgressTimer_Tick(object? sender, EventArgs e)
        {
            var elapsed = DateTime.Now - _networkProgressStart;
            var ratio = elapsed.TotalMilliseconds / NetworkSimulationDuration.TotalMilliseconds;
            
            // Clamped so the bar stays full once 2.5 s have passed while the request is still
            // pending. For example, after 1 s the ratio is 0.4 and the width is 88.
            if (ratio >= 1)
            {
                ratio = 1;
            }

            NetworkProgressFill.Width = ProgressBarWidth * ratio;
            if (NetworkSpinTransform != null)
                NetworkSpinTransform.Angle = (NetworkSpinTransform.Angle + 12) % 360;
        }

        private void SkipNetworkProgressButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteNetworkSimulation();
        }

        /// <summary>
        /// Marks the payment confirmed without waiting for the terminal. A request still pending
        /// from StartNetworkSimulation overwrites these values when it completes.
        /// </summary>
        private void CompleteNetworkSimulation()
        {
            StopNetworkTimer();

            NetworkProgressFill.Width = ProgressBarWidth;
            NetworkConnectingPanel.Visibility = Visibility.Collapsed;
            NetworkConnectedPanel.Visibility = Visibility.Visible;

            if (DataContext is NewSalesModuleVM vm)
            {
            SellBillDto bill = vm.Bill;
            if (bill != null)
            {
                bill.PayedMada_AmountStr = bill.Total.ToString();
                bill.NetworkPaymentConfirmed = true;
            }
            }
        }

        /// <summary>
        /// The handler is detached and the field cleared, so repeated calls do nothing.
        /// </summary>
        private void StopNetworkTimer()
        {
            if (_networkProgressTimer != null)
            {
                _networkProgressTimer.Stop();
                _networkProgressTimer.Tick -= NetworkProgressTimer_Tick;
                _networkProgressTimer = null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            StopNetworkTimer();
            base.OnClosed(e);
        }
    }
}
