/*
 * Reopens a settled payroll month for the caller's account inside one Oracle transaction.
 * ChangePayPiecework deletes that month's payroll, piecework and subsidy rows. It then clears the
 * settled flags on production and admin records dated inside the month's settlement period.
 * Finally it moves two system dates back to the latest settlement still on record, or to
 * 2000-01-01 when none remains. Every statement runs on the same transaction, which commits only
 * when the statements changed at least one row in total and is rolled back on a zero total or on
 * any exception.
 */
using System;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Service.DataModels;
namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    public partial class PAMModuleDAL
    {
        #region 更改计件开关及处理流程
        /// <summary>
        /// 更改计件开关及处理流程
        /// </summary>
        /// <param name="YYYYMM"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static int ChangePayPiecework(string YYYYMM, SUserInfo sUserInfo)
        {
            // The transaction is created before the try so that the catch block can still reach
            // it; Connect inside the try opens it.
            IDBTransaction dbTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Sums the affected-row counts of every statement below; the total is both the
                // return value and the test that decides commit or rollback.
                int count = 0;
                dbTransaction.Connect();
                OracleParameter[] parameters = null;
                string sql = "";
                // The same parameter array is reused by the six deletes below, since each binds
                // only :YYYYMM and :AccountID. Rows of other accounts' staff are kept.
                sql = "delete from TP_PAR_PayrollAccount where YYYYMM=:YYYYMM and AccountID=:AccountID";
                parameters = new OracleParameter[] { 
                    new OracleParameter(":YYYYMM",YYYYMM),
                    new OracleParameter(":AccountID",sUserInfo.AccountID)
                };
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                sql = "delete from TP_PAR_Payroll where YYYYMM=:YYYYMM and AccountID=:AccountID";
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                // These four deletes reach the account through the StaffID values of its staff in
                // TP_HR_Staff, not through an AccountID filter of their own.
                sql = "delete from TP_PAR_Piecework where YYYYMM=:YYYYMM and StaffID in (select StaffID from TP_HR_Staff where AccountID=:AccountID)";
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                sql = "delete from TP_PAR_DamageSubsidy where YYYYMM=:YYYYMM and StaffID in (select StaffID from TP_HR_Staff where AccountID=:AccountID)";
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                sql = "delete from TP_PAR_RepairSubsidy where YYYYMM=:YYYYMM and StaffID in (select StaffID from TP_HR_Staff where AccountID=:AccountID)";
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                sql = "delete from TP_PAR_QualityASS where YYYYMM=:YYYYMM and StaffID in (select StaffID from TP_HR_Staff where AccountID=:AccountID)";
                count += dbTransaction.ExecuteNonQuery(sql, parameters);
                //查询上次计件日期
                sql = "select * from TP_PAR_PayrollAccount where AccountID=:AccountID order by CreateTime desc";
                parameters = new OracleParameter[] { 
                    new OracleParameter(":AccountID",sUserInfo.AccountID)
                };
                // Runs after the deletes on the same transaction, so the reopened month no longer
                // appears, and row 0, newest by CreateTime, is the latest settlement that remains.
                DataSet ds = dbTransaction.GetSqlResultToDs(sql, parameters);
                // The month's settled flags are reset whether or not another settlement remains.
                {
                    // YYYYMM is split as four digits of year and the rest as month: 202403 gives
                    // 2024 and 3. A malformed value throws here and the catch rolls back the
                    // deletes already made.
                    int year = Convert.ToInt32(YYYYMM.Substring(0, 4));
                    int month = Convert.ToInt32(YYYYMM.Substring(4));
                    DateTime? dateStartTime = null;
                    DateTime? dateEndTime = null;
                    //查询最近的结算日期设置
                    sql = "select SettingValue from TP_MST_SystemSetting where accountid=:accountid and SettingCode='S_CMN_0003'";
                    parameters = new OracleParameter[] { 
                        new OracleParameter(":accountid",sUserInfo.AccountID)
                    };
                    DataSet ds_Date = dbTransaction.GetSqlResultToDs(sql, parameters);
                    // When the account has no S_CMN_0003 row, no period is computed and both
                    // bounds are passed as null to the two updates below; only the first row's
                    // SettingValue is ever read.
                    if (ds_Date != null && ds_Date.Tables[0].Rows.Count > 0)
                    {
                        // Length of the reopened month, used for the whole-month end and as the
                        // limit a settlement day is checked against.
                        int days = DateTime.DaysInMonth(year, month);
                        // "月末" or "0" selects the whole calendar month: 202402 gives 2024-02-01
                        // 00:00:00 to 2024-02-29 23:59:59.
                        if (ds_Date.Tables[0].Rows[0]["SettingValue"].ToString() == "月末" || ds_Date.Tables[0].Rows[0]["SettingValue"].ToString() == "0")
                        {
                            dateStartTime = new DateTime(year, month, 1);
                            dateEndTime = new DateTime(year, month, days, 23, 59, 59);
                        }
                        else
                        {
                            // A settlement day past the month's length is clamped to the last day.
                            // Setting 31 with 202302 ends 2023-02-28 23:59:59 and starts
                            // 2023-01-29 00:00:00.
                            if (Convert.ToInt32(ds_Date.Tables[0].Rows[0]["SettingValue"]) > days)
                            {
                                dateEndTime = new DateTime(year, month, days, 23, 59, 59);
                                // The start is taken at midnight, as AddMonths and AddDays keep
                                // the end's time of day.
                                dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1).Date;
                            }
                            else
                            {
                                // Setting 25 with 202403 gives 2024-02-26 00:00:00 to 2024-03-25
                                // 23:59:59.
                                dateEndTime = new DateTime(year, month, Convert.ToInt32(ds_Date.Tables[0].Rows[0]["SettingValue"]), 23, 59, 59);
                                dateStartTime = dateEndTime.Value.AddMonths(-1).AddDays(1).Date;
                            }
                        }
                    }
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":dateStartTime",OracleDbType.Date,dateStartTime,ParameterDirection.Input),
                    new OracleParameter(":dateEndTime",OracleDbType.Date,dateEndTime,ParameterDirection.Input),
                    new OracleParameter(":accountid",sUserInfo.AccountID)
                    };
                    // Only rows with valueflag=1 and a CreateTime inside the period are reset;
                    // both bounds are inclusive.
                    sql = "update TP_PM_ProductionData set SettlementFlag=0 where SettlementFlag=1 and CreateTime >=:dateStartTime and CreateTime<=:dateEndTime and accountid=:accountid and valueflag=1";
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);
                    // Admin records are matched on AuditlDate rather than CreateTime, and only
                    // those with AuditStatus=1 are reset.
                    sql = "update TP_PAD_AdminEXA set SettlementFlag=0 where SettlementFlag=1 and AuditStatus=1 and AuditlDate >=:dateStartTime and AuditlDate<=:dateEndTime and accountid=:accountid";
                    // A new array is built for this statement; here the date parameters carry no
                    // explicit OracleDbType and take their type from the values.
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":dateStartTime",dateStartTime),
                    new OracleParameter(":dateEndTime",dateEndTime),
                    new OracleParameter(":accountid",sUserInfo.AccountID)
                    };
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);
                }
                // Chooses between restoring the dates of the latest remaining settlement and the
                // first-settlement defaults.
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    //更新计件日期为上次计件时间
                    sql = "update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=2";
                    // systemdatetype 2 is set back to the CreateTime of that remaining settlement.
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":datevalue",ds.Tables[0].Rows[0]["CreateTime"])
                    };
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);
                    //更新结束日期
                    sql = "update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=5";
                    // The systemdatetype 5 value is day 1 of that settlement's own YYYYMM at
                    // 23:59:59: a row for 202402 gives 2024-02-01 23:59:59.
                    string YYYYMMcopy = ds.Tables[0].Rows[0]["YYYYMM"].ToString();
                    int yearcopy = Convert.ToInt32(YYYYMMcopy.Substring(0, 4));
                    int monthcopy = Convert.ToInt32(YYYYMMcopy.Substring(4));
                    DateTime dttmp = new DateTime(yearcopy, monthcopy, 1, 23, 59, 59);
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":datevalue",dttmp)
                    };
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);

                }
                else//如果是第一次结算用这个
                {
                    // With no settlement left, both system dates fall back to the fixed day
                    // 2000-01-01, type 2 at midnight and type 5 at 23:59:59.
                    sql = "update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=2";
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":datevalue",new DateTime(2000,1,1))
                    };
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);
                    //更新结束日期
                    sql = "update TP_MST_SystemDate set datevalue=:datevalue where systemdatetype=5";
                    DateTime dttmp = new DateTime(2000, 1, 1, 23, 59, 59);
                    parameters = new OracleParameter[] { 
                    new OracleParameter(":datevalue",dttmp)
                    };
                    count += dbTransaction.ExecuteNonQuery(sql, parameters);
                }
                // A total of zero means no statement touched a row, so the transaction is rolled
                // back and 0 goes back to the caller.
                if (count == 0)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                    return count;
                }
                // The returned count mixes deleted rows, reset flags and system date updates, so
                // it is not a count of any single table.
                dbTransaction.Commit();
                dbTransaction.Disconnect();
                return count;
            }
            catch (Exception ex)
            {
                // Rollback and Disconnect run only while the connection is open; the exception is
                // then passed on to the caller either way.
                if (dbTransaction.ConnState == ConnectionState.Open)
                {
                    dbTransaction.Rollback();
                    dbTransaction.Disconnect();
                }
                throw ex;
            }
        }
        #endregion
    }
}
