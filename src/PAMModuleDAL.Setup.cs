/*
 * Saves setup edits for the pay module to Oracle. Each public method takes a DataTable of edited
 * rows and the current user, opens one transaction, and turns each row's changed value or row
 * state into parameterized UPDATE, INSERT or DELETE statements. Duplicate checks run inside the
 * same transaction before the writes they guard, so a duplicate can roll back rows already written
 * in that call. Success is reported as a row count or a fixed code, bad input and duplicates as
 * other codes, and database errors are rolled back and rethrown to the caller.
 */
namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    using Brisalin.LANLEVO.PRD.Basics.DataAccess;
    using Brisalin.LANLEVO.PRD.Service.DataModels;
    using Oracle.DataAccess.Client;
    using System;
    using System.Data;
    
    public partial class PAMModuleDAL
    {
        /// <summary>
        /// Writes changed pay-plan settings keyed by SettingCode and returns the total rows
        /// updated, or -1 when the table is null or has no rows. Rows whose SettingValue equals
        /// SettingValueOrg are passed over without a statement.
        /// </summary>
        public static int SavePayPlanSetting(DataTable dataPayPlanSetting, SUserInfo sUserInfo)
        {
            // The transaction object is created before the try, so catch and finally can check its
            // ConnState on every exit path, including the early return.
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,DataManager.ConnectionString);
            try
            {
                // The -1 return happens before Connect is called, so no statement runs for empty
                // input.
                if (dataPayPlanSetting == null || dataPayPlanSetting.Rows.Count == 0)
                {
                    return -1;
                }
                int Result = 0;
                //打开事务
                dbTran.Connect();
                foreach (DataRow dr in dataPayPlanSetting.Rows)
                {
                    // Empty cells, including DBNull whose ToString is empty, count as 0. So a
                    // blank original and an entered 0 compare equal and cause no update: '' and
                    // '0' both give 0, while '5' and '7' trigger an UPDATE. A non-numeric value
                    // makes Convert.ToInt32 throw, which rolls back the whole save.
                    int SettingValueOrg = Convert.ToInt32(dr["SettingValueOrg"].ToString() == "" ? 0 : dr["SettingValueOrg"]);
                    int SettingValue = Convert.ToInt32(dr["SettingValue"].ToString() == "" ? 0 : dr["SettingValue"]);
                    if (SettingValueOrg != SettingValue)
                    {
                        string Sql = "UPDATE TP_PAS_PayPlanSetting SET  SettingValue = :SettingValue  WHERE SettingCode = :SettingCode";
                        OracleParameter[] parameterprp = 
                        {
                             new OracleParameter(":SettingValue",dr["SettingValue"].ToString()),
                             new OracleParameter(":SettingCode", dr["SettingCode"].ToString())
                        };
                        // Adds the affected-row count. A SettingCode with no stored row adds 0, so
                        // the return can be lower than the number of changed rows.
                        Result += dbTran.ExecuteNonQuery(Sql, parameterprp);
                    }
                }
                //提交事务
                dbTran.Commit();
                dbTran.Disconnect();
                return Result;
            }
            catch (Exception ex)
            {
                // Rolls back only while the connection is still open, then rethrows, so a failure
                // on any row undoes the rows already updated in this call.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Runs on every exit and undoes work on any path that left the connection open.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
            }
        }


        /// <summary>
        /// Applies added, modified and deleted links between jobs and pay plans from the table's
        /// row states. Returns the sum of affected rows, -1 for a null or empty table, or -3 when a
        /// link to write already exists. A -3 result rolls back everything written earlier in the
        /// call.
        /// </summary>
        public static int SaveJobsPayPlan(bool IsEdit, DataTable dtJobsPayPlan, SUserInfo sUserInfo)
        {
              IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,DataManager.ConnectionString);
            try
            {
                if (dtJobsPayPlan == null || dtJobsPayPlan.Rows.Count == 0)
                {
                    return -1;
                }
                int Result = 0;
                //打开事务
                dbTran.Connect();
                OracleParameter[] parameters = null;
                string Sql = "";
                bool Isrepeate = false;
                DataSet ds;
                foreach (DataRow dr in dtJobsPayPlan.Rows)
                {
                  
                    // RowState picks the statement: Added inserts, Modified updates and Deleted
                    // removes. Rows in any other state, such as Unchanged, write nothing.
                    if (dr.RowState == DataRowState.Added)
                    {
                      //工序套餐
                      if (dr["JobsID"].ToString() != string.Empty)
                      {
                          // Added rows with an empty JobsID are skipped without a write. The same
                          // parameter array serves both the existence check and the insert.
                          parameters = new OracleParameter[] { 
	                                new OracleParameter(":PayPlanID", dr["PayPlanID"].ToString()) ,
	                                new OracleParameter(":JobsID", dr["JobsID"].ToString())
	                                };
                          Sql = @"select 1 from  TP_PAM_JobsPayPlan where jobsid=:JobsID and PayPlanID=:PayPlanID ";
                          ds = dbTran.GetSqlResultToDs(Sql, parameters);
                          // A returned row means this job is already linked to this pay plan. The
                          // loop stops at the first such row, and -3 replaces any count summed so
                          // far.
                          if (ds != null && ds.Tables[0].Rows.Count > 0)
                          {
                              Isrepeate = true;
                              Result = -3;
                              break;
                          }

                          Sql = @"insert into TP_PAM_JobsPayPlan values(:JobsID,:PayPlanID) ";
                          Result += dbTran.ExecuteNonQuery(Sql, parameters);
                      }
                    }
                    else if (dr.RowState == DataRowState.Modified)
                    {
                        // Current values give the new link, and the Original JobsID identifies the
                        // stored row to change. For example, editing job 10 to 12 on plan 5 turns
                        // the stored link of plan 5 to job 10 into a link to job 12.
                        parameters = new OracleParameter[] { 
	                    new OracleParameter(":PayPlanID", dr["PayPlanID"].ToString()) ,
	                     new OracleParameter(":JobsID", dr["JobsID"].ToString()) ,
	                     new OracleParameter(":OldJobsID", dr["JobsID",DataRowVersion.Original].ToString())
	                 };
                        // The check uses the new JobsID, so a modified row whose new link already
                        // exists ends the save with -3.
                        Sql = @"select 1 from  TP_PAM_JobsPayPlan where jobsid=:JobsID and PayPlanID=:PayPlanID ";
                        ds = dbTran.GetSqlResultToDs(Sql, parameters);
                        if (ds != null && ds.Tables[0].Rows.Count > 0)
                        {
                            Isrepeate = true;
                            Result = -3;
                            break;
                        }
                       
                        // The update matches the row's original link, so the pay plan's other
                        // links keep their JobsID.
                        Sql = @"update TP_PAM_JobsPayPlan set JobsID=:JobsID where PayPlanID=:PayPlanID and JobsID=:OldJobsID ";
                        Result += dbTran.ExecuteNonQuery(Sql, parameters);

                    }
                    else if (dr.RowState == DataRowState.Deleted)
                    {
                        // Deleted rows must be read through DataRowVersion.Original, because
                        // reading a deleted row's current values throws.
                        Sql = @"delete from  TP_PAM_JobsPayPlan where PayPlanID=:PayPlanID and  JobsID=:JobsID ";
                        parameters = new OracleParameter[] { 
	                                new OracleParameter(":PayPlanID", dr["PayPlanID",DataRowVersion.Original].ToString()) ,
	                                new OracleParameter(":JobsID", dr["JobsID",DataRowVersion.Original].ToString())
	                     };
                        Result += dbTran.ExecuteNonQuery(Sql, parameters);
                    }
                }
                // Isrepeate is set only together with the break, so the rollback here discards
                // every insert, update and delete done earlier in this loop.
                if (Isrepeate)
                {
                    //回滚事务
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                else
                {
                    
                    //提交事务
                    dbTran.Commit();
                    dbTran.Disconnect();
                }
                // Returns -3 after a rollback, otherwise the summed count.
                return Result;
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
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
            }
        }


        /// <summary>
        /// Validates and saves wage-type records for the current user's account in two passes. The
        /// first pass checks every Added or Modified name for duplicates, and the second writes the
        /// rows. Returns 2 on success, 1 when a name is already taken (with nothing written), or 3
        /// for a null table.
        /// </summary>
        public static  int  SavetJobsData(DataTable datatWagesTypeData, SUserInfo sUserInfo)
        {
              IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,DataManager.ConnectionString);
                try
                {
                // Only a null table reaches this return. An empty table goes on, commits nothing
                // and returns 2.
                if (datatWagesTypeData == null || datatWagesTypeData.Rows.Count < 0)
                {
                    return 3;
                }
                int Result = 2;
                //打开事务
                dbTran.Connect();
                // Every check and write is scoped to this account, so the same name may exist
                // under other accounts.
                string AccountID = sUserInfo.AccountID;

                //判断名称是否重复 
                foreach (DataRow dr in datatWagesTypeData.Rows)
                {
                    // An added name is a duplicate if any record in the account already has it.
                    // The count comes back as a string and is compared with '0', so any other
                    // value, such as '1', means duplicate.
                    if (dr.RowState == DataRowState.Added)
                    {
                        string cmdSql = "SELECT Count(*) FROM TP_PAM_WagesType WHERE AccountID = :AccountID and WagesTypeName =:WagesTypeName ";
                        OracleParameter[] parameters = new OracleParameter[] { new OracleParameter(":AccountID", AccountID), new OracleParameter(":WagesTypeName", dr["WagesTypeName"].ToString()) };
                        string nameCount = dbTran.GetSqlResultToStr(cmdSql, parameters);
                        if (!"0".Equals(nameCount))
                        {
                            //回滚事务
                            Result = 1;
                            break;
                        }
                    }
                    else if (dr.RowState == DataRowState.Modified)
                    {
                        // Excluding the row's own WagesTypeID lets a modified record keep its
                        // current name without being counted as its own duplicate.
                        string cmdSql = "SELECT Count(*) FROM TP_PAM_WagesType WHERE AccountID = :AccountID and WagesTypeName = :WagesTypeName and WagesTypeID <> :WagesTypeID";
                        OracleParameter[] parameters = new OracleParameter[] { new OracleParameter(":AccountID", AccountID), new OracleParameter(":WagesTypeName", dr["WagesTypeName"]), new OracleParameter(":WagesTypeID", dr["WagesTypeID"]) };
                        string nameCount = dbTran.GetSqlResultToStr(cmdSql, parameters);
                        if (!"0".Equals(nameCount))
                        {
                            //回滚事务
                            Result = 1;
                            break;
                        }
                    }
                }

                // All names were checked before any write, so a duplicate ends the call here with
                // nothing changed.
                if (Result == 1)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                    return Result;
                }

                //更新数据 
                foreach (DataRow dr in datatWagesTypeData.Rows)
                {
                    //插入
                    if (dr.RowState == DataRowState.Added)
                    {
                        // CreateTime and UpdateTime come from the database's sysdate, and the
                        // statement supplies no WagesTypeID. The ExecuteNonQuery results are not
                        // added to Result, which stays 2.
                        string Sql = @"INSERT INTO TP_PAM_WagesType (WagesTypeName,AccountID,ValueFlag,CreateTime,UpdateTime,UpdateUserID,CreateUserID) VALUES (:WagesTypeName,:AccountID,:ValueFlag,sysdate,sysdate,:UpdateUserID,:CreateUserID)";
                        OracleParameter[] parameterprp = 
                        {
                            new OracleParameter(":WagesTypeName", dr["WagesTypeName"].ToString()),
                            new OracleParameter(":AccountID", AccountID),
                            new OracleParameter(":ValueFlag", dr["ValueFlag"].ToString()),                          
                            new OracleParameter(":UpdateUserID",sUserInfo.UserID),
                            new OracleParameter(":CreateUserID", sUserInfo.UserID)
                         };
                        dbTran.ExecuteNonQuery(Sql, parameterprp);
                    }

                    //更新
                    if (dr.RowState == DataRowState.Modified)
                    {
                        // UpdateTime here takes DateTime.Now from the application's clock, not the
                        // database's sysdate used on insert.
                        string Sql = @"UPDATE TP_PAM_WagesType SET  WagesTypeName = :WagesTypeName, AccountID = :AccountID, ValueFlag = :ValueFlag, UpdateUserID = :UpdateUserID, UpdateTime = :UpdateTime WHERE WagesTypeID = :WagesTypeID";
                        OracleParameter[] parameterprp = 
                        {
                             new OracleParameter(":WagesTypeName",dr["WagesTypeName"].ToString()),
                             new OracleParameter(":AccountID",AccountID),
                             new OracleParameter(":ValueFlag", dr["ValueFlag"].ToString()),
                             new OracleParameter(":UpdateUserID",sUserInfo.UserID),
                             new OracleParameter(":UpdateTime",DateTime.Now),
                             new OracleParameter(":WagesTypeID", dr["WagesTypeID"].ToString()),
                        };
                        dbTran.ExecuteNonQuery(Sql, parameterprp);
                    }

                    //删除
                    if (dr.RowState == DataRowState.Deleted)
                    {
                        // Deleted rows are skipped by the name checks. They are read through the
                        // Original version, because their current values cannot be read.
                        string Sql = @"DELETE TP_PAM_WagesType  WHERE WagesTypeID = :WagesTypeID";
                        OracleParameter[] parameterprp = 
                        {
                              new OracleParameter(":WagesTypeID", dr["WagesTypeID",DataRowVersion.Original].ToString())
                         };
                        dbTran.ExecuteNonQuery(Sql, parameterprp);

                    }
                }

                //提交事务
                dbTran.Commit();
                dbTran.Disconnect();
                return Result;
            }
            catch (Exception ex)
            {
                // An error in either pass rolls back all writes made in this call before the
                // exception is rethrown.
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
        /// Handles links between goods and wage types the same way the job/pay-plan save handles
        /// its links. Added rows with a GoodsID insert, Modified rows move a link from the original
        /// GoodsID to the new one, and Deleted rows remove it. Returns the summed affected rows, -1
        /// for a null or empty table, or -3 when a link already exists, after rolling back the
        /// whole call.
        /// </summary>
        public static int SaveGoodsWagesTypeData(bool IsEdit, DataTable dtGoodsPayPlan, SUserInfo sUserInfo)
        {
            IDBTransaction dbTran = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle,DataManager.ConnectionString);
            try
            {
                if (dtGoodsPayPlan == null || dtGoodsPayPlan.Rows.Count == 0)
                {
                    return -1;
                }
                int Result = 0;
                //打开事务
                dbTran.Connect();
                OracleParameter[] parameters = null;
                string Sql = "";
                bool Isrepeate = false;
                DataSet ds;
                foreach (DataRow dr in dtGoodsPayPlan.Rows)
                {

                    if (dr.RowState == DataRowState.Added)
                    {
                        //货品工资核算类型
                        if (dr["GoodsID"].ToString() != string.Empty)
                        {
                            // One parameter array serves both the existence check and the insert.
                            // Added rows with an empty GoodsID are skipped.
                            parameters = new OracleParameter[] { 
	                                new OracleParameter(":WagesTypeID", dr["WagesTypeID"].ToString()) ,
	                                new OracleParameter(":GoodsID", dr["GoodsID"].ToString())
	                                };
                            Sql = @"select 1 from  TP_PAM_GoodsWagesType where GoodsID=:GoodsID and WagesTypeID=:WagesTypeID ";
                            ds = dbTran.GetSqlResultToDs(Sql, parameters);
                            if (ds != null && ds.Tables[0].Rows.Count > 0)
                            {
                                Isrepeate = true;
                                Result = -3;
                                break;
                            }

                            Sql = @"insert into TP_PAM_GoodsWagesType values(:GoodsID,:WagesTypeID) ";
                            Result += dbTran.ExecuteNonQuery(Sql, parameters);
                        }
                    }
                    else if (dr.RowState == DataRowState.Modified)
                    {
                        // The Original GoodsID locates the stored link. For example, editing wage
                        // type 3's goods from 40 to 41 turns its link to goods 40 into a link to
                        // goods 41.
                        parameters = new OracleParameter[] { 
	                    new OracleParameter(":WagesTypeID", dr["WagesTypeID"].ToString()) ,
	                     new OracleParameter(":GoodsID", dr["GoodsID"].ToString()) ,
	                     new OracleParameter(":OldGoodsID", dr["GoodsID",DataRowVersion.Original].ToString())
	                 };
                        // A new GoodsID already linked to this wage type ends the loop with -3.
                        Sql = @"select 1 from  TP_PAM_GoodsWagesType where GoodsID=:GoodsID and WagesTypeID=:WagesTypeID ";
                        ds = dbTran.GetSqlResultToDs(Sql, parameters);
                        if (ds != null && ds.Tables[0].Rows.Count > 0)
                        {
                            Isrepeate = true;
                            Result = -3;
                            break;
                        }

                        // The update matches the row's original link, so the wage type's other
                        // links keep their GoodsID.
                        Sql = @"update TP_PAM_GoodsWagesType set GoodsID=:GoodsID where WagesTypeID=:WagesTypeID and GoodsID=:OldGoodsID ";
                        Result += dbTran.ExecuteNonQuery(Sql, parameters);

                    }
                    else if (dr.RowState == DataRowState.Deleted)
                    {
                            // Both keys come from the Original version, because a deleted row's
                            // current values cannot be read.
                            Sql = @"delete from  TP_PAM_GoodsWagesType where WagesTypeID=:WagesTypeID and  GoodsID=:GoodsID ";
                            parameters = new OracleParameter[] { 
	                                    new OracleParameter(":WagesTypeID", dr["WagesTypeID",DataRowVersion.Original].ToString()) ,
	                                    new OracleParameter(":GoodsID", dr["GoodsID",DataRowVersion.Original].ToString())
	                        };
                            Result += dbTran.ExecuteNonQuery(Sql, parameters);
                    }
                }
                // When a duplicate stopped the loop, this rolls back everything written earlier in
                // it.
                if (Isrepeate)
                {
                    //回滚事务
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
                else
                {

                    //提交事务
                    dbTran.Commit();
                    dbTran.Disconnect();
                }
                return Result;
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
                // Covers any exit that still holds an open connection.
                if (dbTran.ConnState == ConnectionState.Open)
                {
                    dbTran.Rollback();
                    dbTran.Disconnect();
                }
            }
        }
    }
}
