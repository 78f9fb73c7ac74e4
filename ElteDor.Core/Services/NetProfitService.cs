/*
 * Computes a month's gross and net profit from SQLite sales data and stored expenses, and passes
 * expense reads and writes through to two repositories. Every public method first requires a
 * manager role. Gross profit is sales revenue minus the cost snapshot of the items sold, with
 * cancelled sales excluded. Net profit then subtracts the monthly expense total and the sum of
 * daily expenses for the same month string.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using ElteDor.Core.Data;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.Services
{
    public class NetProfitService
    {
        private readonly SqliteConnectionFactory _connectionFactory;
        private readonly ExpensesRepository _expensesRepository;
        private readonly DailyExpenseRepository _dailyExpenseRepository;

        public NetProfitService(SqliteConnectionFactory connectionFactory, ExpensesRepository expensesRepository, DailyExpenseRepository dailyExpenseRepository)
        {
            _connectionFactory = connectionFactory;
            _expensesRepository = expensesRepository;
            _dailyExpenseRepository = dailyExpenseRepository;
        }

        public decimal GetGrossProfitForMonth(string role, string month)
        {
            PermissionService.RequireManager(role);
            return GetGrossProfitForMonth(month);
        }

        /// <summary>
        /// This private overload skips the role check, so GetNetProfitForMonth can reuse it after
        /// making its own check. month must be a four-digit year, a dash and a two-digit month to
        /// equal strftime('%Y-%m', ...). A month written without a leading zero matches no rows and
        /// gives zero.
        /// </summary>
        private decimal GetGrossProfitForMonth(string month)
        {
            using var connection = _connectionFactory.OpenConnection();

            using var revenueCmd = connection.CreateCommand();
            // COALESCE turns the NULL sum of a month with no sales into 0, so Convert.ToDecimal
            // always gets a number.
            revenueCmd.CommandText = @"
SELECT COALESCE(SUM(total), 0)
FROM sales
WHERE status != 'cancelled' AND strftime('%Y-%m', sold_at) = @month;
";
            revenueCmd.Parameters.AddWithValue("@month", month);
            var salesRevenue = Convert.ToDecimal(revenueCmd.ExecuteScalar());

            using var costCmd = connection.CreateCommand();
            // Cost is cost_price_snapshot times qty for each item. The join to sales lets it use
            // the same cancelled and month filters as revenue.
            costCmd.CommandText = @"
SELECT COALESCE(SUM(si.cost_price_snapshot * si.qty), 0)
FROM sale_items si
JOIN sales s ON s.id = si.sale_id
WHERE s.status != 'cancelled' AND strftime('%Y-%m', s.sold_at) = @month;
";
            costCmd.Parameters.AddWithValue("@month", month);
            var salesCost = Convert.ToDecimal(costCmd.ExecuteScalar());

            // For example, revenue of 10,000,000 and cost of 7,000,000 give a gross profit of
            // 3,000,000.
            return salesRevenue - salesCost;
        }

        public MonthlyExpenses GetExpenses(string role, string month)
        {
            PermissionService.RequireManager(role);
            return _expensesRepository.GetByMonth(month);
        }

        public void SaveExpenses(string role, MonthlyExpenses expenses)
        {
            PermissionService.RequireManager(role);
            _expensesRepository.Save(expenses);
            ActivityLog.Record("update", "net_profit", $"Sửa chi phí tháng {expenses.Month}");
        }

        public Dictionary<int, decimal> GetDailyExpenses(string role, string month)
        {
            PermissionService.RequireManager(role);
            return _dailyExpenseRepository.GetForMonth(month);
        }

        public void SaveDailyExpenses(string role, string month, Dictionary<int, decimal> dailyAmounts)
        {
            PermissionService.RequireManager(role);
            _dailyExpenseRepository.SaveMonth(month, dailyAmounts);
            ActivityLog.Record("update", "net_profit", $"Sửa chi phí hàng ngày tháng {month}");
        }

        /// <summary>
        /// Adds up the repository's amounts for the month; an empty result gives 0.
        /// </summary>
        private decimal GetDailyExpensesTotal(string month)
        {
            var dailyAmounts = _dailyExpenseRepository.GetForMonth(month);
            var total = 0m;
            foreach (var amount in dailyAmounts.Values)
                total += amount;
            return total;
        }

        /// <summary>
        /// For example, a gross profit of 3,000,000, a monthly expense total of 1,000,000 and daily
        /// expenses summing to 500,000 give 1,500,000. The result can be negative.
        /// </summary>
        public decimal GetNetProfitForMonth(string role, string month)
        {
            PermissionService.RequireManager(role);
            var grossProfit = GetGrossProfitForMonth(month);
            var expenses = _expensesRepository.GetByMonth(month);
            var dailyTotal = GetDailyExpensesTotal(month);
            return grossProfit - expenses.Total - dailyTotal;
        }
    }
}
