/*
 * Lists three classification values: confidential, private and public.
 */
namespace CalDav
{
    public enum Classes
    {
        CONFIDENTIAL,
        PRIVATE,
        PUBLIC
    }
}
