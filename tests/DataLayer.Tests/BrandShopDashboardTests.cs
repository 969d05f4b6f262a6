/*
 * Tests the dashboard repository's brand and shop totals and the shop's monthly report against
 * rows inserted through the context. One brand owns an open shop and a deleted one. Bills, person
 * costs, product costs and other expenses are linked by parent id, and deleted rows are added to
 * show they are left out. Bill builds a bill whose items hold a quantity per unit type. Money
 * totals come from each bill's final price, not from its item prices.
 */
using DataLayer.Repository.DashboardRepo;
using GarsaLia.Models.PrmsUtilityDbModels;

namespace DataLayer.Tests
{
    /// <summary>
    /// No job fills the brand and shop tables, so the tests insert their rows through the context.
    /// </summary>
    public class BrandShopDashboardTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public BrandShopDashboardTests(TestHost host) => _host = host;

        [Fact]
        public async Task Brand_and_shop_dashboards_sum_spending_and_quantities_and_the_monthly_report_groups_the_shops_bills()
        {
            var db = _host.Db();
            var brand = new Brand { Id = Guid.NewGuid() };
            var shop = new Shop { Id = Guid.NewGuid(), Brand = brand };
            var closed = new Shop { Id = Guid.NewGuid(), Brand = brand, IsDeleted = true };
            var (kg, pcs) = (new UnitType { Id = Guid.NewGuid(), name = "kg" }, new UnitType { Id = Guid.NewGuid(), name = "pcs" });
            // Item Total_Price is count × 2, but the asserted money totals match the bill totals
            // (100 + 40 + 50), not these item prices.
            GoogelBill Bill(decimal total, Guid? shopId, DateTime at, bool deleted = false, params (UnitType Unit, decimal Count)[] items) => new()
            {
                Id = Guid.NewGuid(), IDparnet = brand.Id, IDshope = shopId, Summary_PriceFinalWithtax = total, CreateTime = at, IsDeleted = deleted,
                BillItems = items.Select(i => new BillItem { Id = Guid.NewGuid(), Unit_Type = i.Unit, Count = i.Count, Title = i.Unit.name, Total_Price = i.Count * 2 }).ToList(),
            };
            var now = DateTime.UtcNow;
            // March of the previous year always falls in a different month from now, so the
            // monthly report has two groups.
            var march = new DateTime(now.Year - 1, 3, 10);
            db.AddRange(brand, shop, closed, kg, pcs,
                Bill(100, null, now, false, (kg, 3), (pcs, 2)), Bill(40, shop.Id, march, false, (kg, 1)), Bill(50, shop.Id, now, false, (kg, 5)), Bill(999, null, now, true, (kg, 100)),
                new PersonsFinancial { Id = Guid.NewGuid(), IDParent = brand.Id, Cost = 20 }, new PersonsFinancial { Id = Guid.NewGuid(), IDParent = shop.Id, Cost = 7 },
                new PersonsFinancial { Id = Guid.NewGuid(), IDParent = brand.Id, Cost = 1000, IsDeleted = true },
                new ProductFinancial { Id = Guid.NewGuid(), IDParent = brand.Id, Cost = 30 },
                new OtherExpense { Id = Guid.NewGuid(), IDParent = brand.Id, Amount = 5 }, new OtherExpense { Id = Guid.NewGuid(), IDParent = shop.Id, Amount = 2 });
            await db.SaveChangesAsync();
            var repo = _host.Get<IDashboardRepository>();

            var b = await repo.GetBrandDashboardAsync(brand.Id);
            // Brand totals count every non-deleted bill with the brand as parent, shop bills
            // included: 100 + 40 + 50 = 190. Adding 30 products, 20 persons and 5 other gives 245.
            // Persons counts only brand-parented rows, so 20 with the deleted 1000 skipped.
            // Quantity is 3 + 2 + 1 + 5 = 11.
            Assert.Equal((brand.Id, "Brand", 245m, 20m, 11m), (b.ParentId, b.ParentType, b.TotalMoneySpent, b.PersonsExpense, b.TotalQuantitySold));
            Assert.Equal(new[] { ("Bills", 190m), ("Products", 30m), ("Persons", 20m), ("Other", 5m) }, b.CategoryWiseSpent!.Select(c => (c.Group, c.Total!.Value)));
            // Per unit: kg 3 + 1 + 5 = 9 and pcs 2; the deleted bill's 100 kg are left out.
            Assert.Equal(new[] { ("kg", 9m), ("pcs", 2m) }, b.QuantityByUnit!.OrderBy(q => q.Group).Select(q => (q.Group, q.Total!.Value)));

            var s = await repo.GetShopDashboardAsync(shop.Id);
            // The shop's own rows: bills 40 + 50 = 90, persons 7 and shop expenses 2, totalling
            // 99. Quantity is 1 + 5 = 6.
            Assert.Equal((shop.Id, "Shop", 99m, 7m, 6m), (s.ParentId, s.ParentType, s.TotalMoneySpent, s.PersonsExpense, s.TotalQuantitySold));
            // The categories come in a fixed order, and Products still appears with 0.
            Assert.Equal(new[] { ("Bills", 90m), ("Persons", 7m), ("Shop Expenses", 2m), ("Products", 0m) }, s.CategoryWiseSpent!.Select(c => (c.Group, c.Total!.Value)));
            // Both a deleted shop and an unknown id throw a plain Exception with the same message.
            foreach (var id in new[] { closed.Id, Guid.NewGuid() })
                Assert.Equal("Shop not found", (await Assert.ThrowsAsync<Exception>(() => repo.GetShopDashboardAsync(id))).Message);

            var months = await repo.GetShopMonthlyReportAsync(shop.Id, null, null, null);
            // Months are keyed as yyyy-MM in ascending order, each with its bill total and item
            // quantity.
            Assert.Equal(new[] { ($"{march:yyyy-MM}", 40m, 1m), ($"{now:yyyy-MM}", 50m, 5m) }, months.Select(m => (m.Month!, m.TotalMoneySpent, m.TotalQuantityOrServed)));
            Assert.All(months, m => Assert.Equal((shop.Id, "Shop"), (m.ParentId!.Value, m.ParentType!)));
            // A range of one day around now with "monthly" leaves only the current month, whose
            // bill holds 5 kg.
            var recent = Assert.Single(await repo.GetShopMonthlyReportAsync(shop.Id, now.AddDays(-1), now.AddDays(1), "monthly"));
            Assert.Equal(new[] { ("kg", 5m) }, recent.QuantityByUnit!.Select(q => (q.Group, q.Total!.Value)));
        }
    }
}
