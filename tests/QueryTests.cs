/*
 * Runs the courier parts against the local courier sites that the CourierSites fixture starts once
 * for the class. For a known waybill, the part's text must hold that waybill's cells from
 * couriers.tsv, in order. An unknown waybill must give the not-found text. EMS and SF must first
 * fetch their picture and then query with the fixture's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IQuery;
using Xunit;

namespace Tests
{
    public class QueryTests : IClassFixture<CourierSites>
    {
        /// <summary>
        /// Each courier name becomes one argument array for the theories below.
        /// </summary>
        public static IEnumerable<object[]> Couriers =
            new[] { "APEX", "CCES", "CRE", "CYExp", "Fedex", "HTKY", "STO", "Ttkdex", "ZTO" }.Select(s => new object[] { s });

        [Theory]
        [MemberData(nameof(Couriers))]
        public void QueryGivesTheWaybillsFieldsAndSteps(string strCourier)
        {
            List<string[]> lstRows = CourierSites.Rows(strCourier);
            // Takes the waybill from the last row; AssertCells then checks every row with that
            // waybill, not only the last one.
            string strWaybill = lstRows[lstRows.Count - 1][0];
            // Queries QueriesInARow times with a freshly loaded part each time.
            for (int i = 0; i < CourierSites.QueriesInARow; i++)
            {
                CourierSites.AssertCells(lstRows, strWaybill, CourierSites.Load(strCourier).GetHtmlContent(strWaybill));
            }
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
            // Splitting on the separator gives one more piece than there are separators, so three
            // records need exactly two separators.
            string[] arrRecords = CourierSites.Load("CRE").GetHtmlContent("00581267").Split(new[] { "----------------------------" }, StringSplitOptions.None);
            Assert.Equal(3, lstRows.Count);
            Assert.Equal(3, arrRecords.Length);
            for (int i = 0; i < 3; i++)
            {
                // Record i is checked against row i alone, so the records must come out in the
                // rows' order.
                CourierSites.AssertCells(new List<string[]> { lstRows[i] }, "00581267", arrRecords[i]);
            }
        }

        [Fact]
        public void EmsQueriesWithTheCodeFromItsPicture()
        {
            List<string[]> lstRows = CourierSites.Rows("EMS");
            string strWaybill = lstRows[lstRows.Count - 1][0];
            for (int i = 0; i < CourierSites.QueriesInARow; i++)
            {
                // The cast reaches the EMS overload that takes the code as an argument instead of
                // through ValidateCode.
                QueryInEMS.DataSpiderBuilder objEms = (QueryInEMS.DataSpiderBuilder)CourierSites.Load("EMS");
                Assert.NotNull(objEms.GetWebImage());
                CourierSites.AssertCells(lstRows, strWaybill, objEms.GetHtmlContent(strWaybill, CourierSites.Captcha));
            }
        }

        [Fact]
        public void SfQueriesWithTheCodeFromItsPicture()
        {
            List<string[]> lstRows = CourierSites.Rows("SF");
            string strWaybill = lstRows[lstRows.Count - 1][0];
            for (int i = 0; i < CourierSites.QueriesInARow; i++)
            {
                IQueryExpress objSf = CourierSites.Load("SF");
                Assert.NotNull(objSf.GetWebImage());
                objSf.ValidateCode = CourierSites.Captcha;
                CourierSites.AssertCells(lstRows, strWaybill, objSf.GetHtmlContent(strWaybill));
            }
        }

        [Theory]
        [InlineData("EMS")]
        [InlineData("SF")]
        public void WrongCodeIsNotFound(string strCourier)
        {
            List<string[]> lstRows = CourierSites.Rows(strCourier);
            IQueryExpress objQuery = CourierSites.Load(strCourier);
            Assert.NotNull(objQuery.GetWebImage());
            // "1111" is not the fixture's code, so the query must come back as the not-found text.
            objQuery.ValidateCode = "1111";
            Assert.Equal(CourierSites.NotFound, objQuery.GetHtmlContent(lstRows[0][0]));
        }
    }
}
