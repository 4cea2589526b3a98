/*
 * Carries pay-plan settings and quality-staff commission records, with no behaviour of their own.
 * The classes nest: a piecework tactic holds wage rows, and each wage row holds graded quality
 * tiers. A quality-assessment tactic holds entries by wage type, each with its reward tiers.
 */
using System.Collections.Generic;

namespace Brisalin.LANLEVO.PRD.WCF.DataModels.PAMModule
{
    /// <summary>
    /// A piecework tactic. PayPlanName carries the tactic's name.
    /// </summary>
    public class PieceworkEntity
    {
        public int? PieceTacticsID { get; set; }
        public int? PayPlanID { get; set; }
        public string PayPlanName { get; set; }
        public int PieceType { get; set; }
        public decimal PieceCoefficient { get; set; }
        public int DamageFlag { get; set; }
        public decimal DamageCoefficient { get; set; }
        public int UnqualifiedFlag { get; set; }
        public decimal UnqualifiedCoefficient { get; set; }
        public int QualifiedFlag { get; set; }
        public decimal QualifiedCoefficient { get; set; }
        /// <summary>Comma-separated procedure ids.</summary>
        public string PieceProcedureIDS { get; set; }
        /// <summary>Comma-separated procedure ids.</summary>
        public string QualityBaseProcedureIDS { get; set; }
        /// <summary>
        /// These are the tactic's wage rows, each naming its wage type by WagesTypeID.
        /// </summary>
        public List<WagesEntity> wagesentity { get; set; }
    }

    public class WagesEntity
    {
        public int WagesTypeID { get; set; }
        public decimal StandardWages { get; set; }
        public decimal DamageSubsidyRate { get; set; }
        public decimal DamageSubsidy { get; set; }
        public decimal RSuperiorCoefficient { get; set; }
        public decimal RQualifiedCoefficient { get; set; }
        public decimal RepairSubsidyRate { get; set; }
        public decimal RepairSubsidy { get; set; }
        /// <summary>
        /// These are the graded quality tiers of this wage type.
        /// </summary>
        public List<QualityWagesEntity> qualitywagesentity { get; set; }
    }

    public class QualityWagesEntity
    {
        public int WagesTypeID { get; set; }
        public decimal QualityRate { get; set; }
        public decimal Balance { get; set; }
        public decimal QualityWages { get; set; }
    }

    /// <summary>
    /// A quality-assessment tactic; QualityASSTacticsID 0 is a new one.
    /// </summary>
    public class QualityASS
    {
        public int QualityASSTacticsID { get; set; }
        public int? PayPlanID { get; set; }
        public string QualityTacticsName { get; set; }
        public int DefectFine { get; set; }
        /// <summary>
        /// These are entries by wage type, each carrying its own reward tiers.
        /// </summary>
        public List<QualityGoods> qualityGoods { get; set; }
    }

    public class QualityGoods
    {
        public int WagesTypeID { get; set; }
        public List<QualityReward> qualityReward { get; set; }
    }

    public class QualityReward
    {
        /// <summary>
        /// These repeat the ids of the tactic and wage entry that hold this reward.
        /// </summary>
        public int QualityASSTacticsID { get; set; }
        public int WagesTypeID { get; set; }
        public decimal QualityRate { get; set; }
        public decimal QualityReward2 { get; set; }
    }

    /// <summary>
    /// A quality-staff commission record, or the filters of a search for them.
    /// </summary>
    public class AdminEXAEntity
    {
        /// <summary>
        /// As a search filter, a null field does not narrow the result. AdminEXATests list every
        /// record with a new, empty entity, and narrow by staff, type, audit status, settlement
        /// flag and part of Remarks.
        /// </summary>
        public int? StaffID { get; set; }
        public int? AdminEXATypeID { get; set; }
        /// <summary>
        /// Amount is not nullable, so a filter always carries one. The tests' searches leave it at
        /// 0 and still match records of 100 and 50.
        /// </summary>
        public decimal Amount { get; set; }
        public string Remarks { get; set; }
        public int? AuditStatus { get; set; }
        public string SettlementFlag { get; set; }
    }
}
