namespace PAMModuleService.Tests
{
    /// <summary>
    /// A pay plan with a PieceType '0' tactic (procedure 31 paid at 1.5 a piece, 33 the quality
    /// base, tiers 0 → 1 and 0.9 → 2 a piece, 2 pieces deducted for each special return), two staff
    /// members with their own users, and goods 21 of wage type 1 that is no longer new.
    /// </summary>
    public abstract class PayrollTest : DbTest
    {
        protected PayrollTest()
        {
            Exec(@"insert into TP_MST_SystemSetting values (1, 'S_CMN_0003', '月末');
                   insert into TP_PAS_PayPlan values (1, 'Plan A', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 1, '3');
                   insert into TP_MST_Jobs values (11, 'Moulder', 'J01');
                   insert into TP_PAM_JobsPayPlan values (11, 1);
                   insert into TP_HR_Staff values (51, 'S01', 'Ann', 11, 1, '2020-01-01', null, null, 1, 1), (52, 'S02', 'Bob', 11, 1, '2020-01-01', null, null, 1, 1);
                   insert into TP_MST_User values (71, 'Ann', 'U71'), (72, 'Bob', 'U72'), (73, 'Inspector', 'U73');
                   insert into TP_MST_UserStaff values (71, 51), (72, 52);
                   insert into TP_MST_Goods values (21, 'G-100', 'Basin', '2020-01-01');
                   insert into TP_PAM_WagesType (WagesTypeID, WagesTypeName, AccountID, ValueFlag) values (1, 'Basin', 1, 1);
                   insert into TP_PAM_GoodsWagesType values (21, 1);
                   insert into TP_PAT_Piecework (PieceTacticsID, PayPlanID, PieceType, PieceTacticsName, PieceCoefficient, DamageFlag, DamageCoefficient,
                     UnqualifiedFlag, UnqualifiedCoefficient, QualifiedFlag, QualifiedCoefficient, AccountID) values (81, 1, 0, 'Standard', 1.5, 0, 0, 1, 2, 1, 1, 1);
                   insert into TP_PAT_PieceProcedure values (81, 31, 1), (81, 33, 2);
                   insert into TP_PAT_Wages (PieceTacticsID, WagesTypeID, StandardWages, DamageSubsidyRate, DamageSubsidy, RSuperiorCoefficient,
                     RQualifiedCoefficient, RepairSubsidyRate, RepairSubsidy) values (81, 1, 10, 0.5, 0, 1, 1, 0.1, 0);
                   insert into TP_PAT_QualityWages values (81, 1, 0, 0, 1), (81, 1, 0.9, 0, 2);");
        }

        /// <summary>Plan B: job 12 with staff Cid (user 74), its tactic 82 paying procedure 32 at 1 a
        /// piece, less 1 for each special return charged to him.</summary>
        protected static void AddPlanB()
        {
            Exec(@"insert into TP_PAS_PayPlan values (2, 'Plan B', 1, 1);
                   insert into TP_PAS_PayPlanSetting values ('01001', 'New goods months', 2, '3');
                   insert into TP_MST_Jobs values (12, 'Glazer', 'J02');
                   insert into TP_PAM_JobsPayPlan values (12, 2);
                   insert into TP_HR_Staff values (53, 'S03', 'Cid', 12, 1, '2020-01-01', null, null, 1, 1);
                   insert into TP_MST_User values (74, 'Cid', 'U74');
                   insert into TP_MST_UserStaff values (74, 53);
                   insert into TP_PAT_Piecework (PieceTacticsID, PayPlanID, PieceType, PieceTacticsName, PieceCoefficient, DamageFlag, DamageCoefficient,
                     UnqualifiedFlag, UnqualifiedCoefficient, QualifiedFlag, QualifiedCoefficient, AccountID) values (82, 2, 0, 'Glazing', 1, 0, 0, 1, 1, 1, 0, 1);
                   insert into TP_PAT_PieceProcedure values (82, 32, 1);");
        }

        /// <summary>Production rows of goods 21, grouted and recorded on the given day.</summary>
        protected static void Produce(string day, int procedureID, int userID, params (int ID, string BarCode, int LevelType)[] rows)
        {
            foreach ((int id, string barCode, int levelType) in rows)
            {
                Exec($@"insert into TP_PM_ProductionData (ProductionDataID, BarCode, ProcedureID, ModelType, GoodsLevelTypeID, GoodsID, UserID,
                          GroutingDate, SettlementFlag, AccountID, ValueFlag, CreateTime)
                        values ({id}, '{barCode}', {procedureID}, 0, {levelType}, 21, {userID}, '{day}', 0, 1, 1, '{day} 10:00')");
            }
        }

        /// <summary>March 2026: Ann (user 71) four pieces, one a special return charged to her; Bob
        /// two; the inspector ten quality-base pieces.</summary>
        protected static void ProduceMarch()
        {
            Produce("2026-03-10", 31, 71, (1, "1001", 1), (2, "1002", 1), (3, "1003", 1), (4, "1004", 7));
            Produce("2026-03-10", 31, 72, (5, "1005", 1), (6, "1006", 1));
            Produce("2026-03-10", 33, 73, Consecutive(11, 1001, 10));
            Exec(@"insert into TP_PM_Defect (ProductionDefectID, ProductionDataID, BarCode, GoodsID, DefectUserID, DefectFine, AccountID, ValueFlag, CreateTime)
                   values (1, 4, '1004', 21, 71, 41, 1, 1, '2026-03-10 11:00')");
        }

        protected static (int, string, int)[] Consecutive(int firstID, int firstBarCode, int count)
        {
            (int, string, int)[] rows = new (int, string, int)[count];
            for (int i = 0; i < count; i++)
            {
                rows[i] = (firstID + i, (firstBarCode + i).ToString(), 1);
            }
            return rows;
        }
    }
}
