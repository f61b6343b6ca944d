/*
 * Lists six recurrence frequencies, from minutely up to yearly.
 */
namespace CalDav
{
    public enum Frequencies
    {
        Minutely,
        Hourly,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
