/*
 * Checks the commission-record calls end to end against the test database: adding, filtered
 * listing, visibility, edit and stop guarded by OPTimeStamp, and approval. After DbTest empties
 * the tables, the constructor adds two staff, four users, permission rows and two commission
 * types. It then adds one pending, unsettled record each for Ann and Bob as user 7.
 */
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule;
using Xunit;

namespace PAMModuleService.Tests
{
    /// <summary>
    /// Quality-staff commission records and their approval.
    /// </summary>
    public class AdminEXATests : DbTest
    {
        /// <summary>
        /// Same account as User, but a user that the visibility test expects to see none of user
        /// 7's records.
        /// </summary>
        private static readonly SUserInfo Stranger = new SUserInfo { AccountID = "1", UserID = 9 };
        /// <summary>
        /// This is user 7's id in account 2, which account scoping must refuse.
        /// </summary>
        private static readonly SUserInfo OtherAccount = new SUserInfo { AccountID = "2", UserID = 7 };
        private readonly int first;
        private readonly int second;

        public AdminEXATests()
        {
            Exec(@"insert into TP_HR_Staff (StaffID, StaffCode, StaffName, AccountID, ValueFlag) values (51, 'S01', 'Ann', 1, 1), (52, 'S02', 'Bob', 1, 1);
                   insert into TP_MST_User values (7, 'Creator', 'U07'), (8, 'Viewer', 'U08'), (9, 'Stranger', 'U09'), (10, 'Manager', 'U10');
                   insert into TP_MST_UserPurview values (8, '4', 7), (9, '3', 7), (10, '4', -1);
                   insert into TP_MST_DataDictionary values (61, 'Bonus', 'ASE001'), (62, 'Fine', 'ASE001');");
            Add(51, 100m, "kiln bonus");
            Add(52, 50m, "glaze");
            // The records' ids are read back by staff, so no test depends on the values assigned.
            first = (int)Scalar("select AdminEXAID from TP_PAD_AdminEXA where StaffID = 51");
            second = (int)Scalar("select AdminEXAID from TP_PAD_AdminEXA where StaffID = 52");
        }

        private static void Add(int staffID, decimal amount, string remarks)
        {
            AdminEXAEntity record = new AdminEXAEntity { StaffID = staffID, AdminEXATypeID = 61, Amount = amount, Remarks = remarks };
            // This fails the constructor, and with it every test, if adding a record is refused.
            Assert.Equal(default, PAMModuleLogic.AddAdminEXA(record, User).Status);
        }

        private static int Count(AdminEXAEntity filter, SUserInfo user)
        {
            ServiceResultEntity result = PAMModuleLogic.GetAdminEXA(filter, user);
            // NotFound means no visible records; it counts as 0 without reading Data.
            return result.Status == ServiceResultStatus.NotFound ? 0 : result.Data.Tables[0].Rows.Count;
        }

        private DataTable Record(int id) => PAMModuleLogic.GetAdminEXAByID(id).Data.Tables[0];

        [Fact]
        public void RecordsAreListedWithNamesAndFiltered()
        {
            DataTable records = PAMModuleLogic.GetAdminEXA(new AdminEXAEntity(), User).Data.Tables[0];
            Assert.Equal(new[] { "Ann", "Bob" }, records.Rows.Cast<DataRow>().Select(r => (string)r["StaffName"]));
            DataRow row = records.Rows[0];
            Assert.Equal("Creator", row["cname"]);
            Assert.Equal("Bonus", row["AdminEXATypeName"]);
            // This is the name that the audit status table, which DbTest keeps, gives status 0.
            // New records get status 0, as the filter below shows.
            Assert.Equal("待审核", row["AuditStatusName"]);
            Assert.Equal(0, row["SettlementFlag"]);

            Assert.Equal(1, Count(new AdminEXAEntity { StaffID = 51 }, User));
            Assert.Equal(2, Count(new AdminEXAEntity { SettlementFlag = "0", AuditStatus = 0, AdminEXATypeID = 61 }, User));
            Assert.Equal(0, Count(new AdminEXAEntity { SettlementFlag = "1" }, User));
            Assert.Equal(0, Count(new AdminEXAEntity { AdminEXATypeID = 62 }, User));
            // Remarks match on part of the text: "kiln" finds "kiln bonus" but not "glaze".
            Assert.Equal(1, Count(new AdminEXAEntity { Remarks = "kiln" }, User));
        }

        [Fact]
        public void OnlyTheCreatorAndThosePermittedSeeRecords()
        {
            // Users 8 and 10 see both records through the permission rows added in the
            // constructor. User 9's row gives nothing, and account 2 sees nothing of account 1.
            Assert.Equal(2, Count(new AdminEXAEntity(), new SUserInfo { AccountID = "1", UserID = 8 }));
            Assert.Equal(2, Count(new AdminEXAEntity(), new SUserInfo { AccountID = "1", UserID = 10 }));
            Assert.Equal(ServiceResultStatus.NotFound, PAMModuleLogic.GetAdminEXA(new AdminEXAEntity(), new SUserInfo { AccountID = "1", UserID = 9 }).Status);
            Assert.Equal(ServiceResultStatus.NotFound, PAMModuleLogic.GetAdminEXA(new AdminEXAEntity(), new SUserInfo { AccountID = "2", UserID = 7 }).Status);
        }

        [Fact]
        public void EditNeedsTheCurrentTimeStamp()
        {
            DataTable record = Record(first);
            record.Rows[0]["Amount"] = 120m;
            // The creator's edit below still succeeds with this same row, so these refused edits
            // left its OPTimeStamp unchanged.
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.EditAdminEXA(record, Stranger).Status);
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.EditAdminEXA(record, OtherAccount).Status);
            Assert.Equal(default, PAMModuleLogic.EditAdminEXA(record, User).Status);
            Assert.Equal(120m, Record(first).Rows[0]["Amount"]);
            // The table still holds the stamp from before the edit, so resubmitting it fails.
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.EditAdminEXA(record, User).Status);
            // Clone copies the columns but no rows, and an empty table is rejected as bad data.
            Assert.Equal(ServiceResultStatus.ErrorData, PAMModuleLogic.EditAdminEXA(record.Clone(), User).Status);
        }

        [Fact]
        public void StopNeedsTheCurrentTimeStampAndHidesTheRecord()
        {
            object stamp = Record(first).Rows[0]["OPTimeStamp"];
            DataTable record = Record(first);
            record.Rows[0]["Remarks"] = "changed";
            PAMModuleLogic.EditAdminEXA(record, User);
            // This stamp was read before the edit replaced it, so stopping with it fails.
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.StopAdminEXAByID(first, stamp, User).Status);

            stamp = Record(first).Rows[0]["OPTimeStamp"];
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.StopAdminEXAByID(first, stamp, Stranger).Status);
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.StopAdminEXAByID(first, stamp, OtherAccount).Status);
            Assert.Equal(default, PAMModuleLogic.StopAdminEXAByID(first, stamp, User).Status);
            // A stopped record is neither found by id nor listed, which leaves only Bob's.
            Assert.Equal(ServiceResultStatus.NotFound, PAMModuleLogic.GetAdminEXAByID(first).Status);
            Assert.Equal(1, Count(new AdminEXAEntity(), User));
        }

        [Fact]
        public void AuditApprovesPendingRecordsOnly()
        {
            // Approval by a stranger or another account comes back as ErrorData, not ExecFailed as
            // with edits.
            Assert.Equal(ServiceResultStatus.ErrorData, PAMModuleLogic.AuditAdminEXA(first + "," + second, (AuditStatus)1, Stranger).Status);
            Assert.Equal(ServiceResultStatus.ErrorData, PAMModuleLogic.AuditAdminEXA(first + "," + second, (AuditStatus)1, OtherAccount).Status);
            Assert.Equal(default, PAMModuleLogic.AuditAdminEXA(first + "," + second, (AuditStatus)1, User).Status);
            DataTable approved = Query("select AuditStatus, Auditor, AuditlDate from TP_PAD_AdminEXA");
            // Both records now carry status 1, auditor 7 (the caller) and an audit date.
            Assert.All(approved.Rows.Cast<DataRow>(), r => Assert.Equal((1, 7, false), ((int)r[0], (int)r[1], r[2] is System.DBNull)));

            // An approved record can no longer be edited, even with its current stamp, and cannot
            // be approved again.
            Assert.Equal(ServiceResultStatus.ExecFailed, PAMModuleLogic.EditAdminEXA(Record(first), User).Status);
            Assert.Equal(ServiceResultStatus.ErrorData, PAMModuleLogic.AuditAdminEXA(first.ToString(), (AuditStatus)1, User).Status);
        }
    }
}
