/*
 * Checks month payroll generation end to end. Each test stores production and pay settings, calls
 * SavePayPiecework for a month and year, then reads the piecework, quality, payroll and
 * month-record tables back directly. Production comes from the base class's ProduceMarch and
 * Produce helpers. Expected amounts pin down how pieces, subsidies, quality rewards and approved
 * adjustments are summed per staff member. They also pin down which days belong to a month and
 * that a generated month is not generated again.
 */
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
        /// <summary>
        /// Adds old goods 22, started in 2020, under wage type 2, and goods 23, started today,
        /// under wage type 1. It also adds tactic 81's wage row for type 2: standard wages 20,
        /// damage subsidy rate 0.5 and repair subsidy rate 0.1.
        /// </summary>
        public MonthPayrollTests()
        {
            Exec(@"insert into TP_MST_Goods values (22, 'G-200', 'Tank', '2020-01-01'), (23, 'G-300', 'New basin', current_date);
                   insert into TP_PAM_WagesType (WagesTypeID, WagesTypeName, AccountID, ValueFlag) values (2, 'Tank', 1, 1);
                   insert into TP_PAM_GoodsWagesType values (22, 2), (23, 1);
                   insert into TP_PAT_Wages (PieceTacticsID, WagesTypeID, StandardWages, DamageSubsidyRate, DamageSubsidy, RSuperiorCoefficient,
                     RQualifiedCoefficient, RepairSubsidyRate, RepairSubsidy) values (81, 2, 20, 0.5, 0, 1, 1, 0.1, 0);");
        }

        [Fact]
        public void MonthIsGeneratedForTheStaffOfThePlan()
        {
            ProduceMarch();
            Exec(@"insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values
                     (51, 5, 1, '2026-03-15', 1, 1, 0), (51, 7, 0, null, 1, 1, 0), (51, 9, 1, '2026-04-02', 1, 1, 0)");
            // Of Ann's three adjustments, only the approved one dated in March, 5, belongs to the
            // month; the unapproved 7 and the April-approved 9 do not.
            Assert.True(PAMModuleDAL.SavePayPiecework(3, 2026, User) > 0);

            DataRow ann = Query("select * from TP_PAR_Piecework where StaffID = 51").Rows.Cast<DataRow>().Single();
            // Ann's piecework row has 4 pieces at coefficient 1.5, 1 unqualified piece at 2, and
            // 10 quality-base pieces at pass rate 0.9. It also has quality wages of 2 and an
            // amount of 8.
            Assert.Equal((4, 1.5m, 1, 2m, 10, 0.9m, 2m, 8m), ((int)ann["PieceworkNum"], (decimal)ann["PieceCoefficient"], (int)ann["UnqualifiedNum"],
                (decimal)ann["UnqualifiedCoefficient"], (int)ann["QualityBaseNum"], (decimal)ann["QualityRate"], (decimal)ann["QualityWages"], (decimal)ann["Amount"]));
            Assert.Equal(6m, Scalar("select Amount from TP_PAR_Piecework where StaffID = 52"));

            // Totals add piecework and approved adjustments: Ann 8 + 5 = 13, Bob 6 + 0 = 6.
            DataTable payroll = Query("select StaffID, Piecework, AdminEXA, TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' order by StaffID");
            Assert.Equal(new[] { (51, 8m, 5m, 13m), (52, 6m, 0m, 6m) },
                payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1], (decimal)r[2], (decimal)r[3])));
            // The month record starts on the 1st. System date 5, which DbTest resets to 2000-01-01
            // 23:59:59, moves to the last second of March.
            Assert.Equal(new DateTime(2026, 3, 1), Scalar("select BeginDate from TP_PAR_PayrollAccount where YYYYMM = '202603'"));
            Assert.Equal(new DateTime(2026, 3, 31, 23, 59, 59), Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 5"));
            // Only the adjustment paid this month, 5, is marked settled; 7 and 9 stay open.
            Assert.Equal("5:1 7:0 9:0", string.Join(" ", Query("select Amount, SettlementFlag from TP_PAD_AdminEXA order by Amount").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
        }

        [Fact]
        public void SettledMonthIsRefused()
        {
            ProduceMarch();
            // A month record of account 2 does not block account 1's first generation.
            Exec("insert into TP_PAR_PayrollAccount (YYYYMM, AccountID) values ('202603', 2)");
            Assert.True(PAMModuleDAL.SavePayPiecework(3, 2026, User) > 0);
            // The changed rows show that the refused second call, which returns -99, rewrites
            // nothing: both payroll rows keep 100, and piecework still has two rows.
            Exec("update TP_PAR_Payroll set Piecework = 100");
            Assert.Equal(-99, PAMModuleDAL.SavePayPiecework(3, 2026, User));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Payroll where Piecework = 100"));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Piecework"));
        }

        [Theory]
        [InlineData("月末", "2026-04-01")]
        [InlineData("20", "2026-03-21")]
        public void NextMonthCountsOnlyItsOwnProduction(string settlementDay, string firstDay)
        {
            // The setting decides where a month starts: with 20, April runs from 2026-03-21; with
            // the other value, it runs from 2026-04-01.
            Exec($"update TP_MST_SystemSetting set SettingValue = '{settlementDay}'");
            ProduceMarch();
            PAMModuleDAL.SavePayPiecework(3, 2026, User);
            // One piece is produced on April's first day. April must count just that piece, worth
            // 1.5, while March's total for Ann stays 8.
            Produce(firstDay, 31, 71, (31, "2001", 1));
            PAMModuleDAL.SavePayPiecework(4, 2026, User);

            DataRow ann = Query("select PieceworkNum, Amount from TP_PAR_Piecework where YYYYMM = '202604'").Rows.Cast<DataRow>().Single();
            Assert.Equal((1, 1.5m), ((int)ann[0], (decimal)ann[1]));
            Assert.Equal(1.5m, Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202604' and StaffID = 51"));
            Assert.Equal(8m, Scalar("select TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' and StaffID = 51"));
        }

        [Fact]
        public void EveryActivePayPlanIsPaid()
        {
            // A second active plan adds staff 53, and all three staff are paid under a single
            // month record.
            AddPlanB();
            ProduceMarch();
            Produce("2026-03-12", 32, 74, (41, "3001", 1), (42, "3002", 7));
            Exec(@"insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (2, 42, '3002', 21, 74, 41, 1, 1, '2026-03-12 11:00')");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable payroll = Query("select StaffID, TotalAmount from TP_PAR_Payroll order by StaffID");
            Assert.Equal(new[] { (51, 8m), (52, 6m), (53, 1m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1])));
            Assert.Equal(1L, Scalar("select count(*) from TP_PAR_PayrollAccount"));
        }
    
        [Fact]
        public void RepairSubsidyCountsThePiecesOfEveryWagesType()
        {
            Produce("2026-03-10", 31, 71, (1, "A1001", 1), (2, "A1002", 1), (3, "A1003", 1));
            // The third piece moves to goods 22 of wage type 2, so the expected subsidy of 4
            // includes special repairs of two wage types.
            Exec(@"update TP_PM_ProductionData set GoodsID = 22 where ProductionDataID = 3;
                   insert into TP_PM_FinishedProduct (BarCode, SpecialRepairFlag, GoodsLevelTypeID, GoodsID, AccountID, ValueFlag, CreateTime) values
                     ('A1001', 1, 4, 21, 1, 1, '2026-03-20'), ('A1002', 1, 5, 21, 1, 1, '2026-03-20'), ('A1003', 1, 5, 22, 1, 1, '2026-03-20')");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            Assert.Equal(4m, Scalar("select RepairSubsidy from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void DamageSubsidyPaysAPieceUnderItsOwnWagesTypeOnly()
        {
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1));
            // Only piece 1001, of goods 21, is scrapped, and the other piece moves to goods 22 of
            // wage type 2. The expected 5 pays the scrap under its own wage type alone.
            Exec(@"update TP_PM_ProductionData set GoodsID = 22 where ProductionDataID = 2;
                   insert into TP_PM_ScrapProduct (ScrapProductID, BarCode, GoodsID, GroutingDate, AuditStatus, AccountID, ValueFlag, CreateTime)
                     values (1, '1001', 21, '2026-03-10', 1, 1, 1, '2026-03-12')");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            Assert.Equal(5m, Scalar("select DamageSubsidy from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void GradedTacticCountsEachPieceUnderItsOwnGoodsFlag()
        {
            // These lines make tactic 81 graded by setting PieceType to 1 and giving it a quality
            // tier row.
            Exec(@"update TP_PAT_Piecework set PieceType = 1;
                   insert into TP_PAT_QualityWages values (81, 1, 1, 0, 3)");
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1));
            // Both barcodes are produced again in another procedure, and 1002 becomes goods 23.
            // Each piece must count once, under its own goods flag, for 2 pieces in all.
            Produce("2026-03-11", 33, 71, (3, "1001", 1), (4, "1002", 1));
            Exec("update TP_PM_ProductionData set GoodsID = 23 where BarCode = '1002'");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            Assert.Equal(2L, Scalar("select sum(PieceworkNum) from TP_PAR_Piecework where StaffID = 51"));
            Assert.Equal(9m, Scalar("select Piecework from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void GradedTacticPaysTheTierAtOrBelowThePassRateOfEachGoodsFlag()
        {
            Exec(@"update TP_PAT_Piecework set PieceType = 1;
                   insert into TP_PAT_QualityWages values (81, 1, 1, 0, 3)");
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1), (3, "1003", 1));
            Produce("2026-03-11", 33, 71, (4, "1001", 1), (5, "1002", 1), (6, "1003", 7));
            // This leaves 1001 as the only piece of old goods, and logs the defect against 1003's
            // record from the second day.
            Exec(@"update TP_PM_ProductionData set GoodsID = 23 where BarCode in ('1002', '1003');
                   insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (1, 6, '1003', 23, 71, 41, 1, 1, '2026-03-11 11:00')");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            // New goods (2 pieces, one a special return): pass rate 2/3, tier 0 pays 1 a piece,
            // (3 - 2) * 1 = 1. Old goods: pass rate 1, tier 1 pays 3, 1.5 * 3 = 4.5.
            Assert.Equal(5.5m, Scalar("select Piecework from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void ProductionOfAUserLinkedToTwoStaffIsSplitBetweenThem()
        {
            // Adds user-to-staff links for users 70 and 72, and quality tactic 91 on plan 1 with a
            // reward row. It also adds a defect recorded against user 72.
            Exec(@"insert into TP_MST_User values (70, 'Bob too', 'U70');
                   insert into TP_MST_UserStaff values (70, 52), (72, 51);
                   insert into TP_PAT_QualityASS (QualityASSTacticsID, QualityTacticsName, PayPlanID, DefectFine, AccountID) values (91, 'Defects', 1, 41, 1);
                   insert into TP_PAT_QualityReward values (91, 1, 0, 4);
                   insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (2, 5, '1005', 21, 72, 41, 1, 1, '2026-03-10 11:00')");
            ProduceMarch();
            Exec("update TP_PM_ProductionData set BarCode = 'A' || BarCode; update TP_PM_Defect set BarCode = 'A' || BarCode");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable payroll = Query("select StaffID, Piecework, QualityEXA, TotalAmount from TP_PAR_Payroll order by StaffID");
            // Each total is piecework plus quality reward: Ann 11 + 6 = 17, Bob 3 + 2 = 5.
            Assert.Equal(new[] { (51, 11m, 6m, 17m), (52, 3m, 2m, 5m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1], (decimal)r[2], (decimal)r[3])));
        }

        [Fact]
        public void QualityRulePaysTheRewardOfEachWagesType()
        {
            Exec(@"insert into TP_PAT_QualityASS (QualityASSTacticsID, QualityTacticsName, PayPlanID, DefectFine, AccountID) values (91, 'Defects', 1, 41, 1);
                   insert into TP_PAT_QualityReward values (91, 1, 0, 4), (91, 2, 0, 6);");
            ProduceMarch();
            Produce("2026-03-10", 31, 71, (30, "1010", 1));
            // Piece 1010 becomes goods 22, of wage type 2, and gets a defect. Ann therefore earns
            // a reward under each wage type, and QualityEXA sums them: 4 + 6 = 10.
            Exec(@"update TP_PM_ProductionData set GoodsID = 22 where BarCode = '1010';
                   insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (2, 30, '1010', 22, 71, 41, 1, 1, '2026-03-10 11:00')");
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable rewards = Query("select WagesTypeID, Amount from TP_PAR_QualityASS where StaffID = 51 order by WagesTypeID");
            Assert.Equal(new[] { (1, 4m), (2, 6m) }, rewards.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1])));
            Assert.Equal(10m, Scalar("select QualityEXA from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void GoodsStartedOnAMonthsLastDayAreNewUntilTheTargetMonthsLastDay()
        {
            // Goods 21 starts on 28 February, and the new-goods months setting is 1. Counting to
            // the target month's last day rather than to 28 March keeps a piece made on 29 March
            // as new goods, flag 1.
            Exec("update TP_MST_Goods set StartingDate = '2026-02-28' where GoodsID = 21; update TP_PAS_PayPlanSetting set SettingValue = '1'");
            Produce("2026-03-29", 31, 71, (1, "1001", 1));
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            Assert.Equal(1, Scalar("select GoodsFlag from TP_PAR_Piecework where StaffID = 51"));
        }

        [Fact]
        public void StaffOfTwoPlansGetEachPlansPayOnceAndNoAdjustment()
        {
            // Adds plan B with its own tactic 82 on procedure 32, and user 75 linked to Ann. It
            // also adds one approved March adjustment each for Ann, 5, and Bob, 4.
            Exec(@"insert into TP_PAS_PayPlan values (2, 'Plan B', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 2, '3');
                   insert into TP_PAM_JobsPayPlan values (11, 2);
                   insert into TP_PAT_Piecework (PieceTacticsID, PayPlanID, PieceType, PieceTacticsName, PieceCoefficient, DamageFlag, DamageCoefficient,
                     UnqualifiedFlag, UnqualifiedCoefficient, QualifiedFlag, QualifiedCoefficient, AccountID) values (82, 2, 0, 'Glazing', 1, 0, 0, 1, 1, 1, 0, 1);
                   insert into TP_PAT_PieceProcedure values (82, 32, 1);
                   insert into TP_MST_User values (75, 'Ann too', 'U75');
                   insert into TP_MST_UserStaff values (75, 51);
                   insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values
                     (51, 5, 1, '2026-03-15', 1, 1, 0), (52, 4, 1, '2026-03-15', 1, 1, 0)");
            ProduceMarch();
            Produce("2026-03-12", 32, 71, (41, "3001", 1));
            PAMModuleDAL.SavePayPiecework(3, 2026, User);

            DataTable payroll = Query("select StaffID, AdminEXA, ADAmount, TotalAmount from TP_PAR_Payroll order by StaffID");
            // Ann's adjustment is paid once although she is in both plans. Bob's 10 is 6 of
            // piecework plus 4, and neither gets an ADAmount.
            Assert.Equal(new[] { (51, 5m, 0m, 14m), (52, 4m, 0m, 10m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1], (decimal)r[2], (decimal)r[3])));
        }
    }
}
