/*
 * Lists seven status values, from COMPLETED through DECLINED.
 */
namespace CalDav
{
    public enum Statuses
    {
        COMPLETED,
        CANCELED,
        TENTATIVE,
        NEEDS_ACTION,
        DRAFT,
        ACCEPTED,
        DECLINED
    }
}
