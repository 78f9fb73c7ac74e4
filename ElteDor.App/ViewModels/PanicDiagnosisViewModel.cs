using System.Collections.ObjectModel;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class PanicDiagnosisViewModel : ObservableObject
    {
        private readonly PanicDiagnosisService _service;
        private readonly string _role;
        private string _deviceLabel;
        private string _rawContent;
        private string _errorMessage;
        private bool _hasResult;

        public PanicDiagnosisViewModel(PanicDiagnosisService service, string role)
        {
            _service = service;
            _role = role;
            Matches = new ObservableCollection<PanicMatchResult>();
            AnalyzeCommand = new RelayCommand(Analyze);
        }

        public string DeviceLabel
        {
            get => _deviceLabel;
            set => SetProperty(ref _deviceLabel, value);
        }

        public string RawContent
        {
            get => _rawContent;
            set => SetProperty(ref _rawContent, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public ObservableCollection<PanicMatchResult> Matches { get; }

        public bool HasResult
        {
            get => _hasResult;
            private set => SetProperty(ref _hasResult, value);
        }

        /// <summary>Dịch vụ chẩn đoán, để giao diện dùng khi người dùng chọn file.</summary>
        public PanicDiagnosisService Service => _service;
        /// <summary>Vai trò người dùng hiện tại — dùng khi mở hộp thoại quản lý luật.</summary>
        public string Role => _role;

        /// <summary>OCR có hỗ trợ máy này không — quyết định có bật nút chọn ảnh không.</summary>
        public bool IsOcrSupported => PanicImageOcrService.IsSupported;

        public RelayCommand AnalyzeCommand { get; }

        /// <summary>
        /// Đặt phần nội dung phân tích từ kết quả OCR một ảnh nhật ký sự cố:
        /// nếu chữ trích được đọc được như một nhật ký sự cố có cấu trúc thì dán thẳng
        /// để phân tích; nếu không thì bọc nguyên chữ thô vào trường panicString
        /// của một JSON tối giản, để vẫn khớp được luật theo chuỗi sự cố.
        /// </summary>
        public void SetRawContentFromOcrText(string ocrText)
        {
            ErrorMessage = null;
            try
            {
                // Parse is called only to test whether the text reads as a structured log; its
                // result is not used.
                PanicLogParser.Parse(ocrText);
                RawContent = ocrText;
            }
            catch (PanicLogParseException)
            {
                // Any text that does not parse is wrapped in JSON so the service can still match
                // rules against panicString; Newtonsoft handles escaping quotes and newlines.
                var fallback = new Newtonsoft.Json.Linq.JObject
                {
                    ["panicString"] = ocrText,
                };
                RawContent = fallback.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        private void Analyze()
        {
            ErrorMessage = null;
            // Results are cleared first, so an error never leaves the matches from an earlier run
            // on screen.
            HasResult = false;
            Matches.Clear();

            if (string.IsNullOrWhiteSpace(RawContent))
            {
                ErrorMessage = "Vui lòng dán nội dung panic log hoặc chọn file trước khi phân tích.";
                return;
            }

            try
            {
                var diagnosis = _service.Analyze(_role, RawContent, DeviceLabel);
                foreach (var match in diagnosis.Matches)
                {
                    Matches.Add(match);
                }
                HasResult = true;
            }
            catch (PanicLogParseException ex)
            {
                // Only parse and permission errors are turned into a message; any other exception
                // propagates to the caller.
                ErrorMessage = ex.Message;
            }
            catch (PermissionDeniedException ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
