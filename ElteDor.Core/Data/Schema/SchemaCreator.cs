/*
 * Creates the full SQLite schema for the application in one pass. It covers sellers, suppliers,
 * customers, products, sales and sale lines, daily and monthly expenses, warranty settings,
 * license data, an activity log, users, key-value settings, and two lookup tables of rules and
 * sensor codes. CreateAll runs the statements in array order inside one transaction. Every
 * statement uses IF NOT EXISTS, so running it against an existing database skips whatever is
 * already there and changes nothing else.
 */
using System.Data.SQLite;

namespace ElteDor.Core.Data.Schema
{
    /// <summary>
    /// sale_items copies product fields into snapshot columns and has a foreign key only to sales,
    /// not to products. A sale line therefore keeps its own name, IMEI and prices whatever later
    /// happens to the product row.
    /// </summary>
    public static class SchemaCreator
    {
        /// <summary>
        /// Tables that others reference come before them: suppliers before products, sellers and
        /// customers before sales, and sales before sale_items. Several UNIQUE columns carry rules
        /// the repositories depend on. customers.code makes a duplicate insert fail.
        /// expenses_daily.expense_date is what the ON CONFLICT(expense_date) upsert needs.
        /// expenses_monthly.month allows one row per month. sales.status defaults to completed, and
        /// the debt count leaves out cancelled sales. Dates are TEXT columns, which the customer
        /// and expense repositories fill with yyyy-MM-dd HH:mm:ss strings.
        /// </summary>
        private static readonly string[] Statements =
        {
            @"CREATE TABLE IF NOT EXISTS sellers (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                branch TEXT,
                base_salary REAL NOT NULL DEFAULT 6000000,
                created_at TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS suppliers (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                created_at TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS customers (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                code TEXT NOT NULL UNIQUE,
                name TEXT NOT NULL,
                phone TEXT,
                address TEXT,
                email TEXT,
                note TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS products (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                sku TEXT,
                type TEXT NOT NULL,
                name TEXT NOT NULL,
                capacity TEXT,
                color TEXT,
                condition_status TEXT,
                spec_note TEXT,
                imei TEXT,
                model_generation TEXT,
                service_kind TEXT,
                cost_price REAL,
                sale_price REAL,
                supplier_id INTEGER,
                quantity INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                FOREIGN KEY (supplier_id) REFERENCES suppliers(id)
            );",
            "CREATE INDEX IF NOT EXISTS idx_products_sku ON products(sku);",
            "CREATE INDEX IF NOT EXISTS idx_products_imei ON products(imei);",
            "CREATE INDEX IF NOT EXISTS idx_products_type ON products(type);",

            @"CREATE TABLE IF NOT EXISTS sales (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                sale_code TEXT NOT NULL,
                seller_id INTEGER,
                customer_id INTEGER,
                sold_at TEXT NOT NULL,
                payment_methods TEXT,
                note TEXT,
                subtotal REAL NOT NULL,
                discount_type TEXT,
                discount_value REAL,
                discount_amount REAL NOT NULL DEFAULT 0,
                total REAL NOT NULL,
                status TEXT NOT NULL DEFAULT 'completed',
                created_at TEXT NOT NULL,
                FOREIGN KEY (seller_id) REFERENCES sellers(id),
                FOREIGN KEY (customer_id) REFERENCES customers(id)
            );",
            "CREATE INDEX IF NOT EXISTS idx_sales_sale_code ON sales(sale_code);",
            "CREATE INDEX IF NOT EXISTS idx_sales_sold_at ON sales(sold_at);",
            @"CREATE TABLE IF NOT EXISTS sale_items (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                sale_id INTEGER NOT NULL,
                product_id_snapshot INTEGER,
                product_type TEXT NOT NULL,
                name_snapshot TEXT NOT NULL,
                imei_snapshot TEXT,
                meta_snapshot TEXT,
                product_snapshot_json TEXT,
                service_kind_snapshot TEXT,
                warranty_months_snapshot INTEGER,
                note_snapshot TEXT,
                qty INTEGER NOT NULL,
                cost_price_snapshot REAL,
                sale_price_snapshot REAL,
                FOREIGN KEY (sale_id) REFERENCES sales(id)
            );",
            "CREATE INDEX IF NOT EXISTS idx_sale_items_sale_id ON sale_items(sale_id);",
            "CREATE INDEX IF NOT EXISTS idx_sale_items_imei_snapshot ON sale_items(imei_snapshot);",

            @"CREATE TABLE IF NOT EXISTS expenses_daily (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                expense_date TEXT NOT NULL UNIQUE,
                amount REAL NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );",
            "CREATE INDEX IF NOT EXISTS idx_expenses_daily_date ON expenses_daily(expense_date);",

            @"CREATE TABLE IF NOT EXISTS expenses_monthly (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                month TEXT NOT NULL UNIQUE,
                rent REAL NOT NULL DEFAULT 0,
                electricity REAL NOT NULL DEFAULT 0,
                water REAL NOT NULL DEFAULT 0,
                internet REAL NOT NULL DEFAULT 0,
                staff REAL NOT NULL DEFAULT 0,
                marketing REAL NOT NULL DEFAULT 0,
                other REAL NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL
            );",

            @"CREATE TABLE IF NOT EXISTS warranty_settings (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                condition_status TEXT NOT NULL UNIQUE,
                duration_value INTEGER NOT NULL,
                duration_unit TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS license (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                license_key TEXT,
                key_masked TEXT,
                activation_token TEXT,
                device_id TEXT,
                status TEXT,
                duration_type TEXT,
                expires_at TEXT,
                last_verified_at TEXT,
                current_version TEXT
            );",
            @"CREATE TABLE IF NOT EXISTS activity_log (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                user_id INTEGER,
                user_name TEXT,
                action TEXT NOT NULL,
                module TEXT NOT NULL,
                message TEXT,
                created_at TEXT NOT NULL
            );",
            "CREATE INDEX IF NOT EXISTS idx_activity_log_created_at ON activity_log(created_at);",
            @"CREATE TABLE IF NOT EXISTS users (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                username TEXT NOT NULL UNIQUE,
                password_hash TEXT NOT NULL,
                display_name TEXT,
                role TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1,
                created_at TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT
            );",
            @"CREATE TABLE IF NOT EXISTS panic_rules (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                keyword TEXT NOT NULL,
                match_field TEXT NOT NULL,
                hardware_cause TEXT NOT NULL,
                confidence TEXT NOT NULL,
                suggested_action TEXT,
                device_model_pattern TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );",
            @"CREATE TABLE IF NOT EXISTS smc_sensor_codes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                device_model TEXT NOT NULL,
                hex_code TEXT NOT NULL,
                component_name TEXT NOT NULL,
                note TEXT,
                created_at TEXT NOT NULL
            );",
        };

        /// <summary>
        /// Expects a connection that is already open, such as one from
        /// SqliteConnectionFactory.OpenConnection. The caller keeps ownership of it and disposes
        /// it.
        /// </summary>
        public static void CreateAll(SQLiteConnection connection)
        {
            // The single transaction makes the run all-or-nothing. A failing statement throws
            // before Commit, and disposing the uncommitted transaction rolls back the tables
            // created earlier in the same run.
            using (var transaction = connection.BeginTransaction())
            {
                // Each index statement sits after its table in the array, so every CREATE INDEX
                // finds its table already created.
                foreach (var sql in Statements)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        // IF NOT EXISTS leaves an existing table or index as it is. A column added
                        // to a definition here therefore does not reach a database where that
                        // table already exists.
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }
    }
}
