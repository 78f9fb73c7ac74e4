/*
 * Builds the application's object graph once and exposes each instance through a static property
 * with a private setter, so screens reach shared repositories and services without passing them
 * around. Initialize picks the SQLite database path, runs the schema migrator on its own
 * connection, then creates the repositories over one shared connection factory and the services
 * over those repositories. The order inside Initialize matters, because each constructor receives
 * instances assigned earlier in the method. Every property stays null until Initialize runs, and a
 * second call replaces every instance.
 */
using System.Net.Http;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Excel;
using ElteDor.Core.License;
using ElteDor.Core.Services;

namespace ElteDor.App.Common
{
    /// <summary>
    /// Composition root dạng service locator đơn giản.
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// This one factory is handed to every repository and also straight to the services that
        /// take it as an argument, such as SalesService and ReportsService, so they all open
        /// connections to the same database file.
        /// </summary>
        public static SqliteConnectionFactory ConnectionFactory { get; private set; }
        public static UserRepository UserRepository { get; private set; }
        public static SellerRepository SellerRepository { get; private set; }
        public static SupplierRepository SupplierRepository { get; private set; }
        public static CustomerRepository CustomerRepository { get; private set; }
        public static ProductRepository ProductRepository { get; private set; }
        public static SettingsRepository SettingsRepository { get; private set; }
        public static WarrantySettingsRepository WarrantySettingsRepository { get; private set; }
        public static ExpensesRepository ExpensesRepository { get; private set; }
        public static DailyExpenseRepository DailyExpenseRepository { get; private set; }
        public static PanicRuleRepository PanicRuleRepository { get; private set; }
        public static SmcSensorCodeRepository SmcSensorCodeRepository { get; private set; }
        public static AuthService AuthService { get; private set; }
        public static SellerService SellerService { get; private set; }
        public static SupplierService SupplierService { get; private set; }
        public static CustomerService CustomerService { get; private set; }
        public static ProductService ProductService { get; private set; }
        public static ProductExcelService ProductExcelService { get; private set; }
        public static CustomerExcelService CustomerExcelService { get; private set; }
        public static SalesService SalesService { get; private set; }
        public static SettingsService SettingsService { get; private set; }
        public static InvoiceService InvoiceService { get; private set; }
        public static WarrantyService WarrantyService { get; private set; }
        public static ReportsService ReportsService { get; private set; }
        public static NetProfitService NetProfitService { get; private set; }
        public static CommissionService CommissionService { get; private set; }
        public static ActivityLogService ActivityLogService { get; private set; }
        public static LicenseRepository LicenseRepository { get; private set; }
        public static LicenseService LicenseService { get; private set; }
        public static UserManagementService UserManagementService { get; private set; }
        public static DataWipeService DataWipeService { get; private set; }
        public static PanicDiagnosisService PanicDiagnosisService { get; private set; }
        public static SmcCodeService SmcCodeService { get; private set; }

        /// <summary>
        /// When databasePath is null, the factory's default path is used; a caller-supplied path
        /// replaces it entirely.
        /// </summary>
        public static void Initialize(string databasePath = null)
        {
            ConnectionFactory = new SqliteConnectionFactory(databasePath ?? SqliteConnectionFactory.GetDefaultDatabasePath());

            // The migrator runs on a connection that is disposed right after it, before any
            // repository or service exists, so all of them start against the schema the migrator
            // leaves behind.
            using (var conn = ConnectionFactory.OpenConnection())
            {
                Core.Data.Migrations.SchemaMigrator.MaybeUpgrade(conn);
            }

            // The repositories take only the connection factory, so they can be created in any
            // order relative to each other, but all of them must be created before the services
            // below.
            UserRepository = new UserRepository(ConnectionFactory);
            SellerRepository = new SellerRepository(ConnectionFactory);
            SupplierRepository = new SupplierRepository(ConnectionFactory);
            CustomerRepository = new CustomerRepository(ConnectionFactory);
            ProductRepository = new ProductRepository(ConnectionFactory);
            SettingsRepository = new SettingsRepository(ConnectionFactory);
            WarrantySettingsRepository = new WarrantySettingsRepository(ConnectionFactory);
            ExpensesRepository = new ExpensesRepository(ConnectionFactory);
            DailyExpenseRepository = new DailyExpenseRepository(ConnectionFactory);
            PanicRuleRepository = new PanicRuleRepository(ConnectionFactory);
            SmcSensorCodeRepository = new SmcSensorCodeRepository(ConnectionFactory);

            // Each service receives the instance already stored in the matching property, so
            // services and direct property readers share the same repository objects.
            AuthService = new AuthService(UserRepository);
            SellerService = new SellerService(SellerRepository);
            SupplierService = new SupplierService(SupplierRepository);
            CustomerService = new CustomerService(CustomerRepository);
            ProductService = new ProductService(ProductRepository);
            ProductExcelService = new ProductExcelService(ProductService, ProductRepository, SupplierRepository);
            CustomerExcelService = new CustomerExcelService(CustomerService, CustomerRepository);
            SalesService = new SalesService(ConnectionFactory);
            SettingsService = new SettingsService(SettingsRepository);
            // InvoiceService takes SalesService and SettingsService, so both must be assigned
            // above this line or it would receive null.
            InvoiceService = new InvoiceService(SalesService, SellerRepository, CustomerRepository, SettingsService, WarrantySettingsRepository);
            WarrantyService = new WarrantyService(ConnectionFactory, WarrantySettingsRepository);
            ReportsService = new ReportsService(ConnectionFactory);
            NetProfitService = new NetProfitService(ConnectionFactory, ExpensesRepository, DailyExpenseRepository);
            CommissionService = new CommissionService(ConnectionFactory, SettingsRepository, SellerRepository);
            ActivityLogService = new ActivityLogService(ConnectionFactory);
            // ActivityLog is given the same connection factory, and CleanupOld runs once each time
            // Initialize is called, after the service exists.
            ActivityLog.Initialize(ConnectionFactory);
            ActivityLogService.CleanupOld();

            // The public key is embedded as a PEM constant and parsed below into the key that
            // LicenseSignatureVerifier uses for its checks.
            const string licensePublicKeyPem =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAz8aHEHsdO+sycEf8ONY1\n" +
                "y8cBwEBjVVs7CyP/yyu5cwmNumlTARaaJcJp69zn5wJE9bQjOQk/dRtr4cRNz8rW\n" +
                "frY3g3/C7ApZ1hJFrUzhDZVtRCrk7/hbXByqB+0LRTA2ERxP6YMA7rbORuF+Ypax\n" +
                "uTRpw+01zJTOes3hw2lzulGETjydTeL6SlO3Oy0VzvVt8nl0HQXo/ZoMz7LSBher\n" +
                "q9FQAm5lJoQPatG+Of4WzC93KCC5EUoinDpp+JpPxuKbtLM2MgKD60NTFJ5w4FbK\n" +
                "Tek9RXzogAuEKrCufYd+mJLPDpmiJ6vvKgblsB2Sq3CEyknOvjj/QPoe4VfIYlsr\n" +
                "ZQIDAQAB\n" +
                "-----END PUBLIC KEY-----";

            LicenseRepository = new LicenseRepository(ConnectionFactory);
            // LicenseService is assembled from an API client, the license repository, a verifier
            // built from the embedded key, and a device ID provider that reads from its default
            // config path.
            LicenseService = new LicenseService(
                new LicenseApiClient(null),
                LicenseRepository,
                new LicenseSignatureVerifier(Pkcs1PublicKeyParser.ParseSubjectPublicKeyInfoPem(licensePublicKeyPem), null),
                new DeviceIdProvider(DeviceIdProvider.GetDefaultConfigPath()));

            // UserManagementService reuses the AuthService created above rather than building its
            // own.
            UserManagementService = new UserManagementService(UserRepository, AuthService);
            DataWipeService = new DataWipeService(ConnectionFactory);
            PanicDiagnosisService = new PanicDiagnosisService(PanicRuleRepository);
            SmcCodeService = new SmcCodeService(SmcSensorCodeRepository);
        }
    }
}
