namespace CardDav.Response
{
    /// <summary>
    /// Result of reading an address book response; the client only creates it.
    /// </summary>
    public class CardDavResponse
    {
    }
}
