/*
 * Acts as the main window shell. It builds the menu from the items the current user's role may
 * see, tracks the selected menu key, and creates the view model for the chosen screen. Setting
 * SelectedMenuKey raises the title change and replaces CurrentScreenViewModel with a new instance
 * from CreateScreenViewModel. That method wires each screen to its services from AppServices and
 * to the user's role. The window commands act on the Window passed as their parameter.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Shell chinh, cac nut menu chay theo quyen.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        private string _selectedMenuKey;
        private object _currentScreenViewModel;

        public MainViewModel(User currentUser)
        {
            CurrentUser = currentUser;
            // The role decides which menu entries exist. CurrentScreenTitle and the placeholder
            // title are both looked up in this list.
            MenuItems = new ObservableCollection<MenuItemDefinition>(
                PermissionService.VisibleMenuItems(currentUser.Role));

            // Each window command casts its parameter to Window, so the view must pass the window
            // itself.
            MinimizeCommand = new RelayCommand(window => ((System.Windows.Window)window).WindowState = System.Windows.WindowState.Minimized);
            ToggleMaximizeCommand = new RelayCommand(window =>
            {
                var w = (System.Windows.Window)window;
                w.WindowState = w.WindowState == System.Windows.WindowState.Maximized
                    ? System.Windows.WindowState.Normal
                    : System.Windows.WindowState.Maximized;
            });
            CloseCommand = new RelayCommand(window => ((System.Windows.Window)window).Close());

            // Set last, after the menu and commands exist, so the first visible entry opens its
            // screen at startup. With no visible entries the key is null.
            SelectedMenuKey = MenuItems.FirstOrDefault()?.Key;
        }

        public User CurrentUser { get; }
        /// <summary>
        /// Any role other than "manager" is shown with the staff label.
        /// </summary>
        public string RoleLabel => CurrentUser.Role == "manager" ? "Quản lý" : "Nhân viên";
        public ObservableCollection<MenuItemDefinition> MenuItems { get; }

        public string SelectedMenuKey
        {
            get => _selectedMenuKey;
            set
            {
                // Setting the same key again rebuilds nothing. A different key always creates a
                // fresh screen view model, so the previous screen's state is not kept.
                if (SetProperty(ref _selectedMenuKey, value))
                {
                    OnPropertyChanged(nameof(CurrentScreenTitle));
                    CurrentScreenViewModel = CreateScreenViewModel(value);
                }
            }
        }

        public object CurrentScreenViewModel
        {
            get => _currentScreenViewModel;
            private set => SetProperty(ref _currentScreenViewModel, value);
        }

        public string CurrentScreenTitle =>
            MenuItems.FirstOrDefault(i => i.Key == SelectedMenuKey)?.Title ?? "";

        public RelayCommand MinimizeCommand { get; }
        public RelayCommand ToggleMaximizeCommand { get; }
        public RelayCommand CloseCommand { get; }

        /// <summary>
        /// Moi khoa menu tra ViewModel cua man hinh do, View do nhan DataContext
        /// (xem MainWindow.xaml); khoa la tra PlaceholderViewModel.
        /// </summary>
        private object CreateScreenViewModel(string menuKey)
        {
            // Dropdown lists such as suppliers and sellers are fetched again each time a screen is
            // created, so they reflect the data at that moment.
            switch (menuKey)
            {
                case "sellers":
                    return new SellerListViewModel(AppServices.SellerService, CurrentUser.Role);
                case "suppliers":
                    return new SupplierListViewModel(AppServices.SupplierService, CurrentUser.Role);
                case "customers":
                    return new CustomerListViewModel(AppServices.CustomerService, AppServices.CustomerExcelService, AppServices.SalesService, CurrentUser.Role);
                case "stock_in":
                    return new StockInViewModel(AppServices.ProductService,
                        AppServices.SupplierService.ListAllForDropdown());
                case "inventory":
                    var inventory = new InventoryListViewModel(AppServices.ProductService, AppServices.ProductExcelService,
                        AppServices.SupplierService.ListAllForDropdown(), CurrentUser.Role);
                    // The inventory screen asks for stock-in through its event. Switching the key
                    // here replaces the inventory view model with a new StockInViewModel.
                    inventory.NavigateToStockInRequested += (_, __) => SelectedMenuKey = "stock_in";
                    return inventory;
                case "pos":
                    return new PosViewModel(AppServices.ProductService, AppServices.SalesService,
                        AppServices.CustomerService,
                        AppServices.SellerService.ListAllForDropdown(), CurrentUser.Role);
                case "sales_orders":
                    // Invoice printing is read from settings when the screen opens, so a later
                    // settings change applies the next time this screen is selected.
                    return new SalesOrderListViewModel(
                        AppServices.SalesService,
                        AppServices.CustomerRepository,
                        AppServices.SellerService.ListAllForDropdown(),
                        CurrentUser.Role,
                        AppServices.SettingsService.IsInvoicePrintingEnabled());
                case "warranty":
                    return new WarrantyListViewModel(AppServices.WarrantyService, CurrentUser.Role);
                case "panic_diagnosis":
                    return new PanicDiagnosisViewModel(AppServices.PanicDiagnosisService, CurrentUser.Role);
                case "reports":
                    return new ReportsViewModel(AppServices.ReportsService,
                        AppServices.SellerService.ListAllForDropdown(),
                        CurrentUser.Role);
                case "net_profit":
                    return new NetProfitViewModel(AppServices.NetProfitService, CurrentUser.Role);
                case "commission":
                    return new CommissionViewModel(AppServices.CommissionService, CurrentUser.Role);
                case "activity_log":
                    return new ActivityLogListViewModel(AppServices.ActivityLogService, CurrentUser.Role);
                case "settings":
                    return new SettingsViewModel(
                        AppServices.SettingsService,
                        AppServices.UserManagementService,
                        AppServices.LicenseService,
                        AppServices.DataWipeService,
                        CurrentUser);
                // A key without its own case gets a placeholder titled from its menu entry, or an
                // empty title if the key is not in MenuItems.
                default:
                    return new PlaceholderViewModel(
                        MenuItems.FirstOrDefault(i => i.Key == menuKey)?.Title ?? "");
            }
        }
    }
}
