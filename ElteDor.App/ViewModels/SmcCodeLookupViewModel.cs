/*
 * Backs the sensor-code screen. A lookup turns a typed error code into its hex form and lists the
 * matching component records, optionally limited to one device model. A form adds new records, and
 * a full list is reloaded after each add or delete. Every service call passes the role given to
 * the constructor, and the errors the user can correct are shown through ErrorMessage rather than
 * thrown.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class SmcCodeLookupViewModel : ObservableObject
    {
        private readonly SmcCodeService _service;
        private readonly string _role;

        private string? _codeInput;
        private string? _selectedModel;
        private string? _convertedHexLabel;
        private string? _errorMessage;

        // Form "thêm mới mã cảm biến".
        private string? _newModel;
        private string? _newHexCode;
        private string? _newComponentName;
        private string? _newNote;

        public SmcCodeLookupViewModel(SmcCodeService service, string role)
        {
            _service = service;
            _role = role;

            // The model picker is filled from the service class's static KnownModels list.
            Models = SmcCodeService.KnownModels;
            Results = new ObservableCollection<SmcSensorCode>();
            AllCodes = new ObservableCollection<SmcSensorCode>();

            LookupCommand = new RelayCommand(Lookup);
            AddCommand = new RelayCommand(Add);

            // AllCodes is created just above, so the initial load can fill it here.
            ReloadAllCodes();
        }

        public IReadOnlyList<string> Models { get; }

        public string? CodeInput
        {
            get => _codeInput;
            set => SetProperty(ref _codeInput, value);
        }

        public string? SelectedModel
        {
            get => _selectedModel;
            set => SetProperty(ref _selectedModel, value);
        }

        public string? ConvertedHexLabel
        {
            get => _convertedHexLabel;
            set => SetProperty(ref _convertedHexLabel, value);
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public ObservableCollection<SmcSensorCode> Results { get; }

        public ObservableCollection<SmcSensorCode> AllCodes { get; }

        public string? NewModel
        {
            get => _newModel;
            set => SetProperty(ref _newModel, value);
        }

        public string? NewHexCode
        {
            get => _newHexCode;
            set => SetProperty(ref _newHexCode, value);
        }

        public string? NewComponentName
        {
            get => _newComponentName;
            set => SetProperty(ref _newComponentName, value);
        }

        public string? NewNote
        {
            get => _newNote;
            set => SetProperty(ref _newNote, value);
        }

        public RelayCommand LookupCommand { get; }

        public RelayCommand AddCommand { get; }

        /// <summary>
        /// Earlier output is cleared before parsing, so a parse failure leaves an empty result list
        /// and only the error text. ParseCode is used here only to build the hex label, while the
        /// service lookup receives the raw input and the optional model. Only parse and permission
        /// exceptions become messages, and anything else propagates.
        /// </summary>
        private void Lookup()
        {
            ErrorMessage = null;
            ConvertedHexLabel = null;
            Results.Clear();

            try
            {
                var hex = SmcCodeService.ParseCode(CodeInput!);
                ConvertedHexLabel = "Mã lỗi " + CodeInput!.Trim() + " tương ứng mã hex " + SmcCodeService.ToHexDisplay(hex);

                foreach (var match in _service.Lookup(_role, CodeInput!, SelectedModel))
                {
                    Results.Add(match);
                }

                // An empty result gets one of two hints, chosen by whether a model filter was set,
                // so the user is told whether dropping the filter might help.
                if (Results.Count == 0)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(SelectedModel)
                        ? "Không tìm thấy linh kiện tương ứng — có thể chưa có dữ liệu cho mã này, thử thêm mới ở khung bên dưới."
                        : "Không khớp mã nào cho model đã chọn — thử bỏ chọn model để tra trên mọi model, hoặc thêm mới.";
                }
            }
            catch (SmcCodeParseException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (PermissionDeniedException ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private void ReloadAllCodes()
        {
            AllCodes.Clear();
            foreach (var code in _service.ListAll(_role))
            {
                AllCodes.Add(code);
            }
        }

        /// <summary>
        /// On success the form fields and the error are cleared and AllCodes is reloaded. On an
        /// ArgumentException the entered values stay so they can be corrected. Lookup Results are
        /// left untouched either way.
        /// </summary>
        private void Add()
        {
            try
            {
                _service.Add(_role, new SmcSensorCode
                {
                    DeviceModel = NewModel,
                    HexCode = NewHexCode,
                    ComponentName = NewComponentName,
                    Note = NewNote
                });

                NewModel = null;
                NewHexCode = null;
                NewComponentName = null;
                NewNote = null;
                ErrorMessage = null;

                ReloadAllCodes();
            }
            catch (System.ArgumentException ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// No exception is caught here. Only AllCodes is reloaded, so Results from an earlier
        /// lookup keep what they held.
        /// </summary>
        public void DeleteById(long id)
        {
            _service.Delete(_role, id);
            ReloadAllCodes();
        }
    }
}
