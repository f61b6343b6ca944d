/*
 * A single keyword-filter rule: a field name, a match type and the value to match.
 */
using System;

namespace torralia.core.configuration
{
    [Serializable]
    public class KeywordCondition
    {
        public string FieldName = "Subject";
        public KeywordConditionType ConditionType;
        public string Value;
    }
}
