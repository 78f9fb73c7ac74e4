/*
 * Backs a rule management screen: a form whose fields build a PanicRule, plus a Rules list
 * refilled from the service's ListRules for the current role. _editingId picks the mode: 0 makes
 * Save call CreateRule, a positive Id makes it call UpdateRule. LoadForEdit fills the form from a
 * chosen rule and records its Id, while ClearForm restores the defaults. After a successful save,
 * and after any delete, the list is reloaded from the service rather than patched in place. An
 * ArgumentException from saving is shown as ErrorMessage.
 */
using System.Collections.ObjectModel;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// ViewModel CRUD cho bảng tra cứu cục bộ — bộ nhớ tri thức tích lũy của phòng máy.
    /// </summary>
    public class PanicRuleManageViewModel : ObservableObject
    {
        private readonly PanicDiagnosisService _service;
        private readonly string _role;
        /// <summary>
        /// Id of the rule now in the form, or 0 for a new rule; it has no notifying setter, so
        /// every change is followed by a manual IsEditing notification.
        /// </summary>
        private long _editingId;
        private string _keyword;
        /// <summary>
        /// This default and the one for confidence below match the values ClearForm restores;
        /// change them together.
        /// </summary>
        private string _matchField = "panic_string";
        private string _hardwareCause;
        private string _confidence = "medium";
        private string _suggestedAction;
        private string _deviceModelPattern;
        private string _errorMessage;

        public PanicRuleManageViewModel(PanicDiagnosisService service, string role)
        {
            _service = service;
            _role = role;
            Rules = new ObservableCollection<PanicRule>();
            NewRuleCommand = new RelayCommand(ClearForm);
            SaveCommand = new RelayCommand(Save);
            Reload();
        }

        public ObservableCollection<PanicRule> Rules { get; }

        public string Keyword
        {
            get => _keyword;
            set => SetProperty(ref _keyword, value);
        }

        public string MatchField
        {
            get => _matchField;
            set => SetProperty(ref _matchField, value);
        }

        public string HardwareCause
        {
            get => _hardwareCause;
            set => SetProperty(ref _hardwareCause, value);
        }

        public string Confidence
        {
            get => _confidence;
            set => SetProperty(ref _confidence, value);
        }

        public string SuggestedAction
        {
            get => _suggestedAction;
            set => SetProperty(ref _suggestedAction, value);
        }

        public string DeviceModelPattern
        {
            get => _deviceModelPattern;
            set => SetProperty(ref _deviceModelPattern, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Derived from _editingId, so LoadIntoForm and ClearForm raise this by hand after updating
        /// the Id.
        /// </summary>
        public bool IsEditing => _editingId > 0;

        public RelayCommand NewRuleCommand { get; }
        public RelayCommand SaveCommand { get; }

        private void Reload()
        {
            // Cleared and refilled whole, so the list shows only what the service returns after
            // each change.
            Rules.Clear();
            foreach (var rule in _service.ListRules(_role))
            {
                Rules.Add(rule);
            }
        }

        private void LoadIntoForm(PanicRule rule)
        {
            _editingId = rule.Id;
            Keyword = rule.Keyword;
            MatchField = rule.MatchField;
            HardwareCause = rule.HardwareCause;
            Confidence = rule.Confidence;
            SuggestedAction = rule.SuggestedAction;
            DeviceModelPattern = rule.DeviceModelPattern;
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsEditing));
        }

        private void ClearForm()
        {
            _editingId = 0;
            Keyword = null;
            MatchField = "panic_string";
            HardwareCause = null;
            Confidence = "medium";
            SuggestedAction = null;
            DeviceModelPattern = null;
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsEditing));
        }

        private void Save()
        {
            try
            {
                // A blank device model pattern is stored as null and a non-blank one is trimmed;
                // the other fields go through exactly as typed.
                var rule = new PanicRule
                {
                    Id = _editingId,
                    Keyword = Keyword,
                    MatchField = MatchField,
                    HardwareCause = HardwareCause,
                    Confidence = Confidence,
                    SuggestedAction = SuggestedAction,
                    DeviceModelPattern = string.IsNullOrWhiteSpace(DeviceModelPattern) ? null : DeviceModelPattern.Trim(),
                };
                if (_editingId > 0)
                {
                    _service.UpdateRule(_role, rule);
                }
                else
                {
                    _service.CreateRule(_role, rule);
                }
                // Clearing first puts the form back into create mode, so a second Save adds a new
                // rule instead of updating the same one again.
                ClearForm();
                Reload();
            }
            catch (System.ArgumentException ex)
            {
                // On failure the form and list stay unchanged so the user can correct the input;
                // only ArgumentException is caught here.
                ErrorMessage = ex.Message;
            }
        }

        public void DeleteById(long id)
        {
            _service.DeleteRule(_role, id);
            // If the deleted rule is open in the form, the form is reset so a later Save does not
            // send an update for an Id that was just deleted.
            if (_editingId == id)
            {
                ClearForm();
            }
            Reload();
        }

        /// <summary>
        /// Public entry point the view calls when a rule is picked from the list.
        /// </summary>
        public void LoadForEdit(PanicRule rule)
        {
            LoadIntoForm(rule);
        }
    }
}
