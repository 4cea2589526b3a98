/*
 * Tests the setup lists and saves of the pay module: pay-plan settings, pay plans, links of jobs
 * to plans, wage types, and links of goods to wage types. Each test reads through PAMModuleLogic,
 * writes through PAMModuleDAL with DataTables whose row states decide what is inserted, updated or
 * deleted, then checks the stored rows with SQL. The constructor's rows feed the filters: plans 1
 * and 2 active in account 1, plan 3 inactive, plan 4 in account 2, jobs 11 to 13 linked to plans 1
 * to 3 in turn, and user 7, whose name appears as creator.
 */
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Pay-plan settings, pay plans, jobs to pay plans, wage types and goods to wage types.
    /// </summary>
    public class SetupTests : DbTest
    {
        public SetupTests()
        {
            Exec(@"insert into TP_PAS_PayPlan values (1, 'Plan A', 1, 1), (2, 'Plan B', 1, 1), (3, 'Old plan', 1, 0), (4, 'Other account', 2, 1);
                   insert into TP_MST_Jobs values (11, 'Moulder', 'J01'), (12, 'Glazer', 'J02'), (13, 'Packer', 'J03');
                   insert into TP_PAM_JobsPayPlan values (11, 1), (12, 2), (13, 3);
                   insert into TP_MST_User values (7, 'Creator', 'U07');");
        }

        /// <summary>
        /// Builds an untyped table whose columns all hold strings. Rows added to it are in the
        /// Added state, so a save treats them as new.
        /// </summary>
        private static DataTable Table(params string[] columns)
        {
            DataTable table = new DataTable();
            foreach (string column in columns)
            {
                table.Columns.Add(column);
            }
            return table;
        }

        [Fact]
        public void PayPlanSettingsSaveOnlyChangedRows()
        {
            Exec("insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 1, '3'), ('01002', 'Other', 1, '5')");
            DataTable settings = PAMModuleLogic.GetPayPlanSetting(User).Tables[0];
            Assert.Equal(2, settings.Rows.Count);
            Assert.All(settings.Rows.Cast<DataRow>(), r => Assert.Equal("Plan A", r["PayPlanName"]));

            // Only the changed 01001 row is written, so the save returns 1 and 01002 keeps its
            // value of 5.
            settings.Select("SettingCode='01001'")[0]["SettingValue"] = "6";
            Assert.Equal(1, PAMModuleDAL.SavePayPlanSetting(settings, User));
            Assert.Equal("6", Scalar("select SettingValue from TP_PAS_PayPlanSetting where SettingCode = '01001'"));
            Assert.Equal("5", Scalar("select SettingValue from TP_PAS_PayPlanSetting where SettingCode = '01002'"));

            // A null table or a table with no rows gives -1.
            Assert.Equal(-1, PAMModuleDAL.SavePayPlanSetting(null, User));
            Assert.Equal(-1, PAMModuleDAL.SavePayPlanSetting(settings.Clone(), User));
        }

        [Fact]
        public void PayPlansAreTheAccountsActiveOnes()
        {
            DataTable plans = PAMModuleLogic.GetPayPlan(User).Tables[0];
            // Plan 3 is inactive and plan 4 belongs to account 2, so only plans 1 and 2 are
            // listed.
            Assert.Equal(new[] { 1, 2 }, plans.Rows.Cast<DataRow>().Select(r => (int)r["PayPlanID"]).OrderBy(i => i));
        }

        [Fact]
        public void JobsPayPlanListsAreFiltered()
        {
            // Job 13 is linked only to inactive plan 3, so the unfiltered lists hold jobs 11 and
            // 12, and plan 3's detail is empty.
            Assert.Equal(2, PAMModuleLogic.GetJobsPayPlan(null, null, User).Tables[0].Rows.Count);
            Assert.Equal(12, PAMModuleLogic.GetJobsPayPlan("J02", "", User).Tables[0].Rows[0]["JobsID"]);
            Assert.Single(PAMModuleLogic.GetJobsPayPlan(null, "A", User).Tables[0].Rows);
            Assert.Equal(2, PAMModuleLogic.GetJobsPayPlanList("", "Plan", null, User).Tables[0].Rows.Count);
            Assert.Equal("Glazer", PAMModuleLogic.GetJobsPayPlanList(null, null, "Glaz", User).Tables[0].Rows[0]["JobsName"]);
            Assert.Equal("Moulder", PAMModuleLogic.GetJobsPayPlanInfo(1, User).Tables[0].Rows.Cast<DataRow>().Single()["JobsName"]);
            Assert.Empty(PAMModuleLogic.GetJobsPayPlanInfo(3, User).Tables[0].Rows);
        }

        [Fact]
        public void JobsPayPlanSaveFollowsRowStates()
        {
            DataTable links = PAMModuleLogic.GetJobsPayPlanInfo(1, User).Tables[0];
            // This adds a new row with job 12 first and plan 1 last. Saving with false inserts it,
            // so plan 1 gets a second job.
            links.Rows.Add(12, null, null, null, 1);
            Assert.Equal(1, PAMModuleDAL.SaveJobsPayPlan(false, links, User));
            Assert.Equal(2L, Scalar("select count(*) from TP_PAM_JobsPayPlan where PayPlanID = 1"));

            Exec("insert into TP_PAM_JobsPayPlan values (13, 2)");
            links = PAMModuleLogic.GetJobsPayPlanInfo(2, User).Tables[0];
            // Saving with true applies a modified row as an update: plan 2's job 12 becomes 11,
            // next to 13.
            links.Select("JobsID=12")[0]["JobsID"] = 11;
            Assert.Equal(1, PAMModuleDAL.SaveJobsPayPlan(true, links, User));
            Assert.Equal("11,13", Scalar("select string_agg(JobsID::text, ',' order by JobsID) from TP_PAM_JobsPayPlan where PayPlanID = 2"));

            links = PAMModuleLogic.GetJobsPayPlanInfo(2, User).Tables[0];
            // A deleted row removes its link, leaving plan 2 with one job.
            links.Rows[0].Delete();
            Assert.Equal(1, PAMModuleDAL.SaveJobsPayPlan(true, links, User));
            Assert.Equal(1L, Scalar("select count(*) from TP_PAM_JobsPayPlan where PayPlanID = 2"));
        }

        [Fact]
        public void JobsPayPlanSaveRejectsAnExistingPairAndKeepsNothing()
        {
            // Job 13 to plan 1 is new, but job 11 to plan 1 already exists. The clash gives -3 and
            // the new pair is not kept either, so the save is all or nothing. An empty table gives
            // -1.
            DataTable links = Table("JobsID", "PayPlanID");
            links.Rows.Add(13, 1);
            links.Rows.Add(11, 1);
            Assert.Equal(-3, PAMModuleDAL.SaveJobsPayPlan(false, links, User));
            Assert.Equal(0L, Scalar("select count(*) from TP_PAM_JobsPayPlan where JobsID = 13 and PayPlanID = 1"));
            Assert.Equal(-1, PAMModuleDAL.SaveJobsPayPlan(false, links.Clone(), User));
        }

        [Fact]
        public void WagesTypesAreSavedByRowState()
        {
            DataTable types = Table("WagesTypeID", "WagesTypeName", "ValueFlag");
            types.Rows.Add(null, "Moulding", "1");
            types.Rows.Add(null, "Glazing", "1");
            types.Rows.Add(null, "Retired", "0");
            // The three Added rows include an inactive one. All three are stored, as
            // GetAllWagesType later returns 3, while GetWagesType lists only the two active ones.
            Assert.Equal(2, PAMModuleDAL.SavetJobsData(types, User));

            DataTable active = PAMModuleLogic.GetWagesType(null, User).Tables[0];
            Assert.Equal(2, active.Rows.Count);
            // The creator name comes from user 7, inserted by the constructor.
            Assert.All(active.Rows.Cast<DataRow>(), r => Assert.Equal("Creator", r["UserName"]));
            Assert.Equal("Glazing", PAMModuleLogic.GetWagesType("Glaz", User).Tables[0].Rows[0]["WagesTypeName"]);

            DataTable all = PAMModuleLogic.GetAllWagesType(User).Tables[0];
            Assert.Equal(3, all.Rows.Count);
            // A rename and a delete go in one save. Afterwards only Casting and Glazing remain.
            all.Select("WagesTypeName='Moulding'")[0]["WagesTypeName"] = "Casting";
            all.Select("WagesTypeName='Retired'")[0].Delete();
            Assert.Equal(2, PAMModuleDAL.SavetJobsData(all, User));
            Assert.Equal(new[] { "Casting", "Glazing" },
                PAMModuleLogic.GetAllWagesType(User).Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["WagesTypeName"]).OrderBy(n => n));
        }

        [Fact]
        public void WagesTypeNameMustBeNewInTheAccount()
        {
            // Moulding and Glazing exist in account 1, Firing only in account 2.
            Exec("insert into TP_PAM_WagesType (WagesTypeName, AccountID, ValueFlag) values ('Moulding', 1, 1), ('Glazing', 1, 1), ('Firing', 2, 1)");
            DataTable types = Table("WagesTypeID", "WagesTypeName", "ValueFlag");
            types.Rows.Add(null, "Firing", "1");
            types.Rows.Add(null, "Moulding", "1");
            // Neither new row is stored, since the count stays at 3.
            Assert.Equal(1, PAMModuleDAL.SavetJobsData(types, User));
            Assert.Equal(3L, Scalar("select count(*) from TP_PAM_WagesType"));

            DataTable all = PAMModuleLogic.GetAllWagesType(User).Tables[0];
            // Renaming Glazing to the taken name Moulding returns 1. RejectChanges then restores
            // the table, so the next save changes only Moulding's flag and returns 2.
            all.Select("WagesTypeName='Glazing'")[0]["WagesTypeName"] = "Moulding";
            Assert.Equal(1, PAMModuleDAL.SavetJobsData(all, User));
            all.RejectChanges();
            all.Select("WagesTypeName='Moulding'")[0]["ValueFlag"] = 0;
            Assert.Equal(2, PAMModuleDAL.SavetJobsData(all, User));
        }

        [Fact]
        public void GoodsGetMoreThanOneWagesTypeButNoPairTwice()
        {
            // Goods 21 starts linked to wage type 1 and goods 22 to wage type 2.
            Exec(@"insert into TP_PAM_WagesType (WagesTypeName, AccountID, ValueFlag) values ('Moulding', 1, 1), ('Glazing', 1, 1);
                   insert into TP_MST_Goods values (21, 'G-100', 'Basin', '2024-01-01'), (22, 'G-200', 'Tank', '2024-01-01');
                   insert into TP_PAM_GoodsWagesType values (21, 1), (22, 2);");
            DataTable links = Table("GoodsID", "WagesTypeID");
            // Goods 21 gains a second wage type.
            links.Rows.Add(21, 2);
            Assert.Equal(1, PAMModuleDAL.SaveGoodsWagesTypeData(false, links, User));
            // Adding goods 22 to wage type 1 while goods 21 to wage type 2 is still an Added row
            // gives -3 and writes nothing, so three links remain.
            links.Rows.Add(22, 1);
            Assert.Equal(-3, PAMModuleDAL.SaveGoodsWagesTypeData(false, links, User));
            Assert.Equal(3L, Scalar("select count(*) from TP_PAM_GoodsWagesType"));

            links.Rows.RemoveAt(1);
            // AcceptChanges makes the kept row Unchanged, so editing its goods to 23 yields a
            // Modified row. The edit save applies it as an update, leaving wage type 2 with goods
            // 22 and 23.
            links.AcceptChanges();
            links.Rows[0]["GoodsID"] = 23;
            Assert.Equal(1, PAMModuleDAL.SaveGoodsWagesTypeData(true, links, User));
            Assert.Equal("22,23", Scalar("select string_agg(GoodsID::text, ',' order by GoodsID) from TP_PAM_GoodsWagesType where WagesTypeID = 2"));

            // The first filter matches wage-type names and the second goods codes, so Moulding
            // with G-2 finds nothing.
            Assert.Equal(3, PAMModuleLogic.GetGoodsWagesType(null, null, User).Tables[0].Rows.Count);
            Assert.Equal(2, PAMModuleLogic.GetGoodsWagesType("Glaz", "", User).Tables[0].Rows.Count);
            Assert.Equal("Basin", PAMModuleLogic.GetGoodsWagesType("Mould", "G-1", User).Tables[0].Rows[0]["GoodsName"]);
            Assert.Empty(PAMModuleLogic.GetGoodsWagesType("Mould", "G-2", User).Tables[0].Rows);
        }
    }
}
