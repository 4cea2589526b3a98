using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Generating a month's piece-rate payroll: SavePayPiecework(Month, Year).
    /// </summary>
    public class MonthPayrollTests : PayrollTest
    {
        [Fact]
        public void MonthIsGeneratedForTheStaffOfThePlan()
        {
            ProduceMarch();
            Exec(@"insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values
                     (51, 5, 1, '2026-03-15', 1, 1, 0), (51, 7, 0, null, 1, 1, 0), (51, 9, 1, '2026-04-02', 1, 1, 0)");
            Assert.True(PAMModuleDAL.SavePayPiecework(3, 2026, User) > 0);

            DataRow ann = Query("select * from TP_PAR_Piecework where StaffID = 51").Rows.Cast<DataRow>().Single();
            Assert.Equal((4, 1.5m, 1, 2m, 10, 0.9m, 2m, 8m), ((int)ann["PieceworkNum"], (decimal)ann["PieceCoefficient"], (int)ann["UnqualifiedNum"],
                (decimal)ann["UnqualifiedCoefficient"], (int)ann["QualityBaseNum"], (decimal)ann["QualityRate"], (decimal)ann["QualityWages"], (decimal)ann["Amount"]));
            Assert.Equal(6m, Scalar("select Amount from TP_PAR_Piecework where StaffID = 52"));

            DataTable payroll = Query("select StaffID, Piecework, AdminEXA, TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' order by StaffID");
            Assert.Equal(new[] { (51, 8m, 5m, 13m), (52, 6m, 0m, 6m) },
                payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1], (decimal)r[2], (decimal)r[3])));
            Assert.Equal(new DateTime(2026, 3, 1), Scalar("select BeginDate from TP_PAR_PayrollAccount where YYYYMM = '202603'"));
            Assert.Equal(new DateTime(2026, 3, 31, 23, 59, 59), Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 5"));
            Assert.Equal("5:1 7:0 9:0", string.Join(" ", Query("select Amount, SettlementFlag from TP_PAD_AdminEXA order by Amount").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
        }

        [Fact]
        public void SettledMonthIsRefused()
        {
            ProduceMarch();
            PAMModuleDAL.SavePayPiecework(3, 2026, User);
            Exec("update TP_PAR_Payroll set Piecework = 100");
            Assert.Equal(-99, PAMModuleDAL.SavePayPiecework(3, 2026, User));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Payroll where Piecework = 100"));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Piecework"));
        }

        [Fact]
        public void NextMonthCountsOnlyItsOwnProduction()
        {
            ProduceMarch();
            PAMModuleDAL.SavePayPiecework(3, 2026, User);
            Produce("2026-04-08", 31, 71, (31, "2001", 1));
            PAMModuleDAL.SavePayPiecework(4, 2026, User);

            DataRow ann = Query("select PieceworkNum, Amount from TP_PAR_Piecework where YYYYMM = '202604'").Rows.Cast<DataRow>().Single();
            Assert.Equal((1, 1.5m), ((int)ann[0], (decimal)ann[1]));
            Assert.Equal(1.5m, Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202604' and StaffID = 51"));
            Assert.Equal(8m, Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' and StaffID = 51"));
        }

        [Fact]
        public void EveryActivePayPlanIsPaid()
        {
            Exec(@"insert into TP_PAS_PayPlan values (2, 'Plan B', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 2, '3');
                   insert into TP_MST_Jobs values (12, 'Glazer', 'J02');
                   insert into TP_PAM_JobsPayPlan values (12, 2);
                   insert into TP_HR_Staff values (53, 'S03', 'Cid', 12, 1, '2020-01-01', null, null, 1, 1);
                   insert into TP_MST_User values (74, 'Cid', 'U74');
                   insert into TP_MST_UserStaff values (74, 53);
                   insert into TP_PAT_Piecework (PieceTacticsID, PayPlanID, PieceType, PieceTacticsName, PieceCoefficient, DamageFlag, DamageCoefficient,
                     UnqualifiedFlag, UnqualifiedCoefficient, QualifiedFlag, QualifiedCoefficient, AccountID) values (82, 2, 0, 'Glazing', 1, 0, 0, 1, 0, 1, 0, 1);
                   insert into TP_PAT_PieceProcedure values (82, 32, 1);");
            ProduceMarch();
            Produce("2026-03-12", 32, 74, (41, "3001", 1), (42, "3002", 1));
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable payroll = Query("select StaffID, TotalAmount from TP_PAR_Payroll order by StaffID");
            Assert.Equal(new[] { (51, 8m), (52, 6m), (53, 2m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1])));
        }
    
        [Fact]
        public void PayrollRowsAddedToLaterKeepNoAdjustment()
        {
            Exec(@"insert into TP_PAS_PayPlan values (2, 'Plan B', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 2, '3');
                   insert into TP_PAM_JobsPayPlan values (11, 2);
                   insert into TP_MST_User values (75, 'Ann too', 'U75');
                   insert into TP_MST_UserStaff values (75, 51);
                   insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values
                     (51, 5, 1, '2026-03-15', 1, 1, 0), (52, 4, 1, '2026-03-15', 1, 1, 0)");
            ProduceMarch();
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable payroll = Query("select StaffID, AdminEXA, ADAmount from TP_PAR_Payroll order by StaffID");
            Assert.Equal(new[] { (51, 0m), (52, 0m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[2])));
            Assert.True((decimal)payroll.Rows[1]["AdminEXA"] > 4m);
        }
    }
}
