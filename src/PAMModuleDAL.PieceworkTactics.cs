/*
 * Saves one piecework tactic to Oracle inside a single transaction: its header row, its procedure
 * list, and its wage and quality-wage tables. SavePiecework picks the insert or update branch by
 * whether the entity already carries a PieceTacticsID. In both branches it writes the
 * TP_PAT_Piecework header before the child rows in TP_PAT_PIECEPROCEDURE, TP_PAT_Wages and
 * TP_PAT_QualityWages, all keyed by the same tactic id. Duplicate checks run through the same
 * transaction, so they see rows written earlier in the call. A duplicate ends in a rollback and a
 * negative code; otherwise the work is committed and a running count is returned.
 */
using System;
using System.Linq;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Oracle.DataAccess.Client;
using System.Data;
using Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule;

namespace Brisalin.LANLEVO.PRD.Service.PAMModuleService
{
  public  partial class PAMModuleDAL
    {
      /// <summary>
      /// Returns -1 when another tactic of the same account already uses the PayPlanID, and -3 when
      /// a quality-wage entry repeats a QualityRate and WagesTypeID for the tactic. Otherwise it
      /// returns the sum of every ExecuteNonQuery result in the call. Example: a new tactic with
      /// two procedure ids and one wage row without quality rows, where each insert returns 1,
      /// gives 1 + 2 + 1 = 4. Exceptions are rolled back and rethrown.
      /// </summary>
      public static int SavePiecework(PieceworkEntity pieceworkendity, SUserInfo sUserInfo)
      { 
          // The transaction object owns the connection for the whole call, and every query and
          // write below goes through it, so one Rollback or Commit covers all of them.
          IDBTransaction idbt = ClsDbFactory.CreateDBTransaction(DataBaseType.Oracle, DataManager.ConnectionString);
          // Connect is inside the try, so a failed connect also reaches the catch, which only
          // rolls back when the connection reports Open.
          try
          {
              // Running total of ExecuteNonQuery results; it is replaced by -1 or -3 when a
              // duplicate is found.
              int iret = 0;
              idbt.Connect();
              #region SQL
              // Reused for every statement in turn; each assignment below replaces the previous
              // SQL text.
              string sqlinsert = string.Empty;

              #endregion

              // Rebuilt before each statement, except in the update branch, where the three
              // deletes share one array holding only the tactic id.
              OracleParameter[] objParameters = null;
              // Set when a duplicate is found. At the end it decides between Rollback and Commit
              // and forces the -3 return.
              bool IsRepeat=false;


              // A null PieceTacticsID means the tactic is new: an id is drawn from a sequence and
              // every row is inserted. Otherwise the existing header is updated, and its child
              // rows are deleted and written again.
              if (pieceworkendity.PieceTacticsID == null)
              {
                  // The plan check is skipped when there is no PayPlanID, so several tactics
                  // without a plan can be saved for one account.
                  if (pieceworkendity.PayPlanID != null)
                  {
                      #region 是否已经存在薪资策略
                      // Looks for a tactic already tied to this pay plan within the caller's
                      // account; the check is scoped by account, not across the whole table.
                      sqlinsert = "select 1 from  TP_PAT_Piecework where PayPlanID=:PayPlanID and AccountID=:AccountID ";

                      objParameters = new OracleParameter[] { 
                                new OracleParameter(":PayPlanID",pieceworkendity.PayPlanID),
                                     new OracleParameter(":AccountID",sUserInfo.AccountID)
                          };

                      DataSet dataset = idbt.GetSqlResultToDs(sqlinsert,objParameters);

                      // A non-null DataSet is taken to hold at least one table. Any returned row
                      // means another tactic of this account already uses the plan.
                      if (dataset != null && dataset.Tables[0].Rows.Count > 0)
                      {
                          IsRepeat = true;
                          iret = -1;
                          // Nothing has been written yet on this path, so the rollback only ends
                          // the transaction before -1 is returned.
                          idbt.Rollback();
                          idbt.Disconnect();
                          return iret;
                      }
                      #endregion
                  }

                  #region 插入技术系数
                // Oracle sequences are not transactional, so the value drawn here stays used even
                // if the transaction later rolls back, which can leave gaps in tactic ids.
                string sqlseq = "select SEQ_PAT_Piecework_ID.nextval from dual";
                  // The id is kept as a string and bound as the tactic id for the header and every
                  // child row of this new tactic.
                  string iseq = idbt.GetSqlResultToStr(sqlseq);
                  #region 插入计件策略
                  // The header row is written first, and every child row below reuses its id
                  // within the same transaction.
                  sqlinsert =
                             @"insert into TP_PAT_Piecework
                                  (
                                    PieceTacticsID,
                                    PayPlanID,
                                    PieceType,
                                    PieceCoefficient,
                                    DamageFlag,
                                    DamageCoefficient,
                                    UnqualifiedFlag,
                                    UnqualifiedCoefficient,
                                    QualifiedFlag,
                                    QualifiedCoefficient,
                                    AccountID,
                                    CreateUserID,
                                    UpdateUserID,
                                    PieceTacticsName
                                  ) values
                                 (
                                    :PieceTacticsID,
                                    :PayPlanID,
                                    :PieceType,
                                    :PieceCoefficient,
                                    :DamageFlag,
                                    :DamageCoefficient,
                                    :UnqualifiedFlag,
                                    :UnqualifiedCoefficient,
                                    :QualifiedFlag,
                                    :QualifiedCoefficient,
                                    :AccountID,
                                    :CreateUserID,
                                    :UpdateUserID,
                                    :PieceTacticsName
                                 )";

                  // PieceTacticsName is filled from PayPlanName, and CreateUserID and UpdateUserID
                  // both come from the current user. AccountID ties the tactic to the account that
                  // the plan check filters on.
                  objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID",iseq)      ,
                              new OracleParameter(":PayPlanID", pieceworkendity.PayPlanID),
                              new OracleParameter(":PieceType",pieceworkendity.PieceType),
                              new OracleParameter(":PieceCoefficient",pieceworkendity.PieceCoefficient),
                              new OracleParameter(":DamageFlag",pieceworkendity.DamageFlag),
                              new OracleParameter(":DamageCoefficient",pieceworkendity.DamageCoefficient),
                              new OracleParameter(":UnqualifiedFlag",pieceworkendity.UnqualifiedFlag),
                              new OracleParameter(":UnqualifiedCoefficient",pieceworkendity.UnqualifiedCoefficient),
                              new OracleParameter(":QualifiedFlag",pieceworkendity.QualifiedFlag),
                              new OracleParameter(":QualifiedCoefficient",pieceworkendity.QualifiedCoefficient),
                              new OracleParameter(":AccountID",sUserInfo.AccountID),
                              new OracleParameter(":CreateUserID",sUserInfo.UserID),
                              new OracleParameter(":UpdateUserID",sUserInfo.UserID),
                              new OracleParameter(":PieceTacticsName",pieceworkendity.PayPlanName)
                          };

                  // Adds the header insert result to the running total.
                  iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                  #endregion

                  #region 插入基础工序明细
                  //现场巡检工程
                  sqlinsert =
                           @"insert into TP_PAT_PIECEPROCEDURE
                                (
                                    PIECETACTICSID,
                                    PROCEDUREID,
                                    PROCEDUREFLAG
                                ) values
                                (
                                    :PIECETACTICSID,
                                    :PROCEDUREID,
                                    :PROCEDUREFLAG
                                )";

                  // A null or empty list writes no procedure rows. The flag value 1 separates this
                  // list from the second list, which is stored in the same table with flag 2.
                  if (!string.IsNullOrEmpty(pieceworkendity.PieceProcedureIDS))
                   {
                      
                          // Split keeps empty elements and does not trim, so "3,,5" gives three
                          // rows, the middle one with an empty PROCEDUREID, and " 5" is passed
                          // with its leading space.
                          string[] str = pieceworkendity.PieceProcedureIDS.Split(',');
                          for (int i = 0; i < str.Length; i++)
                          {
                              // Each id gets its own parameter array; only PROCEDUREID changes
                              // between iterations.
                              objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID",iseq),
                              new OracleParameter(":PROCEDUREID",str[i]),
                              new OracleParameter(":PROCEDUREFLAG",1)
                          };

                              iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                          }
                      
                  }
                  //质量抽检工程
                  sqlinsert =
                           @"insert into TP_PAT_PIECEPROCEDURE
                                (
                                    PIECETACTICSID,
                                    PROCEDUREID,
                                    PROCEDUREFLAG
                                ) values
                                (
                                    :PIECETACTICSID,
                                    :PROCEDUREID,
                                    :PROCEDUREFLAG
                                )";

                  // Same table and statement as above; only the flag differs, so PROCEDUREFLAG is
                  // the only column that tells the two lists apart.
                  if (!string.IsNullOrEmpty(pieceworkendity.QualityBaseProcedureIDS))
                  {

                      // As with the first list, empty elements between commas are kept and passed
                      // on as ids.
                      string[] str = pieceworkendity.QualityBaseProcedureIDS.Split(',');
                      for (int i = 0; i < str.Length; i++)
                      {
                          objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID",iseq),
                              new OracleParameter(":PROCEDUREID",str[i]),
                              new OracleParameter(":PROCEDUREFLAG",2)
                          };

                          // Each procedure insert adds its result to the running total, so a list
                          // of n ids contributes n calls.
                          iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                      }

                  }
                  #endregion

                  #region 插入薪资系数和树桩系数
                  //薪资系数
                  if (pieceworkendity.wagesentity != null)
                  {
                      // Each wage entry gets one TP_PAT_Wages row, followed at once by its own
                      // quality-wage rows, so the rows of one entry are written together.
                      foreach (WagesEntity wagesEn in pieceworkendity.wagesentity)
                      {
                          sqlinsert =
                                   @"insert into TP_PAT_Wages
                                    (
                                        PieceTacticsID,
                                        WagesTypeID,
                                        StandardWages,
                                        DamageSubsidyRate,
                                        DamageSubsidy,
                                        RSuperiorCoefficient,
                                        RQualifiedCoefficient,
                                        RepairSubsidyRate,
                                        RepairSubsidy
                                    ) values
                                    (
                                        :PieceTacticsID,
                                        :WagesTypeID,
                                        :StandardWages,
                                        :DamageSubsidyRate,
                                        :DamageSubsidy,
                                        :RSuperiorCoefficient,
                                        :RQualifiedCoefficient,
                                        :RepairSubsidyRate,
                                        :RepairSubsidy
                                    )
                                    ";
                          // Only the tactic id comes from outside the wage entry. All other values
                          // are bound as given, with no range checks here.
                          objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID",iseq),
                              new OracleParameter(":WagesTypeID",wagesEn.WagesTypeID),
                              new OracleParameter(":StandardWages",wagesEn.StandardWages),
                              new OracleParameter(":DamageSubsidyRate",wagesEn.DamageSubsidyRate),
                              new OracleParameter(":DamageSubsidy",wagesEn.DamageSubsidy),
                              new OracleParameter(":RSuperiorCoefficient",wagesEn.RSuperiorCoefficient),
                              new OracleParameter(":RQualifiedCoefficient",wagesEn.RQualifiedCoefficient),
                              new OracleParameter(":RepairSubsidyRate",wagesEn.RepairSubsidyRate),
                              new OracleParameter(":RepairSubsidy",wagesEn.RepairSubsidy)
                          };

                          iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);

                          #region 树桩系数
                          // A null quality list writes no quality rows for this wage entry, but
                          // the wage row itself has already been written.
                          if (wagesEn.qualitywagesentity != null)
                          {
                              foreach (QualityWagesEntity qualityWagesEns in wagesEn.qualitywagesentity)
                              {

                                  // Runs inside the open transaction, so it also finds rows
                                  // inserted earlier in this call. A new tactic has no older rows
                                  // under its id, so a match means the submitted data repeats a
                                  // QualityRate and WagesTypeID.
                                  sqlinsert = "select 1 from  TP_PAT_QualityWages where QualityRate=:QualityRate and WagesTypeID=:WagesTypeID and PieceTacticsID=:PieceTacticsID";

                                  // WagesTypeID is read from the quality entry itself, not from
                                  // the enclosing wage entry, so the two values can differ.
                                  objParameters = new OracleParameter[] { 
                                new OracleParameter(":QualityRate",qualityWagesEns.QualityRate),
                                     new OracleParameter(":WagesTypeID",qualityWagesEns.WagesTypeID),
                                      new OracleParameter(":PieceTacticsID",iseq)
                          };

                                  DataSet dataset = idbt.GetSqlResultToDs(sqlinsert, objParameters);

                                  // Same assumption as the plan check: a non-null DataSet is taken
                                  // to hold a table, and any row counts as a repeat.
                                  if (dataset != null && dataset.Tables[0].Rows.Count > 0)
                                  {
                                      IsRepeat = true;
                                      iret = -3;
                                      // break leaves only the inner loop. The outer loop keeps
                                      // inserting the remaining wage entries, but IsRepeat makes
                                      // the end of the method roll all of it back and return -3.
                                      break;
                                  }
                                  else
                                  {
                                      // Reached only when no row with this rate, wage type and
                                      // tactic exists yet in the transaction.
                                      sqlinsert =
                                        @"insert into TP_PAT_QualityWages
                                    (
                                        PieceTacticsID,
                                        WagesTypeID,
                                        QualityRate,
                                        Balance,
                                        QualityWages
                                    ) values
                                    (
                                        :PieceTacticsID,
                                        :WagesTypeID,
                                        :QualityRate,
                                        :Balance,
                                        :QualityWages
                                    )
                                    ";

                                      // Balance and QualityWages are stored as given for this rate
                                      // and wage type.
                                      objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID",iseq),
                              new OracleParameter(":WagesTypeID",qualityWagesEns.WagesTypeID),
                              new OracleParameter(":QualityRate",qualityWagesEns.QualityRate),
                              new OracleParameter(":Balance",qualityWagesEns.Balance),
                              new OracleParameter(":QualityWages",qualityWagesEns.QualityWages)
                          };

                                      iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                                  }

                              }
                          }
                          #endregion

                      }
                  }
                  #endregion

                  #endregion
              }
              else
              {
                   // As for a new tactic, the plan check only runs when a PayPlanID is supplied.
                   if(pieceworkendity.PayPlanID != null)
                  {
                      #region 是否已经存在计件策略
                      // Excludes this tactic's own row, so saving a tactic with its unchanged plan
                      // is not treated as a duplicate; only another tactic of the same account
                      // counts.
                      sqlinsert = "select 1 from  TP_PAT_Piecework where PayPlanID=:PayPlanID and AccountID=:AccountID  and PieceTacticsID<>:PieceTacticsID";

                      objParameters = new OracleParameter[] { 
                                new OracleParameter(":PayPlanID",pieceworkendity.PayPlanID),
                                     new OracleParameter(":AccountID",sUserInfo.AccountID),
                                     new OracleParameter(":PieceTacticsID",pieceworkendity.PieceTacticsID)
                          };

                      DataSet dataset = idbt.GetSqlResultToDs(sqlinsert, objParameters);

                      // Any row here belongs to a different tactic of the same account.
                      if (dataset != null && dataset.Tables[0].Rows.Count > 0)
                      {
                          IsRepeat = true;
                          iret = -1;
                          // No write has happened yet in this branch, so the rollback only
                          // releases the transaction before -1 is returned.
                          idbt.Rollback();
                          idbt.Disconnect();
                          return iret;
                      }
                      #endregion
                  } 
                   // Updates the header in place. CreateUserID and AccountID are not in the SET
                   // list, so the creator and account recorded at insert stay as they were.
                   sqlinsert = @" update TP_PAT_Piecework
                                  set 
                                    PieceTacticsID=:PieceTacticsID,
                                    PayPlanID=:PayPlanID,
                                    PieceType=:PieceType,
                                   
                                    PieceCoefficient=:PieceCoefficient,
                                    DamageFlag=:DamageFlag,
                                    DamageCoefficient=:DamageCoefficient,
                                    UnqualifiedFlag=:UnqualifiedFlag,
                                    UnqualifiedCoefficient=:UnqualifiedCoefficient,
                                    QualifiedFlag=:QualifiedFlag,
                                    QualifiedCoefficient=:QualifiedCoefficient,
                                   
                                    UpdateUserID=:UpdateUserID,
                                    PieceTacticsName=:PieceTacticsName
                                    where PieceTacticsID=:PieceTacticsID
                                    ";
                  // UpdateUserID records the current user, and PieceTacticsName is again taken
                  // from PayPlanName.
                  objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID),
                              new OracleParameter(":PayPlanID", pieceworkendity.PayPlanID),
                              new OracleParameter(":PieceType",pieceworkendity.PieceType),
                              new OracleParameter(":PieceCoefficient",pieceworkendity.PieceCoefficient),
                              new OracleParameter(":DamageFlag",pieceworkendity.DamageFlag),
                              new OracleParameter(":DamageCoefficient",pieceworkendity.DamageCoefficient),
                              new OracleParameter(":UnqualifiedFlag",pieceworkendity.UnqualifiedFlag),
                              new OracleParameter(":UnqualifiedCoefficient",pieceworkendity.UnqualifiedCoefficient),
                              new OracleParameter(":QualifiedFlag",pieceworkendity.QualifiedFlag),
                              new OracleParameter(":QualifiedCoefficient",pieceworkendity.QualifiedCoefficient),
                              new OracleParameter(":UpdateUserID",sUserInfo.UserID),
                              new OracleParameter(":PieceTacticsName",pieceworkendity.PayPlanName)
                          };
                  // If no row has this PieceTacticsID, the update adds 0 to the total, and the
                  // method still goes on to rewrite the child rows for that id.
                  iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);

                  // Child rows are replaced, not merged. All wage, quality-wage and procedure rows
                  // for the tactic are deleted and rebuilt from the entity, so any entry missing
                  // from the entity is gone after commit.
                  sqlinsert = "delete from TP_PAT_Wages where PieceTacticsID=:PieceTacticsID";
                  // This one-parameter array is reused by the next two deletes, which bind the
                  // same tactic id.
                  objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID)
                          };
                  // Deleted row counts are added to the total as well, so the update branch counts
                  // removed and written rows alike. Example: removing three wage rows and writing
                  // three back adds 6 for the wage table alone.
                  iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);

                  // Quality wages are cleared before they are rebuilt, so the duplicate check
                  // further down only compares against rows written in this call.
                  sqlinsert = "delete from TP_PAT_QualityWages where PieceTacticsID=:PieceTacticsID";
                  iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);

                  // Clears both procedure lists at once, since the flag-1 and flag-2 rows share
                  // the table and the tactic id.
                  sqlinsert = "delete from TP_PAT_PIECEPROCEDURE where PieceTacticsID=:PieceTacticsID";
                  iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                  #region 插入基础工序明细
                  //现场巡检工程
                  sqlinsert =
                           @"insert into TP_PAT_PIECEPROCEDURE
                                (
                                    PIECETACTICSID,
                                    PROCEDUREID,
                                    PROCEDUREFLAG
                                ) values
                                (
                                    :PIECETACTICSID,
                                    :PROCEDUREID,
                                    :PROCEDUREFLAG
                                )";

                  // Same two-list procedure write as for a new tactic, bound to the existing id
                  // instead of a sequence value.
                  if (!string.IsNullOrEmpty(pieceworkendity.PieceProcedureIDS))
                  {

                      // As in the insert branch, empty elements between commas are kept and passed
                      // on as ids.
                      string[] str = pieceworkendity.PieceProcedureIDS.Split(',');
                      for (int i = 0; i < str.Length; i++)
                      {
                          objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID),
                              new OracleParameter(":PROCEDUREID",str[i]),
                              new OracleParameter(":PROCEDUREFLAG",1)
                          };

                          iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                      }

                  }
                  //质量抽检工程
                  sqlinsert =
                           @"insert into TP_PAT_PIECEPROCEDURE
                                (
                                    PIECETACTICSID,
                                    PROCEDUREID,
                                    PROCEDUREFLAG
                                ) values
                                (
                                    :PIECETACTICSID,
                                    :PROCEDUREID,
                                    :PROCEDUREFLAG
                                )";

                  // The second list is again written with flag 2 into the same table.
                  if (!string.IsNullOrEmpty(pieceworkendity.QualityBaseProcedureIDS))
                  {

                      string[] str = pieceworkendity.QualityBaseProcedureIDS.Split(',');
                      for (int i = 0; i < str.Length; i++)
                      {
                          objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID),
                              new OracleParameter(":PROCEDUREID",str[i]),
                              new OracleParameter(":PROCEDUREFLAG",2)
                          };

                          iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                      }

                  }
                  #endregion

                  #region 插入薪资系数和树桩系数
                  //薪资系数
                  if (pieceworkendity.wagesentity != null)
                  {
                      // Wage rows are rebuilt from the entity in the same order and shape as for a
                      // new tactic.
                      foreach (WagesEntity wagesEn in pieceworkendity.wagesentity)
                      {
                          sqlinsert =
                                   @"insert into TP_PAT_Wages
                                    (
                                        PieceTacticsID,
                                        WagesTypeID,
                                        StandardWages,
                                        DamageSubsidyRate,
                                        DamageSubsidy,
                                        RSuperiorCoefficient,
                                        RQualifiedCoefficient,
                                        RepairSubsidyRate,
                                        RepairSubsidy
                                    ) values
                                    (
                                        :PieceTacticsID,
                                        :WagesTypeID,
                                        :StandardWages,
                                        :DamageSubsidyRate,
                                        :DamageSubsidy,
                                        :RSuperiorCoefficient,
                                        :RQualifiedCoefficient,
                                        :RepairSubsidyRate,
                                        :RepairSubsidy
                                    )
                                    ";
                          // The existing tactic id from the entity replaces the sequence value
                          // used in the insert branch.
                          objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID),
                              new OracleParameter(":WagesTypeID",wagesEn.WagesTypeID),
                              new OracleParameter(":StandardWages",wagesEn.StandardWages),
                              new OracleParameter(":DamageSubsidyRate",wagesEn.DamageSubsidyRate),
                              new OracleParameter(":DamageSubsidy",wagesEn.DamageSubsidy),
                              new OracleParameter(":RSuperiorCoefficient",wagesEn.RSuperiorCoefficient),
                              new OracleParameter(":RQualifiedCoefficient",wagesEn.RQualifiedCoefficient),
                              new OracleParameter(":RepairSubsidyRate",wagesEn.RepairSubsidyRate),
                              new OracleParameter(":RepairSubsidy",wagesEn.RepairSubsidy)
                          };

                          iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);

                          #region 树桩系数
                          // A null quality list leaves this wage entry without quality rows after
                          // the earlier delete.
                          if (wagesEn.qualitywagesentity != null)
                          {
                              foreach (QualityWagesEntity qualityWagesEns in wagesEn.qualitywagesentity)
                              {

                                  // The old quality rows were deleted above, so this only finds
                                  // rows inserted earlier in this loop, which means a repeated
                                  // QualityRate and WagesTypeID within the submitted data.
                                  sqlinsert = "select 1 from  TP_PAT_QualityWages where QualityRate=:QualityRate and WagesTypeID=:WagesTypeID and PieceTacticsID=:PieceTacticsID";

                                  // As in the insert branch, WagesTypeID comes from the quality
                                  // entry rather than the wage entry.
                                  objParameters = new OracleParameter[] { 
                                new OracleParameter(":QualityRate",qualityWagesEns.QualityRate),
                                     new OracleParameter(":WagesTypeID",qualityWagesEns.WagesTypeID),
                                      new OracleParameter(":PieceTacticsID",pieceworkendity.PieceTacticsID)
                          };

                                  DataSet dataset = idbt.GetSqlResultToDs(sqlinsert, objParameters);

                                  if (dataset != null && dataset.Tables[0].Rows.Count > 0)
                                  {
                                      IsRepeat = true;
                                      iret = -3;
                                      // As in the insert branch, only the inner loop stops; the
                                      // rollback and the -3 return come from IsRepeat at the end.
                                      break;
                                  }
                                  else
                                  {
                                      sqlinsert =
                                        @"insert into TP_PAT_QualityWages
                                    (
                                        PieceTacticsID,
                                        WagesTypeID,
                                        QualityRate,
                                        Balance,
                                        QualityWages
                                    ) values
                                    (
                                        :PieceTacticsID,
                                        :WagesTypeID,
                                        :QualityRate,
                                        :Balance,
                                        :QualityWages
                                    )
                                    ";

                                      // Binds the existing tactic id together with the entry's own
                                      // wage type, rate, balance and wage.
                                      objParameters = new OracleParameter[] { 
                              new OracleParameter(":PieceTacticsID", pieceworkendity.PieceTacticsID),
                              new OracleParameter(":WagesTypeID",qualityWagesEns.WagesTypeID),
                              new OracleParameter(":QualityRate",qualityWagesEns.QualityRate),
                              new OracleParameter(":Balance",qualityWagesEns.Balance),
                              new OracleParameter(":QualityWages",qualityWagesEns.QualityWages)
                          };

                                      iret += idbt.ExecuteNonQuery(sqlinsert, objParameters);
                                  }

                              }
                          }
                          #endregion

                      }
                  }
                  #endregion
              }


              // IsRepeat can only be true here because of a quality-wage repeat, since plan
              // repeats return early. In that case every insert, update and delete made in this
              // call is undone.
              if (IsRepeat)
              {
                  idbt.Rollback();
                  idbt.Disconnect();
              }
              else
              {
                  // Commit makes the header and all child rows visible together.
                  idbt.Commit();
                  idbt.Disconnect();
              }
              // After the break sets iret to -3, later wage entries may still add to it, so -3 is
              // returned explicitly. Example: -3 followed by one more wage insert leaves iret at
              // -2, yet -3 is returned.
              return IsRepeat ? -3 : iret;

              
          }
          catch (Exception ex)
          {
              // Rollback is attempted only while the connection is open. If Connect itself failed,
              // nothing is undone, and the exception goes straight out.
              if (idbt.ConnState == ConnectionState.Open)
              {
                  idbt.Rollback();
                  idbt.Disconnect();
              }
              // The exception is rethrown to the caller after cleanup, so failures surface as
              // exceptions rather than as return codes.
              throw ex;
          }
      }
    }
}
