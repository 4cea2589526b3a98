/*
 * Tests the review stage of a month generated by SavePayPiecework: listing it, reading one staff
 * member's detail, adding adjustments, approving rows, and reopening it with ChangePayPiecework.
 * The constructor gives Ann a second user and an approved commission of 5, produces the March
 * fixture and generates March before each test. Each test therefore starts from two March payroll
 * rows, one for Ann and one for Bob.
 */
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Reviewing, adjusting, approving and reopening a generated month.
    /// </summary>
    public class ReviewTests : PayrollTest
    {
        public ReviewTests()
        {
            Exec(@"insert into TP_MST_User values (75, 'Ann too', 'U75');
                   insert into TP_MST_UserStaff values (75, 51);
                   insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values (51, 5, 1, '2026-03-15', 1, 1, 0);");
            ProduceMarch();
            // No period is passed here. The reopen theory shows the month's first day following
            // the settlement-day setting.
            PAMModuleDAL.SavePayPiecework(3, 2026, User);
        }

        [Fact]
        public void MonthIsListedWithStaffStatusAndUsers()
        {
            DataTable payroll = PAMModuleDAL.GetPayroll("202603", User).Tables[0];
            Assert.Equal(2, payroll.Rows.Count);
            // Sel is 0 on every row until the caller selects rows for approval.
            DataRow ann = payroll.Select("StaffID=51").Single();
            Assert.Equal(("Ann", "S01", 0, "待审核"), ((string)ann["StaffName"], (string)ann["StaffCode"], (int)ann["Sel"], (string)ann["AuditStatusName"]));
            // usercode joins the codes of both of Ann's users with commas in no fixed order, so
            // the test sorts them before comparing.
            Assert.Equal(new[] { "U71", "U75" }, ((string)ann["usercode"]).Split(',').OrderBy(c => c));
            // A month with no payroll lists no rows.
            Assert.Empty(PAMModuleDAL.GetPayroll("202604", User).Tables[0].Rows);
        }

        [Fact]
        public void StaffDetailHasItsFourNamedTables()
        {
            DataSet info = PAMModuleDAL.GetPayrollInfo("202603", 52, User);
            // The detail tables come back in this order and under these names.
            Assert.Equal(new[] { "TP_PAR_Piecework", "TP_PAR_DamageSubsidy", "TP_PAR_RepairSubsidy", "TP_PAR_QualityASS" },
                info.Tables.Cast<DataTable>().Select(t => t.TableName));
            DataRow piecework = info.Tables["TP_PAR_Piecework"].Rows.Cast<DataRow>().Single();
            Assert.Equal(("试用", "正常", 1.5m, 100m, "Plan A", "Standard", "Basin"),
                ((string)piecework["StaffFlag"], (string)piecework["GoodsFlag"], (decimal)piecework["PieceCoefficient"], (decimal)piecework["QualityRate"],
                 (string)piecework["PayPlanName"], (string)piecework["PieceTacticsName"], (string)piecework["WagesTypeName"]));
            Assert.Equal("Bob", info.Tables["TP_PAR_DamageSubsidy"].Rows.Cast<DataRow>().Single()["StaffName"]);
            Assert.Single(info.Tables["TP_PAR_RepairSubsidy"].Rows);
            Assert.Empty(info.Tables["TP_PAR_QualityASS"].Rows);
        }

        [Fact]
        public void AdjustmentIsAddedWhilePending()
        {
            DataTable payroll = PAMModuleDAL.GetPayroll("202603", User).Tables[0];
            DataRow bob = payroll.Select("StaffID=52").Single();
            // Bob's total is 16 with an adjustment of 10, then 10 when the same table is saved
            // again with 4. So the total is recomputed from a base of 6 each time, not added to.
            bob["ADAmount"] = 10m;
            bob["Remarks"] = "night shifts";
            Assert.Equal(1, PAMModuleDAL.SavePayrollChange(payroll, User));
            DataRow saved = Query("select ADAmount, TotalAmount, Remarks from TP_PAR_Payroll where StaffID = 52").Rows[0];
            Assert.Equal((10m, 16m, "night shifts"), ((decimal)saved[0], (decimal)saved[1], (string)saved[2]));
            bob["ADAmount"] = 4m;
            Assert.Equal(1, PAMModuleDAL.SavePayrollChange(payroll, User));
            Assert.Equal(10m, Scalar("select TotalAmount from TP_PAR_Payroll where StaffID = 52"));

            // Once rows are approved they are left unchanged and 0 is returned. A null table or
            // one with no rows gives -1.
            Exec("update TP_PAR_Payroll set AuditStatus = 1");
            Assert.Equal(0, PAMModuleDAL.SavePayrollChange(payroll, User));
            Assert.Equal(-1, PAMModuleDAL.SavePayrollChange(null, User));
            Assert.Equal(-1, PAMModuleDAL.SavePayrollChange(payroll.Clone(), User));
        }

        [Fact]
        public void SelectedRowsAreApprovedAndTheOthersSetBack()
        {
            // Bob starts approved and unselected, Ann pending and selected. The save touches both
            // rows and returns 2.
            Exec("update TP_PAR_Payroll set AuditStatus = 1 where StaffID = 52");
            DataTable payroll = PAMModuleDAL.GetPayroll("202603", User).Tables[0];
            payroll.Select("StaffID=51").Single()["Sel"] = 1;
            Assert.Equal(2, PAMModuleDAL.SavePayrollAuditStatus(payroll, User));

            DataTable saved = Query("select StaffID, AuditStatus, Auditor, AuditlDate is not null from TP_PAR_Payroll order by StaffID");
            // Ann becomes approved and Bob goes back to pending. Both rows get auditor 7 and an
            // audit date.
            Assert.Equal(new[] { (51, 1, 7, true), (52, 0, 7, true) }, saved.Rows.Cast<DataRow>().Select(r => ((int)r[0], (int)r[1], (int)r[2], (bool)r[3])));
            Assert.Equal("审核通过", PAMModuleDAL.GetPayroll("202603", User).Tables[0].Select("StaffID=51")[0]["AuditStatusName"]);
        }

        /// <summary>
        /// With settlement day 20 the March period starts on 21 February. With the month-end
        /// setting or 0 it starts on 1 March.
        /// </summary>
        [Theory]
        [InlineData("月末", "2026-03-01")]
        [InlineData("0", "2026-03-01")]
        [InlineData("20", "2026-02-21")]
        public void ReopenedMonthGoesBackToTheMonthBefore(string settlementDay, string firstDay)
        {
            Exec($"update TP_MST_SystemSetting set SettingValue = '{settlementDay}'");
            // February is generated first so that reopening March has an earlier month to fall
            // back to.
            PAMModuleDAL.SavePayPiecework(2, 2026, User);
            // A piece is produced on March's first day, then every production row is marked
            // settled.
            Produce(firstDay, 31, 72, (99, "1099", 1));
            Exec("update TP_PM_ProductionData set SettlementFlag = 1");
            // These values are kept to compare after reopening and regenerating.
            object february = Scalar("select CreateTime from TP_PAR_PayrollAccount where YYYYMM = '202602'");
            object march = Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' and StaffID = 51");

            // Reopening deletes March's payroll, piecework and account rows but keeps February's
            // two payroll rows. It clears the settlement flags of production and commission, sets
            // system date type 2 back to February's CreateTime, and sets type 5 to 1 February 2026
            // 23:59:59 for every settlement day.
            Assert.True(PAMModuleDAL.ChangePayPiecework("202603", User) > 0);
            Assert.Equal(0L, Scalar("select (select count(*) from TP_PAR_Payroll where YYYYMM = '202603') + (select count(*) from TP_PAR_Piecework where YYYYMM = '202603') + (select count(*) from TP_PAR_PayrollAccount where YYYYMM = '202603')"));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Payroll where YYYYMM = '202602'"));
            Assert.Equal(0L, Scalar("select count(*) from TP_PM_ProductionData where SettlementFlag = 1"));
            Assert.Equal(0, Scalar("select SettlementFlag from TP_PAD_AdminEXA"));
            Assert.Equal(february, Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 2"));
            Assert.Equal(new DateTime(2026, 2, 1, 23, 59, 59), Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 5"));

            // Regenerating March gives Ann the same total as before the reopen.
            Assert.True(PAMModuleDAL.SavePayPiecework(3, 2026, User) > 0);
            Assert.Equal(march, Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' and StaffID = 51"));
        }

        [Fact]
        public void ReopeningTheOnlyMonthGoesBackToTheFirstSettlement()
        {
            // Account 2 has its own March rows: staff 91's account, payroll and piecework rows.
            Exec(@"insert into TP_HR_Staff (StaffID, StaffName, AccountID, ValueFlag) values (91, 'Other', 2, 1);
                   insert into TP_PAR_PayrollAccount (YYYYMM, AccountID) values ('202603', 2);
                   insert into TP_PAR_Payroll (YYYYMM, StaffID, Piecework, DamageSubsidy, RepairSubsidy, QualityEXA, AdminEXA, AccountID) values ('202603', 91, 1, 0, 0, 0, 0, 2);
                   insert into TP_PAR_Piecework (YYYYMM, StaffID) values ('202603', 91);");
            // Account 1 has no earlier month, so its March rows go while account 2's three rows
            // stay. Both system dates fall back to 1 January 2000.
            Assert.True(PAMModuleDAL.ChangePayPiecework("202603", User) > 0);
            Assert.Equal(0L, Scalar("select count(*) from TP_PAR_Payroll where AccountID = 1"));
            Assert.Equal(0, Scalar("select SettlementFlag from TP_PAD_AdminEXA"));
            Assert.Equal(3L, Scalar("select (select count(*) from TP_PAR_PayrollAccount) + (select count(*) from TP_PAR_Payroll) + (select count(*) from TP_PAR_Piecework)"));
            Assert.Equal(new DateTime(2000, 1, 1), Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 2"));
            Assert.Equal(new DateTime(2000, 1, 1, 23, 59, 59), Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 5"));
        }
    }
}
