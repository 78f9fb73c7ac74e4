using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteDor.Core.Services
{
    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message) : base(message) { }
    }

    public static class PermissionService
    {
        /// <summary>Mục menu Staff (Nhân viên) được phép thấy/dùng: bán hàng (POS), nhập kho, đơn bán
        /// hàng. Mọi mục khác chỉ tài khoản Quản lý mới thấy.</summary>
        private static readonly HashSet<string> StaffAllowedMenuKeys = new HashSet<string>
        {
            "pos",
            "stock_in",
            "sales_orders",
        };

        /// <summary>
        /// Role names are compared by exact, case-sensitive string; any role other than "manager",
        /// including null, gets only the staff menu set.
        /// </summary>
        public static bool IsMenuKeyVisible(string menuKey, string role)
        {
            if (role == "manager")
            {
                return true;
            }

            return StaffAllowedMenuKeys.Contains(menuKey);
        }

        public static IEnumerable<MenuItemDefinition> VisibleMenuItems(string role) =>
            MenuCatalog.Items.Where(item => IsMenuKeyVisible(item.Key, role));

        /// <summary>Kiểm tra quyền thực hiện thao tác chỉ dành cho Quản lý — ném
        /// PermissionDeniedException nếu vai trò khác.</summary>
        public static void RequireManager(string role)
        {
            // Anything other than the exact string "manager", including null, is refused.
            if (role != "manager")
            {
                throw new PermissionDeniedException("Chỉ tài khoản Quản lý mới được thực hiện thao tác này.");
            }
        }
    }
}
