/*
 * Public-field record for an error reply: tag, codes, extra data and message.
 */
using System;

namespace TodoistLib.Models
{
    public class TodoistError
    {
        public string error_tag;
        public String error_code;
        public String http_code;
        public Object error_extra;
        public string error;
    }
}
