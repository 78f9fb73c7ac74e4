using System;
using System.IO;

namespace ElteDor.Core.License
{
    /// <summary>
    /// Mã máy ("domain") mà server bản quyền gắn key và bản dùng thử vào. Tạo một lần rồi giữ trong
    /// file cấu hình cạnh qlkd.db, ngoài database, nên xóa dữ liệu hay khôi phục sao lưu vẫn giữ nguyên.
    /// </summary>
    public class DeviceIdProvider
    {
        private readonly string _configPath;

        public DeviceIdProvider(string configPath)
        {
            _configPath = configPath;
        }

        public static string GetDefaultConfigPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "QLKD", "device.id");
        }

        public string GetOrCreateDeviceId()
        {
            if (File.Exists(_configPath))
            {
                string stored = File.ReadAllText(_configPath).Trim();
                if (stored.Length > 0)
                {
                    return stored;
                }
            }

            string deviceId = Guid.NewGuid().ToString("N");
            string directory = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_configPath, deviceId);
            return deviceId;
        }
    }
}
