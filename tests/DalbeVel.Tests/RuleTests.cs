/*
 * Unit checks on the form's static parsing helpers, called by reflection with a null instance. A
 * version is split into three integers after dropping a leading v and any hyphen suffix, with
 * Arabic-Indic digits read as Latin and missing parts set to zero; a comparison returns -1, 0 or
 * 1. JSON values are found by key despite extra spaces, and a missing number reads as 0 while a
 * missing string is null.
 */
using Xunit;
using static DalbeVel.Tests.FormDriver;

namespace DalbeVel.Tests
{
    public class RuleTests
    {
        [Fact]
        public void VersionsCompareByNumberAfterPrefixSuffixAndArabicDigits()
        {
            Assert.Equal(new[] { 1, 2, 3 }, (int[])Call(null, "ParseSemverParts", "v1.2.3"));
            Assert.Equal(new[] { 1, 2, 0 }, (int[])Call(null, "ParseSemverParts", "1.2.0-beta"));
            Assert.Equal(new[] { 2, 0, 0 }, (int[])Call(null, "ParseSemverParts", "2"));
            Assert.Equal(new[] { 1, 4, 0 }, (int[])Call(null, "ParseSemverParts", "١.٤"));

            Assert.Equal("1.2.0", Call(null, "NormalizeVersionLabel", "v1.2"));
            Assert.Equal("", Call(null, "NormalizeVersionLabel", ""));

            Assert.Equal(1, Call(null, "CompareSemver", "1.10.0", "1.9.9"));
            Assert.Equal(-1, Call(null, "CompareSemver", "v1.2", "1.2.1"));
            Assert.Equal(0, Call(null, "CompareSemver", "1.2.0-beta", "١.٢"));
        }

        [Fact]
        public void JsonValuesAreFoundByKey()
        {
            string json = "{\"name\" :  \"DalbeVel\", \"build\":   42, \"delta\": -7}";
            Assert.Equal("DalbeVel", Call(null, "JsonString", json, "name"));
            Assert.Null(Call(null, "JsonString", json, "missing"));
            Assert.Equal(42L, Call(null, "JsonLong", json, "build"));
            Assert.Equal(-7L, Call(null, "JsonLong", json, "delta"));
            Assert.Equal(0L, Call(null, "JsonLong", json, "missing"));
        }

        [Fact]
        public void DigitRunsAreLatinBetweenLeftToRightMarks()
        {
            Assert.Equal("الإصدار \u200E1.2.0\u200E", Call(null, "WithLatinDigits", "الإصدار ١.٢.٠"));
            // Both Arabic-Indic and Extended Arabic-Indic digits become Latin, each run is wrapped
            // in left-to-right marks, and text without digits comes back unchanged.
            Assert.Equal("a\u200E12\u200E b \u200E3\u200E", Call(null, "WithLatinDigits", "a12 b ۳"));
            Assert.Equal("بلا أرقام", Call(null, "WithLatinDigits", "بلا أرقام"));
        }
    }
}
