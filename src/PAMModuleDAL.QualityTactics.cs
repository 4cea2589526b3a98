/*
 * Saves a quality assessment scheme together with its wage-type rows and reward-rate rows inside
 * one Oracle transaction. A scheme ID of zero means a new scheme: an ID is drawn from a sequence,
 * and the header, goods and reward rows are inserted under it. A non-zero ID updates the header,
 * deletes the scheme's existing goods and reward rows, and reinserts them from the supplied
 * object. Before each reward insert, a lookup checks for a row with the same rate, wage type and
 * scheme ID. A hit rolls back the whole transaction and returns -3; otherwise the work is
 * committed and the summed affected-row counts are returned.
 */
using System;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using System.Data;
using Oracle.DataAccess.Client;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule;

using Brisalin.LANLEVO.PRD.Service.DataModels;

namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
    public partial class PAMModuleDAL
    {
        /// <summary>
        /// 新增质量考核方案
        /// </summary>
        /// <param name="qualityASS"></param>
        /// <returns></returns>
        public static int SaveQualityASS(QualityASS qualityASS, SUserInfo sUserInfo)
        {
            // The transaction object is created outside the try block so that both catch and
            // finally can reach it to roll back and disconnect; Connect must run before any
            // statement is issued.
            IDBTransaction dba = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
            try
            {
                // Sums the row counts from every ExecuteNonQuery; for example, a new scheme with
                // two wage types, each holding one reward, yields 1 + 2 + 2 = 5 when each insert
                // affects one row.
                int result = 0;
                dba.Connect();
                string strSql = "";
                OracleParameter[] oraPar = null;
                // Chooses between rollback and commit at the end, and forces a -3 return even
                // though later inserts may keep adding to result.
                bool IsRepeat = false;//查询到重复记录
                //先判断是insert还是update
                if (qualityASS.QualityASSTacticsID == 0)
                {
                    //生成方案ID
                    string StrSql = "select SEQ_PAT_QualityASS_ID.nextval from dual";
                    // The sequence value is kept as a string and reused as the key for the header,
                    // for every goods row and for every reward row of the new scheme.
                    string QualityASSTacticsID = dba.GetSqlResultToStr(StrSql, null);
                    //生成insert语句
                    strSql = @"insert into TP_PAT_QualityASS
                                  (
                                    QualityASSTacticsID,
                                    QualityTacticsName,
                                    PayPlanID,
                                    DefectFine,
                                    AccountID,
                                    CreateUserID,
                                    UpdateUserID
                                  ) values
                                 (
                                    :QualityASSTacticsID,
                                    :QualityTacticsName,
                                    :PayPlanID,
                                    :DefectFine,
                                    :AccountID,
                                    :CreateUserID,
                                    :UpdateUserID
                                 )";
                    oraPar = new OracleParameter[]{
                        new OracleParameter(":QualityASSTacticsID",QualityASSTacticsID),
                        new OracleParameter(":PayPlanID",qualityASS.PayPlanID),
                        new OracleParameter(":QualityTacticsName",qualityASS.QualityTacticsName),
                        new OracleParameter(":DefectFine",qualityASS.DefectFine),
                        new OracleParameter(":AccountID",sUserInfo.AccountID),
                        new OracleParameter(":CreateUserID",sUserInfo.UserID),
                        new OracleParameter(":UpdateUserID",sUserInfo.UserID)
                        };
                    result += dba.ExecuteNonQuery(strSql, oraPar);
                    //循环工序集合，生成归属工序insert语句
                    if (qualityASS.qualityGoods != null)
                    {
                        // Each goods entry becomes one TP_PAT_QualityGoods row linked to the new
                        // scheme ID; a null collection simply leaves the scheme with no goods or
                        // rewards.
                        foreach (QualityGoods item in qualityASS.qualityGoods)
                        {
                            strSql = @"insert into TP_PAT_QualityGoods
                                    (
                                        QualityASSTacticsID,
                                        WagesTypeID
                                    ) values
                                    (
                                        :PieceTacticsID,
                                        :WagesTypeID
                                    )
                                    ";
                            // The placeholder is named :PieceTacticsID, but it carries the new
                            // scheme ID into the QualityASSTacticsID column.
                            oraPar = new OracleParameter[]{
                        new OracleParameter(":PieceTacticsID",QualityASSTacticsID),
                        new OracleParameter(":WagesTypeID",item.WagesTypeID),
                        };
                            result += dba.ExecuteNonQuery(strSql, oraPar);
                            //循环奖励条件，生成奖励条件
                            if (item.qualityReward != null)
                            {
                                foreach (QualityReward item2 in item.qualityReward)
                                {
                                    // The lookup runs inside the same transaction, so it sees
                                    // reward rows inserted earlier in this call. For a brand-new
                                    // scheme, a hit therefore means the submitted data repeats a
                                    // rate for a wage type. The key uses the reward's own
                                    // WagesTypeID, not that of the enclosing goods entry.
                                    strSql = "select 1 from  TP_PAT_QualityReward where QualityRate=:QualityRate and WagesTypeID=:WagesTypeID and QualityASSTacticsID=:QualityASSTacticsID";
                                    oraPar = new OracleParameter[]{
                                     new OracleParameter(":QualityRate",item2.QualityRate),
                                     new OracleParameter(":WagesTypeID",item2.WagesTypeID),
                                     new OracleParameter(":QualityASSTacticsID",QualityASSTacticsID),
                                    };
                                    DataSet ds = dba.GetSqlResultToDs(strSql, oraPar);
                                    // A DataSet whose first table has any row counts as a
                                    // duplicate; a null DataSet counts as no duplicate.
                                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                                    {
                                        IsRepeat = true;
                                        result = -3;
                                        // break leaves only this goods entry's reward loop. The
                                        // outer loop goes on inserting further goods and rewards,
                                        // but the final rollback discards all of them.
                                        break;
                                    }
                                    strSql = @"insert into TP_PAT_QualityReward
                                    (
                                        QualityASSTacticsID,
                                        WagesTypeID,
                                        QualityRate,
                                        QualityReward
                                    ) values
                                    (
                                        :QualityASSTacticsID,
                                        :WagesTypeID,
                                        :QualityRate,
                                        :QualityReward
                                    )
                                    ";
                                    // The amount is read from QualityReward2 on the item and
                                    // stored in the QualityReward column.
                                    oraPar = new OracleParameter[]{
                                      new OracleParameter(":QualityASSTacticsID",QualityASSTacticsID),
                                      new OracleParameter(":WagesTypeID",item2.WagesTypeID),
                                      new OracleParameter(":QualityRate",item2.QualityRate),
                                      new OracleParameter(":QualityReward",item2.QualityReward2)
                                    };
                                    result += dba.ExecuteNonQuery(strSql, oraPar);
                                }
                            }

                        }
                    }
                }
                else
                {
                    //生成update语句
                    strSql = @" update TP_PAT_QualityASS
                                  set 
                                    PayPlanID=:PayPlanID,
                                    DefectFine=:DefectFine,
                                    QualityTacticsName=:QualityTacticsName,
                                    UpdateUserID=:UpdateUserID
                                    where QualityASSTacticsID=:QualityASSTacticsID
                                    ";
                    // Only the name, pay plan, defect fine and updater are rewritten; AccountID
                    // and CreateUserID keep their stored values.
                    oraPar = new OracleParameter[]{
                        new OracleParameter(":QualityASSTacticsID",qualityASS.QualityASSTacticsID),
                        new OracleParameter(":PayPlanID",qualityASS.PayPlanID),
                        new OracleParameter(":DefectFine",qualityASS.DefectFine),
                        new OracleParameter(":QualityTacticsName",qualityASS.QualityTacticsName),
                        new OracleParameter(":UpdateUserID",sUserInfo.UserID)
                        };
                    result += dba.ExecuteNonQuery(strSql, oraPar);
                    //先删除方案下的所有工序
                    strSql = "delete from TP_PAT_QualityGoods where QualityASSTacticsID=" + qualityASS.QualityASSTacticsID;
                    // The scheme ID is concatenated into the SQL text. The deleted row counts are
                    // added to result, so an update's return value includes removed rows:
                    // replacing 2 goods and 3 rewards with the same shape gives 1 + 2 + 3 + 2 + 3
                    // = 11.
                    result += dba.ExecuteNonQuery(strSql, oraPar);
                    //先删除方案下的所有奖励条件
                    strSql = "delete from TP_PAT_QualityReward where QualityASSTacticsID=" + qualityASS.QualityASSTacticsID;
                    // Because every reward row of the scheme is cleared first, the duplicate check
                    // below can only match repeats within the submitted object, not the old data.
                    result += dba.ExecuteNonQuery(strSql, oraPar);
                    //循环工序集合，生成归属工序insert语句
                    if (qualityASS.qualityGoods != null)
                    {
                        // Rebuilds the goods and reward rows under the existing scheme ID,
                        // mirroring the insert branch.
                        foreach (QualityGoods item in qualityASS.qualityGoods)
                        {
                            strSql = @"insert into TP_PAT_QualityGoods
                                    (
                                        QualityASSTacticsID,
                                        WagesTypeID
                                    ) values
                                    (
                                        :QualityASSTacticsID,
                                        :WagesTypeID
                                    )
                                    ";
                            oraPar = new OracleParameter[]{
                        new OracleParameter(":QualityASSTacticsID",qualityASS.QualityASSTacticsID),
                        new OracleParameter(":WagesTypeID",item.WagesTypeID),
                        };
                            result += dba.ExecuteNonQuery(strSql, oraPar);
                            //循环奖励条件，生成奖励条件
                            if (item.qualityReward != null)
                            {
                                foreach (QualityReward item2 in item.qualityReward)
                                {
                                    // Same duplicate rule as in the insert branch, keyed on the
                                    // existing scheme ID and the reward's own wage type.
                                    strSql = "select 1 from  TP_PAT_QualityReward where QualityRate=:QualityRate and WagesTypeID=:WagesTypeID and QualityASSTacticsID=:QualityASSTacticsID";
                                    oraPar = new OracleParameter[]{
                                     new OracleParameter(":QualityRate",item2.QualityRate),
                                     new OracleParameter(":WagesTypeID",item2.WagesTypeID),
                                     new OracleParameter(":QualityASSTacticsID",qualityASS.QualityASSTacticsID),
                                    };
                                    DataSet ds = dba.GetSqlResultToDs(strSql, oraPar);
                                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                                    {
                                        IsRepeat = true;
                                        result = -3;
                                        // Exits only the current reward loop; other goods entries
                                        // are still processed before the rollback discards them.
                                        break;
                                    }
                                    strSql = @"insert into TP_PAT_QualityReward
                                    (
                                        QualityASSTacticsID,
                                        WagesTypeID,
                                        QualityRate,
                                        QualityReward
                                    ) values
                                    (
                                        :QualityASSTacticsID,
                                        :WagesTypeID,
                                        :QualityRate,
                                        :QualityReward
                                    )
                                    ";
                                    oraPar = new OracleParameter[]{
                                      new OracleParameter(":QualityASSTacticsID",qualityASS.QualityASSTacticsID),
                                      new OracleParameter(":WagesTypeID",item2.WagesTypeID),
                                      new OracleParameter(":QualityRate",item2.QualityRate),
                                      new OracleParameter(":QualityReward",item2.QualityReward2)
                                    };
                                    result += dba.ExecuteNonQuery(strSql, oraPar);
                                }
                            }

                        }
                    }
                }
                // A rollback on a duplicate also undoes the header update and the deletes in the
                // update branch, so the previously stored goods and rewards survive.
                if (IsRepeat)
                {
                    dba.Rollback();
                    dba.Disconnect();
                }
                else
                {
                    dba.Commit();
                    dba.Disconnect();
                }

                // result already holds -3 at this point plus any later increments, so the flag is
                // needed to return exactly -3.
                return IsRepeat ? -3 : result;
            }
            catch (Exception ex)
            {
                // Rolls back only if the connection is still open, then rethrows so the caller
                // still sees the failure.
                if (dba.ConnState == ConnectionState.Open)
                {
                    dba.Rollback();
                    dba.Disconnect();
                }
                throw ex;
            }
            finally
            {
                // Runs after the return and after the catch as well. It acts only while the
                // connection still reports Open, rolling back anything uncommitted and
                // disconnecting.
                if (dba.ConnState == ConnectionState.Open)
                {
                    dba.Rollback();
                    dba.Disconnect();
                }
            }
        }
    }
}
