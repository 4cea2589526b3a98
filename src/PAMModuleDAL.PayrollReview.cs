/*
 * Reads and updates monthly payroll records in an Oracle database. GetPayroll lists every payroll
 * row for one month, and GetPayrollInfo gathers four detail tables for one staff member and month
 * into a single DataSet. SavePayrollChange writes edited adjustment amounts and remarks to rows
 * still awaiting audit. SavePayrollAuditStatus stamps an audit status, auditor and date on each
 * row passed in. Each method opens its own connection or transaction and releases it in a finally
 * block, so no state is shared between calls and they can be called in any order.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;

using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    public partial class PAMModuleDAL
    {
        #region 薪资发放
        /// <summary>
        /// Returns one DataSet with the month's payroll rows joined to staff names and codes. The
        /// constant Sel column holds 0 in every row and has the same name as the column
        /// SavePayrollAuditStatus reads. sUserInfo is not used here.
        /// </summary>
        public static DataSet GetPayroll(string YYYYMM, SUserInfo sUserInfo)
        {
            // The connection is created per call and closed in finally, whether the query succeeds
            // or throws.
            IDBConnection dbConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbConn.Open();
                
                // The decode maps AuditStatus 0 to "pending review" and '1' to "approved". Any
                // other value, including null, maps to "not approved". The left join keeps payroll
                // rows whose StaffID has no staff record, leaving their name and code null. The
                // subquery joins every user code linked to the staff member through
                // tp_mst_userstaff into one comma-separated string with wm_concat. It yields null
                // when no user is linked.
                string strSql = @"select 
                                     0 as Sel,
                                    
                                     TP_PAR_Payroll.Yyyymm,
                                     TP_HR_Staff.StaffName,
                                     TP_HR_Staff.StaffCode,
                                     TP_PAR_Payroll.StaffID,
                                     TP_PAR_Payroll.Piecework,
                                     TP_PAR_Payroll.DamageSubsidy,
                                     TP_PAR_Payroll.RepairSubsidy,
                                     TP_PAR_Payroll.QualityEXA,
                                     TP_PAR_Payroll.AdminEXA,
                                     TP_PAR_Payroll.ADAmount,
                                     TP_PAR_Payroll.TotalAmount,
                                     TP_PAR_Payroll.Remarks,
                                     TP_PAR_Payroll.AuditStatus,
                                     decode(TP_PAR_Payroll.AuditStatus,0,'待审核','1','审核通过','审核未通过') as AuditStatusName,
                                     TP_PAR_Payroll.AuditlDate,
                                     TP_PAR_Payroll.Auditor,
                                    (
                                      select 
                                       wmsys.wm_concat(to_char(tp_mst_user.usercode)) as usercode
                                      from tp_mst_userstaff
                                      left join tp_mst_user
                                      on tp_mst_userstaff.userid=tp_mst_user.userid
                                      where tp_mst_userstaff.staffid=TP_PAR_Payroll.Staffid
                                    ) as usercode
                                     from TP_PAR_Payroll left join TP_HR_Staff
                                     on TP_PAR_Payroll.StaffID=TP_HR_Staff.StaffID
                                     where TP_PAR_Payroll.YYYYMM=:YYYYMM";

                // YYYYMM is bound as a Varchar2, so it must match the stored month text exactly,
                // for example "202403" rather than a date.
                OracleParameter[] par = new OracleParameter[]
                {
                    new OracleParameter("YYYYMM",OracleDbType.Varchar2,YYYYMM, ParameterDirection.Input),
                };
                return dbConn.GetSqlResultToDs(strSql,par);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Close is attempted only when the connection reached the Open state, so a failed
                // Open does not lead to a second error here.
                if (dbConn.ConnState == ConnectionState.Open)
                {
                    dbConn.Close();
                }
            }
        }

        /// <summary>
        /// Runs four queries for the same month and staff member, all with the same parameter
        /// array: piecework, damage subsidy, repair subsidy and quality assessment. It returns them
        /// as four named tables in one new DataSet. Any table may hold zero rows when no record
        /// exists for that staff member and month.
        /// </summary>
        public static DataSet GetPayrollInfo(string YYYYMM,int staffid, SUserInfo sUserInfo)
        {
            IDBConnection dbConn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                dbConn.Open();
                DataSet ds = new DataSet();
                // StaffFlag '1' shows as probation and anything else as regular. GoodsFlag '1'
                // shows as new product, '2' as production change, and anything else as normal.
                // QualityRate is multiplied by 100 for display, so a stored 0.95 returns as 95.
                string strSql = @"select 
                                     TP_HR_Staff.StaffName,
                                     TP_HR_Staff.StaffCode,
                                     decode(StaffFlag,'1','试用','正式') as StaffFlag,
                                     YYYYMM,
                                    decode(GoodsFlag,'1','新品','2','变产','正常') as GoodsFlag ,
                                    PieceworkNum,
                                    TP_PAR_Piecework.PieceCoefficient,
                                    DamageNum,
                                    TP_PAR_Piecework.DamageCoefficient,
                                    UnqualifiedNum,
                                    TP_PAR_Piecework.UnqualifiedCoefficient,
                                    QualifiedNum,
                                    TP_PAR_Piecework.QualifiedCoefficient,
                                    QualityBaseNum,
                                    QualityRate*100 as QualityRate,
                                    QualityWages,
                                    Amount,
                                    TP_PAS_PayPlan.PayPlanName,
                                    TP_PAT_Piecework.PieceTacticsName,
                                    TP_PAM_WagesType.WagesTypeName
                                     from TP_PAR_Piecework left join TP_HR_Staff
                                     on TP_PAR_Piecework.StaffID=TP_HR_Staff.StaffID
                                     left join TP_PAS_PayPlan on TP_PAS_PayPlan.PayPlanID=TP_PAR_Piecework.PayPlanID
                                     left join TP_PAM_WagesType on TP_PAM_WagesType.WagesTypeID=TP_PAR_Piecework.WagesTypeID
                                     left join TP_PAT_Piecework	 on 		TP_PAR_Piecework.PieceTacticsID=TP_PAT_Piecework.PieceTacticsID			

                                     where TP_PAR_Piecework.YYYYMM=:YYYYMM and TP_PAR_Piecework.staffid=:staffid";

                // This array is reused unchanged by all four queries below, so each query must use
                // exactly the :YYYYMM and :staffid placeholders.
                OracleParameter[] par = new OracleParameter[]
                {
                    new OracleParameter(":YYYYMM",OracleDbType.Varchar2,YYYYMM, ParameterDirection.Input),
                    new OracleParameter(":staffid",OracleDbType.Int32,staffid, ParameterDirection.Input),
                };
                DataSet TP_PAR_Piecework = dbConn.GetSqlResultToDs(strSql, par);
                // Naming the table lets callers find each result by name in the combined DataSet
                // rather than by its position.
                TP_PAR_Piecework.Tables[0].TableName = "TP_PAR_Piecework";

                strSql = @"select 
                                     TP_HR_Staff.StaffName,
                                      TP_HR_Staff.StaffCode,
                                     DamageNum,
                                    YYYYMM,
                                    StandardWages,
                                    DamageSubsidyRate,
                                    DamageSubsidy,
                                    Amount,
                                     TP_PAS_PayPlan.PayPlanName,
                                    TP_PAT_Piecework.PieceTacticsName,
                                    TP_PAM_WagesType.WagesTypeName
                                     from TP_PAR_DamageSubsidy left join TP_HR_Staff
                                     on TP_PAR_DamageSubsidy.StaffID=TP_HR_Staff.StaffID

                                    left join TP_PAS_PayPlan on TP_PAS_PayPlan.PayPlanID=TP_PAR_DamageSubsidy.PayPlanID
                                     left join TP_PAM_WagesType on TP_PAM_WagesType.WagesTypeID=TP_PAR_DamageSubsidy.WagesTypeID
                                     left join TP_PAT_Piecework	 on 		TP_PAR_DamageSubsidy.PieceTacticsID=TP_PAT_Piecework.PieceTacticsID			


                                     where TP_PAR_DamageSubsidy.YYYYMM=:YYYYMM and TP_PAR_DamageSubsidy.staffid=:staffid";


                // Damage subsidy rows are read for the same month and staff member, with the same
                // plan, wage type and piecework tactic lookups as the piecework query.
                DataSet TP_PAR_DamageSubsidy = dbConn.GetSqlResultToDs(strSql, par);
                TP_PAR_DamageSubsidy.Tables[0].TableName = "TP_PAR_DamageSubsidy";

                //返修补贴
                strSql = @"select 
                                     TP_HR_Staff.StaffName,
                                      TP_HR_Staff.StaffCode,
                                      RSuperioNum,
                                    YYYYMM,
                                     RSuperiorCoefficient,
                                    RQualifiedNum,
                                    RQualifiedCoefficient,
                                    StandardWages,
                                    RepairSubsidyRate,
                                    RepairSubsidy,
                                    Amount,
                                    TP_PAS_PayPlan.PayPlanName,
                                    TP_PAT_Piecework.PieceTacticsName,
                                    TP_PAM_WagesType.WagesTypeName
                                     from TP_PAR_RepairSubsidy left join TP_HR_Staff
                                     on TP_PAR_RepairSubsidy.StaffID=TP_HR_Staff.StaffID
                                    
                                    left join TP_PAS_PayPlan on TP_PAS_PayPlan.PayPlanID=TP_PAR_RepairSubsidy.PayPlanID
                                     left join TP_PAM_WagesType on TP_PAM_WagesType.WagesTypeID=TP_PAR_RepairSubsidy.WagesTypeID
                                     left join TP_PAT_Piecework	 on 		TP_PAR_RepairSubsidy.PieceTacticsID=TP_PAT_Piecework.PieceTacticsID			

                                     where TP_PAR_RepairSubsidy.YYYYMM=:YYYYMM and TP_PAR_RepairSubsidy.staffid=:staffid";

                // Repair subsidy rows are read for the same month and staff member, with the same
                // lookups as above.
                DataSet TP_PAR_RepairSubsidy = dbConn.GetSqlResultToDs(strSql, par);
                TP_PAR_RepairSubsidy.Tables[0].TableName = "TP_PAR_RepairSubsidy";

                //绩效考核
                strSql = @"select 
                                     TP_HR_Staff.StaffName,
                                     TP_HR_Staff.StaffCode,
                                    
                                    TP_MST_DataDictionary.DictionaryValue as DefectFine,
                                    DefectNum,
                                    YYYYMM,
                                    QualityBaseNum,
                                    QualityRate*100 as QualityRate,
                                    Amount,
                                    TP_PAS_PayPlan.PayPlanName,
                                    TP_PAT_QualityASS.QualityTacticsName,
                                    TP_PAM_WagesType.WagesTypeName
                                     from TP_PAR_QualityASS left join TP_HR_Staff
                                     on TP_PAR_QualityASS.StaffID=TP_HR_Staff.StaffID
                                    left join TP_MST_DataDictionary							
                                     on TP_MST_DataDictionary.DictionaryID=TP_PAR_QualityASS.DefectFine  and TP_MST_DataDictionary.DictionaryType='ASE002'
                                    left join TP_PAS_PayPlan on TP_PAS_PayPlan.PayPlanID=TP_PAR_QualityASS.PayPlanID
                                     left join TP_PAM_WagesType on TP_PAM_WagesType.WagesTypeID=TP_PAR_QualityASS.WagesTypeID
                                     left join TP_PAT_QualityASS			 on 		TP_PAR_QualityASS.QualityASSTacticsID=TP_PAT_QualityASS.QualityASSTacticsID						
                                     where TP_PAR_QualityASS.YYYYMM=:YYYYMM and TP_PAR_QualityASS.staffid=:staffid";


                // In this query, DefectFine is the DictionaryValue of the dictionary entry of type
                // 'ASE002' whose id equals the stored DefectFine. If no entry matches, the left
                // join returns null.
                DataSet TP_PAR_QualityASS = dbConn.GetSqlResultToDs(strSql, par);
                TP_PAR_QualityASS.Tables[0].TableName = "TP_PAR_QualityASS";

                // Copy is needed because a DataTable that already belongs to one DataSet cannot be
                // added to another. The result's table order is piecework, damage subsidy, repair
                // subsidy, quality assessment.
                ds.Tables.Add(TP_PAR_Piecework.Tables[0].Copy());
                ds.Tables.Add(TP_PAR_DamageSubsidy.Tables[0].Copy());
                ds.Tables.Add(TP_PAR_RepairSubsidy.Tables[0].Copy());
                ds.Tables.Add(TP_PAR_QualityASS.Tables[0].Copy());
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dbConn.ConnState == ConnectionState.Open)
                {
                    dbConn.Close();
                }
            }
        }

        /// <summary>
        /// Returns -1 for a null or empty table before any connection is opened. Otherwise it
        /// returns the total number of database rows updated. Only rows whose RowState is Modified
        /// are written; added, deleted and unchanged rows are skipped. The AuditStatus=0 condition
        /// means rows that are already audited stay unchanged and add 0 to the count.
        /// </summary>
        public static int SavePayrollChange(DataTable dataPayroll, SUserInfo sUserInfo)
        {
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                if (dataPayroll == null || dataPayroll.Rows.Count == 0 )
                {
                    return -1;
                }
                int iRet = 0;
                dbTran.Connect();
                foreach (DataRow row in dataPayroll.Rows)
                {
                    if (row.RowState == DataRowState.Modified)
                    {
                        // In an Oracle UPDATE, the right-hand side reads the old column values, so
                        // TotalAmount drops the old adjustment and adds the new one. For example,
                        // TotalAmount 5000 with ADAmount 200, changed to 350, gives 5000 - 200 +
                        // 350 = 5150. If the stored ADAmount or TotalAmount is null, the new
                        // TotalAmount is null.
                        string strSql = @"UPDATE TP_PAR_Payroll SET " +
                            " ADAmount = :ADAmount, " +
                            " TotalAmount =TotalAmount-ADAmount+:ADAmount, " +
                            " Remarks = :Remarks " +
                            " WHERE YYYYMM = :YYYYMM and StaffID = :StaffID and AuditStatus=0";

                        // Every value is passed as the text from ToString(), and a DBNull cell
                        // becomes an empty string.
                        OracleParameter[] par = new OracleParameter[]
                        {
                            new OracleParameter(":ADAmount", row["ADAmount"].ToString()),
                            new OracleParameter(":YYYYMM", row["YYYYMM"].ToString()),
                            new OracleParameter(":StaffID", row["StaffID"].ToString()),
                            new OracleParameter(":Remarks", row["Remarks"].ToString()),
                        };
                        // Rows are matched by month and staff, so one DataRow can update more than
                        // one database row if the key is not unique. The count includes every row
                        // updated.
                        iRet += dbTran.ExecuteNonQuery(strSql, par);
                    }
                }
                // The commit happens only after every modified row has been sent, so a failure on
                // any row leaves none of the changes saved.
                dbTran.Commit();
                dbTran.Disconnect();
                return iRet;
            }
            catch (Exception ex)
            {
                // Rolls back the whole batch before rethrowing. The finally block repeats the same
                // check, so the connection is rolled back and disconnected if it is still open on
                // any exit path.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
            }

        }

        /// <summary>
        /// Unlike SavePayrollChange, this updates every row passed in, whatever its RowState, and
        /// has no AuditStatus condition, so rows that were already audited are overwritten.
        /// AuditStatus becomes 1 when the row's sel column is "1" and 0 otherwise, so unselected
        /// rows go back to pending review. Each row records sUserInfo.UserID as auditor and the
        /// database time as the audit date. An empty table commits nothing and returns 0.
        /// </summary>
        public static int SavePayrollAuditStatus(DataTable dataPayrollAuditStatus, SUserInfo sUserInfo)
        {
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                int iRet = 0;
                dbTran.Connect();
                // A null table throws here, after Connect. The catch block then rolls back,
                // disconnects and rethrows the exception.
                foreach (DataRow row in dataPayrollAuditStatus.Rows)
                {
                    string strSql = @"UPDATE TP_PAR_Payroll SET " +
                        " AuditStatus = :AuditStatus, " +
                        " Auditor =:Auditor, " +
                        " AuditlDate =sysdate " +
                        " WHERE YYYYMM = :YYYYMM and StaffID = :StaffID";

                    // The sel value is compared as text, so a row passes as approved only when its
                    // sel cell converts to exactly "1".
                    OracleParameter[] par = new OracleParameter[]
                        {
                            new OracleParameter(":AuditStatus", row["sel"].ToString()=="1"?"1":"0"),
                            new OracleParameter(":Auditor", sUserInfo.UserID),
                            new OracleParameter(":YYYYMM", row["YYYYMM"].ToString()),
                            new OracleParameter(":StaffID", row["StaffID"].ToString()),
                        };
                    iRet += dbTran.ExecuteNonQuery(strSql, par);
                }
                // A single commit covers all rows, so the audit status changes for the batch are
                // saved together or not at all.
                dbTran.Commit();
                dbTran.Disconnect();
                return iRet;
            }
            catch (Exception ex)
            {
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // This runs on both the return and the throw paths. It rolls back and disconnects
                // only a connection that is still open.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
            }

        }

        #endregion

    }
}
