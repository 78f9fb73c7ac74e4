/*
 * Shows a paged list of activity log entries that can be narrowed by search text, module and
 * action at the same time. The page loader and the counter both pass the role and both filter
 * fields to ActivityLogService, so the total count matches the rows listed. Changing either filter
 * reloads the list at once.
 */
using System;
using System.Collections.Generic;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Paginated "Lịch sử thao tác" — supports search + module + action filter together.
    /// </summary>
    public class ActivityLogListViewModel : PagedListViewModelBase<ActivityLogEntry>
    {
        private readonly ActivityLogService _activityLogService;
        private readonly string _role;
        private string _moduleFilter;
        private string _actionFilter;

        /// <summary>
        /// Value and label pairs for the module picker. The null key means no module filter, which
        /// is also the field's initial value.
        /// </summary>
        public List<KeyValuePair<string, string>> ModuleOptions { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(null, "Tất cả module"),
            new KeyValuePair<string, string>("user", "Tài khoản"),
            new KeyValuePair<string, string>("seller", "Người bán"),
            new KeyValuePair<string, string>("supplier", "Nhà cung cấp"),
            new KeyValuePair<string, string>("customer", "Khách hàng"),
            new KeyValuePair<string, string>("product", "Kho hàng"),
            new KeyValuePair<string, string>("sale", "Bán hàng"),
            new KeyValuePair<string, string>("warranty", "Bảo hành"),
            new KeyValuePair<string, string>("report", "Báo cáo"),
            new KeyValuePair<string, string>("net_profit", "Lợi nhuận thuần"),
            new KeyValuePair<string, string>("commission", "Lương - Hoa hồng"),
            new KeyValuePair<string, string>("settings", "Cài đặt"),
        };

        /// <summary>
        /// Same scheme for actions: the null entry lists every action.
        /// </summary>
        public List<KeyValuePair<string, string>> ActionOptions { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(null, "Tất cả thao tác"),
            new KeyValuePair<string, string>("create", "Thêm"),
            new KeyValuePair<string, string>("update", "Sửa"),
            new KeyValuePair<string, string>("delete", "Xóa"),
        };

        public ActivityLogListViewModel(ActivityLogService activityLogService, string role)
        {
            _activityLogService = activityLogService;
            _role = role;
            // The fields are set before this call because the loaders read _role and the filters.
            Refresh();
        }

        public string ModuleFilter
        {
            get => _moduleFilter;
            set
            {
                // There is no equality check, so assigning the same value still triggers a reload.
                _moduleFilter = value;
                Refresh();
            }
        }

        public string ActionFilter
        {
            get => _actionFilter;
            set
            {
                _actionFilter = value;
                Refresh();
            }
        }

        protected override List<ActivityLogEntry> LoadPage(int page, int pageSize, string search)
        {
            // The role is passed to every query along with the page, search text and both filters.
            return _activityLogService.ListPaginated(_role, page, pageSize, search, _moduleFilter, _actionFilter);
        }

        protected override int LoadCount(string search)
        {
            return _activityLogService.Count(_role, search, _moduleFilter, _actionFilter);
        }
    }
}
