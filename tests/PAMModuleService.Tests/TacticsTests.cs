/*
 * Tests the piecework and quality-assessment tactic services against seeded pay plans, procedures,
 * wages types and a dictionary entry. Each test saves a tactic through PAMModuleDAL, reads it back
 * through PAMModuleLogic's list and by-ID queries, then saves again with the same ID to check that
 * child rows are replaced. The rule tests check the negative return codes for a pay plan that
 * already has a piecework tactic (-1) and for a repeated quality rate (-3), and that a rejected
 * save leaves the stored rows unchanged.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Piecework tactics and quality-assessment tactics.
    /// </summary>
    public class TacticsTests : DbTest
    {
        /// <summary>
        /// Seeds two pay plans, four procedures and four wages types for each test; only 'Retired'
        /// has ValueFlag 0, and the tests never see it in a result.
        /// </summary>
        public TacticsTests()
        {
            // Wages types get identity IDs 1 to 4 in insert order, which is why the tests use 1
            // for Basin, 2 for Tank and 3 for Lid.
            Exec(@"insert into TP_PAS_PayPlan values (1, 'Plan A', 1, 1), (2, 'Plan B', 1, 1);
                   insert into TP_PC_Procedure values (31, 'Moulding'), (32, 'Trimming'), (33, 'Inspection'), (34, 'Final check');
                   insert into TP_PAM_WagesType (WagesTypeName, AccountID, ValueFlag) values ('Basin', 1, 1), ('Tank', 1, 1), ('Lid', 1, 1), ('Retired', 1, 0);
                   insert into TP_MST_DataDictionary values (41, 'Pinhole', 'ASE002');");
        }

        /// <summary>
        /// Builds one wages row with fixed amounts plus one quality-wage row per rate, each paying
        /// rate * 10; passing the same rate twice is how the tests trigger the -3 result.
        /// </summary>
        private static WagesEntity Wages(int wagesTypeID, params decimal[] qualityRates)
        {
            return new WagesEntity
            {
                WagesTypeID = wagesTypeID, StandardWages = 2.5m, DamageSubsidyRate = 0.5m, DamageSubsidy = 1m,
                RSuperiorCoefficient = 1.1m, RQualifiedCoefficient = 0.9m, RepairSubsidyRate = 0.8m, RepairSubsidy = 0.4m,
                qualitywagesentity = qualityRates.Select(rate => new QualityWagesEntity { WagesTypeID = wagesTypeID, QualityRate = rate, QualityWages = rate * 10 }).ToList()
            };
        }

        /// <summary>
        /// A null id means insert and a set id means replace that tactic; QualityBaseProcedureIDS
        /// is always "33,34", so the procedure-row counts below include those two.
        /// </summary>
        private static PieceworkEntity Piecework(int? id, int payPlanID, string pieceProcedures, params WagesEntity[] wages)
        {
            return new PieceworkEntity
            {
                PieceTacticsID = id, PayPlanID = payPlanID, PayPlanName = "Standard", PieceType = 0,
                PieceCoefficient = 1, DamageFlag = 1, DamageCoefficient = 0.5m, UnqualifiedFlag = 1, UnqualifiedCoefficient = 0.2m,
                QualifiedFlag = 1, QualifiedCoefficient = 1, PieceProcedureIDS = pieceProcedures, QualityBaseProcedureIDS = "33,34",
                wagesentity = wages.ToList()
            };
        }

        /// <summary>
        /// Each reward pays rate * 20, the same pattern as the quality wages but for assessment
        /// tactics.
        /// </summary>
        private static QualityGoods Goods(int wagesTypeID, params decimal[] rates)
        {
            return new QualityGoods
            {
                WagesTypeID = wagesTypeID,
                qualityReward = rates.Select(rate => new QualityReward { WagesTypeID = wagesTypeID, QualityRate = rate, QualityReward2 = rate * 20 }).ToList()
            };
        }

        /// <summary>
        /// DefectFine 41 points at the seeded 'Pinhole' dictionary row, which the list query joins
        /// to DictionaryValue.
        /// </summary>
        private static QualityASS Quality(int id, string name, params QualityGoods[] goods)
        {
            return new QualityASS { QualityASSTacticsID = id, PayPlanID = 1, QualityTacticsName = name, DefectFine = 41, qualityGoods = goods.ToList() };
        }

        /// <summary>
        /// Splits a comma-joined name column and sorts it, so the asserts do not depend on the
        /// order the names were joined in.
        /// </summary>
        private static IEnumerable<string> Sorted(object commaList) => ((string)commaList).Split(',').OrderBy(s => s);

        [Fact]
        public void PieceworkTacticIsSavedListedAndReplaced()
        {
            // A new tactic with two wages types, three rates and two piece procedures is expected
            // to return 10.
            Assert.Equal(10, PAMModuleDAL.SavePiecework(Piecework(null, 1, "31,32", Wages(1, 0.9m, 0.95m), Wages(2, 0.9m)), User));

            DataRow tactic = PAMModuleLogic.GetPieceworkData(new PieceworkEntity(), User).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(new[] { "Moulding", "Trimming" }, Sorted(tactic["PieceProcedure"]));
            Assert.Equal(new[] { "Final check", "Inspection" }, Sorted(tactic["QualityBaseProcedure"]));
            // PieceType 0 from the helper is listed with this display name.
            Assert.Equal("工序计件", tactic["PieceTypeName"]);
            Assert.Equal("Plan A", tactic["PayPlanName"]);
            // The entity's PayPlanName is stored as the tactic name "Standard" (checked below),
            // and the partial text "Stand" still finds it.
            Assert.Single(PAMModuleLogic.GetPieceworkData(new PieceworkEntity { PayPlanName = "Stand", PayPlanID = 1 }, User).Tables[0].Rows);
            Assert.Empty(PAMModuleLogic.GetPieceworkData(new PieceworkEntity { PayPlanID = 2 }, User).Tables[0].Rows);

            int id = (int)tactic["PieceTacticsID"];
            DataSet byID = PAMModuleLogic.GetPieceworkByID(id, User);
            Assert.Equal(new[] { "TP_PAT_Piecework", "TP_PAT_Wages", "TP_PAT_QualityWages", "TP_PAT_PieceProcedure" },
                byID.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal("Standard", byID.Tables["TP_PAT_Piecework"].Rows[0]["PieceTacticsName"]);
            DataTable wages = byID.Tables["TP_PAT_Wages"];
            // Only types 1 and 2 were saved, but a third row comes back for Lid (type 3), with
            // StandardWages 0 and DamageSubsidyRate 1 rather than the helper's values.
            Assert.Equal(3, wages.Rows.Count);
            DataRow lid = wages.Select("WagesTypeID=3").Single();
            Assert.Equal(0m, lid["StandardWages"]);
            Assert.Equal(1m, lid["DamageSubsidyRate"]);
            Assert.Equal(2.5m, wages.Select("WagesTypeID=1").Single()["StandardWages"]);
            // Quality rates come back highest first across all wages types: 0.95, then both 0.9
            // rows.
            Assert.Equal(new[] { 0.95m, 0.9m, 0.9m }, byID.Tables["TP_PAT_QualityWages"].Rows.Cast<DataRow>().Select(r => (decimal)r["QualityRate"]));
            // Four rows: two piece procedures (31, 32) plus the two quality-base procedures (33,
            // 34).
            Assert.Equal(4, byID.Tables["TP_PAT_PieceProcedure"].Rows.Count);

            // Saving with the existing id replaces the children: one piece procedure plus 33 and
            // 34 gives three rows, and only the Lid wages row remains in the table.
            PAMModuleDAL.SavePiecework(Piecework(id, 1, "32", Wages(3, 0.8m)), User);
            byID = PAMModuleLogic.GetPieceworkByID(id, User);
            Assert.Equal(3, byID.Tables["TP_PAT_PieceProcedure"].Rows.Count);
            Assert.Equal(3, byID.Tables["TP_PAT_QualityWages"].Rows[0]["WagesTypeID"]);
            Assert.Equal(1L, Scalar("select count(*) from TP_PAT_Wages"));
        }

        [Fact]
        public void PieceworkTacticRulesAreKept()
        {
            PAMModuleDAL.SavePiecework(Piecework(null, 1, "31", Wages(1, 0.9m)), User);
            // A second piecework tactic on pay plan 1 is refused with -1.
            Assert.Equal(-1, PAMModuleDAL.SavePiecework(Piecework(null, 1, "32"), User));

            // Wages type 1 repeats rate 0.9, so the save returns -3 and no tactic row is added,
            // even though pay plan 2 is free.
            Assert.Equal(-3, PAMModuleDAL.SavePiecework(Piecework(null, 2, "31", Wages(1, 0.9m, 0.9m), Wages(2, 0.9m)), User));
            Assert.Equal(1L, Scalar("select count(*) from TP_PAT_Piecework"));

            int id = (int)Scalar("select PieceTacticsID from TP_PAT_Piecework");
            PAMModuleDAL.SavePiecework(Piecework(null, 2, "31"), User);
            int other = (int)Scalar("select PieceTacticsID from TP_PAT_Piecework where PayPlanID = 2");
            // Moving an existing tactic onto a pay plan that another tactic already uses also
            // gives -1.
            Assert.Equal(-1, PAMModuleDAL.SavePiecework(Piecework(other, 1, "31"), User));
            Assert.Equal(-3, PAMModuleDAL.SavePiecework(Piecework(id, 1, "34", Wages(2, 0.7m, 0.7m), Wages(3, 0.5m)), User));
            // The rejected update leaves the earlier 0.9 quality wage in place.
            Assert.Equal(0.9m, Scalar("select QualityRate from TP_PAT_QualityWages where PieceTacticsID = " + id));
        }

        [Fact]
        public void QualityTacticIsSavedListedAndReplaced()
        {
            // Saving a new assessment tactic with two goods and three reward rates is expected to
            // return 6.
            Assert.Equal(6, PAMModuleDAL.SaveQualityASS(Quality(0, "Glaze check", Goods(1, 0.98m, 0.95m), Goods(2, 0.98m)), User));

            DataTable list = PAMModuleLogic.GetQualityASSList("Glaze", 1, User).Tables[0];
            Assert.Equal("Pinhole", list.Rows.Cast<DataRow>().Single()["DictionaryValue"]);
            Assert.Equal("Plan A", list.Rows[0]["PayPlanName"]);
            // The name filter and the pay-plan filter each exclude the tactic when they do not
            // match.
            Assert.Empty(PAMModuleLogic.GetQualityASSList("Kiln", null, User).Tables[0].Rows);
            Assert.Empty(PAMModuleLogic.GetQualityASSList(null, 2, User).Tables[0].Rows);
            Assert.Single(PAMModuleLogic.GetQualityASS(null, User).Tables[0].Rows);
            Assert.Empty(PAMModuleLogic.GetQualityASS(33, User).Tables[0].Rows);

            int id = (int)list.Rows[0]["QualityASSTacticsID"];
            DataSet byID = PAMModuleLogic.GetQualityASSByID(id, User);
            Assert.Equal(new[] { "TP_PAT_QualityASS", "TP_PAT_QualityGoods", "TP_PAT_QualityReward" },
                byID.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(3, byID.Tables["TP_PAT_QualityGoods"].Rows.Count);
            // Three goods rows come back, but only two carry this tactic's ID.
            Assert.Equal(2, byID.Tables["TP_PAT_QualityGoods"].Select("QualityASSTacticsID=" + id).Length);
            Assert.Equal(new[] { 0.98m, 0.98m, 0.95m }, byID.Tables["TP_PAT_QualityReward"].Rows.Cast<DataRow>().Select(r => (decimal)r["QualityRate"]));

            PAMModuleDAL.SaveQualityASS(Quality(id, "Kiln check", Goods(3, 0.9m)), User);
            byID = PAMModuleLogic.GetQualityASSByID(id, User);
            Assert.Equal("Kiln check", byID.Tables["TP_PAT_QualityASS"].Rows[0]["QualityTacticsName"]);
            // After the replace, only the single reward for wages type 3 remains.
            Assert.Equal(3, byID.Tables["TP_PAT_QualityReward"].Rows.Cast<DataRow>().Single()["WagesTypeID"]);
        }

        [Fact]
        public void QualityTacticRejectsARepeatedRewardRate()
        {
            // Wages type 1 repeats rate 0.98, so the save returns -3 and no tactic is stored.
            Assert.Equal(-3, PAMModuleDAL.SaveQualityASS(Quality(0, "Glaze check", Goods(1, 0.98m, 0.98m), Goods(2, 0.9m)), User));
            Assert.Equal(0L, Scalar("select count(*) from TP_PAT_QualityASS"));

            PAMModuleDAL.SaveQualityASS(Quality(0, "Glaze check", Goods(1, 0.98m)), User);
            int id = (int)Scalar("select QualityASSTacticsID from TP_PAT_QualityASS");
            Assert.Equal(-3, PAMModuleDAL.SaveQualityASS(Quality(id, "Kiln check", Goods(2, 0.9m, 0.9m), Goods(3, 0.9m)), User));
            // The update failed on a repeated 0.9 rate, so both the old name and the old reward
            // row are unchanged.
            Assert.Equal("Glaze check", Scalar("select QualityTacticsName from TP_PAT_QualityASS"));
            Assert.Equal(1, Scalar("select WagesTypeID from TP_PAT_QualityReward"));
        }
    }
}
