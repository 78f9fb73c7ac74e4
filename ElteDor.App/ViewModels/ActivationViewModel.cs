/*
 * Drives the activation screen, where the user can activate with a license key, start a trial, or
 * buy a license through a QR payment order. Each path goes through LicenseService, sets IsBusy
 * while it runs, and then either raises ActivationSucceeded or shows the returned error. The order
 * path stores the order token and starts a DispatcherTimer that polls the order status every five
 * seconds until it reports Paid. StopPolling halts that timer and also runs before any new timer
 * starts, so at most one poll timer exists at a time.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElteDor.App.Common;
using ElteDor.Core.License;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Activation screen: activate with an existing license key, start a trial, or
    /// create a QR order and poll until it is paid.
    /// </summary>
    public class ActivationViewModel : ObservableObject
    {
        /// <summary>
        /// Seconds between order status checks, used as the DispatcherTimer interval.
        /// </summary>
        private const int PollIntervalSeconds = 5;
        private readonly LicenseService _licenseService;
        private string _licenseKeyInput;
        private string _errorMessage;
        private string _qrImageUrl;
        private string _orderAmountText;
        private string _orderCodeText;
        private string _orderStatusText;
        private bool _isBusy;

        /// <summary>
        /// Token of the latest created order. PollOnceAsync does nothing while it is null or empty,
        /// and each new order replaces it.
        /// </summary>
        private string _orderToken;
        private DispatcherTimer _pollTimer;

        public ActivationViewModel(LicenseService licenseService)
        {
            _licenseService = licenseService;
            DeviceId = _licenseService.GetDeviceId();

            // Each command's can-execute check reads IsBusy, so every command reports itself
            // unavailable while a request is in flight.
            ActivateCommand = new RelayCommand(async () => await ActivateAsync(), () => !IsBusy);
            StartTrialCommand = new RelayCommand(async () => await StartTrialAsync(), () => !IsBusy);
            CreateOrderCommand = new RelayCommand(
                async param => await CreateOrderAsync((string)param),
                param => !IsBusy);
        }

        public event EventHandler ActivationSucceeded;

        public string DeviceId { get; }

        /// <summary>
        /// Recomputed on every read from the stored license: the trial tab shows only when no
        /// license is present. Nothing here raises a change notification for it.
        /// </summary>
        public Visibility TrialTabVisibility =>
            _licenseService.GetCurrentLicense() == null ? Visibility.Visible : Visibility.Collapsed;

        public string LicenseKeyInput
        {
            get => _licenseKeyInput;
            set => SetProperty(ref _licenseKeyInput, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public string QrImageUrl
        {
            get => _qrImageUrl;
            set
            {
                // OrderPanelVisibility is derived from this field, so its change is announced only
                // when the URL actually changes.
                if (SetProperty(ref _qrImageUrl, value))
                {
                    OnPropertyChanged(nameof(OrderPanelVisibility));
                }
            }
        }

        public string OrderAmountText
        {
            get => _orderAmountText;
            set => SetProperty(ref _orderAmountText, value);
        }

        public string OrderCodeText
        {
            get => _orderCodeText;
            set => SetProperty(ref _orderCodeText, value);
        }

        public string OrderStatusText
        {
            get => _orderStatusText;
            set => SetProperty(ref _orderStatusText, value);
        }

        public Visibility OrderPanelVisibility =>
            string.IsNullOrEmpty(_qrImageUrl) ? Visibility.Collapsed : Visibility.Visible;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public RelayCommand ActivateCommand { get; }

        public RelayCommand StartTrialCommand { get; }

        public RelayCommand CreateOrderCommand { get; }

        /// <summary>
        /// Stops and drops the poll timer. Calling it when no timer exists does nothing because of
        /// the null-conditional.
        /// </summary>
        public void StopPolling()
        {
            _pollTimer?.Stop();
            _pollTimer = null;
        }

        private async Task ActivateAsync()
        {
            ErrorMessage = null;
            IsBusy = true;
            try
            {
                LicenseActionResult result = await _licenseService.ActivateAsync(LicenseKeyInput);
                if (result.Success)
                {
                    ActivationSucceeded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ErrorMessage = result.ErrorMessage;
                }
            }
            finally
            {
                // Runs on success, failure and exceptions, so the commands' IsBusy check is
                // cleared in every case.
                IsBusy = false;
            }
        }

        private async Task StartTrialAsync()
        {
            ErrorMessage = null;
            IsBusy = true;
            try
            {
                LicenseActionResult result = await _licenseService.StartTrialAsync();
                if (result.Success)
                {
                    ActivationSucceeded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ErrorMessage = result.ErrorMessage;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CreateOrderAsync(string durationType)
        {
            ErrorMessage = null;
            // Clearing the URL first hides the order panel, so an earlier order's QR code is not
            // shown while the new order is created or if it fails.
            QrImageUrl = null;
            OrderStatusText = null;
            IsBusy = true;
            try
            {
                LicenseOrderResult orderResult = await _licenseService.CreateOrderAsync(durationType);
                if (!orderResult.Success)
                {
                    ErrorMessage = orderResult.ErrorMessage;
                    // The finally block still resets IsBusy on this early return, and no polling
                    // starts for a failed order.
                    return;
                }

                _orderToken = orderResult.OrderToken;
                // A missing response or missing amount falls back to 0. For example, 150000 is
                // written with vi-VN digit grouping and no decimals, followed by the đ sign.
                long amount = orderResult.Raw?["amount"]?.Value<long?>() ?? 0L;
                OrderAmountText = string.Format(
                    CultureInfo.GetCultureInfo("vi-VN"),
                    "{0:N0} đ",
                    amount);
                OrderCodeText = orderResult.Raw?["order_code"]?.Value<string>();
                OrderStatusText = "Đang chờ thanh toán — hệ thống tự kiểm tra mỗi vài giây…";
                // Set last so the panel becomes visible only after the amount, code and status
                // text are filled.
                QrImageUrl = orderResult.Raw?["qr_image_url"]?.Value<string>();
                // The token is already stored above, and the first tick needs it to make a
                // request.
                StartPolling();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void StartPolling()
        {
            // Discards any timer left from an earlier order so two timers never poll at once.
            StopPolling();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollIntervalSeconds) };
            // DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
            // property updates in PollOnceAsync run on that thread.
            _pollTimer.Tick += async (sender, args) => await PollOnceAsync();
            _pollTimer.Start();
        }

        private async Task PollOnceAsync()
        {
            if (string.IsNullOrEmpty(_orderToken))
            {
                return;
            }

            LicenseOrderStatusResult poll = await _licenseService.PollOrderStatusAsync(_orderToken);
            // Any status other than Paid leaves the timer running and the screen unchanged, and
            // the next tick checks again.
            if (poll.Kind == LicenseOrderStatusKind.Paid)
            {
                // Stopping before raising the event prevents later ticks from raising
                // ActivationSucceeded again for the same order.
                StopPolling();
                OrderStatusText = "Đã nhận thanh toán — đang kích hoạt…";
                ActivationSucceeded?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
