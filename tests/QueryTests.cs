using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class QueryTests : IClassFixture<CourierSites>
    {
        public static IEnumerable<object[]> Couriers =
            new[] { "APEX", "CCES", "CRE", "CYExp", "Fedex", "HTKY", "STO", "Ttkdex", "ZTO" }.Select(s => new object[] { s });

        [Theory]
        [MemberData(nameof(Couriers))]
        public void QueryGivesTheWaybillsFieldsAndSteps(string strCourier)
        {
            List<string[]> lstRows = CourierSites.Rows(strCourier);
            string strWaybill = lstRows[lstRows.Count - 1][0];
            CourierSites.AssertCells(lstRows, strWaybill, CourierSites.Load(strCourier).GetHtmlContent(strWaybill));
        }

        [Theory]
        [MemberData(nameof(Couriers))]
        public void WaybillNotInTheDataIsNotFound(string strCourier)
        {
            Assert.Equal(CourierSites.NotFound, CourierSites.Load(strCourier).GetHtmlContent("999999"));
        }

        [Fact]
        public void CreReadsAsManyRecordsAsTheCountSays()
        {
            // 00581267 has three records, which come out split by two separators.
            List<string[]> lstRows = CourierSites.Rows("CRE").Where(r => r[0] == "00581267").ToList();
            string[] arrRecords = CourierSites.Load("CRE").GetHtmlContent("00581267").Split(new[] { "----------------------------" }, StringSplitOptions.None);
            Assert.Equal(3, lstRows.Count);
            Assert.Equal(3, arrRecords.Length);
            for (int i = 0; i < 3; i++)
            {
                CourierSites.AssertCells(new List<string[]> { lstRows[i] }, "00581267", arrRecords[i]);
            }
        }
    }
}
