/*
 * Checks that Helper.GetRecordsByPaging follows a QueryExpression across pages, returning every
 * matching row and none of the others.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetRecordsByPagingReturnsEveryMatchingRowPastOnePage()
        {
            var org = new Pipeline().Org;
            for (int i = 0; i < 10001; i++) org.Create(new Entity("contact") { ["lastname"] = "Match" });
            org.Create(new Entity("contact") { ["lastname"] = "Other" });

            var query = new QueryExpression("contact") { ColumnSet = new ColumnSet("lastname") };
            query.Criteria.AddCondition("lastname", ConditionOperator.Equal, "Match");
            var rows = Helper.GetRecordsByPaging(org, query);

            // If the Other row were returned, the distinct count would be 10002.
            Assert.Equal(10001, rows.Select(r => r.Id).Distinct().Count());
            // 10001 rows take exactly three pages only with a page size from 3334 to 5000, and the
            // helper leaves the query on its last page.
            Assert.Equal(3, query.PageInfo.PageNumber);
        }
    }
}
