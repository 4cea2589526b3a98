using System.Data;
using Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels
{
    public class ServiceResultEntity
    {
        public ServiceResultStatus Status { get; set; }
        public DataSet Data { get; set; }
    }
}

namespace Brisalin.LANLEVO.PRD.Basics.BaseResources.Constant
{
    /// <summary>
    /// 0, the default, is success.
    /// </summary>
    public enum ServiceResultStatus
    {
        NotFound = 1,
        ExecFailed,
        ErrorData
    }
}

namespace Brisalin.LANLEVO.PRD.Basics.BaseResources
{
    /// <summary>
    /// The audit status a record is set to; its value is written as it is.
    /// </summary>
    public enum AuditStatus
    {
    }
}
