/*
 * Checks payroll generation for an explicit period through SavePayPiecework2. Each test adds its
 * own production, defect, scrap or commission rows to the shared pay-plan fixture, calls the
 * method once or twice, then reads the TP_PAR tables back with SQL. The constructor adds a third
 * quality tier at rate 1 to the fixture's two, so every test runs with tiers 0, 0.9 and 1.
 * Expected amounts follow from the fixture's piece coefficient 1.5 and standard wage 10; for
 * example, one paid procedure-31 piece is worth 1 × 1.5 × 10 = 15.
 */
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Generating payroll for a given period: SavePayPiecework2(Month, Year, start, end). A piece
    /// is paid at the wage type's standard wage (10) while a tier at or above the pass rate exists.
    /// </summary>
    public class PeriodPayrollTests : PayrollTest
    {
        /// <summary>
        /// The March period ends on 20 March at 23:59:59, so production dated later falls outside
        /// it. The April run in the commission test starts one second after this.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 1);
        private static readonly DateTime End = new DateTime(2026, 3, 20, 23, 59, 59);

        public PeriodPayrollTests()
        {
            Exec("insert into TP_PAT_QualityWages values (81, 1, 1, 0, 3)");
        }

        /// <summary>
        /// Both settlement-day settings must give the same result, because the period is passed in
        /// explicitly.
        /// </summary>
        [Theory]
        [InlineData("月末")]
        [InlineData("0")]
        public void PeriodIsGeneratedForTheStaffOfThePlan(string settlementDay)
        {
            Exec($"update TP_MST_SystemSetting set SettingValue = '{settlementDay}'");
            ProduceMarch();
            // This piece is dated 25 March, after End, so it is left out and Bob stays at 30.
            Produce("2026-03-25", 31, 72, (21, "1021", 1));
            // A payroll-account row of account 2 for the same month must not stop account 1 from
            // being settled.
            Exec("insert into TP_PAR_PayrollAccount (YYYYMM, AccountID) values ('202603', 2)");
            Assert.True(PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User) > 0);

            DataRow ann = Query("select * from TP_PAR_Piecework where StaffID = 51").Rows.Cast<DataRow>().Single();
            // The expected 40 is Ann's 4 pieces × 1.5 × 10 = 60, less 2 × 10 for her one special
            // return. Her 0.9 rate is reported with 10 quality-base pieces counted for her.
            Assert.Equal((4, 1, 10, 0.9m, 40m), ((int)ann["PieceworkNum"], (int)ann["UnqualifiedNum"], (int)ann["QualityBaseNum"], (decimal)ann["QualityRate"], (decimal)ann["Amount"]));
            DataTable payroll = Query("select StaffID, Piecework, TotalAmount from TP_PAR_Payroll where YYYYMM = '202603' order by StaffID");
            // Bob has 2 × 1.5 × 10 = 30 and no deduction, so piecework and total are equal for
            // both staff.
            Assert.Equal(new[] { (51, 40m, 40m), (52, 30m, 30m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1], (decimal)r[2])));
            // Settling records End both as the account's end date and as system date type 5.
            Assert.Equal(End, Scalar("select EndDate from TP_PAR_PayrollAccount where YYYYMM = '202603' and AccountID = 1"));
            Assert.Equal(End, Scalar("select DateValue from TP_MST_SystemDate where SystemDateType = 5"));

            // A second run for the already settled month returns -99 and writes nothing, so the
            // payroll still holds two rows.
            Assert.Equal(-99, PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAR_Payroll"));
        }

        [Fact]
        public void GradedProcedureTacticPaysEarlierRecordsOfABarcode()
        {
            // PieceType 1 switches the fixture's tactic to the graded procedure kind.
            Exec("update TP_PAT_Piecework set PieceType = 1");
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1));
            // Only 1001 reaches quality-base procedure 33, so only its earlier procedure-31 record
            // is paid: 1 × 1.5 × 10 = 15. Barcode 1002 earns nothing.
            Produce("2026-03-11", 33, 71, (3, "1001", 1));
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            DataRow ann = Query("select PieceworkNum, QualityBaseNum, Amount from TP_PAR_Piecework where StaffID = 51").Rows.Cast<DataRow>().Single();
            Assert.Equal((1, 1, 15m), ((int)ann[0], (int)ann[1], (decimal)ann[2]));
            Assert.Equal(15m, Scalar("select TotalAmount from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void GradedTacticCountsEachPieceUnderItsOwnGoodsFlag()
        {
            // Goods 23 is linked to wage type 1 without a TP_MST_Goods row.
            Exec(@"update TP_PAT_Piecework set PieceType = 1;
                   insert into TP_PAM_GoodsWagesType values (23, 1);");
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1));
            Produce("2026-03-11", 33, 71, (3, "1001", 1));
            // 1002 also passes procedure 33, and moving it to goods 23 puts it under other goods
            // than 1001. Summed over Ann's piecework rows she has 2 pieces, paid 2 × 1.5 × 10 =
            // 30.
            Produce("2026-03-11", 31, 71, (4, "1002", 1));
            Exec("update TP_PM_ProductionData set GoodsID = 23 where BarCode = '1002'");
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            Assert.Equal(2L, Scalar("select sum(PieceworkNum) from TP_PAR_Piecework where StaffID = 51"));
            Assert.Equal(30m, Scalar("select Piecework from TP_PAR_Payroll where StaffID = 51"));
        }

        /// <summary>Goods 22 of wage type 2 (standard wage 20); Ann makes 1001 of goods 21 and 1002
        /// of goods 22.</summary>
        private static void ProduceTwoWagesTypes()
        {
            Exec(@"insert into TP_MST_Goods values (22, 'G-200', 'Tank', '2020-01-01');
                   insert into TP_PAM_WagesType (WagesTypeID, WagesTypeName, AccountID, ValueFlag) values (2, 'Tank', 1, 1);
                   insert into TP_PAM_GoodsWagesType values (22, 2);
                   insert into TP_PAT_Wages (PieceTacticsID, WagesTypeID, StandardWages, DamageSubsidyRate, DamageSubsidy, RSuperiorCoefficient,
                     RQualifiedCoefficient, RepairSubsidyRate, RepairSubsidy) values (81, 2, 20, 0.5, 0, 1, 1, 0.1, 0);");
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1));
            // Moving record 2 to goods 22 puts barcode 1002 under wage type 2, whose standard wage
            // is 20.
            Exec("update TP_PM_ProductionData set GoodsID = 22 where ProductionDataID = 2");
        }

        [Fact]
        public void DamageSubsidyPaysAPieceUnderItsOwnWagesTypeOnly()
        {
            ProduceTwoWagesTypes();
            // The scrap of 1001 is charged to Bob (user 72) through the responsible-procedure row.
            Exec(@"
                   insert into TP_PM_ScrapProduct (ScrapProductID, BarCode, GoodsID, GroutingDate, AuditStatus, AccountID, ValueFlag, CreateTime)
                     values (1, '1001', 21, '2026-03-10', 1, 1, 1, '2026-03-12');
                   insert into TP_PM_ResponProcedure (ResponProcedureID, ScrapProductID, BarCode, UserID, AccountID, ValueFlag, CreateTime)
                     values (1, 1, '1001', 72, 1, 1, '2026-03-12')");
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            // Ann's subsidy is 0.5 × 10 = 5, from wage type 1 of the scrapped 1001 only. Her 1002
            // of wage type 2 (standard 20) adds nothing.
            Assert.Equal(5m, Scalar("select DamageSubsidy from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void QualityRulePaysTheRewardOfEachWagesType()
        {
            ProduceTwoWagesTypes();
            // The inspector's records of both barcodes, with 1002 moved to goods 22, give one
            // quality base per wage type. Each defect charged to Ann falls under the wage type of
            // its goods.
            Produce("2026-03-11", 33, 73, (3, "1001", 1), (4, "1002", 1));
            Exec(@"update TP_PM_ProductionData set GoodsID = 22 where BarCode = '1002';
                   insert into TP_PAT_QualityASS (QualityASSTacticsID, QualityTacticsName, PayPlanID, DefectFine, AccountID) values (91, 'Defects', 1, 41, 1);
                   insert into TP_PAT_QualityReward values (91, 1, 100, 4), (91, 2, 100, 6);
                   insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (1, 1, '1001', 21, 71, 41, 1, 1, '2026-03-11 11:00'), (2, 2, '1002', 22, 71, 41, 1, 1, '2026-03-11 11:00')");
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            // There is one reward row per wage type, 4 and 6 from TP_PAT_QualityReward, summed
            // into QualityEXA 10.
            DataTable rewards = Query("select WagesTypeID, Amount from TP_PAR_QualityASS where StaffID = 51 order by WagesTypeID");
            Assert.Equal(new[] { (1, 4m), (2, 6m) }, rewards.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1])));
            Assert.Equal(10m, Scalar("select QualityEXA from TP_PAR_Payroll where StaffID = 51"));
        }

        [Fact]
        public void CommissionRecordsArePaidInThePeriodTheyWereApprovedIn()
        {
            // Bob's commissions: 5 approved on 15 March, 7 never approved, and 9 approved on 25
            // March.
            Exec(@"insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values
                     (52, 5, 1, '2026-03-15', 1, 1, 0), (52, 7, 0, null, 1, 1, 0), (52, 9, 1, '2026-03-25', 1, 1, 0)");
            Produce("2026-03-10", 31, 72, (1, "1001", 1));
            Produce("2026-03-25", 31, 72, (2, "1002", 1));
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);
            // The April run begins one second after March's End, so it covers the 25 March
            // approval and production.
            PAMModuleDAL.SavePayPiecework2(4, 2026, End.AddSeconds(1), new DateTime(2026, 4, 20, 23, 59, 59), User);

            // Each approved amount is paid in the period that holds its approval date. The
            // unapproved 7 is paid in neither.
            Assert.Equal(new[] { 5m, 9m }, Query("select AdminEXA from TP_PAR_Payroll where StaffID = 52 order by YYYYMM").Rows.Cast<DataRow>().Select(r => (decimal)r[0]));
        }

        [Fact]
        public void EveryActivePayPlanIsPaidInOneSettlement()
        {
            AddPlanB();
            // Plan C has no tactic and shares job 11 with plan A.
            Exec(@"insert into TP_PAS_PayPlan values (3, 'Plan C, no tactic yet', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 3, '3');
                   insert into TP_PAM_JobsPayPlan values (11, 3);");
            Produce("2026-03-10", 31, 71, (1, "1001", 1));
            Produce("2026-03-12", 32, 74, (2, "3001", 1));
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            DataTable payroll = Query("select StaffID, TotalAmount from TP_PAR_Payroll order by StaffID");
            // Ann gets 1 × 1.5 × 10 = 15 under plan A, Bob a zero row, and Cid 10 under plan B.
            // Job 11's extra link to plan C adds no second row, and one payroll-account row covers
            // all plans.
            Assert.Equal(new[] { (51, 15m), (52, 0m), (53, 10m) }, payroll.Rows.Cast<DataRow>().Select(r => ((int)r[0], (decimal)r[1])));
            Assert.Equal(1L, Scalar("select count(*) from TP_PAR_PayrollAccount"));
        }
    
        [Fact]
        public void PayrollRowAddedToLaterKeepsNoAdjustment()
        {
            // Ann gets a second user, 75, and an approved commission of 5.
            Exec(@"insert into TP_MST_User values (75, 'Ann too', 'U75');
                   insert into TP_MST_UserStaff values (75, 51);
                   insert into TP_PAD_AdminEXA (StaffID, Amount, AuditStatus, AuditlDate, AccountID, ValueFlag, SettlementFlag) values (51, 5, 1, '2026-03-15', 1, 1, 0)");
            ProduceMarch();
            PAMModuleDAL.SavePayPiecework2(3, 2026, Start, End, User);

            DataRow ann = Query("select AdminEXA, ADAmount, TotalAmount from TP_PAR_Payroll where StaffID = 51").Rows[0];
            // The total of 45 is Ann's piecework 40 plus the commission 5, with a zero adjustment.
            // Paying the commission marks it settled.
            Assert.Equal((5m, 0m, 45m), ((decimal)ann[0], (decimal)ann[1], (decimal)ann[2]));
            Assert.Equal(1, Scalar("select SettlementFlag from TP_PAD_AdminEXA"));
        }
    }
}
