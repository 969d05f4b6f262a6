/*
 * Status sets for users, cases, qualifications and payments; members number from zero in declared
 * order, so reordering changes their values.
 */
namespace GarsaLia.Configurations
{
    public enum UserStatuses
    {
        Inactive, Active, Pending, Rejected, Blocked, Invited
    }    
    
    public enum CaseVerificationStatuses
    {
        UnVerified, Verified
    }

    public enum CaseStatuses
    {
        Pending, Finalized
    }

    public enum QualificationStatuses
    {
        UnQualified, Qualified, StandBy, Verified
    }

    public enum PaymentStatuses
    {
        UnPaid, Paid
    }
}
