/*
 * Holds one name:value text line as a name, a value and an optional list of raw parameter strings,
 * and turns it back into text. It can be built by parsing a whole line or from separate parts.
 * Name and value are trimmed on every path that sets them. Parameters are kept as the caller's own
 * list, without copying.
 */
using System;

namespace torralia.core
{
    /// <summary>
    /// Property Library
    /// </summary>
    public class Property
    {
        private string name;
        private string value;
        private System.Collections.Generic.List<string> parameters;

        /// <summary>
        /// Construcor
        /// </summary>
        public Property()
        {
            name = "";
            value = "";
            parameters = null;
        }

        /// <summary>
        /// Construcor
        /// </summary>
        /// <param name="s">Text</param>
        public Property(string s)
        {
            // Text with no colon gives an empty property, which ToString later renders as an empty
            // string.
            if (s.Contains(":"))
            {
                // Everything before the first colon is the name part, split on ';': element 0 is
                // the name and the rest are parameters, e.g. "RRULE;A=B:FREQ=DAILY" gives name
                // "RRULE", parameters ["A=B"] and value "FREQ=DAILY".
                System.Array list = s.Remove(s.IndexOf(":")).Split(new char[] { ';' });
                value = s.Substring(s.IndexOf(":") + 1).Trim();
                // The list is created even when no parameters follow the name, so a parsed line
                // has an empty list rather than null.
                parameters = new System.Collections.Generic.List<string>();

                name = list.GetValue(0).ToString().Trim();
                for (Int32 i = 1; i < list.Length; i++)
                {
                    parameters.Add(list.GetValue(i).ToString().Trim());
                }
            }
            else
            {
                name = "";
                value = "";
                parameters = null;
            }
        }

        /// <summary>
        /// Construcor
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="value">Value</param>
        public Property(string name, string value)
        {
            // Both arguments are trimmed, so a null name or value throws NullReferenceException
            // here.
            this.name = name.Trim();
            this.value = value.Trim();
            this.parameters = null;
        }

        /// <summary>
        /// Construcor
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="value">Value</param>
        /// <param name="parameters">Parameters</param>
        public Property(string name, string value, System.Collections.Generic.List<string> parameters)
        {
            this.name = name.Trim();
            this.value = value.Trim();
            // The list is stored by reference, so later changes the caller makes to it show up in
            // ToString.
            this.parameters = parameters;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Property()
        {
            this.parameters = null;
        }

        /// <summary>
        /// Set or get name
        /// </summary>
        public string Name
        {
            // Trimmed on set, the same as in the constructors.
            set { this.name = value.Trim(); }
            get { return this.name; }
        }

        /// <summary>
        /// Set or get value
        /// </summary>
        public string Value
        {
            set { this.value = value.Trim(); }
            get { return this.value; }
        }

        /// <summary>
        /// Set or get parameters
        /// </summary>
        public System.Collections.Generic.List<string> Parameters
        {
            set { this.parameters = value; }
            get { return this.parameters; }
        }

        /// <summary>
        /// Convert this instance of property to text
        /// </summary>
        /// <returns>Text</returns>
        public override string ToString()
        {
            string s = "";

            // A property with an empty name or an empty value produces no text at all.
            if ((this.name != "") & (this.value != ""))
            {
                // Only the name is upper-cased; parameters and value are written exactly as
                // stored, with no escaping.
                s = this.name.ToUpper();

                if (this.parameters != null)
                {
                    foreach (string tmp in this.parameters)
                    {
                        // Parameters are appended in list order, each preceded by ';', before the
                        // ':' and value.
                        s += ";" + tmp;
                    }
                }

                s += ":" + this.value;
            }

            return s;
        }
    }
}
