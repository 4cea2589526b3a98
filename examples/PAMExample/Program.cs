// Saves a wage type for account 1, then prints the account's pay plans and active wage types.
// The database is the one PAM_CONNECTION_STRING names.
using System;
using System.Data;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Brisalin.LANLEVO.PRD.Service.PAMModuleService;

SUserInfo user = new SUserInfo { AccountID = "1", UserID = 1 };

DataTable wagesTypes = new DataTable();
wagesTypes.Columns.Add("WagesTypeName");
wagesTypes.Columns.Add("ValueFlag");
wagesTypes.Rows.Add("Moulding " + DateTime.Now.ToString("HHmmss"), "1");
Console.WriteLine("SavetJobsData: " + PAMModuleDAL.SavetJobsData(wagesTypes, user));

Print("Pay plans", PAMModuleLogic.GetPayPlan(user));
Print("Wage types", PAMModuleLogic.GetWagesType(null, user));

static void Print(string title, DataSet result)
{
    Console.WriteLine(title + ":");
    foreach (DataRow row in result.Tables[0].Rows)
    {
        Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
    }
}
