/*
 * Checks Controller's keyword filters, the table that maps time zones between Outlook and
 * iCalendar names, and the limits that apply while the copy is unregistered. The tests call static
 * Controller and TimeZoneMap methods directly, with no sync run. They assume the copy starts
 * unregistered and that an entered key is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class ControllerRulesTests
    {
        /// <summary>
        /// Builds a single keyword condition of the given type and value.
        /// </summary>
        private static KeywordCondition C(KeywordConditionType type, string value)
        {
            return new KeywordCondition { ConditionType = type, Value = value };
        }

        /// <summary>
        /// Each row gives the condition type, the field text, the keyword and the expected result.
        /// Matching ignores case in every mode, and a null field never matches, not even for
        /// contains.
        /// </summary>
        [Theory]
        [InlineData(KeywordConditionType.contains, "Team MEETING today", "meeting", true)]
        [InlineData(KeywordConditionType.contains, "lunch", "meeting", false)]
        [InlineData(KeywordConditionType.isexact, "Lunch", "lunch", true)]
        [InlineData(KeywordConditionType.isexact, "Lunch break", "lunch", false)]
        [InlineData(KeywordConditionType.notcontain, "lunch", "meeting", true)]
        [InlineData(KeywordConditionType.notcontain, "meeting", "meeting", false)]
        [InlineData(KeywordConditionType.startswith, "[x] call", "[X]", true)]
        [InlineData(KeywordConditionType.startswith, "call [x]", "[x]", false)]
        [InlineData(KeywordConditionType.endswith, "call (private)", "(PRIVATE)", true)]
        [InlineData(KeywordConditionType.endswith, "(private) call", "(private)", false)]
        [InlineData(KeywordConditionType.contains, null, "x", false)]
        public void KeywordConditionMatchesIgnoringCase(KeywordConditionType type, string field, string keyword, bool match)
        {
            Assert.Equal(match, Controller.ContainsFilteredKeyword(field, new[] { C(type, keyword) }));
        }

        [Fact]
        public void AnyMatchingConditionOfAFieldCounts_AndNoConditionsNeverMatch()
        {
            // The first condition needs the whole field to be "a"; the second matches "Public
            // holiday" on its own, which shows that one matching condition is enough.
            var conditions = new List<KeywordCondition> { C(KeywordConditionType.isexact, "a"), C(KeywordConditionType.contains, "holiday") };
            Assert.True(Controller.ContainsFilteredKeyword("Public holiday", conditions));
            Assert.False(Controller.ContainsFilteredKeyword("Public", conditions));
            // With no conditions at all, ContainsFilteredKeyword returns false for any field.
            Assert.False(Controller.ContainsFilteredKeyword("anything", Enumerable.Empty<KeywordCondition>()));
        }

        [Fact]
        public void TimezoneTableMapsOutlookZonesToICalZonesAndBack()
        {
            Assert.Equal("Europe/Berlin", torralia.core.utility.TimeZoneMap.ToICalTimeZone("W. Europe Standard Time"));
            Assert.Equal("Tokyo Standard Time", torralia.core.utility.TimeZoneMap.ToOutlookTimeZone("asia/tokyo"));
            // A Windows zone name missing from the table gives null instead of throwing; the
            // lowercase iCalendar name above shows that the reverse lookup ignores case.
            Assert.Null(torralia.core.utility.TimeZoneMap.ToICalTimeZone("No Such Standard Time"));
        }

        [Fact]
        public void UnregisteredPassStopsAfterAFixedItemCount_EachPassCountingFromZero()
        {
            Assert.False(Controller.IsRegistered());
            // Runs two passes, each starting its counter at zero again, to show that the limit
            // applies per pass and does not add up across passes.
            for (int pass = 0; pass < 2; pass++)
            {
                // The loop stops at 1000 items so that the test ends even if NaggTime never
                // returns true; 25 items are expected before it does.
                int counter = 0, synced = 0;
                while (!Controller.NaggTime(ref counter) && synced < 1000) synced++;
                Assert.Equal(25, synced);
            }
        }

        [Fact]
        public void TheLicenceServerRefusesAnEnteredKey_AndTheCopyStaysUnregistered()
        {
            // Register must throw UnauthorizedLicense for this key, and the check that follows
            // confirms the copy is still unregistered afterwards.
            Assert.Throws<UnauthorizedLicense>(() => Controller.Register("Ann", "ann@example.org", "ABCD-1234-EFGH-5678"));
            Assert.False(Controller.IsRegistered());
        }
    }
}
