/*
 * Holds the token endpoint's fields; expires_in keeps an absolute local expiry time, not seconds.
 */
using System;

namespace DropBoxLib.Auth
{
    public class AccessTokenResponse
    {
        public string access_token;

        public string refresh_token;

        public string token_type;
        public DateTime expires_in;

        public string uid;
        public string account_id;

    }
}
