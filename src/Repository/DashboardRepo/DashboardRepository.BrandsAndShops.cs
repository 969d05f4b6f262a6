/*
 * Builds dashboard figures for a brand or a shop from the EF Core context. Each dashboard method
 * sums four spending sources tied to the parent id and totals bill-item counts per unit type name.
 * It packs both into a GlobalDashboardDto stamped with the current UTC time. The monthly report
 * reads only the shop's bills, filters them by an optional date range and groups them by calendar
 * month in memory. The methods share only _context and need no call order.
 */
using DataLayer.Dtos.Dashboard;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.DashboardRepo;

public partial class DashboardRepository : IDashboardRepository
{
    public async Task<GlobalDashboardDto> GetBrandDashboardAsync(Guid brandId)
    {
            // The decimal? cast makes Sum yield null when no bill matches, and ?? turns that into
            // 0. These sums run synchronously as separate queries before the awaited item query.
            var billsTotal = _context.googelBills
                .Where(b => b.IDparnet == brandId && b.IsDeleted == false)
                .Sum(b => (decimal?)b.Summary_PriceFinalWithtax) ?? 0;

            var personsTotal = _context.PersonsFinancials
                .Where(f => f.IDParent == brandId && !f.IsDeleted)
                .Sum(f => (decimal?)f.Cost) ?? 0;

            var productsTotal = _context.ProductFinancials
                .Where(f => f.IDParent == brandId && !f.IsDeleted)
                .Sum(f => (decimal?)f.Cost) ?? 0;

            var otherExpensesTotal = _context.OtherExpenses
                .Where(e => e.IDParent == brandId && !e.IsDeleted)
                .Sum(e => e.Amount);

            // Grand total of the four sources, e.g. bills 500, persons 200, products 100 and other
            // 50 give 850.
            var total = billsTotal + personsTotal + productsTotal + otherExpensesTotal;

            // Item counts from the brand's non-deleted bills, summed per unit type name; e.g.
            // items of unit A with counts 2 and 3 and one of unit B with count 4 yield A=5, B=4.
            var quantitiesByUnit = await _context.BillItems
                .Where(i => i.Bill!.IDparnet == brandId && i.Bill!.IsDeleted == false)
                .GroupBy(i => i.Unit_Type!.name)
                .Select(g => new CategoryTotal { Group = g.Key, Total = g.Sum(i => i.Count) })
                .ToListAsync();

            // Four fixed labels sorted largest first, so the example above orders them Bills,
            // Persons, Products, Other.
            var moneyByCategory = new[]
            {
                new CategoryTotal { Group = "Bills",    Total = billsTotal },
                new CategoryTotal { Group = "Persons",  Total = personsTotal },
                new CategoryTotal { Group = "Products", Total = productsTotal },
                new CategoryTotal { Group = "Other",    Total = otherExpensesTotal }
            }.OrderByDescending(x => x.Total).ToList();

            // TotalQuantitySold adds counts across all units (5 + 4 = 9 in the example), treating
            // a null group total as 0.
            return new GlobalDashboardDto
            {
                ParentId = brandId,
                ParentType = "Brand",
                TotalMoneySpent = total,
                CategoryWiseSpent = moneyByCategory,
                TotalQuantitySold = quantitiesByUnit.Sum(q => q.Total ?? 0),
                QuantityByUnit = quantitiesByUnit,
                PersonsExpense = personsTotal,
                LastUpdated = DateTime.UtcNow
            };
    }

    public async Task<GlobalDashboardDto> GetShopDashboardAsync(Guid shopId)
    {
            // Throws a plain Exception when the id matches no shop or only a soft-deleted one,
            // before any totals are queried.
            var shop = await _context.shops
                .Include(s => s.Brand)
                .FirstOrDefaultAsync(s => s.Id == shopId && !s.IsDeleted)
                ?? throw new Exception("Shop not found");

            // Same aggregation as the brand dashboard, but bills match on IDshope while the
            // financial and expense tables still match on IDParent.
            var billsTotal = _context.googelBills
                .Where(b => b.IDshope == shopId && b.IsDeleted == false)
                .Sum(b => (decimal?)b.Summary_PriceFinalWithtax) ?? 0;

            var personsTotal = _context.PersonsFinancials
                .Where(f => f.IDParent == shopId && !f.IsDeleted)
                .Sum(f => (decimal?)f.Cost) ?? 0;

            var productsTotal = _context.ProductFinancials
                .Where(f => f.IDParent == shopId && !f.IsDeleted)
                .Sum(f => (decimal?)f.Cost) ?? 0;

            var otherExpensesTotal = _context.OtherExpenses
                .Where(e => e.IDParent == shopId && !e.IsDeleted)
                .Sum(e => e.Amount);

            var total = billsTotal + personsTotal + productsTotal + otherExpensesTotal;

            var quantitiesByUnit = await _context.BillItems
                .Where(i => i.Bill!.IDshope == shopId && i.Bill!.IsDeleted == false)
                .GroupBy(i => i.Unit_Type!.name)
                .Select(g => new CategoryTotal { Group = g.Key, Total = g.Sum(i => i.Count) })
                .ToListAsync();

            // Other expenses are labelled "Shop Expenses" here rather than "Other".
            var moneyByCategory = new[]
            {
                new CategoryTotal { Group = "Bills",    Total = billsTotal },
                new CategoryTotal { Group = "Persons",  Total = personsTotal },
                new CategoryTotal { Group = "Products", Total = productsTotal },
                new CategoryTotal { Group = "Shop Expenses", Total = otherExpensesTotal }
            }.OrderByDescending(x => x.Total).ToList();

            return new GlobalDashboardDto
            {
                ParentId = shopId,
                ParentType = "Shop",
                TotalMoneySpent = total,
                CategoryWiseSpent = moneyByCategory,
                TotalQuantitySold = quantitiesByUnit.Sum(q => q.Total ?? 0),
                QuantityByUnit = quantitiesByUnit,
                PersonsExpense = personsTotal,
                LastUpdated = DateTime.UtcNow
            };
    }

    /// <summary>
    /// The shop's bills (IDshope is parentId, the shop's id) per month, labelled "Shop"; the type
    /// argument is not read.
    /// </summary>
    public async Task<List<MonthlyReportDto>> GetShopMonthlyReportAsync(
    Guid parentId, DateTime? from, DateTime? to, string? type)
    {
            var query = _context.googelBills
                .Where(b => b.IDshope == parentId && b.IsDeleted == false);

            // Both bounds are inclusive and each applies only when given, so with both null every
            // bill of the shop is read.
            if (from.HasValue) query = query.Where(b => b.CreateTime >= from.Value);
            if (to.HasValue) query = query.Where(b => b.CreateTime <= to.Value);

            // Only the needed columns are projected; the grouping below then runs in memory on the
            // loaded list.
            var bills = await query
                .Select(b => new
                {
                    b.CreateTime,
                    b.Summary_PriceFinalWithtax,
                    Items = b.BillItems.Select(i => new
                    {
                        i.ProductId,
                        i.Title,
                        Type = i.Unit_Type!.name,
                        i.Count,
                        i.Total_Price
                    })
                })
                .ToListAsync();

            // Grouping on year and month together keeps the same month of different years apart,
            // and the two sorts put groups in chronological order.
            return bills
     .GroupBy(b => new { b.CreateTime.Year, b.CreateTime.Month })
     .OrderBy(g => g.Key.Year)
     .ThenBy(g => g.Key.Month)
     .Select(g =>
     {
         // With a single category, TotalMoneySpent equals the month's summed bill totals.
         var moneyByCategory = new List<CategoryTotal>
         {
             new CategoryTotal { Group = "Bills", Total = g.Sum(b => b.Summary_PriceFinalWithtax) }
         };


         var quantitiesByUnit = g.SelectMany(b => b.Items)
             .GroupBy(i => i.Type)
             .Select(gr => new CategoryTotal { Group = gr.Key, Total = gr.Sum(i => i.Count) })
             .ToList();

         // Month reads year-month with the month padded to two digits, e.g. month 3 becomes "03".
         return new MonthlyReportDto
         {
             ParentId = parentId,
             ParentType = "Shop",
             Month = $"{g.Key.Year}-{g.Key.Month:D2}",
             TotalMoneySpent = moneyByCategory.Sum(c => c.Total ?? 0),
             TotalQuantityOrServed = quantitiesByUnit.Sum(q => q.Total ?? 0),
             CategoryWiseSpent = moneyByCategory,
             QuantityByUnit = quantitiesByUnit
         };
     }).ToList();


    }
}
