/*
 * Runs panic-log diagnosis against stored rules and manages those rules; every public method
 * requires a manager role first. Analyze parses the raw log, loads all rules and matches them
 * against the parsed result. It then records one activity-log entry with the match count and
 * returns the parsed data, the matches and the cleaned device label together. Rule create and
 * update both go through ValidateRule, which rejects blank fields and normalizes the rule in place
 * before it reaches the repository.
 */
using System;
using System.Collections.Generic;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class PanicDiagnosisService
    {
        private readonly PanicRuleRepository _ruleRepository;

        public PanicDiagnosisService(PanicRuleRepository ruleRepository)
        {
            _ruleRepository = ruleRepository;
        }

        public PanicAnalysisResult Analyze(string role, string rawContent, string? deviceLabel)
        {
            PermissionService.RequireManager(role);

            var parsed = PanicLogParser.Parse(rawContent);
            var rules = _ruleRepository.ListAll();
            var matches = PanicRuleMatcher.Match(parsed, rules);

            // A blank or whitespace label becomes null, which also drops the device part from the
            // log message. Any other label is trimmed.
            var label = string.IsNullOrWhiteSpace(deviceLabel) ? null : deviceLabel.Trim();
            ActivityLog.Record("create", "panic_diagnosis", $"Phân tích panic log{(label is null ? "" : " cho máy \"" + label + "\"")} — {matches.Count} khả năng nguyên nhân");

            return new PanicAnalysisResult
            {
                DeviceLabel = label,
                Parsed = parsed,
                Matches = matches,
            };
        }

        public List<PanicRule> ListRules(string role)
        {
            PermissionService.RequireManager(role);
            return _ruleRepository.ListAll();
        }

        public long CreateRule(string role, PanicRule rule)
        {
            PermissionService.RequireManager(role);
            ValidateRule(rule);
            // Returns the Id given back by the repository's Insert.
            var id = _ruleRepository.Insert(rule);
            ActivityLog.Record("create", "panic_rule", $"Thêm rule chẩn đoán \"{rule.Keyword}\"");
            return id;
        }

        public void UpdateRule(string role, PanicRule rule)
        {
            PermissionService.RequireManager(role);
            ValidateRule(rule);
            _ruleRepository.Update(rule);
            ActivityLog.Record("update", "panic_rule", $"Sửa rule chẩn đoán \"{rule.Keyword}\"");
        }

        public void DeleteRule(string role, long ruleId)
        {
            PermissionService.RequireManager(role);
            // Fetched before the delete so the log can name its keyword. A missing rule logs an
            // empty keyword instead of throwing.
            var rule = _ruleRepository.GetById(ruleId);
            _ruleRepository.Delete(ruleId);
            ActivityLog.Record("delete", "panic_rule", $"Xóa rule chẩn đoán \"{rule?.Keyword}\"");
        }

        /// <summary>
        /// Changes the given rule in place: Keyword and HardwareCause are trimmed, and a blank
        /// SuggestedAction is stored as null. The blank checks run before trimming, so a value of
        /// only spaces fails instead of being saved as empty.
        /// </summary>
        private static void ValidateRule(PanicRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.Keyword))
                throw new ArgumentException("Vui lòng nhập từ khóa nhận diện.");
            if (string.IsNullOrWhiteSpace(rule.HardwareCause))
                throw new ArgumentException("Vui lòng nhập khả năng nguyên nhân phần cứng.");
            rule.Keyword = rule.Keyword.Trim();
            rule.HardwareCause = rule.HardwareCause.Trim();
            rule.SuggestedAction = string.IsNullOrWhiteSpace(rule.SuggestedAction) ? null : rule.SuggestedAction.Trim();
        }
    }
}
