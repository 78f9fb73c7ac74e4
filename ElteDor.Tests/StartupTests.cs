/*
 * Checks startup against temporary databases: a first manager is created on an empty file, an
 * older users table is upgraded so its login still works, settings are saved only for managers,
 * and the device ID stays the same across provider instances.
 */
using System.IO;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;
using ElteDor.Core.License;
using ElteDor.Core.Services;
using Xunit;

namespace ElteDor.Tests
{
    public class StartupTests
    {
        [Fact]
        public void FreshFileCreatesFirstManagerWhoLogsInOnNextStart()
        {
            using var db = new TestDatabase();
            var auth = new AuthService(new UserRepository(db.Factory));
            Assert.False(auth.HasAnyUser());
            auth.CreateFirstManager("admin", "secret1", "Chủ cửa hàng");

            // Running the upgrade again on a file that is already upgraded mirrors the next app
            // start. A new AuthService then reads the stored manager.
            db.Upgrade();
            var again = new AuthService(new UserRepository(db.Factory));
            var user = again.Authenticate("admin", "secret1");
            Assert.Equal("manager", user.Role);
            // A wrong password gives null, not an exception. Once a user exists, a second first
            // manager is refused.
            Assert.Null(again.Authenticate("admin", "wrong"));
            Assert.Throws<AuthException>(() => again.CreateFirstManager("x", "secret1", "X"));
        }

        [Fact]
        public void FileWithoutRecoveryCodeColumnIsUpgradedAndItsUserLogsIn()
        {
            // The upgrade is skipped so the test can build a users table without a recovery code
            // column and store a hashed password in it.
            using var db = new TestDatabase(upgrade: false);
            db.Execute(@"CREATE TABLE users (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE,
                password_hash TEXT NOT NULL, display_name TEXT, role TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL);");
            db.Execute($"INSERT INTO users (username, password_hash, role, created_at) VALUES ('cu', '{PasswordHasher.Hash("matkhau")}', 'manager', '2024-01-02 03:04:05');");

            db.Upgrade();

            Assert.NotNull(new AuthService(new UserRepository(db.Factory)).Authenticate("cu", "matkhau"));
            // After the upgrade the user still logs in, and the schema version reads "1".
            Assert.Equal("1", new SettingsRepository(db.Factory).GetValue("db_schema_version"));
        }

        [Fact]
        public void SettingsAreSavedForManagersOnly()
        {
            using var db = new TestDatabase();
            var settings = new SettingsService(new SettingsRepository(db.Factory));
            // Before anything is saved, printing is on and store info is not null.
            Assert.True(settings.IsInvoicePrintingEnabled());
            Assert.NotNull(settings.GetStoreInfo());

            settings.SetStoreInfo("manager", new InvoiceStoreInfo { Name = "Cửa hàng A", Phone = "0912345678" });
            settings.SetInvoicePrintingEnabled("manager", false);
            settings.SetWarrantyPolicyText("manager", "Bảo hành 12 tháng");

            Assert.Equal("Cửa hàng A", settings.GetStoreInfo().Name);
            Assert.Equal("0912345678", settings.GetStoreInfo().Phone);
            Assert.False(settings.IsInvoicePrintingEnabled());
            Assert.Equal("Bảo hành 12 tháng", settings.GetWarrantyPolicyText());
            // The staff role is refused with PermissionDeniedException.
            Assert.Throws<PermissionDeniedException>(() => settings.SetInvoicePrintingEnabled("staff", true));
        }

        [Fact]
        public void DeviceIdStaysTheSameAcrossProviders()
        {
            // Each run uses a unique folder, which is removed at the end. A second provider
            // reading the same path must return the first ID.
            string path = Path.Combine(Path.GetTempPath(), $"eltedor_device_{System.Guid.NewGuid():N}", "device.id");
            string first = new DeviceIdProvider(path).GetOrCreateDeviceId();
            Assert.False(string.IsNullOrWhiteSpace(first));
            Assert.Equal(first, new DeviceIdProvider(path).GetOrCreateDeviceId());
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
