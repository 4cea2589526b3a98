namespace Brisalin.LANLEVO.PRD.Service.DataModels
{
    /// <summary>
    /// The calling user: every call is scoped to the account.
    /// </summary>
    public class SUserInfo
    {
        public string AccountID { get; set; }
        public int UserID { get; set; }
    }
}
