using ElteDor.App.Common;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// ViewModel dùng chung cho các vùng chức năng chưa có màn hình riêng;
    /// chỉ mang tiêu đề của vùng đó.
    /// </summary>
    public class PlaceholderViewModel : ObservableObject
    {
        public PlaceholderViewModel(string title)
        {
            // Only a title is held; there are no commands or data.
            Title = title;
        }

        public string Title { get; }
    }
}
