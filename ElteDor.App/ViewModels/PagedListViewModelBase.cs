/*
 * Shared paging base for list screens: a subclass supplies LoadCount and LoadPage, and Refresh
 * asks for the row count first, pulls CurrentPage back into range, then replaces Items with the
 * fetched page. Changing SearchText resets to page 1 and refreshes. The next and previous commands
 * step CurrentPage by one and refresh, guarded by CurrentPage and TotalPages. The CurrentPage and
 * TotalCount setters also raise the derived PageLabel and TotalPages so bound labels follow.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ElteDor.App.Common;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Khung phân trang dùng chung cho các màn hình danh sách.
    /// Mỗi lần đổi chữ tìm kiếm hoặc chuyển trang, chỉ nạp một trang
    /// dữ liệu (tối đa 20 dòng) khớp đúng chữ tìm kiếm.
    /// </summary>
    public abstract class PagedListViewModelBase<T> : ObservableObject
    {
        private const int PageSize = 20;

        private string _searchText;
        private int _currentPage = 1;
        private int _totalCount;
        private string _errorMessage;

        protected PagedListViewModelBase()
        {
            Items = new ObservableCollection<T>();
            RefreshCommand = new RelayCommand(Refresh);
            NextPageCommand = new RelayCommand(NextPage, () => CurrentPage < TotalPages);
            PrevPageCommand = new RelayCommand(PrevPage, () => CurrentPage > 1);
        }

        public ObservableCollection<T> Items { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    // Resetting before Refresh makes each new filter start on its first page
                    // rather than keep the old page number.
                    CurrentPage = 1;
                    Refresh();
                }
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            protected set
            {
                if (SetProperty(ref _currentPage, value))
                {
                    OnPropertyChanged(nameof(PageLabel));
                }
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                if (SetProperty(ref _totalCount, value))
                {
                    OnPropertyChanged(nameof(TotalPages));
                    OnPropertyChanged(nameof(PageLabel));
                }
            }
        }

        /// <summary>
        /// Ceiling division, e.g. 41 rows gives (41 + 19) / 20 = 3 pages; zero rows reports 1 page
        /// so the label reads 1/1 and the clamp in Refresh never sets page 0.
        /// </summary>
        public int TotalPages => TotalCount == 0 ? 1 : (TotalCount + PageSize - 1) / PageSize;

        public string PageLabel => $"Trang {CurrentPage}/{TotalPages} — {TotalCount} dòng";

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public RelayCommand RefreshCommand { get; }
        public RelayCommand NextPageCommand { get; }
        public RelayCommand PrevPageCommand { get; }

        public void Refresh()
        {
            ErrorMessage = null;
            TotalCount = LoadCount(SearchText);
            // Rows can shrink between loads: on page 3 with a count that drops from 45 to 15,
            // TotalPages becomes 1 and the page moves to 1 before loading.
            if (CurrentPage > TotalPages)
            {
                CurrentPage = TotalPages;
            }

            // Fetched after the count and clamp so it always uses the corrected page number.
            var page = LoadPage(CurrentPage, PageSize, SearchText);
            Items.Clear();
            foreach (var item in page)
            {
                Items.Add(item);
            }
        }

        private void NextPage()
        {
            CurrentPage++;
            Refresh();
        }

        private void PrevPage()
        {
            CurrentPage--;
            Refresh();
        }

        protected abstract List<T> LoadPage(int page, int pageSize, string search);
        protected abstract int LoadCount(string search);
    }
}
