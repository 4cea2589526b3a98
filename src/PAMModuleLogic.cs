/*
 * Reads and writes Oracle tables for the pay module: pay plans and their settings, job-to-plan
 * links, wage types, piece-work and quality tactics, and staff commission and subsidy records in
 * TP_PAD_AdminEXA. Every method is static and stands alone. Each one opens its own connection or
 * transaction from DataManager.ConnectionString, runs parameterised SQL and closes the connection
 * in a finally block. Most queries limit rows to the caller's AccountID and to ValueFlag 1, and
 * the detail methods run several queries on one connection and return the results as named tables.
 * The AdminEXA writes commit only when at least one row is affected, roll back on an exception,
 * and apply the same creator-or-purview visibility rule as GetAdminEXA.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule;
using Brisalin.LANLEVO.PRD.Basics.BaseResources;
using Brisalin.LANLEVO.PRD.WCF.DataModels;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;

namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    /// <summary>
    /// Has no fields or instance state, so calls do not depend on each other and can run in any
    /// order; all shared context comes from the SUserInfo argument and the connection string.
    /// </summary>
    public class PAMModuleLogic
    {
        /// <summary>
        /// 获取计薪参数配置
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetPayPlanSetting(SUserInfo sUserInfo)
        {
            // The connection is created before the try block so that the finally block can always
            // reach it; if creation itself throws, there is nothing to close.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Has no WHERE clause, so every row of TP_PAS_PayPlanSetting is returned for every
                // account. The left join keeps settings whose PayPlanID has no plan, and those
                // rows have a null PayPlanName. SettingValue is selected twice, and the second
                // copy carries the name SettingValueOrg.
                string sql = @"select TP_PAS_PayPlanSetting.SettingCode,TP_PAS_PayPlanSetting.SettingName,
                                        TP_PAS_PayPlanSetting.SettingValue,TP_PAS_PayPlan.PayPlanName,TP_PAS_PayPlanSetting.SettingValue as SettingValueOrg    from TP_PAS_PayPlanSetting
                                        left join TP_PAS_PayPlan on TP_PAS_PayPlanSetting.PayPlanID=TP_PAS_PayPlan.PayPlanID";
              
                // Null is passed for the parameters because the statement has no bind variables.
                DataSet dt = conn.GetSqlResultToDs(sql, null);
                return dt;
            }
            catch (Exception ex)
            {
                // Rethrows to the caller after any failure in Open or the query; the finally block
                // below still runs.
                throw ex;
            }
            finally
            {
                // The state check matters because Open may have failed, in which case there is no
                // open connection to close.
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取计薪方案（不分页）
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetPayPlan(SUserInfo sUserInfo)
        {
            // Same create, open, query and close pattern as GetPayPlanSetting, with one bind
            // variable.
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Only plans that are active (ValueFlag 1) and belong to the caller's account are
                // listed, and the result has just the id and the name.
                string sql = @"select PayPlanID,PayPlanName  from TP_PAS_PayPlan where AccountID=:AccountID and ValueFlag=1";
                // The single parameter binds the caller's AccountID as an Int32 input to
                // :AccountID.
                OracleParameter[] param = new OracleParameter[] {
                    new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                DataSet dt = conn.GetSqlResultToDs(sql,param);
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取岗位与计薪方案
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetJobsPayPlan(string jobsCode,string PayPlanName, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Although both joins are written as left joins, the WHERE conditions on
                // TP_PAS_PayPlan drop every link whose plan is missing, inactive or in another
                // account, so the plan side behaves like an inner join. The job side stays outer,
                // so JobsName and JobsCode can be null.
                string sql = @"select TP_MST_Jobs.JobsID, TP_MST_Jobs.JobsName,TP_MST_Jobs.JobsCode,TP_PAS_PayPlan.PayPlanName,TP_PAS_PayPlan.PayPlanID  from TP_PAM_JobsPayPlan
                                    left join TP_PAS_PayPlan on TP_PAM_JobsPayPlan.Payplanid=TP_PAS_PayPlan.Payplanid
                                    left join TP_MST_Jobs on TP_PAM_JobsPayPlan.JobsID=TP_MST_Jobs.JobsID
                                    where  TP_PAS_PayPlan.accountid=:accountid and TP_PAS_PayPlan.valueflag=1 ";

                // A list is used because the optional filters below append both SQL text and
                // parameters. Parameters are added in the same order as their placeholders appear
                // in the text.
                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // A null or empty jobsCode adds no condition, so every job of the account is
                // returned.
                if (!string.IsNullOrEmpty(jobsCode))
                {
                    // INSTR(...) > 0 is a case-sensitive substring test. For example, jobsCode
                    // "A1" matches "A1", "XA12" and "BA1", but not "a1". A link with no job has a
                    // null JobsCode, INSTR gives null, and the row is excluded once this filter
                    // applies.
                    sql += " AND INSTR(TP_MST_Jobs.JobsCode, :JobsCode) > 0 ";
                    param.Add(new OracleParameter(":JobsCode", OracleDbType.NVarchar2, jobsCode, ParameterDirection.Input));
                }
                if (!string.IsNullOrEmpty(PayPlanName))
                {
                    // Works the same way on the plan name: "Day" matches "Day shift" and
                    // "Holiday".
                    sql += " AND  INSTR(TP_PAS_PayPlan.PayPlanName, :PayPlanName) > 0 ";
                    param.Add(new OracleParameter(":PayPlanName", OracleDbType.NVarchar2, PayPlanName, ParameterDirection.Input));
                }
                // ToArray keeps the order of the list: accountid first, then the filters in the
                // order they were appended.
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取计薪方案列表
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetJobsPayPlanList(string jobsCode,string PayPlanName,string jobsName, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Same joins and base conditions as GetJobsPayPlan. The only difference in this
                // method is the extra optional filter on the job name.
                string sql = @"select TP_MST_Jobs.JobsID, TP_MST_Jobs.JobsName,TP_MST_Jobs.JobsCode,TP_PAS_PayPlan.PayPlanName,TP_PAS_PayPlan.PayPlanID  from TP_PAM_JobsPayPlan
                                    left join TP_PAS_PayPlan on TP_PAM_JobsPayPlan.Payplanid=TP_PAS_PayPlan.Payplanid
                                    left join TP_MST_Jobs on TP_PAM_JobsPayPlan.JobsID=TP_MST_Jobs.JobsID
                                    where  TP_PAS_PayPlan.accountid=:accountid and TP_PAS_PayPlan.valueflag=1 ";

                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                if (!string.IsNullOrEmpty(jobsCode))
                {
                    sql += " AND INSTR(TP_MST_Jobs.JobsCode, :JobsCode) > 0 ";
                    param.Add(new OracleParameter(":JobsCode", OracleDbType.NVarchar2, jobsCode, ParameterDirection.Input));
                }
                if (!string.IsNullOrEmpty(PayPlanName))
                {
                    sql += " AND  INSTR(TP_PAS_PayPlan.PayPlanName, :PayPlanName) > 0 ";
                    param.Add(new OracleParameter(":PayPlanName", OracleDbType.NVarchar2, PayPlanName, ParameterDirection.Input));
                }
                // A null or empty jobsName adds no condition. When it is given, the filter is
                // combined with AND alongside any code and plan-name filters, so a row must pass
                // all of the filters supplied.
                if (!string.IsNullOrEmpty(jobsName))
                {
                    // Substring match on JobsName, the same INSTR test used for the code and
                    // plan-name filters.
                    sql += " AND INSTR(TP_MST_Jobs.JobsName, :JobsName) > 0 ";
                    param.Add(new OracleParameter(":JobsName", OracleDbType.NVarchar2, jobsName, ParameterDirection.Input));
                }                
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 根据计薪方案获取数据
        /// </summary>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetJobsPayPlanInfo(int PayPlanID,SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Matches one plan exactly by PayPlanID. The result has one row per job linked to
                // that plan, and it is empty when the plan is inactive, belongs to another account
                // or has no links.
                string sql = @"select TP_MST_Jobs.JobsID, TP_MST_Jobs.JobsName,TP_MST_Jobs.JobsCode,TP_PAS_PayPlan.PayPlanName,TP_PAS_PayPlan.PayPlanID  from TP_PAM_JobsPayPlan
                                    left join TP_PAS_PayPlan on TP_PAM_JobsPayPlan.Payplanid=TP_PAS_PayPlan.Payplanid
                                    left join TP_MST_Jobs on TP_PAM_JobsPayPlan.JobsID=TP_MST_Jobs.JobsID
                                    where  TP_PAS_PayPlan.accountid=:accountid and TP_PAS_PayPlan.valueflag=1 and  TP_PAS_PayPlan.PayPlanID=:PayPlanID";

                // accountid is listed before PayPlanID, the same order as their placeholders in
                // the statement.
                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                    ,new OracleParameter(":PayPlanID", OracleDbType.Int32, PayPlanID, ParameterDirection.Input)
                };
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取工资项
        /// </summary>
        /// <returns></returns>
        public static DataSet GetWagesType(string WagesTypeName,SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // The left join to TP_MST_User adds the creator's name and code, and both are null
                // if CreateUserID has no user row. Only active wage types of the caller's account
                // are listed.
                string sql = @"select TP_PAM_WagesType.WagesTypeID,TP_PAM_WagesType.WagesTypeName,
                                    TP_PAM_WagesType.CreateTime,TP_MST_User.UserName,TP_MST_User.UserCode
                                    from TP_PAM_WagesType
                                    left join TP_MST_User on TP_PAM_WagesType.CreateUserID=TP_MST_User.UserID
                                    where  TP_PAM_WagesType.accountid=:accountid and TP_PAM_WagesType.valueflag=1 ";
                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // A null or empty name returns every active wage type. Otherwise, the substring
                // filter is case-sensitive.
                if (!string.IsNullOrEmpty(WagesTypeName))
                {
                    sql += " AND INSTR(TP_PAM_WagesType.WagesTypeName, :WagesTypeName) > 0 ";
                    param.Add(new OracleParameter(":WagesTypeName", OracleDbType.NVarchar2, WagesTypeName, ParameterDirection.Input));
                }
                
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取工资项
        /// </summary>
        /// <returns></returns>
        public static DataSet GetAllWagesType(SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Unlike GetWagesType, there is no ValueFlag condition, so disabled wage types are
                // returned too. The audit columns, including OPTimeStamp, are also selected.
                string sql = @"Select WagesTypeID,WagesTypeName,AccountID,ValueFlag,CreateTime,CreateUserID,UpdateTime,UpdateUserID,OPTimeStamp from TP_PAM_WagesType where AccountID = :AccountID";
                // This two-argument constructor gives only a name and a value, so the Oracle type
                // is inferred from the boxed AccountID rather than set to Int32.
                OracleParameter[] param = new OracleParameter[] { 
                    new OracleParameter(":AccountID", sUserInfo.AccountID)
                };
                // Here the connection is opened only after the SQL and parameters are ready, so no
                // connection is held while they are built.
                conn.Open();
                DataSet ds = conn.GetSqlResultToDs(sql,param);
                // Closes the connection on the success path. The finally block then sees it is no
                // longer open and skips a second Close.
                conn.Close();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// 获取商品工资项
        /// </summary>
        /// <returns></returns>
        public static DataSet GetGoodsWagesType(string WagesTypeName, string GoodsCode, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Starts from the goods-to-wage-type links. The WHERE conditions on
                // TP_PAM_WagesType drop links whose wage type is missing, inactive or in another
                // account. Goods stay on an outer join, so goods columns are null when GoodsID has
                // no goods row.
                string sql = @"select TP_PAM_WagesType.WagesTypeID, TP_PAM_WagesType.WagesTypeName,
                                    TP_MST_Goods.goodsCode,TP_MST_Goods.goodsName,TP_MST_Goods.StartingDate,TP_MST_Goods.GoodsID
                                    from TP_PAM_GoodsWagesType
                                    left join TP_PAM_WagesType on TP_PAM_GoodsWagesType.WagesTypeID=TP_PAM_WagesType.WagesTypeID
                                    left join TP_MST_Goods on TP_PAM_GoodsWagesType.GoodsID=TP_MST_Goods.GoodsID
                                    where  TP_PAM_WagesType.accountid=:accountid and TP_PAM_WagesType.valueflag=1 ";
                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // Substring filter on the wage type name, skipped when the name is null or empty.
                if (!string.IsNullOrEmpty(WagesTypeName))
                {
                    sql += " AND INSTR(TP_PAM_WagesType.WagesTypeName, :WagesTypeName) > 0 ";
                    param.Add(new OracleParameter(":WagesTypeName", OracleDbType.NVarchar2, WagesTypeName, ParameterDirection.Input));
                }
                if (!string.IsNullOrEmpty(GoodsCode))
                {
                    // Substring filter on the goods code. Links with no goods row have a null code
                    // and are dropped once this filter applies.
                    sql += " AND INSTR(TP_MST_Goods.goodsCode, :GoodsCode) > 0 ";
                    param.Add(new OracleParameter(":GoodsCode", OracleDbType.NVarchar2, GoodsCode, ParameterDirection.Input));
                }

                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 计件计薪实体
        /// </summary>
        /// <param name="pieceworkEndity"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetPieceworkData(PieceworkEntity pieceworkEndity, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Gives one row per piece-work tactic. decode keeps a procedure name only when
                // procedureflag is '1' (piece-work column) or '2' (quality-base column), and
                // wm_concat joins the kept names with commas. For example, A and B with flag '1'
                // and C with flag '2' give PieceProcedure "A,B" in no set order and
                // QualityBaseProcedure "C". PieceType '0' is shown as 工序计件, and any other value,
                // null included, is shown as 经过工序计件.
                string sql = @"select pw.piecetacticsid,
                                            pw.PieceTacticsName,
                                       wmsys.wm_concat(decode(pp.procedureflag,
                                                              '1',
                                                              to_char(p.procedureName),
                                                              null)) as PieceProcedure,
                                       wmsys.wm_concat(decode(pp.procedureflag,
                                                              '2',
                                                              to_char(p.procedureName),
                                                              null)) as QualityBaseProcedure,
                                                              pw.PieceCoefficient,
                                       pw.DamageFlag,
                                       pw.DamageCoefficient,
                                       pw.UnqualifiedFlag,
                                       pw.UnqualifiedCoefficient,
                                       pw.QualifiedFlag,
                                       pw.QualifiedCoefficient,
                                       decode(pw.PieceType, '0', '工序计件', '经过工序计件') as PieceTypeName,
                                        pw.ValueFlag,
                                       TP_PAS_PayPlan.Payplanname,
                                        pw.PayPlanID
                                  from TP_PAT_Piecework pw
                                  left join TP_PAT_PieceProcedure pp on pw.piecetacticsid =
                                                                        pp.piecetacticsid
                                  left join Tp_Pc_Procedure p on p.procedureid = pp.procedureid
                                   left join TP_PAS_PayPlan on pw.Payplanid =
                                                              TP_PAS_PayPlan.Payplanid
                                    where  pw.accountid=:accountid and pw.valueflag=1 ";

                // AccountID is always the first parameter, because :accountid is the first
                // placeholder in the base text.
                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // The entity's PayPlanName property is matched as a substring against the tactic
                // name PieceTacticsName, not against TP_PAS_PayPlan.Payplanname.
                if (!string.IsNullOrEmpty(pieceworkEndity.PayPlanName))
                {
                    sql += " AND instr(pw.PieceTacticsName,:PayPlanName)>0 ";
                    param.Add(new OracleParameter(":PayPlanName", OracleDbType.NVarchar2, pieceworkEndity.PayPlanName, ParameterDirection.Input));
                }
                // An exact plan filter that applies only when PayPlanID has a value. When it is
                // null, tactics of every plan in the account are returned.
                if (pieceworkEndity.PayPlanID.HasValue)
                {
                    sql += " AND pw.PayPlanID=:PayPlanID ";
                    param.Add(new OracleParameter(":PayPlanID", OracleDbType.Int32, pieceworkEndity.PayPlanID, ParameterDirection.Input));
                }
                // GROUP BY is appended after the optional filters because all WHERE conditions
                // must come before it in Oracle SQL. It lists every selected column that is not
                // aggregated, so the procedure rows joined for a tactic collapse into that
                // tactic's single row.
                sql += @" group by pw.piecetacticsid,
                         pw.PieceCoefficient,
                        pw.PieceTacticsName,
                               pw.DamageFlag,
                               pw.DamageCoefficient,
                               pw.UnqualifiedFlag,
                               pw.UnqualifiedCoefficient,
                               pw.QualifiedFlag,
                               pw.QualifiedCoefficient,
                               pw.PieceType,
                               pw.ValueFlag,
                               TP_PAS_PayPlan.Payplanname,pw.PayPlanID";
              
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
    
     
        /// <summary>
        /// 根据ID查询计件计薪实体
        /// </summary>
        /// <param name="PieceTacticsID"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetPieceworkByID(int PieceTacticsID, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // A new DataSet that collects copies of the four result tables, in a fixed order.
                DataSet de = new DataSet();
                // The tactic's own settings. The query filters only by PieceTacticsID, with no
                // account or ValueFlag condition, so it returns one row or none. PieceType is
                // returned both raw and as display text.
                string sql = @"select 
                                   
                                    TP_PAT_Piecework.PieceCoefficient
                                    ,TP_PAT_Piecework.DamageFlag
                                    ,TP_PAT_Piecework.DamageCoefficient
                                    ,TP_PAT_Piecework.UnqualifiedFlag
                                    ,TP_PAT_Piecework.UnqualifiedCoefficient
                                    ,TP_PAT_Piecework.QualifiedFlag
                                    ,TP_PAT_Piecework.QualifiedCoefficient
                                    
                                    ,decode(TP_PAT_Piecework.PieceType, '0', '工序计件' , '经过工序计件') as PieceTypeName,
                                    TP_PAT_Piecework.PieceType,
                                    TP_PAT_Piecework.PayPlanID,
                                    TP_PAT_Piecework.ValueFlag,
                                    TP_PAT_Piecework.PieceTacticsName
                                    from TP_PAT_Piecework
                                    where 
                                    TP_PAT_Piecework.PieceTacticsID=:PieceTacticsID
                                    ";
                // Starts from every active wage type of the account and left joins this tactic's
                // wage rows. The PieceTacticsID condition sits in the ON clause, so wage types
                // without a setting still appear. For example, with three wage types and one
                // setting, three rows come back: two have defaults (StandardWages 0, rates and
                // coefficients 1, subsidies 0) and a null PieceTacticsID. nvl fills WagesTypeID
                // from the wage type.
                string sql1 = @"
                                    select TP_PAT_Wages.PieceTacticsID,
                                            nvl(TP_PAT_Wages.WagesTypeID,TP_PAM_WagesType.WagesTypeID) as WagesTypeID,
                                            nvl(TP_PAT_Wages.StandardWages,0) as StandardWages,
                                            nvl(TP_PAT_Wages.DamageSubsidyRate,1) as DamageSubsidyRate,
                                            nvl(TP_PAT_Wages.DamageSubsidy,0) as DamageSubsidy,
                                            nvl(TP_PAT_Wages.RSuperiorCoefficient,1) as RSuperiorCoefficient,
                                            nvl(TP_PAT_Wages.RQualifiedCoefficient,1) as RQualifiedCoefficient,
                                            nvl(TP_PAT_Wages.RepairSubsidyRate,1) as RepairSubsidyRate ,
                                            nvl(TP_PAT_Wages.RepairSubsidy,0) as RepairSubsidy
                              from TP_PAM_WagesType
                              left join TP_PAT_Wages on TP_PAM_WagesType.WagesTypeID =
                                                        TP_PAT_Wages.WagesTypeID
                                                    and TP_PAT_Wages.PieceTacticsID = :PieceTacticsID
                             where TP_PAM_WagesType.valueflag = '1'
                               and TP_PAM_WagesType.AccountID =:AccountID
                                    
                                   ";
                // The quality wage tiers of the tactic, highest QualityRate first.
                string sql2 = @"select 
                                        *
                                    from TP_PAT_QualityWages
                                    where 
                                    TP_PAT_QualityWages.PieceTacticsID=:PieceTacticsID order by QualityRate desc
                                ";
                // The tactic's procedure links together with the procedure master data. Links
                // whose ProcedureID has no procedure still appear, with null procedure columns.
                string sql3 = @"select 
                                        *
                                    from TP_PAT_PieceProcedure
                                    left join TP_PC_Procedure
                                    on TP_PC_Procedure.ProcedureID=TP_PAT_PieceProcedure.ProcedureID
                                    where 
                                    TP_PAT_PieceProcedure.PieceTacticsID=:PieceTacticsID
                                ";
                // param is used by the three queries that need only :PieceTacticsID. param1 serves
                // the wages query, and its order, PieceTacticsID then AccountID, follows the
                // placeholders in sql1.
                OracleParameter[] param = new OracleParameter[] {
                    new OracleParameter(":PieceTacticsID", OracleDbType.Int32, PieceTacticsID, ParameterDirection.Input)
                };
                OracleParameter[] param1 = new OracleParameter[] {
                    new OracleParameter(":PieceTacticsID", OracleDbType.Int32, PieceTacticsID, ParameterDirection.Input),
                     new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // All four queries run one after another on the same open connection. Each result
                // table is renamed to the table it mainly reads, so the caller can look it up by
                // that name.
                DataSet dt_wpt = conn.GetSqlResultToDs(sql, param);
                dt_wpt.Tables[0].TableName = "TP_PAT_Piecework";
                DataSet dt_wt = conn.GetSqlResultToDs(sql1, param1);
                dt_wt.Tables[0].TableName = "TP_PAT_Wages";
                DataSet dt_qw = conn.GetSqlResultToDs(sql2, param);
                dt_qw.Tables[0].TableName = "TP_PAT_QualityWages";
                DataSet dt_pp = conn.GetSqlResultToDs(sql3, param);
                dt_pp.Tables[0].TableName = "TP_PAT_PieceProcedure";

                // Each table is copied because a DataTable can belong to only one DataSet at a
                // time. Adding the original would throw while it still belongs to the DataSet the
                // query returned. When the id is unknown, all four tables are still present but
                // empty.
                de.Tables.Add(dt_wpt.Tables[0].Copy());
                de.Tables.Add(dt_wt.Tables[0].Copy());
                de.Tables.Add(dt_qw.Tables[0].Copy());
                de.Tables.Add(dt_pp.Tables[0].Copy());
                return de;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 根据质检工序ID获取质检工序状态
        /// </summary>
        /// <param name="QualityBaseProcedureID"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetQualityASS(int? QualityBaseProcedureID, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // Quality tactics of the account that are active (ValueFlag 1), each with the name
                // of its quality-base procedure. The name is null when the procedure id has no
                // procedure row.
                string sql = @"select 
                                    TP_PAT_QualityASS.QualityASSTacticsID,
                                    TP_PAT_QualityASS.DefectFine,
                                    TP_PAT_QualityASS.QualityBaseProcedureID,
                                    TP_PC_Procedure.ProcedureName as QualityBaseProcedure,
                                    TP_PAT_QualityASS.CreateTime
                                    from TP_PAT_QualityASS 
                                    left join TP_PC_Procedure on TP_PAT_QualityASS.QualityBaseProcedureID=TP_PC_Procedure.ProcedureID
                                    where  TP_PAT_QualityASS.accountid=:accountid and TP_PAT_QualityASS.valueflag=1 ";

                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // When QualityBaseProcedureID is null, no filter is added and every active tactic
                // of the account is returned.
                if (QualityBaseProcedureID.HasValue)
                {
                    sql += " AND TP_PAT_QualityASS.QualityBaseProcedureID=:QualityBaseProcedureID ";
                    // The nullable is passed as it is. This line runs only when it has a value, so
                    // an int is bound.
                    param.Add(new OracleParameter(":QualityBaseProcedureID", OracleDbType.Int32, QualityBaseProcedureID, ParameterDirection.Input));
                }
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 获取质检工序列表
        /// </summary>
        /// <param name="QualityTacticsName"></param>
        /// <param name="PayPlanID"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetQualityASSList(string QualityTacticsName,int? PayPlanID, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // The dictionary join restricts DictionaryType to 'ASE002' inside the ON clause. A
                // tactic whose DefectFine has no matching entry is therefore kept, with a null
                // Dictionaryvalue, rather than dropped. The plan join is outer too, so PayPlanName
                // can be null.
                string sql = @"select TP_PAT_QualityASS.QualityASSTacticsID,
                                       TP_PAT_QualityASS.QualityTacticsName,
                                       TP_PAT_QualityASS.DefectFine,
                                       TP_PAS_PayPlan.PayPlanName,
      
                                       TP_PAT_QualityASS.CreateTime,
                                       TP_MST_DataDictionary.Dictionaryvalue
                              from TP_PAT_QualityASS
                              left join TP_PAS_PayPlan on TP_PAS_PayPlan.PayPlanid=TP_PAT_QualityASS.PayPlanid
                              left join TP_MST_DataDictionary on TP_PAT_QualityASS.DefectFine =
                                                                 TP_MST_DataDictionary.DictionaryID
                                                             and TP_MST_DataDictionary.DictionaryType =
                                                                 'ASE002'
                                    where  TP_PAT_QualityASS.accountid=:accountid and TP_PAT_QualityASS.valueflag=1 ";

                List<OracleParameter> param = new List<OracleParameter> {
                    new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // Case-sensitive substring filter on the tactic name, skipped when the name is
                // null or empty.
                if (!string.IsNullOrEmpty(QualityTacticsName))
                {
                    sql += " AND instr(TP_PAT_QualityASS.QualityTacticsName,:QualityTacticsName)>0 ";
                    param.Add(new OracleParameter(":QualityTacticsName", OracleDbType.NVarchar2, QualityTacticsName, ParameterDirection.Input));
                }
                // An exact plan filter that applies only when PayPlanID has a value.
                if (PayPlanID.HasValue)
                {
                    sql += " AND TP_PAT_QualityASS.PayPlanID=:PayPlanID ";
                    param.Add(new OracleParameter(":PayPlanID", OracleDbType.Int32, PayPlanID, ParameterDirection.Input));
                }
                // Appended after all WHERE conditions. It groups by every selected column and has
                // no aggregate, so rows that are identical in all of these columns are merged into
                // one.
                sql += @" group by TP_PAT_QualityASS.QualityASSTacticsID,
                      TP_PAT_QualityASS.DefectFine,
                      TP_PAS_PayPlan.PayPlanName,
                      TP_PAT_QualityASS.QualityTacticsName,
                      TP_PAT_QualityASS.CreateTime,
                      TP_MST_DataDictionary.Dictionaryvalue";
                DataSet dt = conn.GetSqlResultToDs(sql, param.ToArray());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 根据ID查询质检工序
        /// </summary>
        /// <param name="QualityASSTacticsID"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static DataSet GetQualityASSByID(int? QualityASSTacticsID, SUserInfo sUserInfo)
        {
            IDBConnection conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                conn.Open();
                // A DataSet built from copies of three tables: the tactic, its wage-type goods
                // settings and its reward tiers.
                DataSet de = new DataSet();
                // The header row of the tactic, filtered only by id, with no account or ValueFlag
                // condition.
                string sql = @"select 
                                    TP_PAT_QualityASS.QualityASSTacticsID
                                    ,TP_PAT_QualityASS.PayPlanID
                                    ,TP_PAT_QualityASS.DefectFine
                                   ,TP_PAT_QualityASS.QualityTacticsName
                                    from TP_PAT_QualityASS
                                    
                                    where 
                                    TP_PAT_QualityASS.QualityASSTacticsID=:QualityASSTacticsID
                                    ";
                // Every active wage type of the account, left joined with this tactic's
                // quality-goods rows. Unlike the wages query in GetPieceworkByID, no nvl defaults
                // are applied, so the TP_PAT_QualityGoods columns are null for wage types the
                // tactic has not configured.
                string sql1 = @"
                                     select *
                                      from TP_PAM_WagesType
                                      left join TP_PAT_QualityGoods on TP_PAM_WagesType.WagesTypeID =
                                                                TP_PAT_QualityGoods.WagesTypeID
                                                            and TP_PAT_QualityGoods.QualityASSTacticsID = :QualityASSTacticsID
                                    
                                    where TP_PAM_WagesType.valueflag = '1'
                                    and TP_PAM_WagesType.AccountID =:AccountID";
                // The reward tiers, ordered from the highest QualityRate down.
                string sql2 = @"select 
                                        *
                                    from TP_PAT_QualityReward
                                    where 
                                    TP_PAT_QualityReward.QualityASSTacticsID=:QualityASSTacticsID order by QualityRate desc
                                ";
                // param binds only the tactic id and serves the header and reward queries. param1
                // adds AccountID for the wage-type query, in placeholder order.
                OracleParameter[] param = new OracleParameter[] {
                    new OracleParameter(":QualityASSTacticsID", OracleDbType.Int32, QualityASSTacticsID, ParameterDirection.Input)
                };
                OracleParameter[] param1 = new OracleParameter[] {
                    new OracleParameter(":QualityASSTacticsID", OracleDbType.Int32, QualityASSTacticsID, ParameterDirection.Input),
                     new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // Each result table is renamed before copying, so the returned DataSet holds the
                // tables TP_PAT_QualityASS, TP_PAT_QualityGoods and TP_PAT_QualityReward, in that
                // order.
                DataSet dt_wpt = conn.GetSqlResultToDs(sql, param);
                dt_wpt.Tables[0].TableName = "TP_PAT_QualityASS";
                DataSet dt_wt = conn.GetSqlResultToDs(sql1, param1);
                dt_wt.Tables[0].TableName = "TP_PAT_QualityGoods";
                DataSet dt_qw = conn.GetSqlResultToDs(sql2, param);
                dt_qw.Tables[0].TableName = "TP_PAT_QualityReward";
                

                // Copies are added because each source table still belongs to its own DataSet.
                de.Tables.Add(dt_wpt.Tables[0].Copy());
                de.Tables.Add(dt_wt.Tables[0].Copy());
                de.Tables.Add(dt_qw.Tables[0].Copy());
                return de;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴查询
        /// </summary>
        /// <returns></returns>
        public static ServiceResultEntity GetAdminEXA(AdminEXAEntity entity, SUserInfo sUserInfo)
        {
            // Starts as null because the connection is created inside the try block. The finally
            // block checks for null before touching it.
            IDBConnection conn = null;
            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                // AccountID and UPUserId are added first, to match the base query. Filters append
                // their parameters after these two.
                List<OracleParameter> param = new List<OracleParameter>();
                param.Add(new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input));
                param.Add(new OracleParameter(":UPUserId", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input));
                // A row is visible when it belongs to the caller's account and is active, and the
                // caller either created it or has a purview row of type '4' whose PurviewID equals
                // the creator's id or is -1. Since -1 matches any creator, such a row grants every
                // record of the account. TP_MST_User is joined three times, giving the creator,
                // updater and auditor names.
                string sql = @"
select a.AdminEXAID,
       --a.UserID,
       a.StaffID,
       a.AdminEXATypeID,
       a.Amount,
       a.Remarks,
       a.AuditStatus,
       a.Auditor,
       a.AuditlDate,
       --a.AccountID,
       --a.ValueFlag,
       a.SettlementFlag,
       a.CreateTime,
       a.CreateUserID,
       a.UpdateTime,
       a.UpdateUserID,
       a.OPTimeStamp,
       s.staffcode,
       s.staffname,
       cu.username         cname,
       uu.username         uname,
       au.username         aname,
       dd.dictionaryvalue  AdminEXATypeName,
       ass.auditstatusname
  from TP_PAD_AdminEXA a
  left join tp_hr_staff s
    on s.staffid = a.staffid
  left join tp_mst_user cu
    on cu.userid = a.CreateUserID
  left join tp_mst_user uu
    on uu.userid = a.updateuserid
  left join tp_mst_user au
    on au.userid = a.auditor
  left join TP_MST_DataDictionary dd
    on dd.dictionaryid = a.AdminEXATypeID
  left join Tp_Sys_Auditstatus ass
    on ass.auditstatusid = a.AuditStatus
 where a.valueflag = '1'
   and a.AccountID = :AccountID
   AND (a.CreateUserID = :UPUserId OR EXISTS (SELECT UP.PurviewID
          FROM TP_MST_UserPurview UP
         WHERE UP.PurviewType = '4'           AND (UP.PurviewID = a.CreateUserID OR UP.PurviewID = -1)
           AND UP.UserId = :UPUserId))";
                // A StringBuilder is used because up to five optional conditions and the ORDER BY
                // clause are appended to the base text.
                StringBuilder qrySql = new StringBuilder(sql);
                //员工
                if (entity.StaffID.HasValue)
                {
                    // Exact staff filter, added only when StaffID has a value.
                    qrySql.Append(" AND a.StaffID =:StaffID ");
                    param.Add(new OracleParameter(":StaffID", OracleDbType.Int32, entity.StaffID, ParameterDirection.Input));
                }
                //是否结算
                if (!string.IsNullOrWhiteSpace(entity.SettlementFlag))
                {
                    // IsNullOrWhiteSpace skips blank input, so "" or " " means no settlement
                    // filter. The value is bound as Char to match the single-character flag
                    // column.
                    qrySql.Append(" AND a.SettlementFlag =:SettlementFlag ");
                    param.Add(new OracleParameter(":SettlementFlag", OracleDbType.Char, entity.SettlementFlag, ParameterDirection.Input));
                }
                //审核状态
                if (entity.AuditStatus.HasValue)
                {
                    // Exact audit status filter. For example, 0 lists only records that are still
                    // pending.
                    qrySql.Append(" AND a.AuditStatus =:AuditStatus ");
                    param.Add(new OracleParameter(":AuditStatus", OracleDbType.Int32, entity.AuditStatus, ParameterDirection.Input));
                }
                //类型
                if (entity.AdminEXATypeID.HasValue)
                {
                    // Exact type filter on the dictionary id stored in AdminEXATypeID.
                    qrySql.Append(" AND a.AdminEXATypeID =:AdminEXATypeID ");
                    param.Add(new OracleParameter(":AdminEXATypeID", OracleDbType.Int32, entity.AdminEXATypeID, ParameterDirection.Input));
                }
                //备注
                if (!string.IsNullOrWhiteSpace(entity.Remarks))
                {
                    // Case-sensitive substring search in Remarks, skipped for blank input.
                    qrySql.Append(" AND INSTR(a.Remarks, :Remarks) > 0");
                    param.Add(new OracleParameter(":Remarks", OracleDbType.NVarchar2, entity.Remarks, ParameterDirection.Input));
                }
                // The ORDER BY clause must come last, so it is appended after every optional
                // filter. Records are listed in ascending id order.
                qrySql.Append(" ORDER BY a.AdminEXAID");
                // The wrapper opens the connection as needed. The finally block closes it if it is
                // still open.
                DataTable dt = conn.GetSqlResultToDt(qrySql.ToString(), param.ToArray());
                ServiceResultEntity result = new ServiceResultEntity();
                // An empty result is reported as NotFound with no Data. A non-empty result leaves
                // Status at whatever ServiceResultEntity sets by default.
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NotFound;
                    return result;
                }
                // The rows are returned as the only table of a new DataSet.
                result.Data = new DataSet();
                result.Data.Tables.Add(dt);
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴选取一个
        /// </summary>
        /// <returns></returns>
        public static ServiceResultEntity GetAdminEXAByID(int id)
        {
            // Null until created inside the try block, which is why the finally block checks for
            // null.
            IDBConnection conn = null;
            try
            {
                conn = ClsDbFactory.CreateDBConnection(DataBaseType.Oracle, DataManager.ConnectionString);
                // The same columns and joins as GetAdminEXA, but filtered only by id and ValueFlag
                // 1. No SUserInfo is taken, so the account and creator-or-purview conditions are
                // not applied, and any active record with that id is returned.
                string sql = @"
select a.AdminEXAID,
       --a.UserID,
       a.StaffID,
       a.AdminEXATypeID,
       a.Amount,
       a.Remarks,
       a.AuditStatus,
       a.Auditor,
       a.AuditlDate,
       --a.AccountID,
       --a.ValueFlag,
       a.SettlementFlag,
       a.CreateTime,
       a.CreateUserID,
       a.UpdateTime,
       a.UpdateUserID,
       a.OPTimeStamp,
       s.staffcode,
       s.staffname,
       cu.username         cname,
       uu.username         uname,
       au.username         aname,
       dd.dictionaryvalue  AdminEXATypeName,
       ass.auditstatusname
  from TP_PAD_AdminEXA a
  left join tp_hr_staff s
    on s.staffid = a.staffid
  left join tp_mst_user cu
    on cu.userid = a.CreateUserID
  left join tp_mst_user uu
    on uu.userid = a.updateuserid
  left join tp_mst_user au
    on au.userid = a.auditor
  left join TP_MST_DataDictionary dd
    on dd.dictionaryid = a.AdminEXATypeID
  left join Tp_Sys_Auditstatus ass
    on ass.auditstatusid = a.AuditStatus
 where a.valueflag = '1'
   and a.AdminEXAID = :AdminEXAID
";
                // The id is the only bind variable.
                OracleParameter[] param = new OracleParameter[]{
                         new OracleParameter(":AdminEXAID", OracleDbType.Int32, id, ParameterDirection.Input)
                    };
                DataTable dt = conn.GetSqlResultToDt(sql, param);
                ServiceResultEntity result = new ServiceResultEntity();
                // A disabled record (ValueFlag other than '1') and an unknown id both give
                // NotFound.
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = ServiceResultStatus.NotFound;
                    return result;
                }
                result.Data = new DataSet();
                result.Data.Tables.Add(dt);
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null && conn.ConnState == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity StopAdminEXAByID(int id, object opTimeStamp, SUserInfo sUserInfo)
        {
            // Null until created in the try block. The catch and finally blocks test for null
            // before using it.
            IDBTransaction iTransaction = null;
            try
            {
                // The update runs on a transaction connection, so nothing is permanent until
                // Commit is called.
                iTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
                iTransaction.IsCommandTimeout = false;
                // OPTimeStamp must equal the value the caller read. If the row changed in between,
                // no row matches, the method returns ExecFailed and nothing is committed. The row
                // is disabled rather than deleted, so the queries that filter on valueflag 1 stop
                // returning it. As in GetAdminEXA, only a record of the caller's account that the
                // caller created or may see through a purview row of type '4' is matched.
                string sql = @"update TP_PAD_AdminEXA a set a.valueflag = '0', a.UpdateUserID=:UpdateUserID  where a.AdminEXAID=:AdminEXAID and a.OPTimeStamp=:OPTimeStamp
   and a.AccountID = :AccountID
   AND (a.CreateUserID = :UpdateUserID OR EXISTS (SELECT UP.PurviewID
          FROM TP_MST_UserPurview UP
         WHERE UP.PurviewType = '4' AND (UP.PurviewID = a.CreateUserID OR UP.PurviewID = -1)
           AND UP.UserId = :UpdateUserID))";
                // opTimeStamp is received as object and bound as an Oracle TimeStamp. It should be
                // the OPTimeStamp value read with the record, for example from GetAdminEXAByID.
                OracleParameter[] param = new OracleParameter[] {
                    new OracleParameter(":AdminEXAID", OracleDbType.Int32, id, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input),
                    new OracleParameter(":OPTimeStamp", OracleDbType.TimeStamp, opTimeStamp, ParameterDirection.Input),
                    new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // Returns the number of rows updated. Since the id is matched exactly, this is 0
                // or 1.
                int i = iTransaction.ExecuteNonQuery(sql, param);
                ServiceResultEntity result = new ServiceResultEntity();
                // Zero rows means the id is unknown or not the caller's, or the timestamp no longer
                // matches. The transaction is left uncommitted.
                if (i <= 0)
                {
                    result.Status = ServiceResultStatus.ExecFailed;
                    return result;
                }
                // Commit is reached only when a row was disabled. The returned result then keeps
                // its default Status.
                iTransaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // Rolls back only if the connection is still open. If the transaction was never
                // created, there is nothing to undo.
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Rollback();
                }
                // After the rollback, the exception is rethrown to the caller.
                throw ex;
            }
            finally
            {
                // The connection is released on every path, including the ExecFailed return that
                // skips Commit.
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴审核通过
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static ServiceResultEntity AuditAdminEXA(string ids, AuditStatus auditStatus, SUserInfo sUserInfo)
        {
            // Null until created. The rollback and disconnect blocks check for null.
            IDBTransaction iTransaction = null;
            try
            {
                iTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
                // The list is matched as text rather than with IN, so one bound parameter carries
                // any number of ids. Only rows still at AuditStatus 0 are changed, so records that
                // were already audited are skipped and not audited a second time, and so are
                // records that the caller may not see in GetAdminEXA.
                string sql = @"update TP_PAD_AdminEXA a set a.AuditStatus = :AuditStatus, a.Auditor=:UpdateUserID,a.AuditlDate=sysdate, a.UpdateUserID=:UpdateUserID  where INSTR(:AdminEXAIDs, ',' || a.AdminEXAID || ',') > 0 and a.AuditStatus=0
   and a.AccountID = :AccountID
   AND (a.CreateUserID = :UpdateUserID OR EXISTS (SELECT UP.PurviewID
          FROM TP_MST_UserPurview UP
         WHERE UP.PurviewType = '4' AND (UP.PurviewID = a.CreateUserID OR UP.PurviewID = -1)
           AND UP.UserId = :UpdateUserID))";
                // Wraps the list in commas so that the first and last ids also have a delimiter on
                // both sides. For example, "3,15" becomes ",3,15,": row 15 builds ",15," and is
                // matched, while row 1 builds ",1," and is not, even though "15" contains "1".
                // Spaces break the match, because "3, 15" gives ", 15,", which does not contain
                // ",15,".
                ids = "," + ids + ",";
                // The whole id list travels in one Varchar2 parameter, so its length is limited by
                // the column type of the bind variable, not by a count of ids.
                OracleParameter[] param = new OracleParameter[] {
                    new OracleParameter(":AdminEXAIDs", OracleDbType.Varchar2, ids, ParameterDirection.Input),
                    new OracleParameter(":UpdateUserID", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input),
                     new OracleParameter(":AuditStatus", OracleDbType.Int32, (int)auditStatus, ParameterDirection.Input),
                     new OracleParameter(":AccountID", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // Counts only rows that were pending and visible to the caller. Other ids in the
                // list are ignored silently.
                int i = iTransaction.ExecuteNonQuery(sql, param);
                ServiceResultEntity result = new ServiceResultEntity();
                // ErrorData is returned only when no listed record changed. If any of them
                // changed, the call commits and reports success, with no sign of which ids were
                // skipped.
                if (i <= 0)
                {
                    result.Status = ServiceResultStatus.ErrorData;
                    return result;
                }
                iTransaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴增加
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity AddAdminEXA(AdminEXAEntity entity, SUserInfo sUserInfo)
        {
            IDBTransaction iTransaction = null;
            try
            {
                iTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
                // adminexaid is inserted as null, so this method does not produce an id. ValueFlag
                // is fixed to '1' (active) and SettlementFlag to '0'. Both timestamps come from
                // sysdate, and :createuserid fills both the creator and updater columns.
                // OPTimeStamp is not set by this statement.
                string sql = @"insert into tp_pad_adminexa
  (adminexaid,
   staffid,
   adminexatypeid,
   amount,
   remarks,
   auditstatus,
   accountid,
   valueflag,
   settlementflag,
   createtime,
   createuserid,
   updatetime,
   updateuserid)
values
  (null,
   :staffid,
   :adminexatypeid,
   :amount,
   :remarks,
   :auditstatus,
   :accountid,
   '1',
   '0',
   sysdate,
   :createuserid,
   sysdate,
   :createuserid)";
                // Values come straight from the entity. StaffID and AdminEXATypeID are bound as
                // given, and Amount is bound as Decimal.
                OracleParameter[] param = new OracleParameter[]{
                    new OracleParameter(":staffid", OracleDbType.Int32, entity.StaffID, ParameterDirection.Input),
                    new OracleParameter(":adminexatypeid", OracleDbType.Int32, entity.AdminEXATypeID, ParameterDirection.Input),
                    new OracleParameter(":amount", OracleDbType.Decimal, entity.Amount, ParameterDirection.Input),
                     new OracleParameter(":remarks", OracleDbType.NVarchar2, entity.Remarks, ParameterDirection.Input),
                     new OracleParameter(":auditstatus", OracleDbType.Int32, 0, ParameterDirection.Input),//默认状态为0
                     new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input),
                     new OracleParameter(":createuserid", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input)
                };
                // An insert of one VALUES row reports 1 on success.
                int i = iTransaction.ExecuteNonQuery(sql, param);
                ServiceResultEntity result = new ServiceResultEntity();
                // When no row is reported as inserted, the method returns ErrorData without
                // committing.
                if (i <= 0)
                {
                    result.Status = ServiceResultStatus.ErrorData;
                    return result;
                }
                // Commits the new row. The result keeps its default Status, and the new id is not
                // returned.
                iTransaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Disconnect();
                }
            }
        }

        /// <summary>
        /// 质检人员提成补贴编辑
        /// </summary>
        /// <param name="dt">必须包括全部更新字段</param>
        /// <param name="sUserInfo"></param>
        /// <returns></returns>
        public static ServiceResultEntity EditAdminEXA(DataTable dt, SUserInfo sUserInfo)
        {
            // A null or empty table is rejected before any connection is created. Only the first
            // row is used later, so any further rows are ignored.
            if (dt == null || dt.Rows.Count == 0)
            {
                ServiceResultEntity result1 = new ServiceResultEntity();
                result1.Status = ServiceResultStatus.ErrorData;
                return result1;
            }
            // Null until created, which the catch and finally blocks rely on.
            IDBTransaction iTransaction = null;
            try
            {
                iTransaction = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
                // The edit only applies to rows that are still pending (AuditStatus 0), still
                // active and carry the same timestamp that was read. A record that is audited,
                // disabled, changed by someone else or not visible to the caller in GetAdminEXA is
                // left as it is, and the method reports ExecFailed.
                string sql = @"update tp_pad_adminexa
   set staffid        = :staffid,
       adminexatypeid = :adminexatypeid,
       amount         = :amount,
       remarks        = :remarks,
       updateuserid   = :updateuserid
 where adminexaid = :adminexaid
   and auditstatus    = 0
   and optimestamp    = :optimestamp
   and valueflag      = '1'
   and accountid      = :accountid
   and (createuserid = :updateuserid or exists (select up.purviewid
          from tp_mst_userpurview up
         where up.purviewtype = '4' and (up.purviewid = tp_pad_adminexa.createuserid or up.purviewid = -1)
           and up.userid = :updateuserid))";
                // Each value is read by column name from the first row. A missing column makes the
                // DataRow indexer throw, and the catch block then rolls back and rethrows. The
                // table must carry the optimestamp value that was read, or the timestamp condition
                // matches nothing. The subquery refers to tp_pad_adminexa.createuserid by table
                // name because the statement uses no alias.
                OracleParameter[] param = new OracleParameter[]{
                    new OracleParameter(":adminexaid", OracleDbType.Int32, dt.Rows[0]["adminexaid"], ParameterDirection.Input),
                    new OracleParameter(":staffid", OracleDbType.Int32, dt.Rows[0]["staffid"], ParameterDirection.Input),
                    new OracleParameter(":adminexatypeid", OracleDbType.Int32,dt.Rows[0]["adminexatypeid"], ParameterDirection.Input),
                    new OracleParameter(":amount", OracleDbType.Decimal, dt.Rows[0]["amount"], ParameterDirection.Input),
                     new OracleParameter(":remarks", OracleDbType.NVarchar2, dt.Rows[0]["remarks"], ParameterDirection.Input),
                    new OracleParameter(":updateuserid", OracleDbType.Int32, sUserInfo.UserID, ParameterDirection.Input),
                     new OracleParameter(":optimestamp", OracleDbType.TimeStamp, dt.Rows[0]["optimestamp"], ParameterDirection.Input),
                     new OracleParameter(":accountid", OracleDbType.Int32, sUserInfo.AccountID, ParameterDirection.Input)
                };
                // At most one row can match, because adminexaid is compared exactly.
                int i = iTransaction.ExecuteNonQuery(sql, param);
                ServiceResultEntity result = new ServiceResultEntity();
                if (i <= 0)
                {
                    result.Status = ServiceResultStatus.ExecFailed;
                    return result;
                }
                // Commits the single edited row. The result keeps its default Status.
                iTransaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // Rolls back if the connection is still open, then rethrows. The finally block
                // below disconnects in every case.
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (iTransaction != null && iTransaction.ConnState == ConnectionState.Open)
                {
                    iTransaction.Disconnect();
                }
            }
        }
    }
}
