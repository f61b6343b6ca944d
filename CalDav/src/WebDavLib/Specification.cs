/*
 * Names eight protocol specifications, from plain WebDAV to sync tokens.
 */
namespace WebDavLib
{
    public enum Specification
    {
        WEBDAV,
        CALDAV,
        APPLEICAL,
        APPLECALLME,
        APPLEMOBILEME,
        CARDDAV,
        CALSVR,
        SYNCTOKEN
    }
}
