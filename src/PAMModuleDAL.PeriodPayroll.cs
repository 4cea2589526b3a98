/*
 * Computes one account's piece-rate payroll for a month inside a single Oracle transaction. It
 * returns -99 when TP_PAR_PayrollAccount already holds the month. Otherwise it copies the period's
 * production, defect, scrap, responsibility and finished-product rows into TMP_PAM tables. For
 * each active pay plan it then walks the plan's staff and, per wages type and goods flag, works
 * out piecework pay, damage subsidy, repair subsidy, quality rewards and admin amounts. Each part
 * is upserted into its TP_PAR result table and added into one TP_PAR_Payroll row per staff member.
 * The running count iResult then decides whether the month is recorded and committed or the whole
 * run is rolled back.
 */
using Brisalin.LANLEVO.PRD.Service.DataModels;
using System;
using System.Data;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    public partial class PAMModuleDAL
    {
        /// <summary>
        /// 计件工资核算
        /// </summary>
        /// <param name="Month"></param>
        /// <param name="Year"></param>
        /// <param name="start">开始时间</param>
        /// <param name="end">结束时间</param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static int SavePayPiecework2(int Month, int Year, DateTime start, DateTime end, SUserInfo sUserInfo)
        {
            // Every read and write of the run goes through this one transaction object. The
            // snapshot copies, result rows, settlement flags and month record are therefore
            // committed together near the end, or undone together by the rollback in the else
            // branch, the catch block or the finally block. A statement added anywhere below has
            // to use dbTrans as well if it is to share that outcome.
            IDBTransaction dbTrans = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            // dataSet serves only the early lookups, the month check and the system setting; the
            // calculation further down keeps its results in its own DataSet variables.
            DataSet dataSet;
            try
            {
                // iResult gathers affected-row counts from the writes below. Its final value is
                // what the method returns, and it is also what the test after the plan loop reads
                // to choose between recording and committing the month or rolling the run back.
                int iResult = 0;
                // Connect has to come before any query on dbTrans. The early exit, the commit
                // branch and the rollback branch each pair their Rollback or Commit with a
                // Disconnect.
                dbTrans.Connect();
                // Command timeouts are switched off for this transaction before the first
                // statement. The loops below issue several queries per staff member, wages type
                // and goods flag on this single connection, and a timeout part way through would
                // send the run to the catch block and undo it.
                dbTrans.IsCommandTimeout = false;

                //查询是否计算过
                string calculationSql = "select 1 from TP_PAR_PayrollAccount where YYYYMM=:YYYYMM and AccountID=:AccountID";
                // The month key is the year's digits followed by the month padded to two digits,
                // so month 7 gives "07" and month 11 stays "11". Every later YYYYMM parameter
                // builds the same text, and the month record, the piecework, damage, repair and
                // quality result rows, and the payroll rows are all keyed on it.
                IDataParameter[] parms = new IDataParameter[] {
                    new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                    new OracleParameter(":AccountID",sUserInfo.AccountID)
                };
                // TP_PAR_PayrollAccount receives its row for a month only in the commit branch at
                // the end of this method. A run that rolled back or threw therefore leaves the
                // month open, and a later call can compute it again.
                dataSet = dbTrans.GetSqlResultToDs(calculationSql, parms);
                //有数据说明已计算过
                if (dataSet != null && dataSet.Tables[0].Rows.Count > 0)
                {
                    // -99 is kept for this case. Nothing has been written yet, so this rollback
                    // only closes out the transaction begun by Connect before the method leaves.
                    dbTrans.Rollback();
                    dbTrans.Disconnect();
                    return -99;//代表计算过了
                }

                DateTime? dateStartTime = null;
                DateTime? dateEndTime = null;
                //判断核算时间类型
                //月初月末
                string SqlAccountDate = "select SettingValue from TP_MST_SystemSetting where accountid=:accountid and SettingCode='S_CMN_0003'";
                parms = new IDataParameter[] {
                  new OracleParameter(":accountid",sUserInfo.AccountID)
              };
                dataSet = dbTrans.GetSqlResultToDs(SqlAccountDate, parms);
                if (dataSet != null && dataSet.Tables[0].Rows.Count > 0)
                {
                    int maxDay = DateTime.DaysInMonth(Year, Month);
                    if (dataSet.Tables[0].Rows[0]["SettingValue"].ToString() == "月末" || dataSet.Tables[0].Rows[0]["SettingValue"].ToString() == "0")
                    {
                        dateStartTime = new DateTime(Year, Month, 1);
                        dateEndTime = new DateTime(Year, Month, maxDay, 23, 59, 59);
                    }
                    else
                    {
                        if (Convert.ToInt32(dataSet.Tables[0].Rows[0]["SettingValue"]) > maxDay)
                        {

                            dateEndTime = new DateTime(Year, Month, maxDay, 23, 59, 59);
                            dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1);
                        }
                        else
                        {


                            dateEndTime = new DateTime(Year, Month, Convert.ToInt32(dataSet.Tables[0].Rows[0]["SettingValue"]), 23, 59, 59);
                            dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1);
                        }
                    }
                }
                //页面设置月初月末

                dateStartTime = start;
                dateEndTime = end;
                //锁定需要核算的产量数据
                parms = new IDataParameter[] {
                    new OracleParameter(":dateStartTime",OracleDbType.Date,dateStartTime,ParameterDirection.Input),
                    new OracleParameter(":dateEndTime",OracleDbType.Date,dateEndTime,ParameterDirection.Input),
                    new OracleParameter(":accountid",sUserInfo.AccountID)
                };
                // The snapshot inserts have no column list, so this select list has to match
                // TMP_PAM_ProductionData's columns in number and order. Adding a column to one
                // side without the other makes the insert fail, and the catch block then rolls the
                // run back. The filter takes rows of this account with valueflag=1 whose
                // CreateTime lies between the two bounds, both ends included.
                string sqlProductionData = @"insert into TMP_PAM_ProductionData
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
                                from TP_PM_ProductionData where CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1";
                // From here on the calculation reads production rows from TMP_PAM_ProductionData
                // rather than TP_PM_ProductionData. The lists fetched per plan below are all drawn
                // from this one copy, taken inside the transaction.
                iResult += dbTrans.ExecuteNonQuery(sqlProductionData, parms);
                //锁定需要核算的缺陷数据
                string sqlDefect = @"insert into TMP_PAM_Defect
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
                // Defect rows are copied on the same period, account and valueflag filter. The
                // unqualified and qualified checks look TMP_PAM_Defect up by DefectUserID and
                // ProductionDataID, and the quality assessment looks it up by DefectUserID and
                // DefectFine.
                iResult += dbTrans.ExecuteNonQuery(sqlDefect, parms);
                //锁定需要核算的缺陷责任人
                string sqlDefectResponsible = @"insert into TMP_PAM_DefectResponsible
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
                iResult += dbTrans.ExecuteNonQuery(sqlDefectResponsible, parms);
                //锁定需要核算的报废品
                string sqlScrapProduct = @"insert into TMP_PAM_ScrapProduct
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
                // Scrap enters the snapshot only with AuditStatus=1, on top of the period, account
                // and valueflag filter, so unaudited scrap plays no part in damage counting or
                // damage subsidy. The scrap list read later repeats the AuditStatus test against
                // the copy.
                iResult += dbTrans.ExecuteNonQuery(sqlScrapProduct, parms);
                //锁定需要核算的责任工序
                string sqlResponProcedure = @"insert into TMP_PAM_ResponProcedure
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
                // Responsible procedures tie a scrapped piece to the user held responsible for it.
                // Both the scrap list and the damage subsidy query left-join scrap to these rows
                // on ScrapProductID and read their UserID.
                iResult += dbTrans.ExecuteNonQuery(sqlResponProcedure, parms);
                //锁定需要核算的缺陷责任
                string sqlScrapResponsible = @"insert into TMP_PAM_ScrapResponsible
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
                iResult += dbTrans.ExecuteNonQuery(sqlScrapResponsible, parms);
                //锁定需要核算的成品
                string sqlFinishedProduct = @"insert into TMP_PAM_FinishedProduct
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
                // Finished products are the source for the repair subsidy, which counts rows with
                // SpecialRepairFlag=1 by goods level type and wages type. This is the last
                // snapshot copy before the per-plan calculation begins.
                iResult += dbTrans.ExecuteNonQuery(sqlFinishedProduct, parms);


                //开始工资计算
                string sqlPayPlan = "select PayPlanID from TP_PAS_PayPlan where AccountID=:AccountID and ValueFlag=1";
                parms = new IDataParameter[] {
                     new OracleParameter(":AccountID",sUserInfo.AccountID)
                };
                // These are the account's pay plans with ValueFlag=1. If there are none, the plan
                // loop and the commit-or-rollback block are both skipped and the method returns
                // the snapshot row count. The finally block then rolls back the transaction,
                // snapshot inserts included, if the connection is still open.
                DataSet dsPlan = dbTrans.GetSqlResultToDs(sqlPayPlan, parms);
                if (dsPlan != null && dsPlan.Tables[0].Rows.Count > 0)
                {
                    // For each plan, the staff list, piecework policy, procedure lists, settings
                    // and quality levels are fetched for that plan, while the production, scrap
                    // and finished-product lists are re-read from the same snapshot. A staff
                    // member whose job sits in two plans is computed once per plan, and both
                    // results are added into the same TP_PAR_Payroll row.
                    for (int p = 0; p < dsPlan.Tables[0].Rows.Count; p++)
                    {
                        //取产量数据
                        string sqlProductionDataList = @"select 
                                    TMP_PAM_ProductionData.ProductionDataID,
                                    TMP_PAM_ProductionData.BarCode,
                                    TMP_PAM_ProductionData.ProcedureID,
                                    TMP_PAM_ProductionData.GoodsID,
                                    TMP_PAM_ProductionData.GoodsCode,
                                    TMP_PAM_ProductionData.GoodsName,
                                    TMP_PAM_ProductionData.UserID,
                                    TMP_PAM_ProductionData.UserCode,
                                    TMP_PAM_ProductionData.UserName,
                                    TP_MST_Goods.StartingDate,
                                    TP_PAM_GoodsWagesType.WagesTypeID,
                                    TMP_PAM_ProductionData.GoodsLevelTypeID
                                    from 
                                    TMP_PAM_ProductionData
                                    inner join TP_PAM_GoodsWagesType
                                    on TMP_PAM_ProductionData.GoodsID=TP_PAM_GoodsWagesType.GoodsID
                                    left join TP_MST_Goods
                                    on TP_PAM_GoodsWagesType.GoodsID=TP_MST_Goods.GoodsID
                                    where TMP_PAM_ProductionData.CreateTime >=:dateStartTime and TMP_PAM_ProductionData.CreateTime<=:dateEndTime and accountid=:accountid
                                    order by TMP_PAM_ProductionData.ProductionDataID desc";
                        parms = new IDataParameter[] {
                  new OracleParameter(":accountid",sUserInfo.AccountID),
                  new OracleParameter(":dateStartTime",dateStartTime),
                  new OracleParameter(":dateEndTime",dateEndTime)
                };
                        // Production rows whose goods have no TP_PAM_GoodsWagesType row drop out
                        // through the inner join, and goods mapped to several wages types give one
                        // row per mapping. StartingDate comes through a left join, so it is empty
                        // for goods missing from TP_MST_Goods. The GoodsFlag step treats such
                        // goods as new goods (flag 3). Rows arrive newest ProductionDataID first.
                        DataSet dsProductionDataList = dbTrans.GetSqlResultToDs(sqlProductionDataList, parms);
                        string sqlUserList = @"select  TP_HR_Staff.StaffID,TP_HR_Staff.StaffCode,TP_HR_Staff.StaffName,TP_HR_Staff.Jobs,TP_HR_Staff.StaffStatus
                                    ,TP_HR_Staff.EntryDate,TP_HR_Staff.TurnoverDate,TP_HR_Staff.ExProbationEndDate, TP_MST_UserStaff.UserID
                                    from TP_HR_Staff
                                    inner join TP_MST_UserStaff on TP_HR_Staff.StaffID=TP_MST_UserStaff.StaffID
                                    where TP_HR_Staff.Jobs in
                                    (
                                     select  JobsID from TP_PAM_JobsPayPlan where PayPlanID=:PayPlanID
                                    )
                                    and TP_HR_Staff.accountid=:accountid and TP_HR_Staff.valueflag=1
                                    ";
                        parms = new IDataParameter[] {
                    new OracleParameter(":accountid",sUserInfo.AccountID),
                    new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                };
                        // The staff list holds the account's active staff whose Jobs value appears
                        // in TP_PAM_JobsPayPlan for this plan. Each staff row is joined to its
                        // users through TP_MST_UserStaff, so a staff member linked to two users
                        // appears twice, is computed once per user, and both passes add into the
                        // same StaffID-keyed rows.
                        DataSet dsUserList = dbTrans.GetSqlResultToDs(sqlUserList, parms);

                        //取计件政策
                        string sqlPiecework = "select * from TP_PAT_Piecework where accountid=:accountid and valueflag=1 and PayPlanID=:PayPlanID";
                        parms = new IDataParameter[] {
                     new OracleParameter(":accountid",sUserInfo.AccountID),
                     new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                };
                        // Only the first policy row of the plan is read. Its coefficient columns
                        // go through Convert.ToDecimal, which throws on a database null, and that
                        // sends the whole run to the catch block and its rollback.
                        DataSet ds = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                        // When the plan has no policy row, these defaults stay. The tactics id is
                        // 0, so both procedure queries return whatever TP_PAT_PieceProcedure holds
                        // for id 0. PieceType is empty, which selects the graded branch because
                        // only "0" picks the other one. The piece coefficient is 1, the empty
                        // DamageFlag means no damage deduction is made, and the other three
                        // coefficients stay null.
                        int PieceTacticsID = 0;
                        string PieceType = "";
                        decimal PieceCoefficient = 1;
                        string DamageFlag = "";
                        // The nullable coefficients matter when no policy row was found.
                        // Multiplying a found count by a null coefficient gives null, and lifted
                        // decimal arithmetic then turns the piecework amount, the staff's
                        // piecework total and the payroll TotalAmount built from them into null.
                        decimal? DamageCoefficient = null;
                        string UnqualifiedFlag = "";
                        decimal? UnqualifiedCoefficient = null;
                        string QualifiedFlag = "";
                        decimal? QualifiedCoefficient = null;
                        if (ds != null && ds.Tables[0].Rows.Count > 0)
                        {
                            PieceTacticsID = Convert.ToInt32(ds.Tables[0].Rows[0]["PieceTacticsID"].ToString());
                            PieceType = ds.Tables[0].Rows[0]["PieceType"].ToString();
                            PieceCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["PieceCoefficient"]);
                            DamageFlag = ds.Tables[0].Rows[0]["DamageFlag"].ToString();
                            DamageCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["DamageCoefficient"]);
                            UnqualifiedFlag = ds.Tables[0].Rows[0]["UnqualifiedFlag"].ToString();
                            UnqualifiedCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["UnqualifiedCoefficient"]);
                            QualifiedFlag = ds.Tables[0].Rows[0]["QualifiedFlag"].ToString();
                            QualifiedCoefficient = Convert.ToDecimal(ds.Tables[0].Rows[0]["QualifiedCoefficient"]);
                        }
                        //取计件工序
                        string sqlPieceProcedure = "select * from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID and ProcedureFlag=1";
                        parms = new IDataParameter[] {
                    new OracleParameter(":PieceTacticsID",PieceTacticsID)
                };
                        // In the PieceType 0 branch, ProcedureFlag=1 procedures are the ones whose
                        // production rows count as pieces and whose scrapped barcodes count as
                        // damage. The ProcedureFlag=2 rows fetched next give the procedures whose
                        // barcodes make up the quality base.
                        DataSet dsPieceProcedure1 = dbTrans.GetSqlResultToDs(sqlPieceProcedure, parms);
                        sqlPieceProcedure = "select * from TP_PAT_PieceProcedure where PieceTacticsID=:PieceTacticsID and ProcedureFlag=2";
                        parms = new IDataParameter[] {
                    new OracleParameter(":PieceTacticsID",PieceTacticsID)
                };
                        DataSet dsPieceProcedure2 = dbTrans.GetSqlResultToDs(sqlPieceProcedure, parms);

                       
                        //取品检员工序
                        string sqlResponProcedureList = @"select TMP_PAM_ResponProcedure.UserID,TP_PAM_GoodsWagesType.WagesTypeID,TP_MST_Goods.StartingDate,TMP_PAM_ScrapProduct.barcode from  TMP_PAM_ScrapProduct left join TMP_PAM_ResponProcedure 
                                    on  TMP_PAM_ScrapProduct.ScrapProductID=TMP_PAM_ResponProcedure.ScrapProductID
                                    left join TP_PAM_GoodsWagesType on TMP_PAM_ScrapProduct.GoodsID=TP_PAM_GoodsWagesType.GoodsID
                                    left join TP_MST_Goods
                                    on TP_PAM_GoodsWagesType.GoodsID=TP_MST_Goods.GoodsID
                                    where TMP_PAM_ScrapProduct.CreateTime >=:dateStartTime and TMP_PAM_ScrapProduct.CreateTime<=:dateEndTime
                                    and TMP_PAM_ScrapProduct.accountid=:accountid and TMP_PAM_ScrapProduct.AuditStatus=1
                                    ";
                        parms = new IDataParameter[] {
                    new OracleParameter(":accountid",sUserInfo.AccountID),
                    new OracleParameter(":dateStartTime",dateStartTime),
                    new OracleParameter(":dateEndTime",dateEndTime)
                };
                        // The scrap list keeps each audited scrap row of the period even when it
                        // has no responsible procedure, because of the left join; in that case
                        // UserID is empty. The damage count uses this list only for barcode
                        // matching. StartingDate again comes through a left join, so it can be
                        // empty.
                        DataSet dsResponProcedureList = dbTrans.GetSqlResultToDs(sqlResponProcedureList, parms);

                        //取计件计价元素
                        sqlPiecework = "select * from TP_PAM_GoodsWagesType ";
                        DataSet dsGoodsWagesType = dbTrans.GetSqlResultToDs(sqlPiecework, null);
                        sqlPiecework = "select * from TP_PAT_Wages ";
                        // TP_PAT_Wages supplies the unit price, the damage subsidy rate and the
                        // repair columns per wages type. Rows are picked by WagesTypeID through
                        // Select and only the first match is read, so a second row for the same
                        // wages type has no effect.
                        DataSet dsPriceElements = dbTrans.GetSqlResultToDs(sqlPiecework, null);
                        sqlPiecework = "select * from TP_PAT_QualityWages order by WagesTypeID,QualityRate ";
                        // Quality wage steps are read sorted by WagesTypeID and QualityRate. A
                        // wages type and goods flag combination earns its unit price only when
                        // some step for its wages type has a QualityRate at or above the rate
                        // computed for it.
                        DataSet dsQualityWages = dbTrans.GetSqlResultToDs(sqlPiecework, null);


                        //取总工资核算策略
                        sqlPiecework = "select * from TP_PAS_PayPlanSetting where PayPlanID=:PayPlanID";
                        parms = new IDataParameter[] {
                    new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                };
                        // These are the plan's settings. The one with SettingCode '01001' gives
                        // the number of months passed to AddMonths when goods are split into new
                        // and old.
                        DataSet dsSetting = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                        //取成品列表
                        sqlPiecework = @"select * from TMP_PAM_FinishedProduct inner join TP_PAM_GoodsWagesType
                                        on TMP_PAM_FinishedProduct.GoodsID=TP_PAM_GoodsWagesType.GoodsID 
                                    where TMP_PAM_FinishedProduct.CreateTime >=:dateStartTime and TMP_PAM_FinishedProduct.CreateTime<=:dateEndTime
                                    and TMP_PAM_FinishedProduct.accountid=:accountid
                            ";
                        parms = new IDataParameter[] {
                    new OracleParameter(":accountid",sUserInfo.AccountID),
                    new OracleParameter(":dateStartTime",dateStartTime),
                    new OracleParameter(":dateEndTime",dateEndTime)
                };
                        // Finished products are joined to their wages types, and select * brings
                        // columns from both tables. Later code reads only SpecialRepairFlag,
                        // GoodsLevelTypeID, WagesTypeID and barcode from this list, to count
                        // repair subsidy pieces.
                        DataSet dsFinishedProductList = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                        //质量考核
                        sqlPiecework = "select * from TP_PAT_QualityASS where PayPlanID=:PayPlanID";
                        parms = new IDataParameter[] {
                    new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                };
                        // Each TP_PAT_QualityASS row of the plan is one assessment level, known by
                        // its DefectFine value. These rows drive the quality section at the end of
                        // the staff loop.
                        DataSet dsQualityASS = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                        //考核时间
                        DataRow[] rwAssessmentTime = dsSetting.Tables[0].Select("SettingCode='01001'");
                        // The plan must have a '01001' setting. Without one, Select returns an
                        // empty array and indexing it throws IndexOutOfRangeException; a
                        // non-numeric value makes Convert.ToInt32 throw. Either way the catch
                        // block rolls back the run.
                        int intAssessmentTime = Convert.ToInt32(rwAssessmentTime[0]["SettingValue"]);
                        //n个月内新厂

                        //老厂(超过n个月)
                        //增加老厂flag  1老厂 3新厂

                        if (!dsProductionDataList.Tables[0].Columns.Contains("GoodsFlag"))
                        {
                            // Columns.Add with only a name creates a string column, so the flags
                            // are stored as the text "3" or "1". The Select filters below compare
                            // that column with the numbers 3 and 1 written into the filter text.
                            dsProductionDataList.Tables[0].Columns.Add("GoodsFlag");
                            // Example with intAssessmentTime 6. Goods that started 4 months before
                            // the run give a start plus 6 months that lies 2 months ahead of
                            // DateTime.Now, so flag 3. Goods that started 8 months before give a
                            // moment 2 months past, so flag 1. The test uses the current clock,
                            // not the period bounds.
                            for (int g = 0; g < dsProductionDataList.Tables[0].Rows.Count; g++)
                            {
                                // As in the scrap list below, goods with no
                                // StartingDate count as new goods.
                                if (dsProductionDataList.Tables[0].Rows[g]["StartingDate"].ToString() == "" || Convert.ToDateTime(dsProductionDataList.Tables[0].Rows[g]["StartingDate"]).AddMonths(intAssessmentTime) > DateTime.Now)
                                {
                                    dsProductionDataList.Tables[0].Rows[g]["GoodsFlag"] = 3;
                                }
                                else
                                {
                                    dsProductionDataList.Tables[0].Rows[g]["GoodsFlag"] = 1;
                                }
                            }
                        }
                        if (!dsResponProcedureList.Tables[0].Columns.Contains("GoodsFlag"))
                        {
                            dsResponProcedureList.Tables[0].Columns.Add("GoodsFlag");
                            for (int g = 0; g < dsResponProcedureList.Tables[0].Rows.Count; g++)
                            {
                                if (dsResponProcedureList.Tables[0].Rows[g]["StartingDate"].ToString() != "")
                                {
                                    var startingDate = Convert.ToDateTime(dsResponProcedureList.Tables[0].Rows[g]["StartingDate"]);
                                    if (startingDate.AddMonths(intAssessmentTime) > DateTime.Now)
                                    {
                                        dsResponProcedureList.Tables[0].Rows[g]["GoodsFlag"] = 3;
                                    }
                                    else
                                    {
                                        dsResponProcedureList.Tables[0].Rows[g]["GoodsFlag"] = 1;
                                    }
                                }
                                else
                                {
                                    dsResponProcedureList.Tables[0].Rows[g]["GoodsFlag"] = 3;
                                }
                            }

                        }
                        //进行核算
                        for (int q = 0; q < dsUserList.Tables[0].Rows.Count; q++)
                        {
                            #region 个人产量核算
                            // These three totals collect one staff member's amounts across every
                            // wages type and goods flag of this plan, and they end up in the
                            // payroll row's Piecework, DamageSubsidy and RepairSubsidy columns.
                            // They are reset for each staff member, and they are nullable so that
                            // a null coefficient product can flow into them.
                            decimal? dPieceworkTotal = 0;
                            decimal? dDamageSubsidyTotal = 0;
                            decimal? dRepairSubsidyTotal = 0;
                            DataRow[] rwUserGoods;
                            // PieceType "0" counts the rows this user produced at the piece
                            // procedures directly. Any other value, including the empty default
                            // when the plan has no policy, takes the graded branch, which counts
                            // only earlier records of barcodes the user produced again.
                            if (PieceType == "0")
                            {
                                //查询当前用户已产
                                rwUserGoods = dsProductionDataList.Tables[0].Select(string.Format("UserID={0}", dsUserList.Tables[0].Rows[q]["UserID"].ToString()));
                                // rwUserGoods holds every snapshot row this user produced in the
                                // period, at any procedure. Its distinct wages types and goods
                                // flags set the loops below, so a wages type the user never
                                // produced gets no piecework, damage or repair row from this
                                // branch.
                                if (rwUserGoods.Length > 0)
                                {
                                    //结余产量计数
                                    DataTable dtWagesType = rwUserGoods.CopyToDataTable().DefaultView.ToTable(true, "WagesTypeID");
                                    DataTable dtOldNewFlag = rwUserGoods.CopyToDataTable().DefaultView.ToTable(true, "GoodsFlag");

                                    // These counters are declared outside the wages-type loop, but
                                    // each one is set back to zero before it is used in a pass, so
                                    // no count carries over from one combination to the next.
                                    int iPieceworkNum = 0;
                                    int iUnqualifiedNum = 0;
                                    int iQualifiedNum = 0;
                                    int iQualityBaseNum = 0;
                                    //循环所有品种
                                    for (int s = 0; s < dtWagesType.Rows.Count; s++)
                                    {
                                        // Each pass handles one wages type for new goods (flag 3)
                                        // or old goods (flag 1), and writes or adds into the
                                        // TP_PAR_Piecework row for that wages type.
                                        for (int oldnew = 0; oldnew < dtOldNewFlag.Rows.Count; oldnew++)
                                        {

                                            //考核工序产量
                                            decimal? iPieceworkAmount = 0;//产量结算
                                            //计算人员本品种产量
                                            iPieceworkNum = 0;
                                            // Pieces are this user's rows at each flag-1
                                            // procedure, for this wages type and goods flag,
                                            // summed over the procedures. Example: procedures A
                                            // and B with 3 rows at A and 2 at B give iPieceworkNum
                                            // 5.
                                            foreach (DataRow r in dsPieceProcedure1.Tables[0].Rows)
                                            {
                                                DataRow[] rwPiecework = dsProductionDataList.Tables[0].Select(string.Format("UserID={0} and ProcedureID={1} and WagesTypeID={2} and GoodsFlag={3}",
                                                    dsUserList.Tables[0].Rows[q]["UserID"].ToString(), r["ProcedureID"], dtWagesType.Rows[s]["WagesTypeID"],
                                                    dtOldNewFlag.Rows[oldnew]["GoodsFlag"]));
                                                iPieceworkNum = iPieceworkNum + rwPiecework.Length;
                                            }
                                            // With PieceCoefficient 1.2, the 5 pieces from the
                                            // example above become 6.0 weighted pieces. This
                                            // weighted figure is what the deductions are taken
                                            // from.
                                            decimal dPieceworkNum = iPieceworkNum * PieceCoefficient;
                                            //重新修复个数计数
                                            var iDamageNum1 = 0;
                                            decimal? iDamageAmount = 0;
                                            // The damage deduction applies only when the policy's
                                            // DamageFlag is "1". Otherwise iDamageNum1 and
                                            // iDamageAmount stay 0 and are written as such.
                                            if (DamageFlag == "1")
                                            {
                                                // The list starts from "0" with no comma after it,
                                                // so ids 12 and 13 give "012,13"; the filter reads
                                                // 012 as the number 12. An empty procedure list
                                                // leaves just "0", so the IN clause still parses.
                                                string procedureids = "0";
                                                for (int p1 = 0; p1 < dsPieceProcedure1.Tables[0].Rows.Count; p1++)
                                                {
                                                    procedureids = procedureids + dsPieceProcedure1.Tables[0].Rows[p1]["ProcedureID"].ToString() + ",";
                                                }
                                                procedureids = procedureids.Trim(',');
                                                // These are the user's own rows at the flag-1
                                                // procedures for this wages type and goods flag, the
                                                // same rows the piece count above was built from,
                                                // now checked against the scrap list.
                                                DataRow[] rwDamageSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("UserID={0} and ProcedureID in ({1}) and WagesTypeID={2} and GoodsFlag={3}", dsUserList.Tables[0].Rows[q]["UserID"].ToString(),
                                                    procedureids, dtWagesType.Rows[s]["WagesTypeID"],
                                                    dtOldNewFlag.Rows[oldnew]["GoodsFlag"]));
                                                if (rwDamageSubsidyTotal.Length > 0)
                                                {
                                                    var tmpbarcode = "";
                                                    foreach (DataRow r in rwDamageSubsidyTotal)
                                                    {
                                                        // A production row counts as damage when its barcode
                                                        // appears in the audited scrap list of the period,
                                                        // whoever is held responsible for that scrap.
                                                        DataRow[] rwTotal = dsResponProcedureList.Tables[0].Select("barcode='" + r["barcode"] + "'");
                                                        if (rwTotal.Length > 0)
                                                        {

                                                            // A barcode is counted once even when the user has
                                                            // several rows for it. Example: rows with barcodes
                                                            // X, X and Y, all present in the scrap list, give
                                                            // iDamageNum1 2.
                                                            if (!tmpbarcode.Contains(r["barcode"].ToString()))
                                                            {
                                                                iDamageNum1++;
                                                            }
                                                            tmpbarcode = tmpbarcode + r["barcode"].ToString() + ",";
                                                        }
                                                    }
                                                }
                                                // With DamageCoefficient 0.5, the 2 damaged barcodes
                                                // become a deduction of 1.0 weighted pieces.
                                                iDamageAmount = iDamageNum1 * DamageCoefficient;
                                            }
                                            //不良品
                                            DataRow[] rwUnqualifiedSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=7 and GoodsFlag={1} ", dtWagesType.Rows[s]["WagesTypeID"], dtOldNewFlag.Rows[oldnew]["GoodsFlag"]));
                                            iUnqualifiedNum = 0;
                                            decimal? iUnqualifiedAmount = 0;
                                            if (rwUnqualifiedSubsidyTotal.Length > 0)
                                            {
                                                foreach (DataRow r in rwUnqualifiedSubsidyTotal)
                                                {
                                                    // One database query runs per candidate row, inside
                                                    // the staff, wages type and goods flag loops, so the
                                                    // number of round trips grows with the product of
                                                    // those counts.
                                                    string strSql = "select 1 from TMP_PAM_Defect where DefectUserID=:DefectUserID and ProductionDataID=:ProductionDataID";
                                                    IDataParameter[] defectParms = new IDataParameter[] {
                                                        new OracleParameter(":DefectUserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                        new OracleParameter(":ProductionDataID",r["ProductionDataID"])
                                                    };
                                                    DataSet dsDefect = dbTrans.GetSqlResultToDs(strSql, defectParms);
                                                    if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                                    {
                                                        iUnqualifiedNum++;

                                                    }
                                                }
                                                // Example: 1 credited row with
                                                // UnqualifiedCoefficient 0.5 gives a deduction of
                                                // 0.5. If no candidate row exists, the deduction
                                                // stays 0 and the coefficient is never multiplied.
                                                iUnqualifiedAmount = iUnqualifiedNum * UnqualifiedCoefficient;
                                            }
                                            //合格品
                                            DataRow[] rwQualifiedSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=5 and GoodsFlag={1}", dtWagesType.Rows[s]["WagesTypeID"], dtOldNewFlag.Rows[oldnew]["GoodsFlag"]));
                                            iQualifiedNum = 0;
                                            decimal? iQualifiedAmount = 0;
                                            if (rwQualifiedSubsidyTotal.Length > 0)
                                            {
                                                foreach (DataRow r in rwQualifiedSubsidyTotal)
                                                {
                                                    string strSql = "select 1 from TMP_PAM_Defect where DefectUserID=:DefectUserID and ProductionDataID=:ProductionDataID";
                                                    IDataParameter[] defectParms = new IDataParameter[] {
                                                        new OracleParameter(":DefectUserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                        new OracleParameter(":ProductionDataID",r["ProductionDataID"])
                                                    };
                                                    DataSet dsDefect = dbTrans.GetSqlResultToDs(strSql, defectParms);
                                                    if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                                    {
                                                        iQualifiedNum++;

                                                    }
                                                }
                                                iQualifiedAmount = iQualifiedNum * QualifiedCoefficient;
                                            }
                                            //计算质量分
                                            #region 计算质量分
                                            //实际考核工序
                                            string sErrText = "";
                                            // The quality base is the number of distinct barcodes
                                            // among rows of any user and any goods flag at the
                                            // flag-2 procedures for this wages type. It is
                                            // recomputed for each goods flag pass with the same
                                            // result.
                                            iQualityBaseNum = 0;
                                            for (int p1 = 0; p1 < dsPieceProcedure2.Tables[0].Rows.Count; p1++)
                                            {
                                                DataRow[] rwQuality = dsProductionDataList.Tables[0].Select(string.Format("ProcedureID={0} and WagesTypeID={1}", dsPieceProcedure2.Tables[0].Rows[p1]["ProcedureID"],
                                                    dtWagesType.Rows[s]["WagesTypeID"]));
                                                if (rwQuality.Length > 0)
                                                {
                                                    foreach (DataRow r in rwQuality)
                                                    {
                                                        if (!sErrText.Contains(r["barcode"].ToString()))
                                                        {
                                                            iQualityBaseNum++;
                                                        }

                                                        sErrText += r["barcode"].ToString() + ",";
                                                    }
                                                }
                                            }


                                            decimal dQualityRate = 0;
                                            decimal dQualityWages = 0;
                                            decimal dQualityProductionAmount = 0;
                                            if (iQualityBaseNum != 0)
                                            {
                                                // Example: a base of 50 with 1 unqualified gives (50
                                                // - 1) / 50 = 0.98. The cast to decimal keeps the
                                                // fraction; with a base of 0 the rate stays 0.
                                                dQualityRate = (decimal)(iQualityBaseNum - iUnqualifiedNum) / iQualityBaseNum;
                                            }
                                            //计算单条 这里是品检品有问题的单量/品检品质检品总量
                                            //单价计算
                                            DataRow[] rwWages = dsPriceElements.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                            decimal dUnitPrice = 0;
                                            if (rwWages.Length > 0)
                                            {
                                                dUnitPrice = Convert.ToDecimal(rwWages[0]["StandardWages"]);
                                            }
                                            // An empty probation end date is treated like a
                                            // finished probation. A date still in the future skips
                                            // both branches, so dQualityProductionAmount stays 0
                                            // and the combination earns nothing, although its
                                            // counts are still written.
                                            if (dsUserList.Tables[0].Rows[q]["ExProbationEndDate"].ToString() == "")
                                            {
                                                // A rate of 0.98 against steps of 0.95 and 0.99
                                                // matches the 0.99 step, so the unit price applies.
                                                // When no step for the wages type is at or above the
                                                // rate, the price stays 0. The rate's decimal text
                                                // is placed directly into the filter string.
                                                DataRow[] rwQualityWagesType = dsQualityWages.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"] + " and QualityRate>=" + dQualityRate);
                                                if (rwQualityWagesType.Length > 0)
                                                {
                                                    dQualityProductionAmount = dUnitPrice;
                                                    dQualityWages = Convert.ToDecimal(rwQualityWagesType[0]["QualityRate"]);
                                                }
                                                else
                                                {
                                                    dQualityProductionAmount = 0;
                                                }
                                            }
                                            else
                                            {
                                                //老员工等级系数*单价
                                                if (Convert.ToDateTime(dsUserList.Tables[0].Rows[q]["ExProbationEndDate"]) < DateTime.Now)
                                                {
                                                    DataRow[] rwQualityWagesType = dsQualityWages.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"] + " and QualityRate>=" + dQualityRate);
                                                    if (rwQualityWagesType.Length > 0)
                                                    {
                                                        dQualityProductionAmount = dUnitPrice;
                                                        dQualityWages = Convert.ToDecimal(rwQualityWagesType[0]["QualityRate"]);
                                                    }
                                                    else
                                                    {
                                                        dQualityProductionAmount = 0;
                                                    }
                                                }
                                            }


                                            #endregion
                                            // The amount is (weighted pieces - damage -
                                            // unqualified - qualified deductions) × price.
                                            // Continuing the examples: (6.0 - 1.0 - 0.5 - 0) × 3 =
                                            // 13.5, which is added to the staff member's piecework
                                            // total.
                                            dPieceworkTotal = dPieceworkTotal + ((dPieceworkNum - iDamageAmount - iUnqualifiedAmount - iQualifiedAmount) * dQualityProductionAmount);
                                            // iPieceworkAmount starts at 0 in every pass, so it
                                            // holds just this combination's amount, which is
                                            // written to the result row's Amount.
                                            iPieceworkAmount = iPieceworkAmount + ((dPieceworkNum - iDamageAmount - iUnqualifiedAmount - iQualifiedAmount) * dQualityProductionAmount);

                                            #region 产量核算
                                            //指定个人品种产量核算
                                            sqlPiecework = @"select 1 from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                            // The existence key holds month, staff, plan and wages
                                            // type but not GoodsFlag. When a wages type has both
                                            // new and old rows, the second flag's pass takes the
                                            // update branch: its counts, coefficients and amount
                                            // are added to the first pass's values, and GoodsFlag
                                            // is set to the second pass's flag.
                                            DataSet ds2 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                            int iPieceTacticsID = 0;
                                            //取计件政策
                                            sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                            parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                            // The tactics id is read again here from the first
                                            // TP_PAT_Piecework row of the plan, without the
                                            // valueflag filter used for the policy query above. It
                                            // stays 0 when the plan has none.
                                            DataSet ds23 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                            if (ds23 != null && ds23.Tables[0].Rows.Count > 0)
                                            {
                                                iPieceTacticsID = Convert.ToInt32(ds23.Tables[0].Rows[0]["PieceTacticsID"]);
                                            }
                                            // A missing row is inserted with this pass's values.
                                            // An existing one, from an earlier flag pass, from a
                                            // second plan row for the same staff, or from a second
                                            // user of the same staff, is updated by adding.
                                            if (ds2 != null && ds2.Tables[0].Rows.Count == 0)
                                            {
                                                sqlPiecework = @"insert into TP_PAR_Piecework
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
                                                // The update adds every numeric column, including
                                                // coefficients, QualityRate and QualityWages, to the
                                                // stored value. After two passes these columns hold
                                                // sums, not the single values used in either pass.
                                                sqlPiecework = @"update TP_PAR_Piecework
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
                                            // Counts are bound before weighting (iPieceworkNum,
                                            // iDamageNum1, and so on) next to the coefficients
                                            // themselves, so the stored row can be checked against
                                            // the formula. QualityWages receives the unit price
                                            // that actually applied, 0 when none did.
                                            parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":StaffFlag",dsUserList.Tables[0].Rows[q]["StaffStatus"]),
                                                new OracleParameter(":GoodsFlag",dtOldNewFlag.Rows[oldnew]["GoodsFlag"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":PieceworkNum",iPieceworkNum),
                                                new OracleParameter(":PieceCoefficient",PieceCoefficient),
                                                new OracleParameter(":DamageNum",iDamageNum1),
                                                new OracleParameter(":DamageCoefficient",DamageCoefficient),
                                                new OracleParameter(":UnqualifiedNum",iUnqualifiedNum),
                                                new OracleParameter(":UnqualifiedCoefficient",UnqualifiedCoefficient),
                                                new OracleParameter(":QualifiedNum",iQualifiedNum),
                                                new OracleParameter(":QualifiedCoefficient",QualifiedCoefficient),
                                                new OracleParameter(":QualityBaseNum",iQualityBaseNum),
                                                new OracleParameter(":QualifiedCoefficient",QualifiedCoefficient),
                                                new OracleParameter(":QualityRate",dQualityRate),
                                                new OracleParameter(":QualityWages",dQualityProductionAmount),
                                                new OracleParameter(":Amount",iPieceworkAmount),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID)
                                            };
                                            iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                            #endregion
                                        }
                                        #region 本品种缺陷补助

                                        // The damage subsidy is computed once per wages type,
                                        // after both goods flag passes. It pays the user for
                                        // pieces they made at piece procedures that were later
                                        // scrapped with someone else held responsible.
                                        int iDamageNum = 0; //缺陷补助 品种
                                        decimal dStandardWages = 0;//单价
                                        decimal dDamageSubsidyRate = 0;//修复补助系数
                                        decimal dDamageSubsidyAmount = 0;//修复补助品种金额
                                        decimal dDamageSubsidyTotalAmount = 0;//修复补总额
                                        //取违规员工补助条目
                                        DataRow[] rwError = dsProductionDataList.Tables[0].Select(string.Format("UserID={0} and WagesTypeID={1}", dsUserList.Tables[0].Rows[q]["UserID"].ToString(),
                        dtWagesType.Rows[s]["WagesTypeID"]));
                                        // The query below runs only if the user has at least one
                                        // snapshot row for this wages type. Otherwise the counts
                                        // stay zero, but a zero row is still upserted further
                                        // down.
                                        if (rwError.Length > 0)
                                        {
                                            // The query picks distinct pairs of scrap barcode and
                                            // responsible user, for scrap whose barcode this user
                                            // produced at a flag-1 procedure of any policy of this
                                            // plan. It reads the snapshot production table
                                            // directly, not the in-memory list with its goods
                                            // flags.
                                            string strSql = @"select distinct TMP_PAM_ScrapProduct.barcode,TMP_PAM_ResponProcedure.UserID from TMP_PAM_ScrapProduct left join TMP_PAM_ResponProcedure
                                                        on TMP_PAM_ScrapProduct.ScrapProductID=TMP_PAM_ResponProcedure.ScrapProductID ";
                                            // Only scrap of this wages type's goods is counted.
                                            strSql += " where TMP_PAM_ScrapProduct.barcode in (select barcode from TMP_PAM_ProductionData " +
                                                 " where UserID=:UserID and ProcedureID in (select TP_PAT_PieceProcedure.ProcedureID from TP_PAT_Piecework left join TP_PAT_PieceProcedure " +
                                                 " on  TP_PAT_Piecework.PieceTacticsID=TP_PAT_PieceProcedure.PieceTacticsID and TP_PAT_PieceProcedure.ProcedureFlag=1 where TP_PAT_Piecework.PayPlanID=:PayPlanID)) ";
                                            // A scrap row with no responsible procedure has a null
                                            // UserID from the left join, and the <> test drops it.
                                            // Only scrap blamed on someone other than this user is
                                            // counted.
                                            strSql += " and TMP_PAM_ResponProcedure.UserID<>:UserID";
                                            // This keeps the count to scrap of goods mapped to the
                                            // current wages type, so the same barcode is not paid
                                            // again under another wages type of the user.
                                            strSql += " and TMP_PAM_ScrapProduct.GoodsID in (select GoodsID from TP_PAM_GoodsWagesType where WagesTypeID=:WagesTypeID)";
                                            parms = new IDataParameter[] {
                                                new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                            // Rows are distinct on barcode and responsible user
                                            // together. Scrap barcode B1 blamed on two other users
                                            // and B2 blamed on one give 3 rows, so B1 counts
                                            // twice.
                                            DataSet ds2 = dbTrans.GetSqlResultToDs(strSql, parms);
                                            if (ds2.Tables[0].Rows.Count > 0)
                                            {
                                                // TP_PAD_DamageSubsidy keeps one row per barcode and
                                                // user that was paid a damage subsidy. The repair
                                                // subsidy below reads it to leave those barcodes out
                                                // of this user's repair counts, so this step has to
                                                // run first.
                                                string sqlSubsidy = @"insert into TP_PAD_DamageSubsidy(Barcode,userID) values(:Barcode,:UserID)";
                                                foreach (DataRow r in ds2.Tables[0].Rows)
                                                {
                                                    //不存在时再添加DamageSubsidy
                                                    strSql = @"select 1 from TP_PAD_DamageSubsidy where barcode=:barcode and userid=:userid";
                                                    // The same two parameters serve both the existence
                                                    // check and the insert. With B1 appearing twice in
                                                    // the result, the first visit inserts it and the
                                                    // second finds it already there.
                                                    parms = new IDataParameter[] {
                                                      new OracleParameter(":Barcode",r["Barcode"]),
                                                      new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                  };
                                                    DataSet ds3 = dbTrans.GetSqlResultToDs(strSql, parms);
                                                    if (ds3 != null && ds3.Tables[0].Rows.Count == 0)
                                                    {
                                                        dbTrans.ExecuteNonQuery(sqlSubsidy, parms);
                                                    }
                                                }
                                                // The count comes from the query result and is not
                                                // reduced by barcodes already present in
                                                // TP_PAD_DamageSubsidy, so barcodes paid in an
                                                // earlier plan or pass are counted again here.
                                                iDamageNum = ds2.Tables[0].Rows.Count;
                                                DataRow[] rwError2 = dsPriceElements.Tables[0].Select(string.Format("WagesTypeID={0}", dtWagesType.Rows[s]["WagesTypeID"]));
                                                if (rwError2.Length > 0)
                                                {
                                                    dStandardWages = Convert.ToDecimal(rwError2[0]["StandardWages"]);
                                                    dDamageSubsidyRate = Convert.ToDecimal(rwError2[0]["DamageSubsidyRate"]);
                                                    dDamageSubsidyAmount = dStandardWages * dDamageSubsidyRate;
                                                }
                                                // Example: 3 rows with StandardWages 2.5 and
                                                // DamageSubsidyRate 0.4 give 3 × 2.5 × 0.4 = 3.0.
                                                // When no Wages row exists, both factors stay 0 and
                                                // the amount is 0, although the count of 3 is still
                                                // written.
                                                dDamageSubsidyTotalAmount = iDamageNum * dStandardWages * dDamageSubsidyRate;

                                                // The wages type's amount is added to the staff
                                                // member's damage total, which goes into the payroll
                                                // row's DamageSubsidy column.
                                                dDamageSubsidyTotal = dDamageSubsidyTotal + dDamageSubsidyTotalAmount;
                                            }
                                        }
                                        //本品种补助写表
                                        //指定个人品类缺陷补助核算
                                        sqlPiecework = @"select 1 from TP_PAR_DamageSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                        // The existence check is kept aside so that the tactics
                                        // lookup can reuse sqlPiecework and parms. It is run after
                                        // that lookup, at the ds1 line.
                                        string sqlDamageExists = sqlPiecework;
                                        IDataParameter[] parmsDamageExists = parms;
                                        int iPieceTacticsID1 = 0;
                                        //取计件政策
                                        sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                        parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                        // This is the same first-row tactics lookup as in the
                                        // piecework section, repeated for the damage row. It stays
                                        // 0 when the plan has no TP_PAT_Piecework row.
                                        DataSet ds231 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                        if (ds231 != null && ds231.Tables[0].Rows.Count > 0)
                                        {
                                            iPieceTacticsID1 = Convert.ToInt32(ds231.Tables[0].Rows[0]["PieceTacticsID"]);
                                        }
                                        DataSet ds1 = dbTrans.GetSqlResultToDs(sqlDamageExists, parmsDamageExists);

                                        // A damage row is inserted or added to even when the count
                                        // is zero, so each wages type of the user gets one damage
                                        // row per month and plan.
                                        if (ds1 != null && ds1.Tables[0].Rows.Count == 0)
                                        {
                                            sqlPiecework = @"insert into TP_PAR_DamageSubsidy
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
                                            sqlPiecework = @"update TP_PAR_DamageSubsidy
                                                    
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
                                        // DamageSubsidy receives the per-piece amount
                                        // (StandardWages × rate) and Amount receives the total for
                                        // the counted rows. The update branch adds both to the
                                        // stored values.
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":DamageNum",iDamageNum),
                                                new OracleParameter(":StandardWages",dStandardWages),
                                                new OracleParameter(":DamageSubsidyRate",dDamageSubsidyRate),
                                                new OracleParameter(":DamageSubsidy",dDamageSubsidyAmount),
                                                new OracleParameter(":Amount",dDamageSubsidyTotalAmount),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID1)
                                            };
                                        iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                        #endregion



                                        #region 本品种返修补助
                                        //返修补助核算品种
                                        DataRow[] rwRSSubsidyTotalSuperior = dsFinishedProductList.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=4 and WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                        int iRSSuperior = 0;
                                        if (rwRSSubsidyTotalSuperior.Length > 0)
                                        {
                                            iRSSuperior = rwRSSubsidyTotalSuperior.Length;
                                            foreach (DataRow r in rwRSSubsidyTotalSuperior)
                                            {
                                                // A finished barcode already recorded for this user
                                                // in TP_PAD_DamageSubsidy, including any recorded
                                                // just above for this wages type, is taken out of
                                                // the count, so a piece paid as damage is not paid
                                                // again as repair.
                                                sqlPiecework = @"select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                parms = new IDataParameter[] {
                                                        new OracleParameter(":Barcode",r["barcode"].ToString()),
                                                        new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                };
                                                DataSet dsTmp = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                                if (dsTmp.Tables[0].Rows.Count > 0)
                                                {
                                                    iRSSuperior--;
                                                }
                                            }
                                        }
                                        int iRSQualified = 0;
                                        // The level type 5 rows are the qualified pieces. They go
                                        // through the same exclusion and enter the formula with a
                                        // minus sign.
                                        DataRow[] rwRSSubsidyTotalQualified = dsFinishedProductList.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=5 and WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                        if (rwRSSubsidyTotalQualified.Length > 0)
                                        {
                                            iRSQualified = rwRSSubsidyTotalQualified.Length;
                                            foreach (DataRow r in rwRSSubsidyTotalQualified)
                                            {
                                                sqlPiecework = @"select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                parms = new IDataParameter[] {
                                                        new OracleParameter(":Barcode",r["barcode"].ToString()),
                                                        new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                };
                                                DataSet dsTmp = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                                if (dsTmp.Tables[0].Rows.Count > 0)
                                                {
                                                    iRSQualified--;
                                                }
                                            }
                                        }
                                        //修复补助品种系数
                                        DataRow[] rwRepairSubsidy = dsPriceElements.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);

                                        decimal dRSSuperiorCoefficient = 0;//返修补助优等品品种系数
                                        decimal dRSQualifiedCoefficient = 0;//返修补助合格品品种系数
                                        decimal dRSRate = 0;
                                        decimal dRSStandardWages = 0;
                                        decimal dRsProductionAmount = 0;
                                        decimal dRSSubsidyAmount = 0;
                                        decimal dRST = 0;
                                        // Example: 10 superior minus 2 already recorded gives 8; 4
                                        // qualified with none recorded gives 4. With coefficients
                                        // 1.0 and 0.5, standard wages 3 and rate 0.2: (8 × 1.0 - 4
                                        // × 0.5) × 3 × 0.2 = 3.6. With 1 superior and the same 4
                                        // qualified the result is -0.6, which is added as a
                                        // negative.
                                        if (rwRepairSubsidy.Length > 0)
                                        {
                                            dRSSuperiorCoefficient = Convert.ToDecimal(rwRepairSubsidy[0]["RSuperiorCoefficient"]);
                                            dRSQualifiedCoefficient = Convert.ToDecimal(rwRepairSubsidy[0]["RQualifiedCoefficient"]);
                                            dRSRate = Convert.ToDecimal(rwRepairSubsidy[0]["RepairSubsidyRate"]);
                                            // This branch takes the repair unit price from the
                                            // StandardWages column, and RepairSubsidy is read into
                                            // dRsProductionAmount, which is written to the row's
                                            // RepairSubsidy column.
                                            dRSStandardWages = Convert.ToDecimal(rwRepairSubsidy[0]["StandardWages"]);
                                            dRsProductionAmount = Convert.ToDecimal(rwRepairSubsidy[0]["RepairSubsidy"]);
                                            dRSSubsidyAmount = (iRSSuperior * dRSSuperiorCoefficient - iRSQualified * dRSQualifiedCoefficient) * dRSStandardWages * dRSRate;
                                            dRepairSubsidyTotal = dRepairSubsidyTotal + dRSSubsidyAmount;
                                            dRST = dRSSubsidyAmount;
                                        }
                                        sqlPiecework = @"select 1 from TP_PAR_RepairSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                        // As in the damage section, the existence check is kept
                                        // aside while the tactics lookup reuses the shared
                                        // variables, and it runs afterwards to choose between
                                        // insert and update.
                                        string sqlRepairExists = sqlPiecework;
                                        IDataParameter[] parmsRepairExists = parms;
                                        int iPieceTacticsID2 = 0;
                                        //取计件政策
                                        sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                        parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                        DataSet ds232 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                        if (ds232 != null && ds232.Tables[0].Rows.Count > 0)
                                        {
                                            iPieceTacticsID2 = Convert.ToInt32(ds232.Tables[0].Rows[0]["PieceTacticsID"]);
                                        }
                                        DataSet dsRepair = dbTrans.GetSqlResultToDs(sqlRepairExists, parmsRepairExists);
                                        if (dsRepair != null && dsRepair.Tables[0].Rows.Count == 0)
                                        {
                                            sqlPiecework = @"insert into TP_PAR_RepairSubsidy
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
                                            sqlPiecework = @"update TP_PAR_RepairSubsidy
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
                                        // Counts are bound after exclusion, next to the
                                        // coefficients, price and rate used. Amount is the wages
                                        // type's subsidy, 0 when the wages type has no Wages row.
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":RSuperioNum",iRSSuperior),
                                                new OracleParameter(":RSuperiorCoefficient",dRSSuperiorCoefficient),
                                                new OracleParameter(":RQualifiedNum",iRSQualified),
                                                new OracleParameter(":RQualifiedCoefficient",dRSQualifiedCoefficient),
                                                new OracleParameter(":StandardWages",dRSStandardWages),
                                                new OracleParameter(":RepairSubsidyRate",dRSRate),
                                                new OracleParameter(":RepairSubsidy",dRsProductionAmount),
                                                new OracleParameter(":Amount",dRST),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID2)
                                            };
                                        iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                        #endregion
                                    }
                                }
                            }
                            else
                            {
                                #region
                                //2:工序分级计件
                                //找出用户对工序能力
                                //用户工序分级产量已产
                                //先找出所有计件工序
                                dsPieceProcedure1.Tables[0].Merge(dsPieceProcedure2.Tables[0]);
                                string s1 = "";
                                // The procedure ids are joined with commas for the IN filter. Ids
                                // 12 and 13 become "12,13" after the trailing comma is trimmed.
                                for (int j = 0; j < dsPieceProcedure1.Tables[0].Rows.Count; j++)
                                {
                                    s1 += dsPieceProcedure1.Tables[0].Rows[j]["ProcedureID"].ToString() + ",";
                                }
                                // An empty procedure list becomes "0", so the filter still parses.
                                s1 = s1.Trim(',');
                                if (s1 == "") s1 = "0";
                                //已产（未核算）
                                rwUserGoods = dsProductionDataList.Tables[0].Select("ProcedureID in (" + s1 + " ) and UserID=" + dsUserList.Tables[0].Rows[q]["UserID"].ToString());
                                // dtHaveProduced collects, for each of the user's rows, the same
                                // user's earlier records of the same barcode. A barcode the user
                                // handled once contributes nothing.
                                DataTable dtHaveProduced = new DataTable();
                                dtHaveProduced.Columns.Add("ProcedureID");
                                dtHaveProduced.Columns.Add("BarCode");
                                dtHaveProduced.Columns.Add("WagesTypeID");
                                dtHaveProduced.Columns.Add("GoodsFlag");

                                // ProductionDataID is typed decimal so that the descending sort
                                // below orders the ids numerically. The other four columns are
                                // string columns.
                                dtHaveProduced.Columns.Add("ProductionDataID", typeof(decimal));
                                //用来取异常数据

                                if (rwUserGoods.Length > 0)
                                {

                                    DataTable dtUserGoodsTmp = rwUserGoods.CopyToDataTable();
                                    //在品检品中找到条码
                                    foreach (DataRow r in rwUserGoods)
                                    {
                                        // Example: the user's records of barcode X have ids 10 at
                                        // procedure A, 20 at B and 30 at A. Row 10 finds nothing,
                                        // row 20 finds 10, and row 30 finds 10 and 20.
                                        // dtHaveProduced then holds 10(A), 10(A) and 20(B), so an
                                        // early record is repeated once for each later record.
                                        DataRow[] rw1 = dtUserGoodsTmp.Select("barcode='" + r["barcode"] + "' and ProductionDataID<" + r["ProductionDataID"] + " and UserID=" + dsUserList.Tables[0].Rows[q]["UserID"].ToString());
                                        if (rw1.Length > 0)
                                        {
                                            foreach (DataRow rw2 in rw1)
                                            {
                                                DataRow rw3 = dtHaveProduced.NewRow();
                                                rw3["ProcedureID"] = rw2["ProcedureID"];
                                                rw3["BarCode"] = rw2["BarCode"];
                                                rw3["WagesTypeID"] = rw2["WagesTypeID"];
                                                rw3["ProductionDataID"] = rw2["ProductionDataID"];
                                                // Keeps the GoodsFlag given to the row above.
                                                if (rw2["GoodsFlag"].ToString() == "3")
                                                {
                                                    rw3["GoodsFlag"] = 3;
                                                }
                                                else
                                                {
                                                    rw3["GoodsFlag"] = 1;
                                                }
                                                dtHaveProduced.Rows.Add(rw3);
                                            }
                                        }

                                    }

                                }
                                // The sort puts the largest ProductionDataID first. The rebuilt
                                // table replaces dtHaveProduced, and the distinct tables below are
                                // taken from it.
                                if (dtHaveProduced.Rows.Count > 0)
                                {
                                    var dv1 = dtHaveProduced.DefaultView;
                                    dv1.Sort = "ProductionDataID desc";
                                    dtHaveProduced = dv1.ToTable();
                                    //商品品种

                                    DataTable dtWagesType = dtHaveProduced.DefaultView.ToTable(true, "WagesTypeID");
                                    //工序当前到达
                                    DataTable dtPieceProcedure = dtHaveProduced.DefaultView.ToTable(true, "ProcedureID");
                                    //新老厂品
                                    DataTable dtOldNewFlag = dtHaveProduced.DefaultView.ToTable(true, "GoodsFlag");
                                    // These counters are ints. Each is set back to zero before its
                                    // use in a pass, as in the other branch.
                                    int dPieceworkNum = 0;
                                    int dUnqualifiedNum = 0;
                                    int dQualifiedNum = 0;
                                    int dQualityBaseNum = 0;
                                    //是否分老厂品
                                    for (int s = 0; s < dtWagesType.Rows.Count; s++)
                                    {
                                        for (int o = 0; o < dtOldNewFlag.Rows.Count; o++)
                                        {
                                            decimal? dPieceworkAmount = 0;
                                            dPieceworkNum = 0;
                                            //取所有计件工序
                                            for (int p1 = 0; p1 < dsPieceProcedure1.Tables[0].Rows.Count; p1++)
                                            {
                                                //基础的品种和工序来读取总已产量
                                                DataRow[] rwPiecework = dtHaveProduced.Select(string.Format("WagesTypeID={0} and ProcedureID={1} and GoodsFlag={2}", dtWagesType.Rows[s]["WagesTypeID"], dsPieceProcedure1.Tables[0].Rows[p1]["ProcedureID"], dtOldNewFlag.Rows[o]["GoodsFlag"]));
                                                if (rwPiecework.Length > 0)
                                                {
                                                    dPieceworkNum += rwPiecework.Length;
                                                    break;
                                                }
                                            }
                                            // The count from the first matching procedure is
                                            // weighted by PieceCoefficient, so 2 with 1.2 gives
                                            // 2.4.
                                            decimal dPieceworkCoefficientNum = dPieceworkNum * PieceCoefficient;
                                            //重新修复个数计数
                                            int iDamageNum1 = 0;
                                            decimal? iDamageAmount = 0;
                                            if (DamageFlag == "1")
                                            {
                                                // The id list starts from "0" as in the other
                                                // branch. Here it is built from the merged table, so
                                                // flag-2 procedures also count towards damage.
                                                string procedureids = "0";
                                                for (int p1 = 0; p1 < dsPieceProcedure1.Tables[0].Rows.Count; p1++)
                                                {
                                                    procedureids = procedureids + dsPieceProcedure1.Tables[0].Rows[p1]["ProcedureID"].ToString() + ",";
                                                }
                                                procedureids = procedureids.Trim(',');
                                                // The damage, unqualified and qualified checks read
                                                // the GoodsFlag column of the full production list.
                                                DataRow[] rwDamageSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("UserID={0} and ProcedureID in ({1}) and WagesTypeID={2} and GoodsFlag={3}", dsUserList.Tables[0].Rows[q]["UserID"].ToString(),
                                                    procedureids, dtWagesType.Rows[s]["WagesTypeID"],
                                                    dtOldNewFlag.Rows[o]["GoodsFlag"]));
                                                if (rwDamageSubsidyTotal.Length > 0)
                                                {
                                                    var tmpbarcode = "";
                                                    foreach (DataRow r in rwDamageSubsidyTotal)
                                                    {
                                                        // A row's barcode is looked up in the audited scrap
                                                        // list. Matches are counted once per barcode and
                                                        // multiplied by DamageCoefficient below.
                                                        DataRow[] rwTotal = dsResponProcedureList.Tables[0].Select("barcode='" + r["barcode"] + "'");
                                                        if (rwTotal.Length > 0)
                                                        {

                                                            if (!tmpbarcode.Contains(r["barcode"].ToString()))
                                                            {
                                                                iDamageNum1++;
                                                            }
                                                            tmpbarcode = tmpbarcode + r["barcode"].ToString() + ",";
                                                        }
                                                    }
                                                }
                                                iDamageAmount = iDamageNum1 * DamageCoefficient;
                                            }
                                            //不良品
                                            DataRow[] rwUnqualifiedSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=7 and GoodsFlag={1} ", dtWagesType.Rows[s]["WagesTypeID"], dtOldNewFlag.Rows[o]["GoodsFlag"]));
                                            dUnqualifiedNum = 0;
                                            decimal? iUnqualifiedAmount = 0;
                                            if (rwUnqualifiedSubsidyTotal.Length > 0)
                                            {
                                                foreach (DataRow r in rwUnqualifiedSubsidyTotal)
                                                {
                                                    string strSql = "select 1 from TMP_PAM_Defect where DefectUserID=:DefectUserID and ProductionDataID=:ProductionDataID";
                                                    IDataParameter[] defectParms = new IDataParameter[] {
                                                        new OracleParameter(":DefectUserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                        new OracleParameter(":ProductionDataID",r["ProductionDataID"])
                                                    };
                                                    DataSet dsDefect = dbTrans.GetSqlResultToDs(strSql, defectParms);
                                                    if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                                    {
                                                        dUnqualifiedNum++;

                                                    }
                                                }
                                                iUnqualifiedAmount = dUnqualifiedNum * UnqualifiedCoefficient;
                                            }
                                            //合格品
                                            DataRow[] rwQualifiedSubsidyTotal = dsProductionDataList.Tables[0].Select(string.Format("WagesTypeID={0} and GoodsLevelTypeID=5 and GoodsFlag={1}", dtWagesType.Rows[s]["WagesTypeID"], dtOldNewFlag.Rows[o]["GoodsFlag"]));
                                            dQualifiedNum = 0;
                                            decimal? iQualifiedAmount = 0;
                                            if (rwQualifiedSubsidyTotal.Length > 0)
                                            {
                                                foreach (DataRow r in rwQualifiedSubsidyTotal)
                                                {
                                                    string strSql = "select 1 from TMP_PAM_Defect where DefectUserID=:DefectUserID and ProductionDataID=:ProductionDataID";
                                                    IDataParameter[] defectParms = new IDataParameter[] {
                                                        new OracleParameter(":DefectUserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                        new OracleParameter(":ProductionDataID",r["ProductionDataID"])
                                                    };
                                                    DataSet dsDefect = dbTrans.GetSqlResultToDs(strSql, defectParms);
                                                    if (dsDefect != null && dsDefect.Tables[0].Rows.Count > 0)
                                                    {
                                                        dQualifiedNum++;

                                                    }
                                                }
                                                iQualifiedAmount = dQualifiedNum * QualifiedCoefficient;

                                            }
                                            //计算质量分
                                            #region 计算质量分
                                            //实际考核工序
                                            string sErrText = "";
                                            dQualityBaseNum = 0;
                                            // The quality base uses the original flag-2 list from
                                            // dsPieceProcedure2, not the merged table, counting
                                            // distinct barcodes of any user for this wages type.
                                            for (int p1 = 0; p1 < dsPieceProcedure2.Tables[0].Rows.Count; p1++)
                                            {
                                                DataRow[] rwQuality = dsProductionDataList.Tables[0].Select(string.Format("ProcedureID={0} and WagesTypeID={1}", dsPieceProcedure2.Tables[0].Rows[p1]["ProcedureID"], dtWagesType.Rows[s]["WagesTypeID"]));
                                                if (rwQuality.Length > 0)
                                                {
                                                    foreach (DataRow r in rwQuality)
                                                    {
                                                        if (!sErrText.Contains(r["barcode"].ToString()))
                                                        {
                                                            dQualityBaseNum++;
                                                        }

                                                        sErrText += r["barcode"].ToString() + ",";
                                                    }

                                                }
                                            }


                                            decimal dQualityRate = 0;
                                            decimal dQualityWages = 0;
                                            decimal dQualityProductionAmount = 0;
                                            if (dQualityBaseNum != 0)
                                            {
                                                // Example: a base of 40 with 2 unqualified gives 38
                                                // / 40 = 0.95. A base of 0 leaves the rate at 0.
                                                dQualityRate = (decimal)(dQualityBaseNum - dUnqualifiedNum) / dQualityBaseNum;
                                            }
                                            //单价计算
                                            DataRow[] rwWages = dsPriceElements.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                            decimal dUnitPrice = 0;
                                            if (rwWages.Length > 0)
                                            {
                                                dUnitPrice = Convert.ToDecimal(rwWages[0]["StandardWages"]);
                                            }
                                            // Probation works as in the other branch: an empty end
                                            // date or one already past lets the step lookup decide
                                            // the price, and a future date leaves it at 0.
                                            if (dsUserList.Tables[0].Rows[q]["ExProbationEndDate"].ToString() == "")
                                            {
                                                DataRow[] rwQualityWagesType = dsQualityWages.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"] + " and QualityRate>=" + dQualityRate);
                                                if (rwQualityWagesType.Length > 0)
                                                {
                                                    dQualityProductionAmount = dUnitPrice;
                                                    dQualityWages = Convert.ToDecimal(rwQualityWagesType[0]["QualityRate"]);
                                                }
                                                else
                                                {
                                                    dQualityProductionAmount = 0;
                                                }
                                            }
                                            else
                                            {
                                                //老员工等级系数*单价
                                                if (Convert.ToDateTime(dsUserList.Tables[0].Rows[q]["ExProbationEndDate"]) < DateTime.Now)
                                                {
                                                    DataRow[] rwQualityWagesType = dsQualityWages.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"] + " and QualityRate>=" + dQualityRate);
                                                    if (rwQualityWagesType.Length > 0)
                                                    {
                                                        dQualityProductionAmount = dUnitPrice;
                                                        dQualityWages = Convert.ToDecimal(rwQualityWagesType[0]["QualityRate"]);
                                                    }
                                                    else
                                                    {
                                                        dQualityProductionAmount = 0;
                                                    }
                                                }
                                            }

                                            #endregion
                                            // Example: 2.4 weighted pieces with no deductions at a
                                            // price of 3 give 7.2, which is added to the staff
                                            // member's piecework total.
                                            dPieceworkTotal = dPieceworkTotal + ((dPieceworkCoefficientNum - iDamageAmount - iUnqualifiedAmount - iQualifiedAmount) * dQualityProductionAmount);
                                            // dPieceworkAmount is assigned fresh in each pass, so
                                            // it holds just this combination's amount for the
                                            // Amount column.
                                            dPieceworkAmount = (dPieceworkCoefficientNum - iDamageAmount - iUnqualifiedAmount - iQualifiedAmount) * dQualityProductionAmount;


                                            #region 产量核算
                                            //指定个人品种产量核算
                                            sqlPiecework = @"select 1 from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                            parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                            // The key has no GoodsFlag, as in the other branch, so
                                            // a second goods flag for the same wages type adds its
                                            // values into the first flag's row.
                                            DataSet ds2 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                            int iPieceTacticsID = 0;
                                            //取计件政策
                                            sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                            parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                            DataSet ds23 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                            if (ds23 != null && ds23.Tables[0].Rows.Count > 0)
                                            {
                                                iPieceTacticsID = Convert.ToInt32(ds23.Tables[0].Rows[0]["PieceTacticsID"]);
                                            }
                                            if (ds2 != null && ds2.Tables[0].Rows.Count == 0)
                                            {
                                                sqlPiecework = @"insert into TP_PAR_Piecework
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
                                                sqlPiecework = @"update TP_PAR_Piecework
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
                                            // PieceworkNum is bound as the first-procedure count
                                            // before weighting, which for graded counting is the
                                            // number of earlier records found.
                                            parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":StaffFlag",dsUserList.Tables[0].Rows[q]["StaffStatus"]),
                                                new OracleParameter(":GoodsFlag",dtOldNewFlag.Rows[o]["GoodsFlag"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":PieceworkNum",dPieceworkNum),
                                                new OracleParameter(":PieceCoefficient",PieceCoefficient),
                                                new OracleParameter(":DamageNum",iDamageNum1),
                                                new OracleParameter(":DamageCoefficient",DamageCoefficient),
                                                new OracleParameter(":UnqualifiedNum",dUnqualifiedNum),
                                                new OracleParameter(":UnqualifiedCoefficient",UnqualifiedCoefficient),
                                                new OracleParameter(":QualifiedNum",dQualifiedNum),
                                                new OracleParameter(":QualifiedCoefficient",QualifiedCoefficient),
                                                new OracleParameter(":QualityBaseNum",dQualityBaseNum),
                                                new OracleParameter(":QualifiedCoefficient",QualifiedCoefficient),
                                                new OracleParameter(":QualityRate",dQualityRate),
                                                new OracleParameter(":QualityWages",dQualityProductionAmount),
                                                new OracleParameter(":Amount",dPieceworkAmount),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID)
                                            };
                                            iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                            #endregion
                                        }
                                        #region 本品种的缺陷补助

                                        int iDamageNum = 0; //缺陷补助 品种
                                        decimal dStandardWages = 0;//单价
                                        decimal dDamageSubsidyRate = 0;//修复补助系数
                                        decimal dDamageSubsidyAmount = 0;//修复补助品种金额
                                        decimal dDamageSubsidyTotalAmount = 0;//修复补总额
                                        //取违规员工补助条目
                                        DataRow[] rwError = dsProductionDataList.Tables[0].Select(string.Format("UserID={0} and WagesTypeID={1}", dsUserList.Tables[0].Rows[q]["UserID"].ToString(), dtWagesType.Rows[s]["WagesTypeID"]));

                                        // The damage subsidy for the wages type runs after both
                                        // goods flag passes. It uses the same query and
                                        // per-barcode recording as the PieceType 0 branch.
                                        if (rwError.Length > 0)
                                        {
                                            string barcodes = "";
                                            foreach (DataRow r in rwError)
                                            {
                                                barcodes = barcodes + r["barcode"].ToString() + ",";
                                            }
                                            barcodes = barcodes.Trim(',');
                                            string strSql = @"select distinct TMP_PAM_ScrapProduct.barcode,TMP_PAM_ResponProcedure.UserID from TMP_PAM_ScrapProduct left join TMP_PAM_ResponProcedure
                                                        on TMP_PAM_ScrapProduct.ScrapProductID=TMP_PAM_ResponProcedure.ScrapProductID ";
                                            strSql += " where TMP_PAM_ScrapProduct.barcode in (select barcode from TMP_PAM_ProductionData " +
                                                " where UserID=:UserID and ProcedureID in (select TP_PAT_PieceProcedure.ProcedureID from TP_PAT_Piecework left join TP_PAT_PieceProcedure " +
                                                " on  TP_PAT_Piecework.PieceTacticsID=TP_PAT_PieceProcedure.PieceTacticsID and TP_PAT_PieceProcedure.ProcedureFlag=1 where TP_PAT_Piecework.PayPlanID=:PayPlanID)) ";
                                            strSql += " and TMP_PAM_ResponProcedure.UserID<>:UserID";
                                            strSql += " and TMP_PAM_ScrapProduct.GoodsID in (select GoodsID from TP_PAM_GoodsWagesType where WagesTypeID=:WagesTypeID)";
                                            parms = new IDataParameter[] {
                                                    new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString()),
                                                      new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                    new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                            // Each row is a distinct pair of scrap barcode and
                                            // other responsible user, for barcodes this user
                                            // produced at a flag-1 procedure of the plan within
                                            // this wages type's goods.
                                            DataSet ds2 = dbTrans.GetSqlResultToDs(strSql, parms);
                                            if (ds2.Tables[0].Rows.Count > 0)
                                            {
                                                string sqlSubsidy = @"insert into TP_PAD_DamageSubsidy(Barcode,userID) values(:Barcode,:UserID)";
                                                foreach (DataRow r in ds2.Tables[0].Rows)
                                                {
                                                    //不存在时再添加DamageSubsidy
                                                    strSql = @"select 1 from TP_PAD_DamageSubsidy where barcode=:barcode and userid=:userid";
                                                    parms = new IDataParameter[] {
                                                      new OracleParameter(":Barcode",r["Barcode"]),
                                                      new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                  };
                                                    DataSet ds3 = dbTrans.GetSqlResultToDs(strSql, parms);
                                                    // A barcode is recorded once per user in
                                                    // TP_PAD_DamageSubsidy. The repair counts further
                                                    // down rely on that record.
                                                    if (ds3 != null && ds3.Tables[0].Rows.Count == 0)
                                                    {
                                                        dbTrans.ExecuteNonQuery(sqlSubsidy, parms);
                                                    }
                                                }
                                                iDamageNum = ds2.Tables[0].Rows.Count;
                                                DataRow[] rwError2 = dsPriceElements.Tables[0].Select(string.Format("WagesTypeID={0}", dtWagesType.Rows[s]["WagesTypeID"]));
                                                if (rwError2.Length > 0)
                                                {
                                                    dStandardWages = Convert.ToDecimal(rwError2[0]["StandardWages"]);
                                                    dDamageSubsidyRate = Convert.ToDecimal(rwError2[0]["DamageSubsidyRate"]);
                                                    dDamageSubsidyAmount = dStandardWages * dDamageSubsidyRate;
                                                }
                                                // Example: 2 rows at StandardWages 4 and
                                                // DamageSubsidyRate 0.25 give 2 × 4 × 0.25 = 2.0.
                                                dDamageSubsidyTotalAmount = iDamageNum * dStandardWages * dDamageSubsidyRate;

                                                dDamageSubsidyTotal = dDamageSubsidyTotal + dDamageSubsidyTotalAmount;
                                            }

                                        }
                                        //本品种补助写表
                                        //指定个人品类缺陷补助核算
                                        sqlPiecework = @"select 1 from TP_PAR_DamageSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                        string sqlDamageExists = sqlPiecework;
                                        IDataParameter[] parmsDamageExists = parms;
                                        int iPieceTacticsID1 = 0;
                                        //取计件政策
                                        sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                        parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                        DataSet ds231 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                        if (ds231 != null && ds231.Tables[0].Rows.Count > 0)
                                        {
                                            iPieceTacticsID1 = Convert.ToInt32(ds231.Tables[0].Rows[0]["PieceTacticsID"]);
                                        }
                                        // The saved existence check decides between inserting the
                                        // damage row and adding to it. A zero-count row is written
                                        // as well.
                                        DataSet ds1 = dbTrans.GetSqlResultToDs(sqlDamageExists, parmsDamageExists);

                                        if (ds1 != null && ds1.Tables[0].Rows.Count == 0)
                                        {
                                            sqlPiecework = @"insert into TP_PAR_DamageSubsidy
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
                                            sqlPiecework = @"update TP_PAR_DamageSubsidy
                                                    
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
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":DamageNum",iDamageNum),
                                                new OracleParameter(":StandardWages",dStandardWages),
                                                new OracleParameter(":DamageSubsidyRate",dDamageSubsidyRate),
                                                new OracleParameter(":DamageSubsidy",dDamageSubsidyAmount),
                                                new OracleParameter(":Amount",dDamageSubsidyTotalAmount),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID1)
                                            };
                                        iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                        #endregion



                                        #region 计算本品种返修补助

                                        //返修补助核算品种

                                        DataRow[] rwRSSubsidyTotalSuperior = dsFinishedProductList.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=4 and WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                        int iRSSuperior = 0;
                                        if (rwRSSubsidyTotalSuperior.Length > 0)
                                        {
                                            // Superior pieces (level type 4) are counted across
                                            // the whole finished-product snapshot for the wages
                                            // type, less the barcodes already recorded for this
                                            // user.
                                            iRSSuperior = rwRSSubsidyTotalSuperior.Length;
                                            foreach (DataRow r in rwRSSubsidyTotalSuperior)
                                            {
                                                sqlPiecework = @"select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                parms = new IDataParameter[] {
                                                        new OracleParameter(":Barcode",r["barcode"].ToString()),
                                                        new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                };
                                                DataSet dsTmp = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                                // A barcode found in TP_PAD_DamageSubsidy for this
                                                // user reduces the count by one. Recording a barcode
                                                // in the damage step therefore lowers the repair
                                                // count here.
                                                if (dsTmp.Tables[0].Rows.Count > 0)
                                                {
                                                    iRSSuperior--;
                                                }
                                            }
                                        }
                                        int iRSQualified = 0;
                                        DataRow[] rwRSSubsidyTotalQualified = dsFinishedProductList.Tables[0].Select("SpecialRepairFlag=1 and GoodsLevelTypeID=5 and WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);
                                        if (rwRSSubsidyTotalQualified.Length > 0)
                                        {
                                            iRSQualified = rwRSSubsidyTotalQualified.Length;
                                            foreach (DataRow r in rwRSSubsidyTotalQualified)
                                            {
                                                sqlPiecework = @"select 1 from TP_PAD_DamageSubsidy where Barcode=:Barcode and UserID=:UserID";
                                                parms = new IDataParameter[] {
                                                        new OracleParameter(":Barcode",r["barcode"].ToString()),
                                                        new OracleParameter(":UserID",dsUserList.Tables[0].Rows[q]["UserID"].ToString())
                                                };
                                                DataSet dsTmp = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                                if (dsTmp.Tables[0].Rows.Count > 0)
                                                {
                                                    iRSQualified--;
                                                }
                                            }
                                        }
                                        //修复补助品种系数
                                        DataRow[] rwRepairSubsidy = dsPriceElements.Tables[0].Select("WagesTypeID=" + dtWagesType.Rows[s]["WagesTypeID"]);

                                        decimal dRSSuperiorCoefficient = 0;//返修补助优等品品种系数
                                        decimal dRSQualifiedCoefficient = 0;//返修补助合格品品种系数
                                        decimal dRSRate = 0;
                                        decimal dRSStandardWages = 0;
                                        decimal dRsProductionAmount = 0;
                                        decimal dRSSubsidyAmount = 0;
                                        decimal dRST = 0;
                                        if (rwRepairSubsidy.Length > 0)
                                        {
                                            dRSSuperiorCoefficient = Convert.ToDecimal(rwRepairSubsidy[0]["RSuperiorCoefficient"]);
                                            dRSQualifiedCoefficient = Convert.ToDecimal(rwRepairSubsidy[0]["RQualifiedCoefficient"]);
                                            dRSRate = Convert.ToDecimal(rwRepairSubsidy[0]["RepairSubsidyRate"]);
                                            // This branch takes the repair unit price from the
                                            // RepairStandardWages column, and dRsProductionAmount
                                            // keeps its 0, which is what the row's RepairSubsidy
                                            // column receives.
                                            dRSStandardWages = Convert.ToDecimal(rwRepairSubsidy[0]["RepairStandardWages"]);
                                            // Example: 5 superior and 2 qualified with
                                            // coefficients 1.0 and 0.5, price 2 and rate 0.5 give
                                            // (5 - 1) × 2 × 0.5 = 4.0.
                                            dRSSubsidyAmount = (iRSSuperior * dRSSuperiorCoefficient - iRSQualified * dRSQualifiedCoefficient) * dRSStandardWages * dRSRate;
                                            dRepairSubsidyTotal = dRepairSubsidyTotal + dRSSubsidyAmount;
                                            dRST = dRSSubsidyAmount;
                                        }
                                        sqlPiecework = @"select 1 from TP_PAR_RepairSubsidy where YYYYMM=:YYYYMM and StaffID=:StaffID and PayPlanID=:PayPlanID and WagesTypeID=:WagesTypeID";
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"])
                                            };
                                        string sqlRepairExists = sqlPiecework;
                                        IDataParameter[] parmsRepairExists = parms;
                                        int iPieceTacticsID2 = 0;
                                        //取计件政策
                                        sqlPiecework = "select PieceTacticsID from TP_PAT_Piecework where PayPlanID=:PayPlanID";
                                        parms = new IDataParameter[] {
                                             new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                        DataSet ds232 = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                                        if (ds232 != null && ds232.Tables[0].Rows.Count > 0)
                                        {
                                            iPieceTacticsID2 = Convert.ToInt32(ds232.Tables[0].Rows[0]["PieceTacticsID"]);
                                        }
                                        // The saved existence check chooses insert or additive
                                        // update for the repair row, keyed by month, staff, plan
                                        // and wages type.
                                        DataSet dsRepair = dbTrans.GetSqlResultToDs(sqlRepairExists, parmsRepairExists);
                                        if (dsRepair != null && dsRepair.Tables[0].Rows.Count == 0)
                                        {
                                            sqlPiecework = @"insert into TP_PAR_RepairSubsidy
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
                                            sqlPiecework = @"update TP_PAR_RepairSubsidy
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
                                        // The values are bound in the same shape as in the
                                        // PieceType 0 branch, so both branches fill the same
                                        // repair columns.
                                        parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dtWagesType.Rows[s]["WagesTypeID"]),
                                                new OracleParameter(":RSuperioNum",iRSSuperior),
                                                new OracleParameter(":RSuperiorCoefficient",dRSSuperiorCoefficient),
                                                new OracleParameter(":RQualifiedNum",iRSQualified),
                                                new OracleParameter(":RQualifiedCoefficient",dRSQualifiedCoefficient),
                                                new OracleParameter(":StandardWages",dRSStandardWages),
                                                new OracleParameter(":RepairSubsidyRate",dRSRate),
                                                new OracleParameter(":RepairSubsidy",dRsProductionAmount),
                                                new OracleParameter(":Amount",dRST),
                                                new OracleParameter(":PieceTacticsID",iPieceTacticsID2)
                                            };
                                        iResult = dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                                        #endregion

                                    }
                                }
                                #endregion
                            }

                            #endregion
                            #region 质量考核

                            //品检质量分
                            decimal dQualityAssessmentTotal = 0;
                            // iDefectFineTotal is reset for each assessment level and adds up the
                            // rewards found for its wages types into the quality total.
                            decimal iDefectFineTotal = 0;
                            // Each assessment level of the plan is handled in turn. Its rewards
                            // across wages types are summed into iDefectFineTotal and then added
                            // to the staff member's quality total.
                            for (int k = 0; k < dsQualityASS.Tables[0].Rows.Count; k++)
                            {

                                //品检品
                                iDefectFineTotal = 0;
                                // This selects defects that name this user as DefectUserID and
                                // carry exactly this level's DefectFine, each joined to its goods'
                                // wages types. The TMP_PAM_Defect snapshot already limits them to
                                // the period and account.
                                string strSql = @"select TP_PAM_GoodsWagesType.WagesTypeID,TMP_PAM_Defect.goodsid,TMP_PAM_Defect.DefectFine from TMP_PAM_Defect 
                                                inner join TP_PAM_GoodsWagesType
                                                on TMP_PAM_Defect.goodsID=TP_PAM_GoodsWagesType.goodsID
                                                where TMP_PAM_Defect.DefectUserID=:DefectUserID and TMP_PAM_Defect.DefectFine=:DefectFine";
                                parms = new IDataParameter[] {
                                                new OracleParameter(":DefectUserID",dsUserList.Tables[0].Rows[q]["userID"]),
                                                new OracleParameter(":DefectFine",dsQualityASS.Tables[0].Rows[k]["DefectFine"])
                                            };
                                DataSet ds1 = dbTrans.GetSqlResultToDs(strSql, parms);
                                // A result row is written per distinct wages type among the
                                // matching defects. A level with no matching defects writes
                                // nothing and adds nothing.
                                DataTable dt1 = ds1.Tables[0].DefaultView.ToTable(true, "WagesTypeID");
                                for (int t = 0; t < dt1.Rows.Count; t++)
                                {
                                    decimal dDefectFineL = 0;
                                    decimal dDefectFine = 0;
                                    int iBase = 0;
                                    //基础的品种和工序来读取总已产量值
                                    string strErrortext = "";
                                    iBase = 0;
                                    // The base counts distinct barcodes of any user at the flag-2
                                    // procedures for this wages type, the same way as the
                                    // piecework quality base.
                                    for (int m = 0; m < dsPieceProcedure2.Tables[0].Rows.Count; m++)
                                    {
                                        DataRow[] rw = dsProductionDataList.Tables[0].Select(string.Format("ProcedureID={0} and WagesTypeID={1}", dsPieceProcedure2.Tables[0].Rows[m]["ProcedureID"], dt1.Rows[t]["WagesTypeID"]));
                                        if (rw.Length > 0)
                                        {
                                            foreach (DataRow r in rw)
                                            {
                                                if (!strErrortext.Contains(r["barcode"].ToString()))
                                                {
                                                    iBase++;
                                                }
                                                strErrortext = strErrortext + r["barcode"].ToString() + ",";
                                            }
                                        }
                                    }
                                    // rwError holds the matching defects for this wages type. Its
                                    // length is the defect count stored as DefectNum.
                                    DataRow[] rwError = ds1.Tables[0].Select(string.Format("DefectFine={0} and WagesTypeID={1}", dsQualityASS.Tables[0].Rows[k]["DefectFine"], dt1.Rows[t]["WagesTypeID"]));
                                    if (iBase != 0)
                                    {
                                        // Example: fine 5, 3 defects and a base of 60 give 5 × 3 /
                                        // 60 = 0.25. A base of 0 leaves dDefectFine at 0.
                                        dDefectFine = Convert.ToDecimal(dsQualityASS.Tables[0].Rows[k]["DefectFine"]) * rwError.Length / iBase;
                                    }
                                    //循环员工等级系数表,找出用户当前的等级系数
                                    strSql = "select * from TP_PAT_QualityReward where WagesTypeID=:WagesTypeID and QualityRate>=:QualityRate order by QualityRate";
                                    parms = new IDataParameter[] {
                                                new OracleParameter(":WagesTypeID",dt1.Rows[t]["WagesTypeID"]),
                                                new OracleParameter(":QualityRate",dDefectFine)
                                            };
                                    // The reward is the first step, in QualityRate order, whose
                                    // QualityRate is at or above dDefectFine. Against steps at
                                    // 0.2, 0.3 and 0.5, the value 0.25 picks the 0.3 step.
                                    DataSet ds2 = dbTrans.GetSqlResultToDs(strSql, parms);
                                    decimal dQualityRate = 0;
                                    // With no qualifying step, the reward and the stored
                                    // QualityRate stay 0, but the row is still written with its
                                    // defect count and base.
                                    if (ds2 != null && ds2.Tables[0].Rows.Count > 0)
                                    {
                                        iDefectFineTotal += Convert.ToDecimal(ds2.Tables[0].Rows[0]["QualityReward"]);
                                        dDefectFineL = Convert.ToDecimal(ds2.Tables[0].Rows[0]["QualityReward"]);
                                        dQualityRate = Convert.ToDecimal(ds2.Tables[0].Rows[0]["QualityRate"]);
                                    }
                                    int intTacticsID = 0;
                                    //品检策略  可读可不读
                                    strSql = "select QualityASSTacticsID from TP_PAT_QualityASS where PayPlanID=:PayPlanID";
                                    parms = new IDataParameter[] {
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"])
                                            };
                                    // QualityASSTacticsID is taken from the plan's first
                                    // TP_PAT_QualityASS row and stored for reference. It does not
                                    // affect the amount.
                                    DataSet ds3 = dbTrans.GetSqlResultToDs(strSql, parms);
                                    if (ds3 != null && ds3.Tables[0].Rows.Count > 0)
                                    {
                                        intTacticsID = Convert.ToInt32(ds3.Tables[0].Rows[0]["QualityASSTacticsID"]);
                                    }
                                    //insert
                                    sqlPiecework = @"insert into TP_PAR_QualityASS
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
                                    // The insert has no existence check, so each level, wages type
                                    // and plan pass adds a new TP_PAR_QualityASS row for the staff
                                    // member.
                                    parms = new IDataParameter[] {
                                                new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":PayPlanID",dsPlan.Tables[0].Rows[p]["PayPlanID"]),
                                                new OracleParameter(":WagesTypeID",dt1.Rows[t]["WagesTypeID"]),
                                                new OracleParameter(":DefectFine",dsQualityASS.Tables[0].Rows[k]["DefectFine"]),
                                                new OracleParameter(":DefectNum",rwError.Length),
                                                new OracleParameter(":QualityBaseNum",iBase),
                                                 new OracleParameter(":QualityRate",dQualityRate),
                                                new OracleParameter(":Amount",dDefectFineL),
                                                new OracleParameter(":QualityASSTacticsID",intTacticsID)
                                            };
                                    // Amount receives the chosen step's QualityReward, the same
                                    // value that was added to iDefectFineTotal for this wages
                                    // type.
                                    iResult += dbTrans.ExecuteNonQuery(sqlPiecework, parms);

                                }

                                // The quality total goes into the payroll row's QualityEXA column
                                // and into TotalAmount.
                                dQualityAssessmentTotal = dQualityAssessmentTotal + iDefectFineTotal;
                            }
                            //员工行政考核计算
                            decimal dSubsidy = 0;
                            // The admin amounts are the staff member's unsettled entries approved
                            // within the period.
                            sqlPiecework = @"select Amount from TP_PAD_AdminEXA where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                            // The same three parameters serve the sum here and the settlement
                            // update below, so exactly the entries that were summed are the ones
                            // marked settled.
                            parms = new IDataParameter[] {
                                                new OracleParameter(":StaffID",dsUserList.Tables[0].Rows[q]["StaffID"]),
                                                new OracleParameter(":dateStartTime",dateStartTime),
                                                new OracleParameter(":dateEndTime",dateEndTime)
                                            };
                            DataSet dsADmount = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                            if (dsADmount != null && dsADmount.Tables[0].Rows.Count > 0)
                            {
                                for (int n = 0; n < dsADmount.Tables[0].Rows.Count; n++)
                                {
                                    // Example: unsettled approved entries of 50 and 30 give an
                                    // admin amount of 80.
                                    dSubsidy += Convert.ToDecimal(dsADmount.Tables[0].Rows[n]["Amount"]);
                                }
                                // Marks them settled, so a later plan or period does not pay them again.
                                sqlPiecework = @"update TP_PAD_AdminEXA set SettlementFlag=1 where SettlementFlag=0 and StaffID=:StaffID and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime";
                                // The update runs only when entries were found. Within this
                                // transaction it stops the same entries being summed again for the
                                // staff member under the next plan.
                                iResult += dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                            }

                            //员工薪资计算
                            sqlPiecework = "select 1 from TP_PAR_Payroll where YYYYMM=:YYYYMM and StaffID=:StaffID ";
                            parms = new IDataParameter[] {
                       new OracleParameter(":YYYYMM",OracleDbType.Varchar2,Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString()),ParameterDirection.Input),
                       new OracleParameter(":StaffID",OracleDbType.Int32,dsUserList.Tables[0].Rows[q]["StaffID"],ParameterDirection.Input)
                   };
                            // The payroll row is keyed on month and staff only, so results from
                            // several plans, or from several users of one staff member, are added
                            // into one row.
                            DataSet dsCount = dbTrans.GetSqlResultToDs(sqlPiecework, parms);
                            if (dsCount != null && dsCount.Tables[0].Rows.Count == 0)
                            {
                                sqlPiecework = @"insert into TP_PAR_Payroll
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
                                // Example: Piecework 15, DamageSubsidy 3, RepairSubsidy 3.6,
                                // QualityEXA 40 and AdminEXA 80 give a TotalAmount of 141.6.
                                // ADAmount starts at 0 and AuditStatus at 0. If a nullable total
                                // is null, the C# sum for TotalAmount is null too.
                                parms = new IDataParameter[] {
                       new OracleParameter(":YYYYMM",OracleDbType.Varchar2,Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString()),ParameterDirection.Input),
                       new OracleParameter(":StaffID",OracleDbType.Int32,dsUserList.Tables[0].Rows[q]["StaffID"],ParameterDirection.Input),
                       new OracleParameter(":Piecework",OracleDbType.Decimal,dPieceworkTotal,ParameterDirection.Input),
                       new OracleParameter(":DamageSubsidy",OracleDbType.Decimal,dDamageSubsidyTotal,ParameterDirection.Input),
                         new OracleParameter(":RepairSubsidy",OracleDbType.Decimal,dRepairSubsidyTotal,ParameterDirection.Input),
                         new OracleParameter(":QualityEXA",OracleDbType.Decimal,dQualityAssessmentTotal,ParameterDirection.Input),
                         new OracleParameter(":AdminEXA",OracleDbType.Decimal,dSubsidy,ParameterDirection.Input),
                          new OracleParameter(":ADAmount",OracleDbType.Decimal,0,ParameterDirection.Input),
                          new OracleParameter(":TotalAmount",OracleDbType.Decimal,dPieceworkTotal+dDamageSubsidyTotal+dRepairSubsidyTotal+dQualityAssessmentTotal+dSubsidy,ParameterDirection.Input),
                       new OracleParameter(":CreateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                       new OracleParameter(":UpdateUserID",OracleDbType.Int32,sUserInfo.UserID,ParameterDirection.Input),
                       new OracleParameter(":AccountID",OracleDbType.Int32,sUserInfo.AccountID,ParameterDirection.Input),
                       new OracleParameter(":AuditStatus",OracleDbType.Int32,0,ParameterDirection.Input)
                   };
                                iResult += dbTrans.ExecuteNonQuery(sqlPiecework, parms);
         

                            }
                            else
                            {
                                sqlPiecework = @"update TP_PAR_Payroll
                                           set Piecework=Piecework+:Piecework,
                                            DamageSubsidy=DamageSubsidy+:DamageSubsidy,
                                            RepairSubsidy=RepairSubsidy+:RepairSubsidy,
                                            QualityEXA=QualityEXA+:QualityEXA,
                                            AdminEXA=AdminEXA+:AdminEXA,
                                            ADAmount=ADAmount+:ADAmount,
                                            TotalAmount=TotalAmount+:TotalAmount
                                        where YYYYMM=:YYYYMM and StaffID=:StaffID 
                                           
                                       ";
                                // The update adds this pass's amounts onto the row a previous plan
                                // or user wrote. It leaves AuditStatus, AccountID and the user ids
                                // as they were first stored.
                                parms = new IDataParameter[] {
                       new OracleParameter(":YYYYMM",OracleDbType.Varchar2,Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString()),ParameterDirection.Input),
                       new OracleParameter(":StaffID",OracleDbType.Int32,dsUserList.Tables[0].Rows[q]["StaffID"],ParameterDirection.Input),
                       new OracleParameter(":Piecework",OracleDbType.Decimal,dPieceworkTotal,ParameterDirection.Input),
                       new OracleParameter(":DamageSubsidy",OracleDbType.Decimal,dDamageSubsidyTotal,ParameterDirection.Input),
                         new OracleParameter(":RepairSubsidy",OracleDbType.Decimal,dRepairSubsidyTotal,ParameterDirection.Input),
                         new OracleParameter(":QualityEXA",OracleDbType.Decimal,dQualityAssessmentTotal,ParameterDirection.Input),
                         new OracleParameter(":AdminEXA",OracleDbType.Decimal,dSubsidy,ParameterDirection.Input),
                          new OracleParameter(":ADAmount",OracleDbType.Decimal,0,ParameterDirection.Input),
                          new OracleParameter(":TotalAmount",OracleDbType.Decimal,dPieceworkTotal+dDamageSubsidyTotal+dRepairSubsidyTotal+dQualityAssessmentTotal+dSubsidy,ParameterDirection.Input)
                   };
                                iResult += dbTrans.ExecuteNonQuery(sqlPiecework, parms);
                            }
                            #endregion
                        }
                    }
                    //写核算表
                    if (iResult > 0)
                    {
                        // The month record stores the period bounds used. The check at the top of
                        // this method finds it, so once this commits the month cannot be computed
                        // again.
                        string sqlPiecework = @"insert into TP_PAR_PayrollAccount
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
                        // BeginDate and EndDate are the dateStartTime and dateEndTime values that
                        // every period query above used.
                        parms = new IDataParameter[] {
                   new OracleParameter(":YYYYMM",Year.ToString()+(Month.ToString().Length<2?("0"+Month.ToString()):Month.ToString())),
                   new OracleParameter(":BeginDate",dateStartTime),
                   new OracleParameter(":EndDate",dateEndTime),
                   new OracleParameter(":AccountID",sUserInfo.AccountID),
                   new OracleParameter(":CreateUserID",sUserInfo.UserID)
               };
                        iResult += dbTrans.ExecuteNonQuery(sqlPiecework, parms);

                        //修改系统核算时间
                        sqlPiecework = @"update TP_MST_SystemDate set datevalue=sysdate where systemdatetype=2";
                        // The TP_MST_SystemDate row with systemdatetype 2 takes the database clock
                        // (sysdate).
                        iResult += dbTrans.ExecuteNonQuery(sqlPiecework, null);
                        //工资核算系统时间
                        sqlPiecework = @"update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=5";
                        parms = new IDataParameter[] {
                   new OracleParameter(":datevalue",dateEndTime)
               };
                        // The TP_MST_SystemDate row with systemdatetype 5 takes the period end.
                        iResult += dbTrans.ExecuteNonQuery(sqlPiecework,parms);
                        // One commit after the pay-plan loop keeps every plan's work, and the
                        // TMP_PAM snapshot they all read, in one transaction.
                        dbTrans.Commit();
                        dbTrans.Disconnect();
                    }
                    else
                    {
                        // When nothing was written, the whole transaction is rolled back,
                        // including the snapshot inserts made into the TMP_PAM tables.
                        dbTrans.Rollback();
                        // The connection is closed after the rollback, as in the commit branch.
                        dbTrans.Disconnect();
                    }
                }

                // Returns the accumulated count after the commit or rollback above, or the
                // snapshot count when the account had no active plan. -99 comes from the early
                // exit instead.
                return iResult;
            }
            catch (Exception ex)
            {
                // Any exception lands here: a missing '01001' setting, a database null in a
                // converted column, or a failed insert. The open transaction is rolled back,
                // undoing the snapshot rows and any result rows already written, before the
                // exception is passed on.
                if (dbTrans.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTrans.Rollback();
                    dbTrans.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // The finally block rolls back whatever is still open when the method leaves. This
                // covers the no-active-plan return, where neither commit nor rollback ran.
                if (dbTrans.ConnState == System.Data.ConnectionState.Open)
                {
                    dbTrans.Rollback();
                    dbTrans.Disconnect();
                }
            }


        }
    }
}
