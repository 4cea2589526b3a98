/*
 * Settles one month of piecework pay for the caller's account inside a single Oracle transaction.
 * It refuses a month already recorded in TP_PAR_PayrollAccount, works out the period from the
 * cut-off day setting, and copies the period's defect, scrap, responsibility and warehousing rows
 * into TMP_PAM_ work tables. Each active pay plan then loads its rules and lookups into DataSets.
 * Each of the plan's staff gets piece pay, damage and repair subsidies and quality rewards written
 * per wage type, plus a running total in TP_PAR_Payroll. Staff sharing a user ID copy the first
 * one's rows, and the month is recorded and committed after the last plan.
 */
using System;
using System.Data;
using System.Linq;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;

namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    public partial class PAMModuleDAL
    {
        /// <summary>
        /// 生成计件工资
        /// </summary>
        /// <returns></returns>
        public static int SavePayPiecework(int Month,int Year, SUserInfo sUserInfo)
        {
                // The transaction object is created before the try block so that the catch and
                // finally blocks can check its connection state and roll it back. Every query and
                // write below goes through it. The copies into the work tables, the settled flags
                // on adjustments and all result rows are therefore kept or discarded as one unit.
                IDBTransaction transaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Records each staff member already processed in the current plan, keyed by user ID.
                // A later staff row with the same user ID copies this member's results instead of
                // recomputing them.
                DataTable dt = new DataTable();
                // Only the first staff row of a user is computed. Its StaffID is stored here
                // because the copy statements read that member's result rows by StaffID, while
                // userid is the key the staff loop looks up.
                dt.Columns.Add("staffid", typeof(int));
                dt.Columns.Add("userid", typeof(int));
                // Counts affected rows. Some writes add their count to it and others assign it.
                // After the staff loops it therefore holds the count of the last assigning write
                // plus any adding writes after it, and the commit test after the plan loop reads
                // that value.
                int result = 0;
                bool flag = false;
                // Connect must run before the first query, because every GetSqlResultToDs and
                // ExecuteNonQuery call below runs on this transaction's connection.
                transaction.Connect();
                transaction.IsCommandTimeout = false;     
                // A settled month is marked by a row keyed by YYYYMM and AccountID. The insert
                // after the plan loop writes the same key, so a second run for that month finds it
                // here.
                string SqlAccount = "select 1 from TP_PAR_PayrollAccount where YYYYMM=:YYYYMM and AccountID=:AccountID";
                OracleParameter[] paramsAccount = new OracleParameter[2];
                // The period key is the year text followed by the month padded to two digits: Year
                // 2024 with Month 3 gives "202403", and with Month 11 gives "202411". Every YYYYMM
                // parameter below rebuilds the key with this same expression, so all result tables
                // share one key format.
                paramsAccount[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                paramsAccount[1] = new OracleParameter(":AccountID", sUserInfo.AccountID);
                DataSet dsAccount = transaction.GetSqlResultToDs(SqlAccount, paramsAccount);
                // A period that the account has already settled is refused before anything is
                // written, so running the method twice cannot double the amounts.
                if (dsAccount != null && dsAccount.Tables[0].Rows.Count > 0)
                {
                    // Nothing has been written yet, so the rollback only ends the transaction; the
                    // method returns before any work table is filled.
                    transaction.Rollback();
                    transaction.Disconnect();
                    // -99 can never be a row count, so the caller can tell a refused month apart
                    // from a run that wrote nothing.
                    return -99;
                }

                // Both bounds stay null when the account has no S_CMN_0003 setting. SQL
                // comparisons with a null bind value are never true, so the copy statements and
                // every period filter below would then match no rows.
                DateTime? dateStartTime=null;
                DateTime? dateEndTime = null;
                // Reads the account's pay-period cut-off setting, which is either a day of the
                // month or a marker for the calendar month end. Only the first row returned is
                // used.
                string sql = "select SettingValue from TP_MST_SystemSetting where accountid=:accountid and SettingCode='S_CMN_0003'";
                OracleParameter[] paramsdate = new OracleParameter[1];
                paramsdate[0] = new OracleParameter(":accountid", sUserInfo.AccountID);
                DataSet dsDate = transaction.GetSqlResultToDs(sql, paramsdate);
                if (dsDate != null && dsDate.Tables[0].Rows.Count > 0)
                {
                    // Gives the number of days in the requested month, used for the month-end
                    // bound and to clamp a cut-off day the month does not have. February 2024
                    // gives 29 and April gives 30.
                    int DayMonth=DateTime.DaysInMonth(Year,Month);
                    // The value "月末" or "0" selects the whole calendar month: for March 2024 the
                    // bounds are 1 March 00:00:00 and 31 March 23:59:59. Any other value must
                    // parse as a whole number, or Convert.ToInt32 throws and the catch block rolls
                    // back the run.
                    if (dsDate.Tables[0].Rows[0]["SettingValue"].ToString() == "月末" || dsDate.Tables[0].Rows[0]["SettingValue"].ToString() == "0")
                    {
                        // The start bound has no time part, so it covers the whole of the first
                        // day.
                        dateStartTime = new DateTime(Year, Month, 1);
                        // Ending at 23:59:59 keeps rows created during the last day of the month
                        // inside the window.
                        dateEndTime = new DateTime(Year, Month, DayMonth, 23, 59, 59);
                    }
                    else
                    {
                        // A cut-off day beyond the month's length is clamped to the last day. With
                        // a cut-off of 31 in February 2023, the end is 28 February 23:59:59 and
                        // the start is 29 January 00:00:00.
                        if(Convert.ToInt32(dsDate.Tables[0].Rows[0]["SettingValue"])>DayMonth)
                        {
                            // The clamped end uses DayMonth, so the DateTime constructor never
                            // gets a day the month does not have.
                            dateEndTime = new DateTime(Year, Month, DayMonth, 23, 59, 59);
                            // The period starts the day after the same cut-off one month earlier.
                            // For example, an end of 25 March 23:59:59 gives a start of 26
                            // February 00:00:00.
                            dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1).Date;
                        }
                        else
                        {
                            // A cut-off inside the month ends the period at that day's last
                            // second. A value below 1 other than "0", such as "-1", reaches the
                            // DateTime constructor and throws ArgumentOutOfRangeException, which
                            // rolls the run back.
                            dateEndTime = new DateTime(Year, Month, Convert.ToInt32(dsDate.Tables[0].Rows[0]["SettingValue"]), 23, 59, 59);
                            // Same rule as the clamped case. For example, a cut-off of 20 gives 21
                            // Feb 00:00:00 through 20 Mar 23:59:59.
                            dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1).Date;
                        }
                    }
                }

                //计件清理
                OracleParameter[] parms00=new OracleParameter[3];
                // The period bounds are bound explicitly as Oracle DATE values. These three
                // parameters serve every copy statement into the work tables, so all copies cover
                // one window and one account.
                parms00[0] = new OracleParameter(":dateStartTime", OracleDbType.Date, dateStartTime, ParameterDirection.Input);
                parms00[1] = new OracleParameter(":dateEndTime", OracleDbType.Date, dateEndTime, ParameterDirection.Input);
                parms00[2] = new OracleParameter(":accountid", sUserInfo.AccountID);
                //定损单
                string sql00 = @"insert into TMP_PAM_Defect
                             select 
                                ProductionDefectID,
                                 ProductionDataID,
                                 BarCode,
                                 ProductionLineID,
                                 ProductionLineCode,
                                 ProductionLineName,
                                 ProcedureID,
                                 ProcedureCode,
                                 ProcedureName,
                                 UserID,
                                 UserCode,
                                 UserName,
                                 GoodsID,
                                 GoodsCode,
                                 GoodsName,
                                 DefectID,
                                 DefectCode,
                                 DefectName,
                                 DefectPositionID,
                                 DefectPositionCode,
                                 DefectPositionName,
                                 ScrapResponFlag,
                                 DefectProductionDataID,
                                 DefectProcedureID,
                                 DefectProcedureCode,
                                 DefectProcedureName,
                                 DefectUserID,
                                 DefectUserCode,
                                 DefectUserName,
                                 DefectJobs,
                                 DefectFine,
                                 MissedUserID,
                                 MissedUserCode,
                                 MissedUserName,
                                 Remarks,
                                 AccountID,
                                 ValueFlag,
                                 CreateTime,
                                 CreateUserID,
                                 UpdateTime,
                                 UpdateUserID,
                                 OPTimeStamp
                                from TP_PM_Defect where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1";
                // The copy statements append rows and clear nothing first. The work tables are
                // global temporary tables that lose their rows at each commit or rollback, so
                // every run starts from empty ones.
                result += transaction.ExecuteNonQuery(sql00, parms00);
                //定损单责任人                           
                string sql01 = @"insert into TMP_PAM_DefectResponsible
                             select 
                                 ProductionDefectID,
                                 StaffID,
                                 StaffStatus,
                                 UserID,
                                 UserCode,
                                 UJobsID,
                                 SJobsID,
                                 AccountID,
                                 ValueFlag,
                                 CreateTime,
                                 CreateUserID,
                                 UpdateTime,
                                 UpdateUserID,
                                 OPTimeStamp
                             from TP_PM_DefectResponsible where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1";
                // Responsibility rows are filtered by their own CreateTime, not by their defect's.
                // A responsibility row created outside the window is left out even when its defect
                // was copied, and the reverse also holds.
                result += transaction.ExecuteNonQuery(sql01, parms00);

                //报废单
                string sql02 = @"insert into TMP_PAM_ScrapProduct
                             select 
                            ScrapProductID,
                             BarCode,
                             ProductionLineID,
                             ProductionLineCode,
                             ProductionLineName,
                             ProcedureID,
                             ProcedureCode,
                             ProcedureName,
                             GoodsID,
                             GoodsCode,
                             GoodsName,
                             GroutingDailyID,
                             GroutingDailyDetailID,
                             GroutingDate,
                             GroutingLineID,
                             GroutingLineCode,
                             GroutingLineName,
                             GMouldTypeID,
                             GroutingLineDetailID,
                             GroutingMouldCode,
                             MouldCode,
                             GroutingUserID,
                             GroutingUserCode,
                             GroutingNum,
                             IsPublicBody,
                             IsReFire,
                             SpecialRepairFlag,
                             GoodsLevelID,
                             GoodsLevelTypeID,
                             ResponType,
                             ScrapFine,
                             ScrapDate,
                             Rreason,
                             Remarks,
                             AuditStatus,
                             Auditor,
                             AuditDate,
                             AuditOpinion,
                             AccountDate,
                             KilnID,
                             KilnCode,
                             KilnName,
                             KilnCarID,
                             KilnCarCode,
                             KilnCarName,
                             KilnCarBatchNo,
                             KilnCarPosition,
                             AccountID,
                             ValueFlag,
                             CreateTime,
                             CreateUserID,
                             UpdateTime,
                             UpdateUserID,
                             OPTimeStamp
  
                            from TP_PM_ScrapProduct where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1 and AuditStatus=1";
                // Only audited scrap (AuditStatus=1) is copied. Scrap still awaiting audit
                // therefore never reaches the damage counts or the list of scrap without a
                // responsible user built from this table.
                result += transaction.ExecuteNonQuery(sql02, parms00);

                //责任工序
                string sql03 = @"insert into TMP_PAM_ResponProcedure
                             select 
                            ResponProcedureID,
                             ScrapProductID,
                             BarCode,
                             ProductionDataID,
                             ProductionLineID,
                             ProductionLineCode,
                             ProductionLineName,
                             ProcedureID,
                             ProcedureCode,
                             ProcedureName,
                             UserID,
                             UserCode,
                             UserName,
                             Remarks,
                             AccountID,
                             ValueFlag,
                             CreateTime,
                             CreateUserID,
                             UpdateTime,
                             UpdateUserID,
                             OPTimeStamp
                            from TP_PM_ResponProcedure 
                            where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1 ";
                // Responsible procedures link each scrap to its responsible user. The scrap
                // queries of each plan join them on ScrapProductID, and a scrap without one is
                // treated as having no responsible user.
                result += transaction.ExecuteNonQuery(sql03, parms00);

                //责任人
                string sql04 = @"insert into TMP_PAM_ScrapResponsible
                             select 
                             ResponsibleID,
                             ScrapProductID,
                             BarCode,
                             ResponType,
                             ResponProcedureID,
                             ScrapFine,
                             StaffID,
                             StaffStatus,
                             UserID,
                             UserCode,
                             UJobsID,
                             SJobsID,
                             AccountID,
                             CreateTime,
                             CreateUserID,
                             UpdateTime,
                             UpdateUserID,
                             OPTimeStamp
                            from TP_PM_ScrapResponsible where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid ";
                // This copy filters only by creation time and account, with no ValueFlag
                // condition.
                result += transaction.ExecuteNonQuery(sql04, parms00);
               
                //入库
                string sql05 = @"insert into TMP_PAM_FinishedProduct
                             select 
                             BarCode,
                             ProductionLineID,
                             ProductionLineCode,
                             ProductionLineName,
                             IsPublicBody,
                             IsReFire,
                             SpecialRepairFlag,
                             GoodsLevelID,
                             GoodsLevelTypeID,
                             GoodsID,
                             GoodsCode,
                             GoodsName,
                             GroutingDailyID,
                             GroutingDailyDetailID,
                             GroutingDate,
                             GroutingLineID,
                             GroutingLineCode,
                             GroutingLineName,
                             GMouldTypeID,
                             GroutingLineDetailID,
                             GroutingMouldCode,
                             MouldCode,
                             GroutingUserID,
                             GroutingUserCode,
                             GroutingNum,
                             Remarks,
                             AccountDate,
                             SettlementFlag,
                             KilnID,
                             KilnCode,
                             KilnName,
                             KilnCarID,
                             KilnCarCode,
                             KilnCarName,
                             KilnCarBatchNo,
                             KilnCarPosition,
                             AccountID,
                             ValueFlag,
                             CreateTime,
                             CreateUserID,
                             UpdateTime,
                             UpdateUserID,
                             OPTimeStamp
                            from TP_PM_FinishedProduct where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1";
                // These are the warehoused goods of the window. The special-return and repair
                // subsidy steps pick rows from them by SpecialRepairFlag, GoodsLevelTypeID, wage
                // type and barcode.
                result += transaction.ExecuteNonQuery(sql05, parms00);

                // Each active pay plan is settled in turn, all in this one transaction, which is
                // committed or rolled back once after the last plan.
                string sqla = "select PayPlanID from TP_PAS_PayPlan where AccountID=:AccountID and ValueFlag=1";
                OracleParameter[] parms0 = new OracleParameter[1];
                parms0[0] = new OracleParameter(":AccountID", sUserInfo.AccountID);
                // Plans are read once. Each row's PayPlanID is then bound into the plan's rule,
                // staff, setting and assessment queries.
                DataSet dsa = transaction.GetSqlResultToDs(sqla, parms0);
                // With no active plan, both the loop and the commit code are skipped. The finally
                // block then rolls back the copies, while the method still returns the copy count.
                if (dsa != null && dsa.Tables[0].Rows.Count > 0)
                {
                    // The processed-staff table dt is emptied for each plan, so every plan
                    // computes its own staff's pay.
                    for (int j = 0; j < dsa.Tables[0].Rows.Count; j++)
                    {
                        // Clear drops the rows but keeps both columns, so the Select at the top of
                        // the staff loop still finds the userid column.
                        dt.Clear();
                        //计件
                        sqla = "select * from TP_PAT_Piecework where accountid=:accountid and valueflag=1 and PayPlanID=:PayPlanID";
                        // Loads the plan's active piecework rule. Only the first row is read; with
                        // none, pieceTacticsID stays 0 and the defaults below apply.
                        OracleParameter[] parms = new OracleParameter[2];
                        parms[0] = new OracleParameter(":accountid", sUserInfo.AccountID);
                        parms[1] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        DataSet ds = transaction.GetSqlResultToDs(sqla, parms);
                        // With no rule row these defaults hold. Tactic 0 selects no procedure, the
                        // empty PieceType sends every staff member to the qualified-goods branch,
                        // the piece coefficient is 1 and the three flags stay empty.
                        int pieceTacticsID = 0;                       
                        string PieceType = "";
                        decimal PieceCoefficient = 1;
                      
                        string DamageFlag = "";
                        // The deduction coefficients are nullable. If one stays null, any
                        // deduction multiplied by it is null under C# lifted arithmetic, and a
                        // null deduction makes the piece wage sum built from it null too.
                        decimal? DamageCoefficient = null;
                      
                        string UnqualifiedFlag = "";
                        decimal? UnqualifiedCoefficient = null;

                        string QualifiedFlag = "";
                        decimal? QualifiedCoefficient = null;
                 
                        // A null or empty result keeps the defaults above; otherwise only the
                        // first rule row is read.
                        if (ds != null && ds.Tables[0].Rows.Count > 0)
                        {
                            // PieceTacticsID goes through ToString first. A null column therefore
                            // becomes an empty string, and Convert.ToInt32 throws FormatException,
                            // which rolls the run back.
                            pieceTacticsID = Convert.ToInt32(ds.Tables[0].Rows[0]["PieceTacticsID"].ToString());
                            PieceType = ds.Tables[0].Rows[0]["PieceType"].ToString();
                            // Each coefficient column must hold a value. Convert.ToDecimal throws
                            // on DBNull, and the catch block then rolls back the whole run.
                            PieceCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["PieceCoefficient"]);
                          
                            // A DamageFlag of "1" turns on the damage deduction in both piece
                            // branches; any other text leaves sumDamage at 0.
                            DamageFlag = ds.Tables[0].Rows[0]["DamageFlag"].ToString();
                            DamageCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["DamageCoefficient"]);
                         
                            UnqualifiedFlag = ds.Tables[0].Rows[0]["UnqualifiedFlag"].ToString();
                            UnqualifiedCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["UnqualifiedCoefficient"]);

                            QualifiedFlag = ds.Tables[0].Rows[0]["QualifiedFlag"].ToString();
                            QualifiedCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["QualifiedCoefficient"]);
                        }
                        //计件工序
                        string sqlb = "select PieceTacticsID,ProcedureID,ProcedureFlag from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID and ProcedureFlag=1";
                        OracleParameter[] parms1 = new OracleParameter[1];
                        parms1[0] = new OracleParameter(":PieceTacticsID", pieceTacticsID);
                        // ProcedureFlag 1 rows are the piece procedures of the rule. dsb holds
                        // only them here, but after the merge below it also holds the flag 2 rows.
                        DataSet dsb = transaction.GetSqlResultToDs(sqlb, parms1);

                        //计件损耗工序
                        string sqlc = "select PieceTacticsID,ProcedureID,ProcedureFlag from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID and ProcedureFlag=2";
                        OracleParameter[] parms2 = new OracleParameter[1];
                        parms2[0] = new OracleParameter(":PieceTacticsID", pieceTacticsID);
                        // ProcedureFlag 2 rows, the loss procedures, stay alone in dsc. The
                        // pass-rate base and the quality base loop over dsc only.
                        DataSet dsc = transaction.GetSqlResultToDs(sqlc, parms2);

                        // Starts as "0" so the IN list stays valid when the rule has no flag 1
                        // procedure; the first row replaces the seed. Procedures 11 and 12 give
                        // "11,12" after the trim. It is used only at the end of each computed
                        // staff member, to drop that user's rows from dse.
                        string procedure = "0";
                        // The loop clears the "0" seed on its first row, so the result lists only
                        // real procedure IDs.
                        for (int i = 0; i < dsb.Tables[0].Rows.Count; i++)
                        {
                            if (i == 0)
                            {
                                procedure = "";
                            }
                            procedure = procedure + dsb.Tables[0].Rows[i]["ProcedureID"].ToString() + ",";
                        }
                        // Trim removes the trailing comma the loop leaves, so "11,12," becomes
                        // "11,12".
                        procedure = procedure.Trim(',');
                        //质检调减计件工序
                        dsb.Tables[0].Merge(dsc.Tables[0]);
                        // Built after the merge, so it lists flag 1 and flag 2 procedures: flag 1
                        // procedure 11 and flag 2 procedure 20 give "11,20". From here on dsb
                        // holds both kinds. Every later loop over dsb, including the piece counts
                        // and the damage and subsidy procedure lists, covers loss procedures as
                        // well.
                        string procedure1 = "";
                        for (int i = 0; i < dsb.Tables[0].Rows.Count; i++)
                        {
                            procedure1 = procedure1 + dsb.Tables[0].Rows[i]["ProcedureID"].ToString() + ",";
                        }
                        // Comma list of every procedure in the rule. It is empty when the rule has
                        // none, and the qualified-goods filter then uses "0".
                        procedure1 = procedure1.Trim(',');

                        OracleParameter[] parms11 = new OracleParameter[4];
                        parms11[0] = new OracleParameter(":dateStartTime", OracleDbType.Date, dateStartTime, ParameterDirection.Input);
                        parms11[1] = new OracleParameter(":dateEndTime", OracleDbType.Date, dateEndTime, ParameterDirection.Input);
                        parms11[2] = new OracleParameter(":accountid", sUserInfo.AccountID);
                        // The tactic ID selects which procedures' production rows are copied into
                        // TMP_PAM_ProductionData for this plan.
                        parms11[3] = new OracleParameter(":PieceTacticsID", pieceTacticsID);
                        //生产数据
                        string sql7 = @"insert into TMP_PAM_ProductionData
                             select 
                                ProductionDataID,
                                 BarCode,
                                 CentralizedBatchNo,
                                 ProductionLineID,
                                 ProductionLineCode,
                                 ProductionLineName,
                                 ProcedureID,
                                 ProcedureCode,
                                 ProcedureName,
                                 ProcedureModel,
                                 ModelType,
                                 PieceType,
                                 IsReworked,
                                 NodeType,
                                 IsPublicBody,
                                 IsReFire,
                                 GoodsLevelID,
                                 GoodsLevelTypeID,
                                 SpecialRepairFlag,
                                 OrganizationID,
                                 GoodsID,
                                 GoodsCode,
                                 GoodsName,
                                 UserID,
                                 UserCode,
                                 UserName,
                                 ClassesSettingID,
                                 KilnID,
                                 KilnCode,
                                 KilnName,
                                 KilnCarID,
                                 KilnCarCode,
                                 KilnCarName,
                                 KilnCarBatchNo,
                                 KilnCarPosition,
                                 ReworkProcedureID,
                                 ReworkProcedureCode,
                                 ReworkProcedureName,
                                 GroutingDailyID,
                                 GroutingDailyDetailID,
                                 GroutingLineID,
                                 GroutingLineCode,
                                 GroutingLineName,
                                 GMouldTypeID,
                                 CanManyTimes,
                                 GroutingLineDetailID,
                                 GroutingDate,
                                 GroutingMouldCode,
                                 MouldCode,
                                 GroutingUserID,
                                 GroutingUserCode,
                                 GroutingNum,
                                 Remarks,
                                 AccountDate,
                                 SettlementFlag,
                                 AccountID,
                                 ValueFlag,
                                 CreateTime,
                                 CreateUserID,
                                 UpdateTime,
                                 UpdateUserID,
                                 OPTimeStamp
                                from TP_PM_ProductionData where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1 
                                 and (TP_PM_ProductionData.ProcedureID in(select ProcedureID from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID )
                                      or TP_PM_ProductionData.ModelType=-1)";
                        // Keeps production rows on the rule's procedures and every row with
                        // ModelType=-1, whatever its procedure. The previous plan's copy is
                        // deleted first; the other work tables are kept for every plan.
                        transaction.ExecuteNonQuery("delete from TMP_PAM_ProductionData", null);
                        // Adds the copied production rows to result; the delete before it is not
                        // counted.
                        result += transaction.ExecuteNonQuery(sql7, parms11);

                        if (flag)
                        {
                            //计件结算修改核算标识
                            string sql8 = @"update TP_PM_ProductionData set SettlementFlag=1 where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1 and SettlementFlag=0 and (TP_PM_ProductionData.ProcedureID in(select ProcedureID from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID ) or TP_PM_ProductionData.ModelType=-1)";
                            result += transaction.ExecuteNonQuery(sql8, parms11);
                        }

                        //计算工资时间
                        string sqld = "select SettingCode,SettingName,PayPlanID,SettingValue from TP_PAS_PayPlanSetting where PayPlanID=:PayPlanID";
                        OracleParameter[] parms2s = new OracleParameter[1];
                        parms2s[0] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        // Reads every setting of the plan, but only code '01001' is used, as the
                        // month count for the goods flag.
                        DataSet dsd = transaction.GetSqlResultToDs(sqld, parms2s);
                        // If the plan has no '01001' setting, drf is empty and drf[0] throws
                        // IndexOutOfRangeException, which the catch block turns into a rollback of
                        // the whole run.
                        DataRow[] drf = dsd.Tables[0].Select("SettingCode='01001'");
                        // Gives the number of months added to a goods' StartingDate. With 6 and a
                        // start of 1 January 2024, goods grouted before 1 July 2024 get GoodsFlag
                        // 1 and later ones get 3.
                        int month = Convert.ToInt32(drf[0]["SettingValue"]);

                        // Joins the plan's production rows to their goods' wage type and start
                        // date. GoodsFlag is 1 while the grouting date is before StartingDate plus
                        // month months, and 3 otherwise; a null StartingDate or GroutingDate makes
                        // the test unknown and gives 3. The inner join drops rows whose goods have
                        // no wage type, and goods with several wage types give one row per wage
                        // type.
                        string sqle = @"select 
                                    TMP_PAM_ProductionData.ProductionDataID,
                                    TMP_PAM_ProductionData.BarCode,
                                    TMP_PAM_ProductionData.ProcedureID,
                                    TMP_PAM_ProductionData.GoodsID,
                                    TMP_PAM_ProductionData.UserID,
                                    TP_MST_Goods.StartingDate,
                                    TP_PAM_GoodsWagesType.WagesTypeID,
                                    TMP_PAM_ProductionData.GoodsLevelTypeID,
                                    case 
                                       when add_months(TP_MST_Goods.StartingDate, :month)>TMP_PAM_ProductionData.Groutingdate 
                                       then 1 else 3 end as GoodsFlag,
                                    TMP_PAM_ProductionData.ModelType
                                    from 
                                    TMP_PAM_ProductionData
                                    inner join TP_PAM_GoodsWagesType
                                    on TMP_PAM_ProductionData.GoodsID=TP_PAM_GoodsWagesType.GoodsID
                                    left join TP_MST_Goods
                                    on TP_PAM_GoodsWagesType.GoodsID=TP_MST_Goods.GoodsID order by TMP_PAM_ProductionData.UserID  ";
                        OracleParameter[] parms22 = new OracleParameter[1];
                        parms22[0] = new OracleParameter(":month", month);
                        // dse is the in-memory source of every per-staff count below. At the end
                        // of each computed staff member, that user's flag 1 rows are deleted from
                        // it.
                        DataSet dse = transaction.GetSqlResultToDs(sqle, parms22);
                        //查询人员
                        string sqlf = @"select  TP_HR_Staff.StaffID,TP_HR_Staff.StaffStatus
                                    ,TP_HR_Staff.EntryDate,TP_HR_Staff.TurnoverDate,TP_HR_Staff.ExProbationEndDate, TP_MST_UserStaff.UserID
                                    from TP_HR_Staff
                                    inner join TP_MST_UserStaff on TP_HR_Staff.StaffID=TP_MST_UserStaff.StaffID
                                    where TP_HR_Staff.Jobs in
                                    (
                                     select  JobsID from TP_PAM_JobsPayPlan where PayPlanID=:PayPlanID
                                    )
                                    and TP_HR_Staff.accountid=:accountid and TP_HR_Staff.valueflag=1 order by TP_MST_UserStaff.UserID  
                                    ";
                        OracleParameter[] parms2e = new OracleParameter[2];
                        parms2e[0] = new OracleParameter(":accountid", sUserInfo.AccountID);
                        parms2e[1] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        // Staff whose job is linked to the plan, each paired with a user linked to
                        // it. A staff member with several user links appears once per link, and
                        // several staff can share one user. Ordering by UserID keeps the staff of
                        // one user next to each other, so a copied staff member comes right after
                        // the member whose totals are still in the loop variables.
                        DataSet dsf = transaction.GetSqlResultToDs(sqlf, parms2e);

                        //报废数据          
                        string sqlg = @"select TMP_PAM_ResponProcedure.UserID,TP_PAM_GoodsWagesType.WagesTypeID,TP_MST_Goods.StartingDate,TMP_PAM_ScrapProduct.barcode,TMP_PAM_ScrapProduct.AuditStatus,
                                    case 
                                       when add_months(TP_MST_Goods.StartingDate, :month)>TMP_PAM_ScrapProduct.Groutingdate
                                       then 1 else 3 end as GoodsFlag
                                    from  TMP_PAM_ScrapProduct left join TMP_PAM_ResponProcedure 
                                    on  TMP_PAM_ScrapProduct.ScrapProductID=TMP_PAM_ResponProcedure.ScrapProductID
                                    left join TP_PAM_GoodsWagesType on TMP_PAM_ScrapProduct.GoodsID=TP_PAM_GoodsWagesType.GoodsID
                                    left join TP_MST_Goods
                                    on TP_PAM_GoodsWagesType.GoodsID=TP_MST_Goods.GoodsID";
                        OracleParameter[] parms2g = new OracleParameter[1];
                        parms2g[0] = new OracleParameter(":month", month);
                        // Pairs each audited scrap with the user of each responsible procedure and
                        // works out its goods flag the same way as for production rows. The left
                        // join keeps scrap without a responsible procedure, with a null UserID
                        // that no UserID filter below matches.
                        DataSet dsg = transaction.GetSqlResultToDs(sqlg, parms2g);

                        //工种商品查询
                        string sqlh = "select WagesTypeID,GoodsID from TP_PAM_GoodsWagesType ";
                        DataSet dsh = transaction.GetSqlResultToDs(sqlh, null);
                        //工种查询
                        string sqli = "select * from TP_PAT_Wages ";
                        // Loads all wage types with their standard wage, damage subsidy rate and
                        // repair coefficients and rates, which the subsidy and tier steps below
                        // read.
                        DataSet dsi = transaction.GetSqlResultToDs(sqli, null);
                        //质检工资查询
                        string sqlj = "select PieceTacticsID,WagesTypeID,QualityRate,Balance,QualityWages from TP_PAT_QualityWages order by QualityRate desc ";
                        // Quality wage tiers, loaded in descending QualityRate order. The tier
                        // Selects below match them on WagesTypeID and QualityRate only and take
                        // the first row.
                        DataSet dsj = transaction.GetSqlResultToDs(sqlj, null);
                        //查询入库
                        string sqlk = @"select TMP_PAM_FinishedProduct.BarCode,
                                             TMP_PAM_FinishedProduct.SpecialRepairFlag,
                                             TMP_PAM_FinishedProduct.GoodsLevelID,
                                             TMP_PAM_FinishedProduct.GoodsLevelTypeID,
                                             TMP_PAM_FinishedProduct.GoodsID,
                                             TP_PAM_GoodsWagesType.GoodsID,
                                             TP_PAM_GoodsWagesType.WagesTypeID
                                             from TMP_PAM_FinishedProduct inner join TP_PAM_GoodsWagesType
                                        on TMP_PAM_FinishedProduct.GoodsID=TP_PAM_GoodsWagesType.GoodsID ";
                        // Warehoused goods paired with the wage type of their goods; an item whose
                        // goods have two wage types appears twice.
                        DataSet dsk = transaction.GetSqlResultToDs(sqlk, null);
                        //质检调减工序类型
                        string sqll = @"select TP_PAT_QualityASS.QualityASSTacticsID,
                                        TP_PAT_QualityASS.PayPlanID,
                                        TP_PAT_QualityASS.DefectFine,
                                        TP_MST_DataDictionary.Dictionaryvalue
                                    from TP_PAT_QualityASS
                                left join TP_MST_DataDictionary on 	TP_PAT_QualityASS.DefectFine=TP_MST_DataDictionary.DictionaryID

                        where PayPlanID=:PayPlanID";
                        OracleParameter[] parms2l = new OracleParameter[1];
                        parms2l[0] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        // The plan's quality assessment rules, each with the dictionary value of
                        // its fine kind. The assessment loop of each computed staff member runs
                        // once per row.
                        DataSet dsl = transaction.GetSqlResultToDs(sqll, parms2l);

                        //质检调减工序
                        string sqlm = @"select 
                                    TMP_PAM_Defect.ProductionDataID,
                                    TMP_PAM_Defect.BarCode,
                                    TMP_PAM_Defect.ProcedureID,
                                    TMP_PAM_Defect.UserID,
                                    TMP_PAM_Defect.DefectProcedureID,
                                    TMP_PAM_Defect.DefectUserID,
                                    TMP_PAM_Defect.DefectFine,
                                    TP_PAM_GoodsWagesType.GoodsID,
                                    TP_PAM_GoodsWagesType.WagesTypeID
                                    from TMP_PAM_Defect inner join TP_PAM_GoodsWagesType
                                                                on TMP_PAM_Defect.GoodsID=TP_PAM_GoodsWagesType.GoodsID ";
                        // Defects paired with the wage type of their goods. The special-return and
                        // repair deductions look up rows here by DefectUserID and
                        // ProductionDataID.
                        DataSet dsm = transaction.GetSqlResultToDs(sqlm, null);
                        //查询无责任人报废数据
                        string sqln = @"select  TMP_PAM_ScrapProduct.barcode from TMP_PAM_ScrapProduct left join TMP_PAM_ResponProcedure
                                                        on TMP_PAM_ScrapProduct.ScrapProductID=TMP_PAM_ResponProcedure.ScrapProductID ";
                        sqln = sqln + " where TMP_PAM_ResponProcedure.UserID is null ";
                        // Barcodes of scrap that has no responsible procedure, or whose
                        // responsible procedure has no user. A staff member's production row on
                        // such a barcode earns damage subsidy.
                        DataSet dsn = transaction.GetSqlResultToDs(sqln, null);

                        //查询特返返修损耗数据
                        string sqlr = @"select distinct TMP_PAM_ProductionData.barcode,TP_PAM_GoodsWagesType.WagesTypeID,TMP_PAM_Defect.goodsid,TMP_PAM_Defect.DefectFine,TMP_PAM_ProductionData.UserID,TMP_PAM_Defect.defectuserid from TMP_PAM_Defect 
                                                inner join TP_PAM_GoodsWagesType
                                                on TMP_PAM_Defect.goodsID=TP_PAM_GoodsWagesType.goodsID
                                                left join TMP_PAM_ProductionData on TMP_PAM_Defect.ProductionDataID=TMP_PAM_ProductionData.ProductionDataID
                                                
                                                ";
                        // Distinct defects with the wage type, the fine kind, the production row's
                        // user and the defect's responsible user. The left join leaves the
                        // production columns null when the defect's production row was not copied
                        // for this plan.
                        DataSet dsr = transaction.GetSqlResultToDs(sqlr, null);

                        int PieceworkTacticsID = 0;
                        int DamageTacticsID = 0;
                        int RepairTacticsID = 0;

                        string sqlt = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                        OracleParameter[] parmst = new OracleParameter[1];
                        parmst[0] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        // Reads the plan's piecework tactic again, this time without the ValueFlag
                        // filter. The first row's ID is written as PieceTacticsID on the piece,
                        // damage and repair result rows.
                        DataSet dst = transaction.GetSqlResultToDs(sqlt, parmst);
                        if (dst != null && dst.Tables[0].Rows.Count > 0)
                        {
                            // All three IDs hold the same value, or stay 0 when the plan has no
                            // piecework row.
                            PieceworkTacticsID = Convert.ToInt32(dst.Tables[0].Rows[0]["PieceTacticsID"]);
                            DamageTacticsID = Convert.ToInt32(dst.Tables[0].Rows[0]["PieceTacticsID"]);
                            RepairTacticsID = Convert.ToInt32(dst.Tables[0].Rows[0]["PieceTacticsID"]);
                        }
                        int QualityASSTacticsID = 0;
                        string sqlu = "select QualityASSTacticsID from TP_PAT_QualityASS where PayPlanID=:PayPlanID";
                        OracleParameter[] parmsu = new OracleParameter[1];
                        parmsu[0] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                        DataSet dsu = transaction.GetSqlResultToDs(sqlu, parmsu);
                        if (dsu != null && dsu.Tables[0].Rows.Count > 0)
                        {
                            // The first assessment rule's ID of the plan. It is written on every
                            // quality result row of this plan, whichever rule produced the row.
                            QualityASSTacticsID = Convert.ToInt32(dsu.Tables[0].Rows[0]["QualityASSTacticsID"]);
                        }

                        // These holders are declared once per plan and reused by every staff
                        // member of the plan.
                        DataSet ds0 = null;
                        //单个员工总工资
                        decimal? sumPiecework = 0;
                        // These totals are reset at the start of each computed staff member and
                        // grow by amounts already divided by len.
                        decimal? sumDamageSubsidy = 0;
                        decimal? sumRepainSubsidy = 0;
                        // Holds the undivided repair subsidy of one wage type, written to the
                        // repair result row's Amount.
                        decimal sumRepairAmount = 0;
                        //记录工序计算
                        DataRow[] dr1 = null;
                        DataRow[] dr2 = null;
                        DataRow[] dr3 = null;
                        DataRow[] dr4 = null;
                        DataRow[] dr5 = null;
                        DataSet dsHistory = null;
                        DataRow[] dr6 = null;
                        DataRow[] dr7 = null;
                        DataRow[] dr8 = null;
                        DataRow[] dr9 = null;
                        DataSet dsDamageHistory = null;
                        DataSet ds1 = null;
                        DataRow[] dr10 = null;
                        DataTable dt1 = null;
                        DataTable dt2 = null;
                        // In the single-piece branch, countBarcode counts piece rows,
                        // countBarcode1 special-return deductions, countBarcode2 repair deductions
                        // and countBarcode3 the pass-rate base, each for one wage type and goods
                        // flag pair.
                        int countBarcode = 0;
                        int countBarcode1 = 0;
                        int countBarcode2 = 0;
                        int countBarcode3 = 0;
                        // Holds the quoted, comma-joined barcodes of the staff member's counted
                        // pieces across all pairs, later used in IN filters on dsk. Contains runs
                        // on the joined text, so a barcode that appears inside one already listed
                        // counts as present.
                        string barcode1 = "";
                        DataSet ds17 = null;
                        DataRow[] dr11 = null;
                        DataRow[] dr12 = null;
                        // Pass rate of the current pair: (base - special returns) / base, so 40
                        // and 4 give 0.9. It stays 0 when the base is 0.
                        decimal YyProportion = 0;
                        // Tier wage per net piece for the current pair. It is 0 when no tier fits
                        // or when the probation end date has not yet passed.
                        decimal QualityWages1 = 0;
                        decimal QualityRate1 = 0;
                        DataRow[] dr13 = null;
                        // Damage subsidy figures of the current wage type, reset before each wage
                        // type and written to TP_PAR_DamageSubsidy.
                        int damageCount = 0;
                        decimal sumStandardWages = 0;
                        decimal damageSubsidyRate = 0;
                        decimal damageSubsidyPerPiece = 0;
                        decimal sumDamageAmount = 0;
                        // Sum of a copied staff member's own administrative adjustments.
                        decimal? sumQualityEXA = 0;
                        // Total quality rewards of the computed staff member over all assessment
                        // rules and wage types. It is kept undivided and split over len only when
                        // written.
                        decimal? sumQualityASS = 0;
                        // Number of staff links of the computed user, at least 1. The divided
                        // amounts give each linked staff an equal share, so two links halve them.
                        int len = 1;

                        DataSet qualityEXA=null;
                        DataSet payroll=null;
                
                        // Walks the plan's staff. The first row of a user ID is computed in full
                        // and recorded in dt, and later rows with that user ID take the copy
                        // branch.
                        for (int i = 0; i < dsf.Tables[0].Rows.Count; i++)
                        {
                            // dt is cleared for each plan, so only staff computed earlier in this
                            // plan match.
                            DataRow[] drx = dt.Select("userid=" + dsf.Tables[0].Rows[i]["userid"]);

                            if (drx.Length != 0)
                            {
                                // Copies the computed member's piece rows only if this staff
                                // member has none for the month and plan.
                                string sqlpie = "select 1 from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID";
                                OracleParameter[] parms13 = new OracleParameter[3];
                                parms13[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                parms13[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms13[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                ds0 = transaction.GetSqlResultToDs(sqlpie, parms13);
                                // A null DataSet is treated as rows present, so nothing is copied
                                // then.
                                if (ds0 != null && ds0.Tables[0].Rows.Count == 0)
                                {
                                    // INSERT ... SELECT duplicates each of the computed member's
                                    // piece rows for this month and plan under the new StaffID,
                                    // with all counts and amounts unchanged. Both staff therefore
                                    // carry the full undivided Amount.
                                    sqlpie = @"insert into TP_PAR_Piecework
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        StaffFlag,
                                                       
                                                        GoodsFlag,
                                                        WagesTypeID,
                                                       
                                                        PieceworkNum,
                                                        PieceCoefficient,
                                                        DamageNum,
                                                        DamageCoefficient,
                                                        UnqualifiedNum,
                                                        UnqualifiedCoefficient,
                                                        QualifiedNum,
                                                        QualifiedCoefficient,
                                                        QualityBaseNum,
                                                        QualityRate,
                                                        QualityWages,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) 
                                                select  
                                                        YYYYMM,
                                                        :StaffID_New,
                                                        PayPlanID,
                                                        StaffFlag,
                                                        GoodsFlag,
                                                        WagesTypeID,
                                                        PieceworkNum,
                                                        PieceCoefficient,
                                                        DamageNum,
                                                        DamageCoefficient,
                                                        UnqualifiedNum,
                                                        UnqualifiedCoefficient,
                                                        QualifiedNum,
                                                        QualifiedCoefficient,
                                                        QualityBaseNum,
                                                        QualityRate,
                                                        QualityWages,
                                                        Amount,
                                                        PieceTacticsID
                                                from TP_PAR_Piecework
                                                where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID
                                                ";
                                    OracleParameter[] parms14 = new OracleParameter[4];
                                    parms14[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                    parms14[1] = new OracleParameter(":StaffID_New", dsf.Tables[0].Rows[i]["StaffID"]);
                                    parms14[2] = new OracleParameter(":StaffID", drx[0]["StaffID"]);
                                    parms14[3] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                    // result takes this statement's count rather than adding it.
                                    result = transaction.ExecuteNonQuery(sqlpie, parms14);
                                }
                                // Duplicates the computed member's damage subsidy rows, one per
                                // wage type, under the new StaffID. This copy runs without first
                                // checking whether the new staff member already has such rows.
                                string sqlda = @"insert into TP_PAR_DamageSubsidy
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        WagesTypeID,
                                                        DamageNum,
                                                        StandardWages,
                                                        DamageSubsidyRate,
                                                        DamageSubsidy,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) 
                                                    select 
                                                    
                                                        YYYYMM,
                                                        :StaffID_New,
                                                        PayPlanID,
                                                        WagesTypeID,
                                                        DamageNum,
                                                        StandardWages,
                                                        DamageSubsidyRate,
                                                        DamageSubsidy,
                                                        Amount,
                                                        PieceTacticsID
                                                    from TP_PAR_DamageSubsidy
                                                    where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID";
                                OracleParameter[] parms15 = new OracleParameter[4];
                                parms15[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                parms15[1] = new OracleParameter(":StaffID_New", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms15[2] = new OracleParameter(":StaffID", drx[0]["StaffID"]);
                                parms15[3] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                result = transaction.ExecuteNonQuery(sqlda, parms15);
                                
                                // Duplicates the computed member's repair subsidy rows under the
                                // new StaffID in the same way.
                                string sqlms = @"insert into TP_PAR_RepairSubsidy
                                                        (
                                                            YYYYMM,
                                                            StaffID,
                                                            PayPlanID,
                                                            WagesTypeID,
                                                            RSuperioNum,
                                                            RSuperiorCoefficient,
                                                            RQualifiedNum,
                                                            RQualifiedCoefficient,
                                                            StandardWages,
                                                            RepairSubsidyRate,
                                                            RepairSubsidy,
                                                            Amount,
                                                            PieceTacticsID
                                                        ) 
                                                        select 
                                                        
                                                            YYYYMM,
                                                            :StaffID_New,
                                                            PayPlanID,
                                                            WagesTypeID,
                                                            RSuperioNum,
                                                            RSuperiorCoefficient,
                                                            RQualifiedNum,
                                                            RQualifiedCoefficient,
                                                            StandardWages,
                                                            RepairSubsidyRate,
                                                            RepairSubsidy,
                                                            Amount,
                                                            PieceTacticsID
                                                        from TP_PAR_RepairSubsidy
                                                    where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID
                                                        ";
                                OracleParameter[] parms16 = new OracleParameter[4];
                                parms16[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                parms16[1] = new OracleParameter(":StaffID_New", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms16[2] = new OracleParameter(":StaffID", drx[0]["StaffID"]);
                                parms16[3] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                result = transaction.ExecuteNonQuery(sqlms, parms16);


                                // Duplicates the computed member's quality assessment rows under
                                // the new StaffID in the same way.
                                string sqlqua = @"insert into TP_PAR_QualityASS
                                                (
                                                    YYYYMM,
                                                    StaffID,
                                                    PayPlanID,
                                                    WagesTypeID,
                                                    DefectFine,
                                                    DefectNum,
                                                    QualityBaseNum,
                                                    QualityRate,
                                                    Amount,
                                                    QualityASSTacticsID
                                                ) select
                                                
                                                    YYYYMM,
                                                    :StaffID_New,
                                                    PayPlanID,
                                                    WagesTypeID,
                                                    DefectFine,
                                                    DefectNum,
                                                    QualityBaseNum,
                                                    QualityRate,
                                                    Amount,
                                                    QualityASSTacticsID
                                                    from TP_PAR_QualityASS
                                                   where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID
                                                ";
                                OracleParameter[] parms17 = new OracleParameter[4];
                                parms17[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                parms17[1] = new OracleParameter(":StaffID_New", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms17[2] = new OracleParameter(":StaffID", drx[0]["StaffID"]);
                                parms17[3] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                result = transaction.ExecuteNonQuery(sqlqua, parms17);
                                //行政调整
                                sumQualityEXA = 0;
                                // Reads the copied staff member's own adjustments that are
                                // audited, not yet settled and audited inside the period. These
                                // are summed for this member, not copied from the computed one.
                                string sqlqual = "select Amount from TP_PAD_AdminEXA where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                                OracleParameter[] parms18 = new OracleParameter[3];
                                parms18[0] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms18[1] = new OracleParameter(":dateStartTime", dateStartTime);
                                parms18[2] = new OracleParameter(":dateEndTime", dateEndTime);
                                qualityEXA = transaction.GetSqlResultToDs(sqlqual, parms18);
                                if (qualityEXA != null && qualityEXA.Tables[0].Rows.Count > 0)
                                {
                                    for (int k = 0; k < qualityEXA.Tables[0].Rows.Count; k++)
                                    {
                                        // Adds up each Amount; a DBNull Amount makes
                                        // Convert.ToDecimal throw and rolls back the run.
                                        sumQualityEXA =sumQualityEXA+ Convert.ToDecimal(qualityEXA.Tables[0].Rows[k]["Amount"]);
                                    }
                                    // Marks the adjustments as settled, so a later plan of this
                                    // run does not pay them again.
                                    sqlqual = "update TP_PAD_AdminEXA set SettlementFlag=1 where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                                    OracleParameter[] parms19 = new OracleParameter[3];
                                    parms19[0] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                    parms19[1] = new OracleParameter(":dateStartTime", dateStartTime);
                                    parms19[2] = new OracleParameter(":dateEndTime", dateEndTime);
                                    // Settling inside the same transaction means that a rollback
                                    // also leaves the adjustments unsettled for the next run.
                                    result += transaction.ExecuteNonQuery(sqlqual, parms19);
                                }

                                //生成工资
                                string sqlpayroll = "select Piecework,DamageSubsidy,RepairSubsidy,QualityEXA,AdminEXA,ADAmount,TotalAmount from TP_PAR_Payroll where YYYYMM=:YYYYMM and StaffID=:StaffID ";
                                OracleParameter[] parmspayroll = new OracleParameter[2];
                                parmspayroll[0] = new OracleParameter(":YYYYMM", OracleDbType.Varchar2, Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()), ParameterDirection.Input);
                                parmspayroll[1] = new OracleParameter(":StaffID", OracleDbType.Int32, dsf.Tables[0].Rows[i]["StaffID"],ParameterDirection.Input);
                                // A payroll row may already exist from an earlier plan of this
                                // run.
                                payroll = transaction.GetSqlResultToDs(sqlpayroll, parmspayroll);

                                // With no row yet, the new row is built from the computed member's
                                // payroll row. The four pay components are copied, AdminEXA is
                                // this member's own sum, ADAmount and AuditStatus start at 0, and
                                // the total is recomputed.
                                if (payroll != null && payroll.Tables[0].Rows.Count == 0)
                                {
                                    // Example: if the computed member's row holds Piecework 100,
                                    // DamageSubsidy 10, RepairSubsidy 5 and QualityEXA 3, and this
                                    // member's adjustments sum to -8, the new row gets AdminEXA -8
                                    // and TotalAmount 100 + 10 + 5 + 3 - 8 = 110. The computed
                                    // member's own AdminEXA is not carried over.
                                    sqlpayroll = @"insert into TP_PAR_Payroll
                                        (
                                            YYYYMM,
                                            StaffID,
                                           
                                            Piecework,
                                            DamageSubsidy,
                                            RepairSubsidy,
                                            QualityEXA,
                                            AdminEXA,
                                            ADAmount,
                                            TotalAmount,
                                            AuditStatus,
                                            AccountID,
                                            CreateUserID,
                                            UpdateUserID
                                        ) 
                                        select 
                                        
                                            YYYYMM,
                                            :StaffID_New,
                                            Piecework,
                                            DamageSubsidy,
                                            RepairSubsidy,
                                            QualityEXA,
                                            :AdminEXA,
                                            0,
                                            Piecework+DamageSubsidy+RepairSubsidy+QualityEXA+:AdminEXA,
                                            0,
                                            AccountID,
                                            CreateUserID,
                                            UpdateUserID
                                            from TP_PAR_Payroll
                                         where YYYYMM=:YYYYMM and StaffID=:StaffID ";
                                    OracleParameter[] parmsInPayroll = new OracleParameter[4];
                                    parmsInPayroll[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                    parmsInPayroll[1] = new OracleParameter(":StaffID_New", dsf.Tables[0].Rows[i]["StaffID"]);
                                    parmsInPayroll[2] = new OracleParameter(":StaffID", drx[0]["StaffID"]);
                                    parmsInPayroll[3] = new OracleParameter(":AdminEXA", sumQualityEXA);
                                    result = transaction.ExecuteNonQuery(sqlpayroll, parmsInPayroll);
                                }
                                else
                                {
                                    // Adds to the columns instead of replacing them, so each
                                    // plan's share builds up in one row per staff member and
                                    // month.
                                    sqlpayroll = @"update TP_PAR_Payroll
                                           set Piecework=Piecework+:Piecework,
                                            DamageSubsidy=DamageSubsidy+:DamageSubsidy,
                                            RepairSubsidy=RepairSubsidy+:RepairSubsidy,
                                            QualityEXA=QualityEXA+:QualityEXA,
                                            AdminEXA=AdminEXA+:AdminEXA,
                                            ADAmount=ADAmount+:ADAmount,
                                            TotalAmount=TotalAmount+:TotalAmount
                                        where YYYYMM=:YYYYMM and StaffID=:StaffID 
                                           
                                       ";
                                    // When a row already exists, the first staff member's amounts
                                    // for this plan, computed just before, and this staff member's
                                    // own adjustments are added to it.
                                    decimal? totalAaccount = sumPiecework + sumDamageSubsidy + sumRepainSubsidy + sumQualityASS / len + sumQualityEXA;
                                    // Binds the update with explicit Oracle types; StaffID is this
                                    // copied member's own ID.
                                    OracleParameter[] parmsInPayroll = new OracleParameter[9];
                                    parmsInPayroll[0] = new OracleParameter(":YYYYMM", OracleDbType.Varchar2, Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()), ParameterDirection.Input);
                                    parmsInPayroll[1] = new OracleParameter(":StaffID", OracleDbType.Int32, dsf.Tables[0].Rows[i]["StaffID"],ParameterDirection.Input);
                                    parmsInPayroll[2] = new OracleParameter(":Piecework", OracleDbType.Decimal, sumPiecework, ParameterDirection.Input);
                                    parmsInPayroll[3] = new OracleParameter(":DamageSubsidy", OracleDbType.Decimal, sumDamageSubsidy,ParameterDirection.Input);
                                    parmsInPayroll[4] = new OracleParameter(":RepairSubsidy", OracleDbType.Decimal, sumRepainSubsidy,ParameterDirection.Input);
                                    // sumQualityASS is still undivided, so it is split over len
                                    // here to match the other components.
                                    parmsInPayroll[5] = new OracleParameter(":QualityEXA", OracleDbType.Decimal, sumQualityASS / len, ParameterDirection.Input);
                                    parmsInPayroll[6] = new OracleParameter(":AdminEXA", OracleDbType.Decimal, sumQualityEXA, ParameterDirection.Input);
                                    // ADAmount is bound as 0 in every payroll write of this
                                    // method.
                                    parmsInPayroll[7] = new OracleParameter(":ADAmount", OracleDbType.Decimal, 0, ParameterDirection.Input);
                                    parmsInPayroll[8] = new OracleParameter(":TotalAmount", OracleDbType.Decimal, totalAaccount, ParameterDirection.Input);
                                    result += transaction.ExecuteNonQuery(sqlpayroll, parmsInPayroll);
                                }
                            }
                            else
                            {
                                // Recording the member before computing it makes later staff with
                                // the same user ID take the copy branch.
                                DataRow dr = dt.NewRow();
                                dr["staffid"] = dsf.Tables[0].Rows[i]["StaffID"];
                                dr["userid"] = dsf.Tables[0].Rows[i]["UserID"];
                                dt.Rows.Add(dr);

                                //计件工资
                                sumPiecework = 0;
                                sumDamageSubsidy = 0;
                                sumRepainSubsidy = 0;
                                sumRepairAmount = 0;

                                // Counts every staff link of the user, with no account filter; a
                                // single link gives len 1.
                                string sqlusr = "select 1 from tp_mst_userstaff where userid=:userid";
                                OracleParameter[] parmsusr = new OracleParameter[1];
                                parmsusr[0] = new OracleParameter(":userid", dsf.Tables[0].Rows[i]["UserID"]);
                                len = 1;
                                ds1 = transaction.GetSqlResultToDs(sqlusr, parmsusr);
                                if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
                                {
                                    // With two links len is 2, and each share written below is
                                    // half of the user's computed amount.
                                    len = ds1.Tables[0].Rows.Count;
                                }

                                // Rule type "0" counts the user's rows procedure by procedure.
                                // Every other value, the empty default included, takes the
                                // qualified-goods branch, which counts only the earlier records of
                                // each barcode.
                                if (PieceType == "0")//产量类型单件
                                {
                                    // Selects the user's rows for this plan. With none, the user
                                    // gets no piece, damage or repair rows, but the quality step
                                    // and the payroll row below still run.
                                    dr10 = dse.Tables[0].Select(string.Format("UserID={0}", dsf.Tables[0].Rows[i]["UserID"].ToString()));
                                    if (dr10.Length != 0)
                                    {
                                        // Distinct wage types and goods flags of the user's rows.
                                        // The loops take every combination, so a pair with no rows
                                        // still writes a piece row with zero counts.
                                        dt1 = dr10.CopyToDataTable().DefaultView.ToTable(true, new string[] { "WagesTypeID" });
                                        dt2 = dr10.CopyToDataTable().DefaultView.ToTable(true, new string[] { "GoodsFlag" });
                                        countBarcode = 0;
                                        countBarcode1 = 0;
                                        countBarcode2 = 0;
                                        countBarcode3 = 0;
                                        barcode1 = "";
                                        // Result rows are keyed by wage type only, so the second
                                        // goods flag of a wage type updates the row the first one
                                        // inserted.
                                        for (int m = 0; m < dt1.Rows.Count; m++)
                                        {
                                            for (int b = 0; b < dt2.Rows.Count; b++)
                                            {
                                                // sumPiecework1 holds this pair's undivided amount
                                                // for the piece row, while sumPiecework gets the
                                                // same amount divided by len.
                                                decimal? sumPiecework1 = 0;
                                                countBarcode = 0;
                                                decimal piecework = 0;
                                                // Counts the user's rows of this pair on each
                                                // procedure in dsb, flag 1 and flag 2 alike. A
                                                // barcode recorded on three of them adds 3, so the
                                                // count is of records, not of distinct barcodes.
                                                for (int l = 0; l < dsb.Tables[0].Rows.Count; l++)
                                                {
                                                    // Each filter is built as text from the IDs;
                                                    // GoodsFlag is compared with the number 1 or 3 that
                                                    // the query computed.
                                                    dr1 = dse.Tables[0].Select(
                                                        string.Format("UserID={0} and ProcedureID={1} and WagesTypeID={2} and GoodsFlag={3}",
                                                        dsf.Tables[0].Rows[i]["UserID"].ToString(),
                                                        dsb.Tables[0].Rows[l]["ProcedureID"],
                                                        dt1.Rows[m]["WagesTypeID"],
                                                        dt2.Rows[b]["GoodsFlag"]
                                                        ));

                                                    foreach (DataRow var in dr1)
                                                    {
                                                        // Quotes are added because the list is later used as
                                                        // text values inside a DataTable IN filter.
                                                        if (!barcode1.Contains(var["barcode"].ToString()))
                                                            barcode1 = barcode1 + "'" + var["barcode"].ToString() + "',";
                                                    }
                                                    countBarcode = countBarcode + dr1.Length;
                                                }
                                                // Pieces before deductions: 30 records at a
                                                // coefficient of 1.5 give 45.
                                                piecework = countBarcode * PieceCoefficient;
                                                //损耗工序计算
                                                int defectConut = 0;
                                                decimal? sumDamage = 0;
                                                // Damage is deducted only when the rule's DamageFlag
                                                // is "1".
                                                if (DamageFlag == "1")
                                                {
                                                    // Rebuilt from dsb for each pair, so it lists flag 1
                                                    // and flag 2 procedures and comes out the same each
                                                    // time. With no procedure it stays "0".
                                                    string dynamicProcedure = "0";
                                                    //损耗工序tp_pat_pieceprocedure.ProcedureFlag=2
                                                    for (int a = 0; a < dsb.Tables[0].Rows.Count; a++)
                                                    {
                                                        if (a == 0)
                                                        {
                                                            dynamicProcedure = "";
                                                        }
                                                        dynamicProcedure = dynamicProcedure + dsb.Tables[0].Rows[a]["ProcedureID"].ToString() + ",";
                                                    }
                                                    dynamicProcedure = dynamicProcedure.Trim(',');

                                                    // Selects the user's rows of this pair on those
                                                    // procedures. Each barcode among them for which the
                                                    // user is named on audited scrap counts as one
                                                    // damaged piece.
                                                    DataRow[] drDamage = dse.Tables[0].Select(string.Format("UserID={0} and ProcedureID in ({1}) and WagesTypeID={2} and GoodsFlag={3}",
                                                        dsf.Tables[0].Rows[i]["UserID"].ToString(), dynamicProcedure, dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                    if (drDamage.Length != 0)
                                                    {
                                                        string barcode = "";
                                                        foreach (DataRow var in drDamage)
                                                        {
                                                            // Matches audited scrap of the same barcode whose
                                                            // responsible procedure's user is this user.
                                                            dr2 = dsg.Tables[0].Select("barcode='" + var["barcode"] + "' and AuditStatus=1 and UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                            //如果当前barcode报废经过损耗工序tp_pat_pieceprocedure.ProcedureFlag=2
                                                            if (dr2.Length != 0)
                                                            {
                                                                // A barcode seen on several procedures counts once;
                                                                // the text list remembers barcodes already counted.
                                                                if (!barcode.Contains(var["barcode"].ToString()))
                                                                {
                                                                    defectConut++;
                                                                }
                                                                barcode = barcode + var["barcode"].ToString() + ",";
                                                            }                                                       
                                                        }
                                                    }
                                                    // Example: 3 damaged barcodes at a DamageCoefficient
                                                    // of 0.5 deduct 1.5 pieces.
                                                    sumDamage = defectConut * DamageCoefficient;
                                                }
                                                //特返
                                                dr11 = dse.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=7 and GoodsFlag={1} ", dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                // The Select just above takes GoodsLevelTypeID 7
                                                // rows of this pair from every user still in dse,
                                                // not only this one. The defect lookup then keeps
                                                // those whose defect names this user as responsible.
                                                countBarcode1 = 0;
                                                decimal? sumSpecial = 0;
                                                if (dr11.Length != 0)
                                                {
                                                    foreach (DataRow var in dr11)
                                                    {
                                                        // Each production row counts at most once, however
                                                        // many of this user's defects point at it.
                                                        dr3 = dsm.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and ProductionDataID=" + var["ProductionDataID"]);
                                                        if (dr3.Length != 0)
                                                        {
                                                            countBarcode1++;
                                                        }
                                                    }
                                                    // Example: 2 such rows at an UnqualifiedCoefficient
                                                    // of 1 deduct 2 pieces. This count also lowers the
                                                    // pass rate below.
                                                    sumSpecial = countBarcode1 * UnqualifiedCoefficient;
                                                }
                                                //返修
                                                dr12 = dse.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=5 and GoodsFlag={1}", dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                // The Select above applies the same rule to
                                                // GoodsLevelTypeID 5 rows, deducted with
                                                // QualifiedCoefficient. This count does not affect
                                                // the pass rate.
                                                countBarcode2 = 0;
                                                decimal? sumRepair = 0;
                                                if (dr12.Length != 0)
                                                {
                                                    foreach (DataRow var in dr12)
                                                    {
                                                        dr3 = dsm.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and ProductionDataID=" + var["ProductionDataID"]);
                                                        if (dr3.Length != 0)
                                                        {
                                                            countBarcode2++;
                                                        }
                                                    }
                                                    // Example: 1 such row at a QualifiedCoefficient of 1
                                                    // deducts 1 piece.
                                                    sumRepair = countBarcode2 * QualifiedCoefficient;
                                                }
                                                string barcode2 = "";
                                                countBarcode3 = 0;
                                                // The pass-rate base counts distinct barcodes of
                                                // this wage type on the loss procedures in dsc.
                                                for (int a = 0; a < dsc.Tables[0].Rows.Count; a++)
                                                {
                                                    // The rows come from every user still in dse and
                                                    // from either goods flag, so all staff of the wage
                                                    // type who still have rows in dse share the same
                                                    // base.
                                                    dr4 = dse.Tables[0].Select(string.Format("ProcedureID={0} and WagesTypeID={1}", dsc.Tables[0].Rows[a]["ProcedureID"], dt1.Rows[m]["WagesTypeID"]));
                                                    if (dr4.Length != 0)
                                                    {
                                                        foreach (DataRow var in dr4)
                                                        {
                                                            if (!barcode2.Contains(var["barcode"].ToString()))
                                                            {
                                                                countBarcode3++;
                                                            }
                                                            barcode2 = barcode2 + var["barcode"].ToString() + ",";
                                                        }
                                                    }
                                                }
                                                YyProportion = 0;
                                                QualityWages1 = 0;
                                                QualityRate1 = 0;

                                                if (countBarcode3 != 0)
                                                {
                                                    // Example: a base of 50 and 5 special returns give
                                                    // (50 - 5) / 50 = 0.9. Converting both to decimal
                                                    // stops integer division from cutting the rate to 0.
                                                    YyProportion = Convert.ToDecimal(countBarcode3 - countBarcode1) / Convert.ToDecimal(countBarcode3);
                                                }

                                                DataRow[] drWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                                decimal standardWages = 0;
                                                if (drWages.Length != 0)
                                                {
                                                      standardWages = Convert.ToDecimal(drWages[0]["StandardWages"]);
                                                }

                                                // A null probation end date reads as empty text, and
                                                // the tier is looked up at once. Otherwise the tier
                                                // is looked up only once that date is before the
                                                // current time; until then QualityWages1 stays 0 and
                                                // the pair pays nothing.
                                                if (dsf.Tables[0].Rows[i]["ExProbationEndDate"].ToString() == "")
                                                {
                                                    // Takes the tier with the highest QualityRate not
                                                    // above the pass rate. With tiers 0.95 at 12, 0.90
                                                    // at 10 and 0.80 at 8, a pass rate of 0.92 gives
                                                    // QualityWages1 10 and QualityRate1 0.90. Below 0.80
                                                    // no tier fits and the wage is 0.
                                                    dr13 = dsj.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and QualityRate<=" + YyProportion, "QualityRate desc");
                                                    if (dr13.Length != 0)
                                                    {
                                                        QualityWages1 = Convert.ToDecimal(dr13[0]["QualityWages"]);
                                                        QualityRate1 = Convert.ToDecimal(dr13[0]["QualityRate"]);
                                                    }
                                                    else
                                                    {
                                                        QualityWages1 = 0;
                                                    }
                                                }
                                                else
                                                {                                                
                                                    if (Convert.ToDateTime(dsf.Tables[0].Rows[i]["ExProbationEndDate"]) < DateTime.Now)
                                                    {
                                                        // Same tier lookup, for staff whose probation end
                                                        // date has passed; this Select passes no sort
                                                        // argument.
                                                        dr13 = dsj.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and QualityRate<=" + YyProportion);
                                                        if (dr13.Length != 0)
                                                        {
                                                             QualityWages1 = Convert.ToDecimal(dr13[0]["QualityWages"]);
                                                             QualityRate1 = Convert.ToDecimal(dr13[0]["QualityRate"]);
                                                        }
                                                        else
                                                        {
                                                            QualityWages1 = 0;
                                                        }
                                                    }
                                                }
                                                // Net pieces times the tier wage, floored at 0, then
                                                // divided by len. Example: 45 pieces less 1.5
                                                // damage, 2 special returns and 1 repair leave 40.5.
                                                // At 10 each that is 405, and with len 2 the staff
                                                // total grows by 202.5.
                                                sumPiecework = sumPiecework + ((piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 < 0 ? 0 : (piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 / len);
                                                // In the same example, the undivided 405 goes to the
                                                // piece row's Amount.
                                                sumPiecework1 = sumPiecework1 + ((piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 < 0 ? 0 : (piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1);

                                                string sqlpie = "select 1 from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                                OracleParameter[] parms20 = new OracleParameter[4];
                                                parms20[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                parms20[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms20[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms20[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                                // Looks for this staff member's piece row of the
                                                // wage type for the month and plan, which an earlier
                                                // goods flag of the same wage type may have written.
                                                ds0 = transaction.GetSqlResultToDs(sqlpie, parms20);
                                                if (ds0 != null && ds0.Tables[0].Rows.Count == 0)
                                                {
                                                    // The first pair of a wage type inserts a new piece
                                                    // row from this pair's values.
                                                    sqlpie = @"insert into TP_PAR_Piecework
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        StaffFlag,
                                                       
                                                        GoodsFlag,
                                                        WagesTypeID,
                                                       
                                                        PieceworkNum,
                                                        PieceCoefficient,
                                                        DamageNum,
                                                        DamageCoefficient,
                                                        UnqualifiedNum,
                                                        UnqualifiedCoefficient,
                                                        QualifiedNum,
                                                        QualifiedCoefficient,
                                                        QualityBaseNum,
                                                        QualityRate,
                                                        QualityWages,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) values
                                                    (
                                                        :YYYYMM,
                                                        :StaffID,
                                                        :PayPlanID,
                                                        :StaffFlag,
                                                       
                                                        :GoodsFlag,
                                                        :WagesTypeID,
                                   
                                                        :PieceworkNum,
                                                        :PieceCoefficient,
                                                        :DamageNum,
                                                        :DamageCoefficient,
                                                        :UnqualifiedNum,
                                                        :UnqualifiedCoefficient,
                                                        :QualifiedNum,
                                                        :QualifiedCoefficient,
                                                        :QualityBaseNum,
                                                        :QualityRate,
                                                        :QualityWages,
                                                        :Amount,
                                                        :PieceTacticsID
                                                    )";
                                                }
                                                else
                                                {
                                                    // Adds to every numeric column, coefficients and
                                                    // rates included. A second goods flag with
                                                    // PieceCoefficient 1.5 leaves 3 in that column, and
                                                    // its Amount is added to the first.
                                                    sqlpie = @"update TP_PAR_Piecework
                                                    set
                                                        YYYYMM=:YYYYMM,
                                                        StaffID=:StaffID,
                                                        PayPlanID=:PayPlanID,
                                                        StaffFlag=:StaffFlag,
                                                        PieceTacticsID=:PieceTacticsID,
                                                        GoodsFlag=:GoodsFlag,
                                                        WagesTypeID=:WagesTypeID,
                                                       
                                                        PieceworkNum=PieceworkNum+:PieceworkNum,
                                                        PieceCoefficient=PieceCoefficient+:PieceCoefficient,
                                                        DamageNum=DamageNum+:DamageNum,
                                                        DamageCoefficient=DamageCoefficient+:DamageCoefficient,
                                                        UnqualifiedNum=UnqualifiedNum+:UnqualifiedNum,
                                                        UnqualifiedCoefficient=UnqualifiedCoefficient+:UnqualifiedCoefficient,
                                                        QualifiedNum=QualifiedNum+:QualifiedNum,
                                                        QualifiedCoefficient=QualifiedCoefficient+:QualifiedCoefficient,
                                                        QualityBaseNum=QualityBaseNum+:QualityBaseNum,
                                                        QualityRate=QualityRate+:QualityRate,
                                                        QualityWages=QualityWages+:QualityWages,
                                                        Amount=Amount+:Amount
                                                    where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                    ";
                                                }
                                                // StaffFlag takes the staff member's StaffStatus and
                                                // PieceTacticsID takes the plan's tactic ID.
                                                // QualityRate receives the computed pass rate
                                                // YyProportion.
                                                OracleParameter[] parms21 = new OracleParameter[20];
                                                parms21[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                parms21[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms21[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms21[3] = new OracleParameter(":StaffFlag", dsf.Tables[0].Rows[i]["StaffStatus"]);
                                                parms21[4] = new OracleParameter(":GoodsFlag", dt2.Rows[b]["GoodsFlag"]);
                                                parms21[5] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                                parms21[6] = new OracleParameter(":PieceworkNum", countBarcode);
                                                parms21[7] = new OracleParameter(":PieceCoefficient", PieceCoefficient);
                                                parms21[8] = new OracleParameter(":DamageNum", defectConut);
                                                parms21[9] = new OracleParameter(":DamageCoefficient", DamageCoefficient);
                                                parms21[10] = new OracleParameter(":UnqualifiedNum", countBarcode1);
                                                parms21[11] = new OracleParameter(":UnqualifiedCoefficient", UnqualifiedCoefficient);
                                                parms21[12] = new OracleParameter(":QualifiedNum", countBarcode2);
                                                parms21[13] = new OracleParameter(":QualifiedCoefficient", QualifiedCoefficient);
                                                parms21[14] = new OracleParameter(":QualityBaseNum", countBarcode3);
                                                parms21[15] = new OracleParameter(":QualifiedCoefficient", QualifiedCoefficient);
                                                parms21[16] = new OracleParameter(":QualityRate", YyProportion);
                                                parms21[17] = new OracleParameter(":QualityWages", QualityWages1);
                                                parms21[18] = new OracleParameter(":Amount", sumPiecework1);
                                                parms21[19] = new OracleParameter(":PieceTacticsID", PieceworkTacticsID);
                                                // result takes this write's count.
                                                result = transaction.ExecuteNonQuery(sqlpie, parms21);
                                            }
                                            // Damage subsidy is computed once per wage type, over
                                            // both goods flags.
                                            damageCount = 0;
                                            sumStandardWages = 0;
                                            damageSubsidyRate = 0;
                                            damageSubsidyPerPiece = 0;
                                            sumDamageAmount = 0;
                                            // Selects this user's rows of the wage type. Without
                                            // any, no damage is counted, but a row of zeros is
                                            // still written below.
                                            DataRow[] drWagesType = dse.Tables[0].Select("UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                            if (drWagesType.Length != 0)
                                            {
                                                string procedureStr = "";

                                                // procedureStr lists dsb's flag 1 and flag 2
                                                // procedures, or "0" when there are none.
                                                if (dsb != null && dsb.Tables[0].Rows.Count > 0)
                                                {
                                                    for (int a = 0; a < dsb.Tables[0].Rows.Count; a++)
                                                    {
                                                        procedureStr = procedureStr + dsb.Tables[0].Rows[a]["ProcedureID"].ToString() + ",";
                                                    }
                                                    procedureStr = procedureStr.Trim(',');
                                                }

                                                if (procedureStr == "") procedureStr = "0";
                                                // Selects the user's rows of this wage type on those
                                                // procedures. A barcode among them that is in the
                                                // list of scrap without a responsible user earns
                                                // damage subsidy.
                                                DataRow[] drProcedure = dse.Tables[0].Select("UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and  ProcedureID in (" + procedureStr + ")");
                                                string barcode = "";
                                                int countBar = 0;
                                                // TP_PAD_DamageSubsidy records each barcode and user
                                                // that earned damage subsidy. The special-return and
                                                // repair counts below subtract barcodes found there,
                                                // and the records stay once the run commits.
                                                string sqlResultHistory = @"insert into TP_PAD_DamageSubsidy(Barcode,userID) values(:Barcode,:UserID)";
                                                string sqlResultHistory1 = @"select 1 from TP_PAD_DamageSubsidy where barcode=:barcode and userid=:userid";
                                                if (drProcedure.Length != 0)
                                                {
                                                    foreach (DataRow var in drProcedure)
                                                    {
                                                        dr5 = dsn.Tables[0].Select("barcode='" + var["barcode"] + "'");
                                                        // The barcode list here is joined without
                                                        // separators, so Contains checks the run-together
                                                        // text.
                                                        if (dr5.Length != 0 && !barcode.Contains(var["barcode"].ToString()))
                                                        {
                                                            countBar++;
                                                            barcode = barcode + var["barcode"].ToString();
                                                            OracleParameter[] parmsHistory = new OracleParameter[2];
                                                            parmsHistory[0] = new OracleParameter(":Barcode", var["Barcode"]);
                                                            parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                            dsDamageHistory = transaction.GetSqlResultToDs(sqlResultHistory1, parmsHistory);
                                                            // Writes the history row only once per barcode and
                                                            // user, and the insert is not added to result.
                                                            // countBar grows whether or not a history row
                                                            // already existed.
                                                            if (dsDamageHistory != null && dsDamageHistory.Tables[0].Rows.Count == 0) { transaction.ExecuteNonQuery(sqlResultHistory, parmsHistory); }
                                                        }
                                                    }
                                                }
                                                // Without any qualifying barcode, the subsidy
                                                // figures stay 0.
                                                if (countBar > 0)
                                                {
                                                    damageCount = countBar;
                                                    // A wage type missing from TP_PAT_Wages leaves the
                                                    // standard wage and rate at 0, so the subsidy is 0.
                                                    DataRow[] drWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                                    if (drWages.Length != 0)
                                                    {
                                                        sumStandardWages = Convert.ToDecimal(drWages[0]["StandardWages"]);
                                                        damageSubsidyRate = Convert.ToDecimal(drWages[0]["DamageSubsidyRate"]);
                                                        // Subsidy per piece: a standard wage of 20 at a rate
                                                        // of 0.5 gives 10.
                                                        damageSubsidyPerPiece = sumStandardWages * damageSubsidyRate;
                                                    }
                                                    // Example: 4 barcodes at a standard wage of 20 and a
                                                    // rate of 0.5 give 40; with len 2 the staff total
                                                    // grows by 20.
                                                    sumDamageAmount = damageCount * sumStandardWages * damageSubsidyRate;
                                                    sumDamageSubsidy = sumDamageSubsidy + sumDamageAmount / len;
                                                }
                                            }

                                            string sqlzj = "select 1 from TP_PAR_DamageSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            OracleParameter[] parms24 = new OracleParameter[4];
                                            parms24[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms24[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms24[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms24[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            DataSet dszj = transaction.GetSqlResultToDs(sqlzj, parms24);
                                            // Inserts when the staff member has no damage row of
                                            // this wage type for the month and plan, and otherwise
                                            // adds to the existing row.
                                            if (dszj != null && dszj.Tables[0].Rows.Count == 0)
                                            {
                                                sqlzj = @"insert into TP_PAR_DamageSubsidy
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        WagesTypeID,
                                                        DamageNum,
                                                        StandardWages,
                                                        DamageSubsidyRate,
                                                        DamageSubsidy,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) values
                                                    (
                                                        :YYYYMM,
                                                        :StaffID,
                                                        :PayPlanID,
                                                        :WagesTypeID,
                                                        :DamageNum,
                                                        :StandardWages,
                                                        :DamageSubsidyRate,
                                                        :DamageSubsidy,
                                                        :Amount,
                                                        :PieceTacticsID
                                                    )";
                                            }
                                            else
                                            {
                                                // Adds the count, standard wage, rate, per-piece
                                                // subsidy and amount onto the existing row and
                                                // replaces PieceTacticsID.
                                                sqlzj = @"update TP_PAR_DamageSubsidy
                                                    
                                                       set  YYYYMM=:YYYYMM,
                                                        StaffID=StaffID,
                                                        PayPlanID=:PayPlanID,
                                                        WagesTypeID=:WagesTypeID,
                                                        DamageNum=DamageNum+:DamageNum,
                                                        StandardWages=StandardWages+:StandardWages,
                                                        DamageSubsidyRate=DamageSubsidyRate+:DamageSubsidyRate,
                                                        DamageSubsidy=DamageSubsidy+:DamageSubsidy,
                                                        Amount=Amount+:Amount,
                                                        PieceTacticsID=:PieceTacticsID
                                                        where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                   ";
                                            }

                                            // This is written for every wage type, even when no
                                            // damage was found, so such a wage type gets a row of
                                            // zeros.
                                            OracleParameter[] parms25 = new OracleParameter[10];
                                            parms25[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms25[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms25[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms25[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            parms25[4] = new OracleParameter(":DamageNum", damageCount);
                                            parms25[5] = new OracleParameter(":StandardWages", sumStandardWages);
                                            parms25[6] = new OracleParameter(":DamageSubsidyRate", damageSubsidyRate);
                                            parms25[7] = new OracleParameter(":DamageSubsidy", damageSubsidyPerPiece);
                                            parms25[8] = new OracleParameter(":Amount", sumDamageAmount);
                                            parms25[9] = new OracleParameter(":PieceTacticsID", DamageTacticsID);
                                            result = transaction.ExecuteNonQuery(sqlzj, parms25);

                                            //特返计算
                                            int countSpecial = 0;
                                            // barcode1 holds the staff member's piece barcodes of
                                            // all wage types. The filter adds the wage type, so a
                                            // barcode counts only when its warehousing row has
                                            // this wage type.
                                            if (!string.IsNullOrEmpty(barcode1))
                                            {
                                                // barcode1 holds the barcodes quoted, as the filter
                                                // compares them as text.
                                                DataRow[] drSpecial = dsk.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=4 and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and barcode in(" + barcode1.Trim(',') + ")");
                                                if (drSpecial.Length != 0)
                                                {
                                                    // Starts at the number of matching special-return
                                                    // warehousing rows, then subtracts each one already
                                                    // in this user's damage history: 5 with 2 in history
                                                    // leave 3.
                                                    countSpecial = drSpecial.Length;
                                                    foreach (DataRow var in drSpecial)
                                                    {
                                                        string sqlHistory = "select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                        OracleParameter[] parmsHistory = new OracleParameter[2];
                                                        parmsHistory[0] = new OracleParameter(":Barcode", var["barcode"].ToString());
                                                        parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                        dsHistory = transaction.GetSqlResultToDs(sqlHistory, parmsHistory);
                                                        if (dsHistory.Tables[0].Rows.Count > 0)
                                                        {
                                                            countSpecial = countSpecial - 1;
                                                        }
                                                    }
                                                }
                                            }

                                            //返修计算
                                            int countRepair = 0;
                                            if (!string.IsNullOrEmpty(barcode1))
                                            {
                                                // Applies the same count to repaired warehousing
                                                // rows, those with GoodsLevelTypeID 5 and
                                                // SpecialRepairFlag 1.
                                                DataRow[] drRepairRows = dsk.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=5 and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and barcode in(" + barcode1.Trim(',') + ")");
                                                if (drRepairRows.Length != 0)
                                                {
                                                    countRepair = drRepairRows.Length;
                                                    foreach (DataRow var in drRepairRows)
                                                    {
                                                        string sqlHistory = "select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                        OracleParameter[] parmsHistory = new OracleParameter[2];
                                                        parmsHistory[0] = new OracleParameter(":Barcode", var["barcode"].ToString());
                                                        parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                        dsHistory = transaction.GetSqlResultToDs(sqlHistory, parmsHistory);
                                                        if (dsHistory.Tables[0].Rows.Count > 0)
                                                        {
                                                            countRepair = countRepair - 1;
                                                        }
                                                    }
                                                }
                                            }
                                            DataRow[] drRepairWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                            // All repair figures stay 0 when the wage type is
                                            // missing from TP_PAT_Wages, and a row of zeros is
                                            // still written.
                                            decimal RSuperiorCoefficient = 0;
                                            decimal RQualifiedCoefficient = 0;
                                            decimal RepairSubsidyRate = 0;
                                            decimal StandardWages1 = 0;
                                            decimal sumRepair1 = 0;
                                            decimal RepairSubsidy = 0;
                                            sumRepairAmount = 0;
                                            if (drRepairWages.Length != 0)
                                            {
                                                RSuperiorCoefficient = Convert.ToDecimal(drRepairWages[0]["RSuperiorCoefficient"]);
                                                RQualifiedCoefficient = Convert.ToDecimal(drRepairWages[0]["RQualifiedCoefficient"]);
                                                RepairSubsidyRate = Convert.ToDecimal(drRepairWages[0]["RepairSubsidyRate"]);
                                                // This branch reads StandardWages, while the
                                                // qualified-goods branch reads RepairStandardWages
                                                // in the same place.
                                                StandardWages1 = Convert.ToDecimal(drRepairWages[0]["StandardWages"]);
                                                // RepairSubsidy is stored on the result row but is
                                                // not part of the amount.
                                                RepairSubsidy = Convert.ToDecimal(drRepairWages[0]["RepairSubsidy"]);
                                                // Example: 3 special returns at RSuperiorCoefficient
                                                // 1.2 and 2 repairs at RQualifiedCoefficient 0.8
                                                // give 5.2. Times a standard wage of 20 that is 104,
                                                // and times a rate of 0.5 it is 52, which is added
                                                // to the staff total as 52 / len.
                                                sumRepair1 = ((countSpecial * RSuperiorCoefficient + countRepair * RQualifiedCoefficient) * StandardWages1) * RepairSubsidyRate;
                                                sumRepainSubsidy = sumRepainSubsidy + sumRepair1 / len;
                                                // sumRepairAmount is this wage type's undivided
                                                // amount for the repair row.
                                                sumRepairAmount = sumRepair1;
                                            }

                                            sqlzj = "select 1 from TP_PAR_RepairSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            OracleParameter[] parms211 = new OracleParameter[4];
                                            parms211[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms211[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms211[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms211[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            DataSet dszj11 = transaction.GetSqlResultToDs(sqlzj, parms211);
                                            // Inserts or adds to the existing row, as for the
                                            // damage row.
                                            if (dszj11 != null && dszj11.Tables[0].Rows.Count == 0)
                                            {
                                                sqlzj = @"insert into TP_PAR_RepairSubsidy
                                                        (
                                                            YYYYMM,
                                                            StaffID,
                                                            PayPlanID,
                                                            WagesTypeID,
                                                            RSuperioNum,
                                                            RSuperiorCoefficient,
                                                            RQualifiedNum,
                                                            RQualifiedCoefficient,
                                                            StandardWages,
                                                            RepairSubsidyRate,
                                                            RepairSubsidy,
                                                            Amount,
                                                            PieceTacticsID
                                                        ) values
                                                        (
                                                            :YYYYMM,
                                                            :StaffID,
                                                            :PayPlanID,
                                                            :WagesTypeID,
                                                            :RSuperioNum,
                                                            :RSuperiorCoefficient,
                                                            :RQualifiedNum,
                                                            :RQualifiedCoefficient,
                                                            :StandardWages,
                                                            :RepairSubsidyRate,
                                                            :RepairSubsidy,
                                                            :Amount,
                                                            :PieceTacticsID
                                                        )";
                                            }
                                            else
                                            {
                                                sqlzj = @"update TP_PAR_RepairSubsidy
                                                       set 
                                                            YYYYMM=:YYYYMM,
                                                            StaffID=:StaffID,
                                                            PayPlanID=:PayPlanID,
                                                            WagesTypeID=:WagesTypeID,
                                                            RSuperioNum=RSuperioNum+:RSuperioNum,
                                                            RSuperiorCoefficient=RSuperiorCoefficient+:RSuperiorCoefficient,
                                                            RQualifiedNum=RQualifiedNum+:RQualifiedNum,
                                                            RQualifiedCoefficient=RQualifiedCoefficient+:RQualifiedCoefficient,
                                                            StandardWages=StandardWages+:StandardWages,
                                                            RepairSubsidyRate=RepairSubsidyRate+:RepairSubsidyRate,
                                                            RepairSubsidy=RepairSubsidy+:RepairSubsidy,
                                                            Amount=Amount+:Amount,
                                                            PieceTacticsID=:PieceTacticsID
                                                            where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                      ";
                                            }

                                            // RSuperioNum and RQualifiedNum receive the
                                            // special-return and repair counts after the history
                                            // subtraction.
                                            OracleParameter[] parms26 = new OracleParameter[13];
                                            parms26[0] = new OracleParameter(":YYYYMM", Year.ToString() + (Month.ToString().Length < 2 ? "0" + Month.ToString() : Month.ToString()));
                                            parms26[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms26[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms26[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            parms26[4] = new OracleParameter(":RSuperioNum", countSpecial);
                                            parms26[5] = new OracleParameter(":RSuperiorCoefficient", RSuperiorCoefficient);
                                            parms26[6] = new OracleParameter(":RQualifiedNum", countRepair);
                                            parms26[7] = new OracleParameter(":RQualifiedCoefficient", RQualifiedCoefficient);
                                            parms26[8] = new OracleParameter(":StandardWages", StandardWages1);
                                            parms26[9] = new OracleParameter(":RepairSubsidyRate", RepairSubsidyRate);
                                            parms26[10] = new OracleParameter(":RepairSubsidy", RepairSubsidy);
                                            parms26[11] = new OracleParameter(":Amount", sumRepairAmount);
                                            parms26[12] = new OracleParameter(":PieceTacticsID", RepairTacticsID);
                                            result = transaction.ExecuteNonQuery(sqlzj, parms26);
                                        }
                                    }
                                }
                                else//产量类型合格品
                                {
                                    string procedureIn = "";
                                    procedureIn = procedure1.Trim(',');
                                    // procedure1 lists flag 1 and flag 2 procedures; "0" keeps the
                                    // IN filter valid when the rule has none.
                                    if (procedureIn == "") procedureIn = "0";
                                    // Selects the user's rows on any procedure of the rule.
                                    DataRow[] drIn = dse.Tables[0].Select("ProcedureID in (" + procedureIn + " ) and UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString());
                                    // dtIn collects earlier records. ProductionDataID is typed
                                    // decimal so the sort below is numeric, while the other
                                    // columns hold text.
                                    DataTable dtIn = new DataTable();
                                    dtIn.Columns.Add("ProcedureID");
                                    dtIn.Columns.Add("BarCode");
                                    dtIn.Columns.Add("WagesTypeID");
                                    dtIn.Columns.Add("GoodsFlag");
                                    dtIn.Columns.Add("ProductionDataID", typeof(decimal));
                                    if (drIn.Length != 0)
                                    {
                                        DataTable dtCopy = drIn.CopyToDataTable();
                                        foreach (DataRow var in drIn)
                                        {
                                            // Selects the user's rows of the same barcode with a
                                            // smaller ProductionDataID. For records A < B < C, B
                                            // adds A and C adds A and B, so dtIn gets A twice and
                                            // B once. C, the latest record, is never added, and a
                                            // barcode with one record adds nothing.
                                            DataRow[] drBefore = dtCopy.Select("barcode='" + var["barcode"] + "' and ProductionDataID<" + var["ProductionDataID"] + " and UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString());
                                            if (drBefore.Length != 0)
                                            {
                                                foreach (DataRow drb in drBefore)
                                                {
                                                    DataRow drNew = dtIn.NewRow();
                                                    drNew["ProcedureID"] = drb["ProcedureID"];
                                                    drNew["BarCode"] = drb["BarCode"];
                                                    drNew["WagesTypeID"] = drb["WagesTypeID"];
                                                    drNew["ProductionDataID"] = drb["ProductionDataID"];
                                                    // Keeps the GoodsFlag the query gave the row.
                                                    if (drb["GoodsFlag"].ToString() == "3")
                                                    {
                                                        drNew["GoodsFlag"] = 3;
                                                    }
                                                    else
                                                    {
                                                        drNew["GoodsFlag"] = 1;
                                                    }
                                                    dtIn.Rows.Add(drNew);
                                                }
                                            }
                                        }
                                    }
                                    if (dtIn.Rows.Count > 0)
                                    {
                                        DataView dv = dtIn.DefaultView;
                                        // Sorts by ProductionDataID in descending order before the
                                        // distinct sets are taken.
                                        dv.Sort = "ProductionDataID desc";
                                        dtIn = dv.ToTable();
                                        // The distinct wage types and goods flags now come from
                                        // dtIn and replace dt1 and dt2 for this staff member.
                                        dt1 = dtIn.DefaultView.ToTable(true, new string[] { "WagesTypeID" });
                                        DataTable dtProcedure = dtIn.DefaultView.ToTable(true, new string[] { "ProcedureID" });
                                        dt2 = dtIn.DefaultView.ToTable(true, new string[] { "GoodsFlag" });
                                        int countPiece = 0;
                                        int countSpecialDefect = 0;
                                        int countRepairDefect = 0;
                                        int countBase = 0;
                                        barcode1 = "";
                                        for (int m = 0; m < dt1.Rows.Count; m++)
                                        {
                                            for (int b = 0; b < dt2.Rows.Count; b++)
                                            {
                                                decimal? sumPiecework1 = 0;
                                                countPiece = 0;
                                                countBase = 0;
                                                decimal piecework = 0;
                                                // Stops at the first procedure of dsb, in dsb order,
                                                // that has rows for the pair. With rows on
                                                // procedures 11 and 20 and 11 listed first, only the
                                                // rows on 11 are counted, repeats from the
                                                // earlier-record table included.
                                                for (int l = 0; l < dsb.Tables[0].Rows.Count; l++)
                                                {
                                                    DataRow[] drPiece = dtIn.Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and ProcedureID=" + dsb.Tables[0].Rows[l]["ProcedureID"] + " and GoodsFlag=" + dt2.Rows[b]["GoodsFlag"]);
                                                    if (drPiece.Length != 0)
                                                    {
                                                        foreach (DataRow var in drPiece)
                                                        {
                                                            // barcode1 was cleared before the wage type loop, so
                                                            // it holds this staff member's counted barcodes over
                                                            // all pairs.
                                                            if (!barcode1.Contains(var["barcode"].ToString()))
                                                                barcode1 = barcode1 + "'" + var["barcode"].ToString() + "',";
                                                        }
                                                        countPiece = countPiece + drPiece.Length;
                                                        break;
                                                    }
                                                }
                                                // Example: 12 counted records at a coefficient of 2
                                                // give 24 pieces before deductions.
                                                piecework = countPiece * PieceCoefficient;
                                                //损耗工序计算
                                                int defectConut = 0;
                                                decimal? sumDamage = 0;
                                                if (DamageFlag == "1")
                                                {
                                                    // Unlike the piece count, damage uses the user's
                                                    // rows in dse, not only the earlier records in dtIn,
                                                    // on every flag 1 and flag 2 procedure.
                                                    DataRow[] drDamage = dse.Tables[0].Select(string.Format("UserID={0} and ProcedureID in ({1}) and WagesTypeID={2} and GoodsFlag={3}",
                                                        dsf.Tables[0].Rows[i]["UserID"].ToString(), procedureIn, dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                    if (drDamage.Length != 0)
                                                    {
                                                        string barcode = "";
                                                        foreach (DataRow var in drDamage)
                                                        {
                                                            dr2 = dsg.Tables[0].Select("barcode='" + var["barcode"] + "' and AuditStatus=1 and UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                            if (dr2.Length != 0)
                                                            {
                                                                if (!barcode.Contains(var["barcode"].ToString()))
                                                                {
                                                                    defectConut++;
                                                                }
                                                                barcode = barcode + var["barcode"].ToString() + ",";
                                                            }
                                                        }
                                                    }
                                                    // Example: 2 damaged barcodes at a coefficient of
                                                    // 0.5 deduct 1 piece.
                                                    sumDamage = defectConut * DamageCoefficient;
                                                }
                                                //特返
                                                dr11 = dse.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=7 and GoodsFlag={1} ", dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                // The special-return and repair deductions follow
                                                // the single-piece branch: rows of the pair from
                                                // every user in dse whose defect names this user.
                                                countSpecialDefect = 0;
                                                decimal? sumSpecial = 0;
                                                if (dr11.Length != 0)
                                                {
                                                    foreach (DataRow var in dr11)
                                                    {
                                                        dr3 = dsm.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and ProductionDataID=" + var["ProductionDataID"]);
                                                        if (dr3.Length != 0)
                                                        {
                                                            countSpecialDefect++;
                                                        }
                                                    }
                                                    sumSpecial = countSpecialDefect * UnqualifiedCoefficient;
                                                }
                                                //返修
                                                dr12 = dse.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=5 and GoodsFlag={1}", dt1.Rows[m]["WagesTypeID"], dt2.Rows[b]["GoodsFlag"]));
                                                countRepairDefect = 0;
                                                decimal? sumRepair = 0;
                                                if (dr12.Length != 0)
                                                {
                                                    foreach (DataRow var in dr12)
                                                    {
                                                        dr3 = dsm.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and ProductionDataID=" + var["ProductionDataID"]);
                                                        if (dr3.Length != 0)
                                                        {
                                                            countRepairDefect++;
                                                        }
                                                    }
                                                    sumRepair = countRepairDefect * QualifiedCoefficient;
                                                }
                                                string barcode2 = "";
                                                countBase = 0;
                                                // The base again counts distinct barcodes of the
                                                // wage type on the loss procedures, over all users
                                                // in dse.
                                                for (int a = 0; a < dsc.Tables[0].Rows.Count; a++)
                                                {
                                                    dr4 = dse.Tables[0].Select(string.Format("ProcedureID={0} and WagesTypeID={1}", dsc.Tables[0].Rows[a]["ProcedureID"], dt1.Rows[m]["WagesTypeID"]));
                                                    if (dr4.Length != 0)
                                                    {
                                                        foreach (DataRow var in dr4)
                                                        {
                                                            if (!barcode2.Contains(var["barcode"].ToString()))
                                                            {
                                                                countBase++;
                                                            }
                                                            barcode2 = barcode2 + var["barcode"].ToString() + ",";
                                                        }
                                                    }
                                                }
                                                YyProportion = 0;
                                                QualityWages1 = 0;
                                                QualityRate1 = 0;
                                                if (countBase != 0)
                                                {
                                                    // Example: a base of 20 and 1 special return give 19
                                                    // / 20 = 0.95.
                                                    YyProportion = Convert.ToDecimal(countBase - countSpecialDefect) / Convert.ToDecimal(countBase);
                                                }
                                                DataRow[] drWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                                decimal standardWages = 0;
                                                if (drWages.Length != 0)
                                                {
                                                    standardWages = Convert.ToDecimal(drWages[0]["StandardWages"]);
                                                }
                                                if (dsf.Tables[0].Rows[i]["ExProbationEndDate"].ToString() == "")
                                                {
                                                    // Takes the highest tier at or below the pass rate.
                                                    dr13 = dsj.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and QualityRate<=" + YyProportion, "QualityRate desc");
                                                    if (dr13.Length != 0)
                                                    {
                                                        QualityWages1 = Convert.ToDecimal(dr13[0]["QualityWages"]);
                                                        QualityRate1 = Convert.ToDecimal(dr13[0]["QualityRate"]);
                                                    }
                                                    else
                                                    {
                                                        QualityWages1 = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    // Tier lookup for staff whose probation end date has
                                                    // passed; no sort argument is given here.
                                                    if (Convert.ToDateTime(dsf.Tables[0].Rows[i]["ExProbationEndDate"]) < DateTime.Now)
                                                    {
                                                        dr13 = dsj.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and QualityRate<=" + YyProportion);
                                                        if (dr13.Length != 0)
                                                        {
                                                            QualityWages1 = Convert.ToDecimal(dr13[0]["QualityWages"]);
                                                            QualityRate1 = Convert.ToDecimal(dr13[0]["QualityRate"]);
                                                        }
                                                        else
                                                        {
                                                            QualityWages1 = 0;
                                                        }
                                                    }
                                                }
                                                // Example: 24 pieces less 1 piece of damage leave
                                                // 23, and a tier wage of 8 gives 184. The value is
                                                // floored at 0 and divided by len for the staff
                                                // total.
                                                sumPiecework = sumPiecework + ((piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 < 0 ? 0 : (piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 / len);
                                                // Assigned rather than added; because it starts at 0
                                                // for each pair, the value equals what the
                                                // single-piece branch computes.
                                                sumPiecework1 = (piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1 < 0 ? 0 : (piecework - sumDamage - sumSpecial - sumRepair) * QualityWages1;

                                                string sqlpie = "select 1 from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                                OracleParameter[] parms30 = new OracleParameter[4];
                                                parms30[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                parms30[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms30[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms30[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                                ds0 = transaction.GetSqlResultToDs(sqlpie, parms30);
                                                if (ds0 != null && ds0.Tables[0].Rows.Count == 0)
                                                {
                                                    sqlpie = @"insert into TP_PAR_Piecework
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        StaffFlag,
                                                       
                                                        GoodsFlag,
                                                        WagesTypeID,
                                                       
                                                        PieceworkNum,
                                                        PieceCoefficient,
                                                        DamageNum,
                                                        DamageCoefficient,
                                                        UnqualifiedNum,
                                                        UnqualifiedCoefficient,
                                                        QualifiedNum,
                                                        QualifiedCoefficient,
                                                        QualityBaseNum,
                                                        QualityRate,
                                                        QualityWages,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) values
                                                    (
                                                        :YYYYMM,
                                                        :StaffID,
                                                        :PayPlanID,
                                                        :StaffFlag,
                                                       
                                                        :GoodsFlag,
                                                        :WagesTypeID,
                                   
                                                        :PieceworkNum,
                                                        :PieceCoefficient,
                                                        :DamageNum,
                                                        :DamageCoefficient,
                                                        :UnqualifiedNum,
                                                        :UnqualifiedCoefficient,
                                                        :QualifiedNum,
                                                        :QualifiedCoefficient,
                                                        :QualityBaseNum,
                                                        :QualityRate,
                                                        :QualityWages,
                                                        :Amount,
                                                        :PieceTacticsID
                                                    )";
                                                }
                                                else
                                                {
                                                    // Adds to every numeric column of the wage type's
                                                    // existing row, as in the single-piece branch.
                                                    sqlpie = @"update TP_PAR_Piecework
                                                    set
                                                        YYYYMM=:YYYYMM,
                                                        StaffID=:StaffID,
                                                        PayPlanID=:PayPlanID,
                                                        StaffFlag=:StaffFlag,
                                                        PieceTacticsID=:PieceTacticsID,
                                                        GoodsFlag=:GoodsFlag,
                                                        WagesTypeID=:WagesTypeID,
                                                       
                                                        PieceworkNum=PieceworkNum+:PieceworkNum,
                                                        PieceCoefficient=PieceCoefficient+:PieceCoefficient,
                                                        DamageNum=DamageNum+:DamageNum,
                                                        DamageCoefficient=DamageCoefficient+:DamageCoefficient,
                                                        UnqualifiedNum=UnqualifiedNum+:UnqualifiedNum,
                                                        UnqualifiedCoefficient=UnqualifiedCoefficient+:UnqualifiedCoefficient,
                                                        QualifiedNum=QualifiedNum+:QualifiedNum,
                                                        QualifiedCoefficient=QualifiedCoefficient+:QualifiedCoefficient,
                                                        QualityBaseNum=QualityBaseNum+:QualityBaseNum,
                                                        QualityRate=QualityRate+:QualityRate,
                                                        QualityWages=QualityWages+:QualityWages,
                                                        Amount=Amount+:Amount
                                                    where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                    ";
                                                }
                                                // PieceworkNum receives countPiece and
                                                // QualityBaseNum receives countBase; the other
                                                // columns match the single-piece branch.
                                                OracleParameter[] parms31 = new OracleParameter[20];
                                                parms31[0] = new OracleParameter(":YYYYMM", Year.ToString() + (Month.ToString().Length < 2 ? "0" + Month.ToString() : Month.ToString()));
                                                parms31[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms31[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms31[3] = new OracleParameter(":StaffFlag", dsf.Tables[0].Rows[i]["StaffStatus"]);
                                                parms31[4] = new OracleParameter(":GoodsFlag", dt2.Rows[b]["GoodsFlag"]);
                                                parms31[5] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                                parms31[6] = new OracleParameter(":PieceworkNum", countPiece);
                                                parms31[7] = new OracleParameter(":PieceCoefficient", PieceCoefficient);
                                                parms31[8] = new OracleParameter(":DamageNum", defectConut);
                                                parms31[9] = new OracleParameter(":DamageCoefficient", DamageCoefficient);
                                                parms31[10] = new OracleParameter(":UnqualifiedNum", countSpecialDefect);
                                                parms31[11] = new OracleParameter(":UnqualifiedCoefficient", UnqualifiedCoefficient);
                                                parms31[12] = new OracleParameter(":QualifiedNum", countRepairDefect);
                                                parms31[13] = new OracleParameter(":QualifiedCoefficient", QualifiedCoefficient);
                                                parms31[14] = new OracleParameter(":QualityBaseNum", countBase);
                                                parms31[15] = new OracleParameter(":QualifiedCoefficient", QualifiedCoefficient);
                                                parms31[16] = new OracleParameter(":QualityRate", YyProportion);
                                                parms31[17] = new OracleParameter(":QualityWages", QualityWages1);
                                                parms31[18] = new OracleParameter(":Amount", sumPiecework1);
                                                parms31[19] = new OracleParameter(":PieceTacticsID", PieceworkTacticsID);
                                                result = transaction.ExecuteNonQuery(sqlpie, parms31);
                                            }
                                            // The damage subsidy for the wage type follows the
                                            // single-piece branch and uses the user's rows in dse
                                            // rather than dtIn.
                                            damageCount = 0;
                                            sumStandardWages = 0;
                                            damageSubsidyRate = 0;
                                            damageSubsidyPerPiece = 0;
                                            sumDamageAmount = 0;
                                            DataRow[] drWagesType = dse.Tables[0].Select("UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                            if (drWagesType.Length != 0)
                                            {
                                                string procedureStr = "";
                                                if (dsb != null && dsb.Tables[0].Rows.Count > 0)
                                                {
                                                    for (int a = 0; a < dsb.Tables[0].Rows.Count; a++)
                                                    {
                                                        procedureStr = procedureStr + dsb.Tables[0].Rows[a]["ProcedureID"].ToString() + ",";
                                                    }
                                                    procedureStr = procedureStr.Trim(',');
                                                }

                                                if (procedureStr == "") procedureStr = "0";
                                                DataRow[] drProcedure = dse.Tables[0].Select("UserID=" + dsf.Tables[0].Rows[i]["UserID"].ToString() + " and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and  ProcedureID in (" + procedureStr + ")");
                                                string barcode = "";
                                                int countBar1 = 0;
                                                string sqlResultHistory = @"insert into TP_PAD_DamageSubsidy(Barcode,userID) values(:Barcode,:UserID)";
                                                string sqlResultHistory1 = @"select 1 from TP_PAD_DamageSubsidy where barcode=:barcode and userid=:userid";
                                                if (drProcedure.Length != 0)
                                                {
                                                    foreach (DataRow var in drProcedure)
                                                    {
                                                        dr5 = dsn.Tables[0].Select("barcode='" + var["barcode"] + "'");
                                                        if (dr5.Length != 0 && !barcode.Contains(var["barcode"].ToString()))
                                                        {
                                                            countBar1++;
                                                            barcode = barcode + var["barcode"].ToString();
                                                            OracleParameter[] parmsHistory = new OracleParameter[2];
                                                            parmsHistory[0] = new OracleParameter(":Barcode", var["Barcode"]);
                                                            parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                            dsDamageHistory = transaction.GetSqlResultToDs(sqlResultHistory1, parmsHistory);
                                                            if (dsDamageHistory != null && dsDamageHistory.Tables[0].Rows.Count == 0) { transaction.ExecuteNonQuery(sqlResultHistory, parmsHistory); }
                                                        }
                                                    }
                                                }
                                                if (countBar1 > 0)
                                                {
                                                    damageCount = countBar1;
                                                    DataRow[] drWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                                    if (drWages.Length != 0)
                                                    {
                                                        sumStandardWages = Convert.ToDecimal(drWages[0]["StandardWages"]);
                                                        damageSubsidyRate = Convert.ToDecimal(drWages[0]["DamageSubsidyRate"]);
                                                        damageSubsidyPerPiece = sumStandardWages * damageSubsidyRate;
                                                    }
                                                    // Example: 3 barcodes at a standard wage of 15 and a
                                                    // rate of 0.4 give 18.
                                                    sumDamageAmount = damageCount * sumStandardWages * damageSubsidyRate;
                                                    sumDamageSubsidy = sumDamageSubsidy + sumDamageAmount / len;
                                                }
                                            }

                                            string sqlzj = "select 1 from TP_PAR_DamageSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            OracleParameter[] parms32 = new OracleParameter[4];
                                            parms32[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms32[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms32[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms32[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            DataSet dszj = transaction.GetSqlResultToDs(sqlzj, parms32);
                                            if (dszj != null && dszj.Tables[0].Rows.Count == 0)
                                            {
                                                sqlzj = @"insert into TP_PAR_DamageSubsidy
                                                    (
                                                        YYYYMM,
                                                        StaffID,
                                                        PayPlanID,
                                                        WagesTypeID,
                                                        DamageNum,
                                                        StandardWages,
                                                        DamageSubsidyRate,
                                                        DamageSubsidy,
                                                        Amount,
                                                        PieceTacticsID
                                                    ) values
                                                    (
                                                        :YYYYMM,
                                                        :StaffID,
                                                        :PayPlanID,
                                                        :WagesTypeID,
                                                        :DamageNum,
                                                        :StandardWages,
                                                        :DamageSubsidyRate,
                                                        :DamageSubsidy,
                                                        :Amount,
                                                        :PieceTacticsID
                                                    )";
                                            }
                                            else
                                            {
                                                sqlzj = @"update TP_PAR_DamageSubsidy
                                                    
                                                       set  YYYYMM=:YYYYMM,
                                                        StaffID=StaffID,
                                                        PayPlanID=:PayPlanID,
                                                        WagesTypeID=:WagesTypeID,
                                                        DamageNum=DamageNum+:DamageNum,
                                                        StandardWages=StandardWages+:StandardWages,
                                                        DamageSubsidyRate=DamageSubsidyRate+:DamageSubsidyRate,
                                                        DamageSubsidy=DamageSubsidy+:DamageSubsidy,
                                                        Amount=Amount+:Amount,
                                                        PieceTacticsID=:PieceTacticsID
                                                        where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                   ";
                                            }

                                            OracleParameter[] parms33 = new OracleParameter[10];
                                            parms33[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms33[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms33[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms33[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            parms33[4] = new OracleParameter(":DamageNum", damageCount);
                                            parms33[5] = new OracleParameter(":StandardWages", sumStandardWages);
                                            parms33[6] = new OracleParameter(":DamageSubsidyRate", damageSubsidyRate);
                                            parms33[7] = new OracleParameter(":DamageSubsidy", damageSubsidyPerPiece);
                                            parms33[8] = new OracleParameter(":Amount", sumDamageAmount);
                                            parms33[9] = new OracleParameter(":PieceTacticsID", DamageTacticsID);
                                            result = transaction.ExecuteNonQuery(sqlzj, parms33);

                                            //特返计算
                                            int countSpecial = 0;
                                            // Special returns and repairs are matched against
                                            // barcode1, which here holds only the barcodes of the
                                            // earlier records counted above.
                                            if (!string.IsNullOrEmpty(barcode1))
                                            {
                                                DataRow[] drSpecial = dsk.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=4 and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and barcode in(" + barcode1.Trim(',') + ")");
                                                if (drSpecial.Length != 0)
                                                {
                                                    countSpecial = drSpecial.Length;
                                                    string sqlHistory = "select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                    foreach (DataRow var in drSpecial)
                                                    {
                                                        OracleParameter[] parmsHistory = new OracleParameter[2];
                                                        parmsHistory[0] = new OracleParameter(":Barcode", var["barcode"].ToString());
                                                        parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                        dsHistory = transaction.GetSqlResultToDs(sqlHistory, parmsHistory);
                                                        if (dsHistory.Tables[0].Rows.Count > 0)
                                                        {
                                                            // Each special return already in this user's damage
                                                            // history is subtracted from the count.
                                                            countSpecial = countSpecial - 1;
                                                        }
                                                    }
                                                }
                                            }

                                            //返修计算
                                            int countRepair = 0;
                                            if (!string.IsNullOrEmpty(barcode1))
                                            {
                                                DataRow[] drRepairRows = dsk.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=5 and WagesTypeID=" + dt1.Rows[m]["WagesTypeID"] + " and barcode in(" + barcode1.Trim(',') + ")");
                                                if (drRepairRows.Length != 0)
                                                {
                                                    countRepair = drRepairRows.Length;
                                                    string sqlHistory = "select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                    foreach (DataRow var in drRepairRows)
                                                    {
                                                        OracleParameter[] parmsHistory = new OracleParameter[2];
                                                        parmsHistory[0] = new OracleParameter(":Barcode", var["barcode"].ToString());
                                                        parmsHistory[1] = new OracleParameter(":UserID", dsf.Tables[0].Rows[i]["UserID"].ToString());
                                                        dsHistory = transaction.GetSqlResultToDs(sqlHistory, parmsHistory);
                                                        if (dsHistory.Tables[0].Rows.Count > 0)
                                                        {
                                                            countRepair = countRepair - 1;
                                                        }
                                                    }
                                                }
                                            }
                                            DataRow[] drRepairWages = dsi.Tables[0].Select("WagesTypeID=" + dt1.Rows[m]["WagesTypeID"]);
                                            decimal RSuperiorCoefficient = 0;
                                            decimal RQualifiedCoefficient = 0;
                                            decimal RepairSubsidyRate = 0;
                                            decimal StandardWages1 = 0;
                                            decimal sumRepair1 = 0;
                                            decimal RepairSubsidy = 0;
                                            sumRepairAmount = 0;
                                            if (drRepairWages.Length != 0)
                                            {
                                                RSuperiorCoefficient = Convert.ToDecimal(drRepairWages[0]["RSuperiorCoefficient"]);
                                                RQualifiedCoefficient = Convert.ToDecimal(drRepairWages[0]["RQualifiedCoefficient"]);
                                                RepairSubsidyRate = Convert.ToDecimal(drRepairWages[0]["RepairSubsidyRate"]);
                                                // Reads RepairStandardWages where the single-piece
                                                // branch reads StandardWages.
                                                StandardWages1 = Convert.ToDecimal(drRepairWages[0]["RepairStandardWages"]);
                                                // Example: 2 special returns at 1.5 and 1 repair at
                                                // 1 give 4. A repair standard wage of 10 makes that
                                                // 40, and a rate of 0.5 makes it 20.
                                                sumRepair1 = ((countSpecial * RSuperiorCoefficient + countRepair * RQualifiedCoefficient) * StandardWages1) * RepairSubsidyRate;
                                                sumRepainSubsidy = sumRepainSubsidy + sumRepair1 / len;
                                                // sumRepairAmount was reset to 0 above, so it ends
                                                // equal to sumRepair1.
                                                sumRepairAmount = sumRepairAmount + sumRepair1;
                                            }

                                            sqlzj = "select 1 from TP_PAR_RepairSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            OracleParameter[] parms34 = new OracleParameter[4];
                                            parms34[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms34[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms34[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms34[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            DataSet dszj11 = transaction.GetSqlResultToDs(sqlzj, parms34);
                                            if (dszj11 != null && dszj11.Tables[0].Rows.Count == 0)
                                            {
                                                sqlzj = @"insert into TP_PAR_RepairSubsidy
                                                        (
                                                            YYYYMM,
                                                            StaffID,
                                                            PayPlanID,
                                                            WagesTypeID,
                                                            RSuperioNum,
                                                            RSuperiorCoefficient,
                                                            RQualifiedNum,
                                                            RQualifiedCoefficient,
                                                            StandardWages,
                                                            RepairSubsidyRate,
                                                            RepairSubsidy,
                                                            Amount,
                                                            PieceTacticsID
                                                        ) values
                                                        (
                                                            :YYYYMM,
                                                            :StaffID,
                                                            :PayPlanID,
                                                            :WagesTypeID,
                                                            :RSuperioNum,
                                                            :RSuperiorCoefficient,
                                                            :RQualifiedNum,
                                                            :RQualifiedCoefficient,
                                                            :StandardWages,
                                                            :RepairSubsidyRate,
                                                            :RepairSubsidy,
                                                            :Amount,
                                                            :PieceTacticsID
                                                        )";
                                            }
                                            else
                                            {
                                                sqlzj = @"update TP_PAR_RepairSubsidy
                                                       set 
                                                            YYYYMM=:YYYYMM,
                                                            StaffID=:StaffID,
                                                            PayPlanID=:PayPlanID,
                                                            WagesTypeID=:WagesTypeID,
                                                            RSuperioNum=RSuperioNum+:RSuperioNum,
                                                            RSuperiorCoefficient=RSuperiorCoefficient+:RSuperiorCoefficient,
                                                            RQualifiedNum=RQualifiedNum+:RQualifiedNum,
                                                            RQualifiedCoefficient=RQualifiedCoefficient+:RQualifiedCoefficient,
                                                            StandardWages=StandardWages+:StandardWages,
                                                            RepairSubsidyRate=RepairSubsidyRate+:RepairSubsidyRate,
                                                            RepairSubsidy=RepairSubsidy+:RepairSubsidy,
                                                            Amount=Amount+:Amount,
                                                            PieceTacticsID=:PieceTacticsID
                                                            where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID
                                                      ";
                                            }

                                            OracleParameter[] parms35 = new OracleParameter[13];
                                            parms35[0] = new OracleParameter(":YYYYMM", Year.ToString() + (Month.ToString().Length < 2 ? "0" + Month.ToString() : Month.ToString()));
                                            parms35[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms35[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms35[3] = new OracleParameter(":WagesTypeID", dt1.Rows[m]["WagesTypeID"]);
                                            parms35[4] = new OracleParameter(":RSuperioNum", countSpecial);
                                            parms35[5] = new OracleParameter(":RSuperiorCoefficient", RSuperiorCoefficient);
                                            parms35[6] = new OracleParameter(":RQualifiedNum", countRepair);
                                            parms35[7] = new OracleParameter(":RQualifiedCoefficient", RQualifiedCoefficient);
                                            parms35[8] = new OracleParameter(":StandardWages", StandardWages1);
                                            parms35[9] = new OracleParameter(":RepairSubsidyRate", RepairSubsidyRate);
                                            parms35[10] = new OracleParameter(":RepairSubsidy", RepairSubsidy);
                                            parms35[11] = new OracleParameter(":Amount", sumRepairAmount);
                                            parms35[12] = new OracleParameter(":PieceTacticsID", RepairTacticsID);
                                            result = transaction.ExecuteNonQuery(sqlzj, parms35);
                                        }
                                    }
                                }

                                // Quality assessment runs for every computed staff member,
                                // whatever the piece type, once per assessment rule of the plan.
                                sumQualityASS = 0;
                                decimal qualityAmount = 0;
                                for (int a = 0; a < dsl.Tables[0].Rows.Count; a++)
                                {
                                    // qualityAmount collects the rewards of one rule over its wage
                                    // types.
                                    qualityAmount = 0;
                                    string sqlStr = @"select distinct TP_PAT_PieceProcedure.ProcedureID,TP_PAT_PieceProcedure.Procedureflag
                                              from TP_PAT_QualityASS
                                              inner join TP_PAT_Piecework on TP_PAT_QualityASS.PayPlanID =
                                                                            TP_PAT_Piecework.PayPlanID
                                              inner join TP_PAT_PieceProcedure on TP_PAT_Piecework.PieceTacticsID =
                                                                                 TP_PAT_PieceProcedure.PieceTacticsID
                                               where TP_PAT_QualityASS.QualityASSTacticsID=:QualityASSTacticsID";
                                    OracleParameter[] parms27 = new OracleParameter[1];
                                    parms27[0] = new OracleParameter(":QualityASSTacticsID", dsl.Tables[0].Rows[a]["QualityASSTacticsID"]);
                                    string procedureStr = "";
                                    string procedureFlagStr = "";
                                    // Reads the procedures of the piecework rules of the plan the
                                    // assessment rule belongs to. Flag 1 procedures go to
                                    // procedureStr and flag 2 procedures go to procedureFlagStr.
                                    DataSet ds18 = transaction.GetSqlResultToDs(sqlStr, parms27);
                                    if (ds18 != null && ds18.Tables[0].Rows.Count > 0)
                                    {
                                        foreach (DataRow var in ds18.Tables[0].Rows)
                                        {
                                            if (var["Procedureflag"].ToString() == "1")
                                            {
                                                procedureStr = procedureStr + var["ProcedureID"].ToString() + ",";
                                            }
                                            else if (var["Procedureflag"].ToString() == "2")
                                            {
                                                procedureFlagStr = procedureFlagStr + var["ProcedureID"].ToString() + ",";
                                            }
                                        }

                                        procedureStr = procedureStr.Trim(',');
                                        procedureFlagStr = procedureFlagStr.Trim(',');
                                    }
                                    // Empty lists become "0", so the IN filters below still parse.
                                    if (procedureStr == "") procedureStr = "0";
                                    if (procedureFlagStr == "") procedureFlagStr = "0";

                                    // Selects this staff member's defects, as the defect's
                                    // responsible user, of the rule's fine kind.
                                    DataRow[] drDefect = dsr.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["userID"] + " and DefectFine=" + dsl.Tables[0].Rows[a]["DefectFine"]);
                                    ds17 = new DataSet();

                                    if (drDefect.Length != 0)//工序有责任入库/生产数据/生产数据无工序无责任人员
                                    {
                                        //工序有责任自己返修入库
                                        string barcode = "";
                                        foreach (DataRow var in drDefect)
                                        {
                                            dr6 = dse.Tables[0].Select("barcode ='" + var["barcode"] + @"'  and ( ProcedureID in(" + procedureFlagStr + "))");//损耗工序
                                            dr7 = dse.Tables[0].Select("barcode ='" + var["barcode"] + @"'  and ( ProcedureID in(" + procedureStr + ")) and userID=" + dsf.Tables[0].Rows[i]["userID"]);//当前质检工序
                                            // A defect is set aside unless its barcode passed a
                                            // flag 2 procedure, by any user in dse, and a flag 1
                                            // procedure by this user.
                                            if (dr6.Length == 0 || dr7.Length == 0)
                                            {
                                                barcode = barcode + "'" + var["barcode"].ToString() + "',";
                                            }
                                        }
                                        //工序无责任自己返修
                                        barcode = barcode.Trim(',');
                                        if (barcode == "")
                                        {
                                            barcode = "0";
                                        }
                                        // Keeps the defects whose barcode passed both. With
                                        // defects on barcodes P, Q and R where only Q passed both,
                                        // only Q remains.
                                        drDefect = dsr.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["userID"] + " and DefectFine=" + dsl.Tables[0].Rows[a]["DefectFine"] + " and barcode not in(" + barcode + ")");
                                        // ds17 receives a table only when defects remain, and that
                                        // decides which of the two branches below runs.
                                        if (drDefect.Length != 0)
                                            ds17.Tables.Add(drDefect.CopyToDataTable().Copy());
                                    }

                                    //不合格
                                    string barcode2 = "";
                                    // qualityBaseCount counts distinct barcodes that passed a loss
                                    // procedure of dsc and that this user handled on any
                                    // procedure; it is the base of the defect rate.
                                    int qualityBaseCount = 0;
                                    for (int b = 0; b < dsc.Tables[0].Rows.Count; b++)
                                    {
                                        // Takes each loss procedure's rows from every user in dse;
                                        // dr8 then keeps the barcodes this user also handled.
                                        dr4 = dse.Tables[0].Select(string.Format("ProcedureID={0}", dsc.Tables[0].Rows[b]["ProcedureID"]));
                                        if (dr4.Length != 0)
                                        {
                                            foreach (DataRow var in dr4)
                                            {
                                                dr8 = dse.Tables[0].Select("barcode='" + var["barcode"] + "' and userid=" + dsf.Tables[0].Rows[i]["userID"]);
                                                if (dr8.Length != 0)
                                                {
                                                    if (!barcode2.Contains(var["barcode"].ToString()))
                                                    {
                                                        qualityBaseCount++;
                                                    }
                                                    barcode2 = barcode2 + var["barcode"].ToString() + ",";
                                                  
                                                }
                                            }
                                        }
                                    }

                                    if (ds17 != null && ds17.Tables.Count > 0)
                                    {
                                        // One reward lookup is made per wage type of the remaining
                                        // defects.
                                        DataTable dtWagesType = ds17.Tables[0].DefaultView.ToTable(true, new string[] { "WagesTypeID" });
                                        for (int b = 0; b < dtWagesType.Rows.Count; b++)
                                        {
                                            decimal DefectFineAmount = 0;
                                            // Selects the defects of this wage type and the rule's
                                            // fine kind; their count is written as DefectNum.
                                            dr9 = ds17.Tables[0].Select("DefectFine=" + dsl.Tables[0].Rows[a]["DefectFine"] + " and WagesTypeID=" + dtWagesType.Rows[b]["WagesTypeID"]);
                                            decimal rate = 0;
                                            //解决存在循环隐患bug
                                            if (qualityBaseCount != 0)
                                            {
                                                // Example: 3 defects on a base of 60 give a defect
                                                // rate of 0.05. With a base of 0 the rate stays 0.
                                                rate = Convert.ToDecimal(dr9.Length) / Convert.ToDecimal(qualityBaseCount);
                                            }                                     
                                            // Takes the reward tier with the highest QualityRate
                                            // at or below the defect rate for this wage type and
                                            // rule; with none, the reward stays 0.
                                            string sqlDefect = "select QualityReward,QualityRate from TP_PAT_QualityReward where WagesTypeID=:WagesTypeID and QualityRate<=:QualityRate and QualityASSTacticsID=:QualityASSTacticsID order by QualityRate desc";
                                            OracleParameter[] parmsReward = new OracleParameter[3];
                                            parmsReward[0] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                            parmsReward[1] = new OracleParameter(":QualityRate", rate);
                                            parmsReward[2] = new OracleParameter(":QualityASSTacticsID", dsl.Tables[0].Rows[a]["QualityASSTacticsID"]);
                                            DataSet dsDefect = transaction.GetSqlResultToDs(sqlDefect, parmsReward);
                                            decimal rate1 = 0;
                                            if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                            {
                                                // qualityAmount adds up the rule's rewards of every
                                                // wage type for sumQualityASS.
                                                qualityAmount += Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityReward"]);
                                                // This wage type's reward is written as the result
                                                // row's Amount.
                                                DefectFineAmount = Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityReward"]);
                                                rate1 = Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityRate"]);
                                            }

                                            sqlDefect = @"select 1 from TP_PAR_QualityASS where YYYYMM=:YYYYMM and StaffID=:StaffID
                                                    and PayPlanID=:PayPlanID and  WagesTypeID=:WagesTypeID and DefectFine=:DefectFine";
                                            OracleParameter[] parms28 = new OracleParameter[5];
                                            parms28[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                            parms28[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                            parms28[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                            parms28[3] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                            parms28[4] = new OracleParameter(":DefectFine", dsl.Tables[0].Rows[a]["DefectFine"]);
                                            DataSet dsdxs = transaction.GetSqlResultToDs(sqlDefect, parms28);


                                            // Inserts only when the staff member has no row for
                                            // this wage type and fine kind. An existing row is
                                            // left unchanged, while qualityAmount still counts the
                                            // reward.
                                            if (dsdxs != null && dsdxs.Tables[0].Rows.Count == 0)
                                            {

                                                sqlDefect = @"insert into TP_PAR_QualityASS
                                                (
                                                    YYYYMM,
                                                    StaffID,
                                                    PayPlanID,
                                                    WagesTypeID,
                                                    DefectFine,
                                                    DefectNum,
                                                    QualityBaseNum,
                                                    QualityRate,
                                                    Amount,
                                                    QualityASSTacticsID
                                                ) values
                                                (
                                                    :YYYYMM,
                                                    :StaffID,
                                                    :PayPlanID,
                                                    :WagesTypeID,
                                                    :DefectFine,
                                                    :DefectNum,
                                                    :QualityBaseNum,
                                                    :QualityRate,
                                                    :Amount,
                                                    :QualityASSTacticsID
                                                )";
                                                OracleParameter[] parms29 = new OracleParameter[10];
                                                parms29[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                parms29[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms29[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms29[3] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                                parms29[4] = new OracleParameter(":DefectFine", dsl.Tables[0].Rows[a]["DefectFine"]);
                                                parms29[5] = new OracleParameter(":DefectNum", dr9.Length);
                                                parms29[6] = new OracleParameter(":QualityBaseNum", qualityBaseCount);
                                                parms29[7] = new OracleParameter(":QualityRate", rate);
                                                parms29[8] = new OracleParameter(":Amount", DefectFineAmount);
                                                // QualityASSTacticsID is the plan's first rule ID,
                                                // read before the staff loop.
                                                parms29[9] = new OracleParameter(":QualityASSTacticsID", QualityASSTacticsID);
                                                result += transaction.ExecuteNonQuery(sqlDefect, parms29);
                                            }
                                        }
                                    }
                                    else//按质检人员统计 相同入库
                                    {
                                        // Runs when no defect of the rule's fine kind remained.
                                        // The procedure lists are read again and the staff
                                        // member's defects of any fine kind go through the same
                                        // filter, and each wage type among them then gets a row
                                        // for this fine kind.
                                        decimal DefectFineAmount = 0;
                                        string sqlStr1 = @"select distinct TP_PAT_PieceProcedure.ProcedureID,TP_PAT_PieceProcedure.Procedureflag
                                              from TP_PAT_QualityASS
                                              inner join TP_PAT_Piecework on TP_PAT_QualityASS.PayPlanID =
                                                                            TP_PAT_Piecework.PayPlanID
                                              inner join TP_PAT_PieceProcedure on TP_PAT_Piecework.PieceTacticsID =
                                                                                 TP_PAT_PieceProcedure.PieceTacticsID
                                               where TP_PAT_QualityASS.QualityASSTacticsID=:QualityASSTacticsID";
                                        OracleParameter[] parms36 = new OracleParameter[1];
                                        parms36[0] = new OracleParameter(":QualityASSTacticsID", dsl.Tables[0].Rows[a]["QualityASSTacticsID"]);
                                        string procedureStr1 = "";
                                        string procedureFlagStr1 = "";
                                        DataSet ds19 = transaction.GetSqlResultToDs(sqlStr1, parms36);
                                        if (ds19 != null && ds19.Tables[0].Rows.Count > 0)
                                        {
                                            foreach (DataRow var in ds19.Tables[0].Rows)
                                            {
                                                if (var["Procedureflag"].ToString() == "1")
                                                {
                                                    procedureStr1 = procedureStr1 + var["ProcedureID"].ToString() + ",";
                                                }
                                                else if (var["Procedureflag"].ToString() == "2")
                                                {
                                                    procedureFlagStr1 = procedureFlagStr1 + var["ProcedureID"].ToString() + ",";
                                                }
                                            }
                                            procedureStr1 = procedureStr1.Trim(',');
                                            procedureFlagStr1 = procedureFlagStr1.Trim(',');
                                        }
                                        if (procedureStr1 == "") procedureStr1 = "0";
                                        if (procedureFlagStr1 == "") procedureFlagStr1 = "0";
                                        // Selects defects of any fine kind for which this staff
                                        // member is the responsible user.
                                        DataRow[] drUserDefect = dsr.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["userID"]);
                                        DataSet dsUserDefect = new DataSet();
                                        if (drUserDefect.Length != 0)
                                        {
                                            //工序有责任自己返修入库
                                            string barcode = "";
                                            foreach (DataRow var in drUserDefect)
                                            {
                                                dr6 = dse.Tables[0].Select("barcode ='" + var["barcode"] + @"'  and ( ProcedureID in(" + procedureFlagStr1 + "))");//损耗工序
                                                dr7 = dse.Tables[0].Select("barcode ='" + var["barcode"] + @"'  and ( ProcedureID in(" + procedureStr1 + ")) and userID=" + dsf.Tables[0].Rows[i]["userID"]);//当前质检工序
                                                if (dr6.Length == 0 || dr7.Length == 0)
                                                {
                                                    barcode = barcode + "'" + var["barcode"].ToString() + "',";
                                                }
                                            }
                                            //工序无责任自己返修
                                            barcode = barcode.Trim(',');
                                            if (barcode == "")
                                            {
                                                barcode = "0";
                                            }
                                            // Keeps the defects of any fine kind whose barcode
                                            // passed both a flag 2 procedure and a flag 1
                                            // procedure by this user.
                                            drUserDefect = dsr.Tables[0].Select("DefectUserID=" + dsf.Tables[0].Rows[i]["userID"] + " and barcode not in(" + barcode + ")");
                                            if (drUserDefect.Length != 0)
                                                dsUserDefect.Tables.Add(drUserDefect.CopyToDataTable().Copy());
                                        }

                                        if (dsUserDefect != null && dsUserDefect.Tables.Count > 0)
                                        {
                                            DataTable dtWagesType = dsUserDefect.Tables[0].DefaultView.ToTable(true, new string[] { "WagesTypeID" });
                                            for (int b = 0; b < dtWagesType.Rows.Count; b++)
                                            {
                                                // Only defects of the rule's fine kind count toward
                                                // DefectNum, so a row may record 0 defects.
                                                dr9 = dsUserDefect.Tables[0].Select("DefectFine=" + dsl.Tables[0].Rows[a]["DefectFine"] + " and WagesTypeID=" + dtWagesType.Rows[b]["WagesTypeID"]);
                                                decimal rate = 0;
                                                if (qualityBaseCount != 0)
                                                {
                                                    // 0 / qualityBaseCount is integer division and gives
                                                    // 0, so the rate in this branch is always 0.
                                                    rate = 0 / qualityBaseCount;
                                                }
                                                // With a rate of 0 this matches only tiers at or
                                                // below 0, sorted in ascending order, so the lowest
                                                // such tier's reward is used.
                                                string sqlDefect = "select QualityReward,QualityRate from TP_PAT_QualityReward where WagesTypeID=:WagesTypeID and QualityRate<=:QualityRate and QualityASSTacticsID=:QualityASSTacticsID order by QualityRate";
                                                OracleParameter[] parmsReward = new OracleParameter[3];
                                                parmsReward[0] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                                parmsReward[1] = new OracleParameter(":QualityRate", rate);
                                                parmsReward[2] = new OracleParameter(":QualityASSTacticsID", dsl.Tables[0].Rows[a]["QualityASSTacticsID"]);
                                                DataSet dsDefect = transaction.GetSqlResultToDs(sqlDefect, parmsReward);
                                                decimal rate1 = 0;
                                                DefectFineAmount = 0;
                                                if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                                {
                                                    qualityAmount += Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityReward"]);
                                                    DefectFineAmount = Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityReward"]);
                                                    rate1 = Convert.ToDecimal(dsDefect.Tables[0].Rows[0]["QualityRate"]);
                                                }

                                                sqlDefect = @"select 1 from TP_PAR_QualityASS where YYYYMM=:YYYYMM and StaffID=:StaffID
                                                    and PayPlanID=:PayPlanID and  WagesTypeID=:WagesTypeID and DefectFine=:DefectFine";
                                                OracleParameter[] parms28 = new OracleParameter[5];
                                                parms28[0] = new OracleParameter(":YYYYMM", Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                parms28[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                parms28[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                parms28[3] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                                parms28[4] = new OracleParameter(":DefectFine", dsl.Tables[0].Rows[a]["DefectFine"]);
                                                DataSet dsdxs = transaction.GetSqlResultToDs(sqlDefect, parms28);

                                                // Inserts only when the row is absent, as in the
                                                // branch above.
                                                if (dsdxs != null && dsdxs.Tables[0].Rows.Count == 0)
                                                {
                                                    sqlDefect = @"insert into TP_PAR_QualityASS
                                                (
                                                    YYYYMM,
                                                    StaffID,
                                                    PayPlanID,
                                                    WagesTypeID,
                                                    DefectFine,
                                                    DefectNum,
                                                    QualityBaseNum,
                                                    QualityRate,
                                                    Amount,
                                                    QualityASSTacticsID
                                                ) values
                                                (
                                                    :YYYYMM,
                                                    :StaffID,
                                                    :PayPlanID,
                                                    :WagesTypeID,
                                                    :DefectFine,
                                                    :DefectNum,
                                                    :QualityBaseNum,
                                                    :QualityRate,
                                                    :Amount,
                                                    :QualityASSTacticsID
                                                )";
                                                    OracleParameter[] parms29 = new OracleParameter[10];
                                                    parms29[0] = new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()));
                                                    parms29[1] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                                    parms29[2] = new OracleParameter(":PayPlanID", dsa.Tables[0].Rows[j]["PayPlanID"]);
                                                    parms29[3] = new OracleParameter(":WagesTypeID", dtWagesType.Rows[b]["WagesTypeID"]);
                                                    parms29[4] = new OracleParameter(":DefectFine", dsl.Tables[0].Rows[a]["DefectFine"]);
                                                    parms29[5] = new OracleParameter(":DefectNum", dr9.Length);
                                                    parms29[6] = new OracleParameter(":QualityBaseNum", qualityBaseCount);
                                                    parms29[7] = new OracleParameter(":QualityRate", rate);
                                                    parms29[8] = new OracleParameter(":Amount", DefectFineAmount);
                                                    parms29[9] = new OracleParameter(":QualityASSTacticsID", QualityASSTacticsID);
                                                    result += transaction.ExecuteNonQuery(sqlDefect, parms29);
                                                }

                                            }
                                        }
                                    }
                                    // Adds this rule's rewards; the total is divided by len only
                                    // when written to the payroll row.
                                    sumQualityASS = sumQualityASS + qualityAmount;
                                }

                                //行政调减
                                decimal? sumQualityEXAInfo = 0;
                                // Reads this computed staff member's own adjustments of the period
                                // that are audited and not yet settled.
                                string sqlqualInfo = "select Amount from TP_PAD_AdminEXA where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                                OracleParameter[] parms210 = new OracleParameter[3];
                                parms210[0] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                parms210[1] = new OracleParameter(":dateStartTime", dateStartTime);
                                parms210[2] = new OracleParameter(":dateEndTime", dateEndTime);
                                DataSet adminEXA = transaction.GetSqlResultToDs(sqlqualInfo, parms210);
                                if (adminEXA != null && adminEXA.Tables[0].Rows.Count > 0)
                                {
                                    for (int k = 0; k < adminEXA.Tables[0].Rows.Count; k++)
                                    {
                                        sumQualityEXAInfo = sumQualityEXAInfo + Convert.ToDecimal(adminEXA.Tables[0].Rows[k]["Amount"]);
                                    }
                                    // Marks the summed rows settled inside the transaction, so
                                    // each adjustment is paid once and stays unpaid if the run
                                    // rolls back.
                                    sqlqualInfo = "update TP_PAD_AdminEXA set SettlementFlag=1 where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                                    parms210 = new OracleParameter[3];
                                    parms210[0] = new OracleParameter(":StaffID", dsf.Tables[0].Rows[i]["StaffID"]);
                                    parms210[1] = new OracleParameter(":dateStartTime", dateStartTime);
                                    parms210[2] = new OracleParameter(":dateEndTime", dateEndTime);
                                    result += transaction.ExecuteNonQuery(sqlqualInfo, parms210);
                                }

                                //生成工资
                                string sqlpayroll = "select 1 from TP_PAR_Payroll where YYYYMM=:YYYYMM and StaffID=:StaffID ";

                                // The payroll row is keyed by month and staff only, so all plans
                                // of the run share one row per staff member.
                                OracleParameter[] parmsOut1 = new OracleParameter[2];
                                parmsOut1[0] = new OracleParameter(":YYYYMM", OracleDbType.Varchar2, Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()), ParameterDirection.Input);
                                parmsOut1[1] = new OracleParameter(":StaffID", OracleDbType.Int32, dsf.Tables[0].Rows[i]["StaffID"],ParameterDirection.Input);
                                DataSet dsx1 = transaction.GetSqlResultToDs(sqlpayroll, parmsOut1);
                                // The first plan to reach this staff member inserts the payroll
                                // row, and later plans add to it.
                                if (dsx1 != null && dsx1.Tables[0].Rows.Count == 0)
                                {
                                    sqlpayroll = @"insert into TP_PAR_Payroll
                                        (
                                            YYYYMM,
                                            StaffID,
                                           
                                            Piecework,
                                            DamageSubsidy,
                                            RepairSubsidy,
                                            QualityEXA,
                                            AdminEXA,
                                            ADAmount,
                                            TotalAmount,
                                            AuditStatus,
                                            AccountID,
                                            CreateUserID,
                                            UpdateUserID
                                        ) values
                                        (
                                            :YYYYMM,
                                            :StaffID,
                                           
                                            :Piecework,
                                            :DamageSubsidy,
                                            :RepairSubsidy,
                                            :QualityEXA,
                                            :AdminEXA,
                                            :ADAmount,
                                            :TotalAmount,
                                            :AuditStatus,
                                            :AccountID,
                                            :CreateUserID,
                                            :UpdateUserID
                                        )";
                                    // Example: piecework 202.5, damage 20, repair 26, quality
                                    // rewards of 30 with len 2 and adjustments of -10 give 202.5 +
                                    // 20 + 26 + 15 - 10 = 253.5.
                                    decimal? totalAmount = sumPiecework + sumDamageSubsidy + sumRepainSubsidy + sumQualityASS / len + sumQualityEXAInfo;
                                    OracleParameter[] parmsInsert3 = new OracleParameter[13];
                                    parmsInsert3[0] = new OracleParameter(":YYYYMM", OracleDbType.Varchar2, Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()), ParameterDirection.Input);
                                    parmsInsert3[1] = new OracleParameter(":StaffID", OracleDbType.Int32, dsf.Tables[0].Rows[i]["StaffID"],ParameterDirection.Input);
                                    parmsInsert3[2] = new OracleParameter(":Piecework", OracleDbType.Decimal, sumPiecework,ParameterDirection.Input);
                                    parmsInsert3[3] = new OracleParameter(":DamageSubsidy", OracleDbType.Decimal, sumDamageSubsidy,ParameterDirection.Input);
                                    parmsInsert3[4] = new OracleParameter(":RepairSubsidy", OracleDbType.Decimal, sumRepainSubsidy,ParameterDirection.Input);
                                    // sumQualityASS is split over len here, while the other
                                    // components were divided as they grew.
                                    parmsInsert3[5] = new OracleParameter(":QualityEXA", OracleDbType.Decimal, sumQualityASS/len,ParameterDirection.Input);
                                    parmsInsert3[6] = new OracleParameter(":AdminEXA", OracleDbType.Decimal, sumQualityEXAInfo,ParameterDirection.Input);
                                    parmsInsert3[7] = new OracleParameter(":ADAmount", OracleDbType.Decimal, 0,ParameterDirection.Input);
                                    parmsInsert3[8] = new OracleParameter(":TotalAmount", OracleDbType.Decimal, totalAmount,ParameterDirection.Input);
                                    // The caller is recorded as the creating and updating user,
                                    // and AuditStatus starts at 0.
                                    parmsInsert3[9] = new OracleParameter(":CreateUserID", OracleDbType.Int32, sUserInfo.UserID,ParameterDirection.Input);
                                    parmsInsert3[10] = new OracleParameter(":UpdateUserID", OracleDbType.Int32, sUserInfo.UserID,ParameterDirection.Input);
                                    parmsInsert3[11] = new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID,ParameterDirection.Input);
                                    parmsInsert3[12] = new OracleParameter(":AuditStatus", OracleDbType.Int32, 0,ParameterDirection.Input);
                                    result += transaction.ExecuteNonQuery(sqlpayroll, parmsInsert3);
                                }
                                else
                                {
                                    // Adds this plan's share onto the row an earlier plan wrote.
                                    sqlpayroll = @"update TP_PAR_Payroll
                                           set Piecework=Piecework+:Piecework,
                                            DamageSubsidy=DamageSubsidy+:DamageSubsidy,
                                            RepairSubsidy=RepairSubsidy+:RepairSubsidy,
                                            QualityEXA=QualityEXA+:QualityEXA,
                                            AdminEXA=AdminEXA+:AdminEXA,
                                            ADAmount=ADAmount+:ADAmount,
                                            TotalAmount=TotalAmount+:TotalAmount
                                        where YYYYMM=:YYYYMM and StaffID=:StaffID 
                                           
                                       ";
                                    // On update, the quality total is split over len as on insert.
                                    decimal? totalAaccount = sumPiecework + sumDamageSubsidy + sumRepainSubsidy + sumQualityASS / len + sumQualityEXAInfo;
                                    OracleParameter[] parmsInsert1 = new OracleParameter[9];
                                    parmsInsert1[0] = new OracleParameter(":YYYYMM", OracleDbType.Varchar2, Year.ToString()+(Month.ToString().Length<2?"0"+Month.ToString():Month.ToString()), ParameterDirection.Input);
                                    parmsInsert1[1] = new OracleParameter(":StaffID", OracleDbType.Int32, dsf.Tables[0].Rows[i]["StaffID"],ParameterDirection.Input);
                                    parmsInsert1[2] = new OracleParameter(":Piecework", OracleDbType.Decimal, sumPiecework,ParameterDirection.Input);
                                    parmsInsert1[3] = new OracleParameter(":DamageSubsidy", OracleDbType.Decimal, sumDamageSubsidy,ParameterDirection.Input);
                                    parmsInsert1[4] = new OracleParameter(":RepairSubsidy", OracleDbType.Decimal, sumRepainSubsidy,ParameterDirection.Input);
                                    parmsInsert1[5] = new OracleParameter(":QualityEXA", OracleDbType.Decimal, sumQualityASS / len, ParameterDirection.Input);
                                    parmsInsert1[6] = new OracleParameter(":AdminEXA", OracleDbType.Decimal, sumQualityEXAInfo, ParameterDirection.Input);
                                    parmsInsert1[7] = new OracleParameter(":ADAmount", OracleDbType.Decimal, 0, ParameterDirection.Input);
                                    parmsInsert1[8] = new OracleParameter(":TotalAmount", OracleDbType.Decimal, totalAaccount, ParameterDirection.Input);
                                    result += transaction.ExecuteNonQuery(sqlpayroll, parmsInsert1);
                                }
                                //移除已处理人员
                                DataRow[] drDelete = dse.Tables[0].Select(string.Format("UserID={0} and ProcedureID in({1})", dsf.Tables[0].Rows[i]["UserID"].ToString(),procedure));
                                // Deletes this user's rows on flag 1 procedures from dse, so staff
                                // later in this plan no longer see them in the cross-user
                                // special-return, repair, pass-rate and quality counts. Rows on
                                // flag 2 procedures stay, and dse is loaded again for each plan.
                                foreach (DataRow drRemove in drDelete)
                                {
                                    drRemove.Delete();
                                }
                                // AcceptChanges removes the rows marked by Delete from the table.
                                dse.Tables[0].AcceptChanges();
                            }
                        }
                    }
                    // Records the period and commits only if the last counted writes reported
                    // rows; otherwise every plan's work is rolled back.
                    if (result > 0)
                    {
                        //存储记录工资核算情况
                        string sqlaccount = @"insert into TP_PAR_PayrollAccount
                                (
                                    YYYYMM,
                                    BeginDate,
                                    EndDate,
                                    AccountID,
                                    CreateUserID
                                ) values
                                (
                                    :YYYYMM,
                                    :BeginDate,
                                    :EndDate,
                                    :AccountID,
                                    :CreateUserID
                                )";
                        // Writes the YYYYMM row checked at the start, with the period bounds, so a
                        // later run for this account and month returns -99.
                        OracleParameter[] parmsAccount1 = new OracleParameter[5];
                        parmsAccount1[0] = new OracleParameter(":YYYYMM", Year.ToString() + (Month.ToString().Length < 2 ? "0" + Month.ToString() : Month.ToString()));
                        parmsAccount1[1] = new OracleParameter(":BeginDate", dateStartTime);
                        parmsAccount1[2] = new OracleParameter(":EndDate", dateEndTime);
                        parmsAccount1[3] = new OracleParameter(":AccountID", sUserInfo.AccountID);
                        parmsAccount1[4] = new OracleParameter(":CreateUserID", sUserInfo.UserID);
                        result += transaction.ExecuteNonQuery(sqlaccount, parmsAccount1);

                        //更新当前计件时间 计件时间
                        sqlaccount = @"update TP_MST_SystemDate set datevalue=sysdate where systemdatetype=2";
                        // Sets system date type 2 to the database's current time.
                        result += transaction.ExecuteNonQuery(sqlaccount, null);
                        //更新当前计件时间 财务时间
                        sqlaccount = @"update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=5";
                        OracleParameter[] parmsAccount2 = new OracleParameter[1];
                        parmsAccount2[0] = new OracleParameter(":datevalue", dateEndTime);
                        // Sets system date type 5 to the period's end bound.
                        result += transaction.ExecuteNonQuery(sqlaccount, parmsAccount2);
                        // Commit makes every plan's writes and the settled flags permanent
                        // together.
                        transaction.Commit();
                        transaction.Disconnect();
                    }
                    else
                    {
                        // Rolls back every plan's writes and the adjustments' settled flags.
                        transaction.Rollback();
                        transaction.Disconnect();
                    }
                }

                // After a commit, result includes the period record and the two date updates.
                // After the rollback above, it is the count that failed the positive test.
                return result;
            }
            catch (Exception ex)
            {
                // Only an open connection is rolled back, so a failure before Connect opened it is
                // rethrown without a rollback call.
                if (transaction.ConnState == ConnectionState.Open)
                {
                    transaction.Rollback();
                    transaction.Disconnect();
                }
                // The exception reaches the caller after the rollback.
                throw ex;
            }
            finally
            {
                // Rolls back whatever an open connection still holds when the method exits, for
                // example the work table copies when there was no pay plan.
                if (transaction.ConnState == ConnectionState.Open)
                {
                    transaction.Rollback();
                    transaction.Disconnect();
                }
            }
        }
    }
}
