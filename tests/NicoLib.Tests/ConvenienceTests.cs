/*
 * Checks that Convenience.RemoveTag strips a chat element's tags and keeps its inner text.
 */
using NicoLib;
using Xunit;

namespace NicoLib.Tests {
    public class ConvenienceTests {
        [Fact]
        public void RemoveTagKeepsTheTextOutsideTheTags() {
            Assert.Equal("105,co5,42", Convenience.RemoveTag("<chat thread=\"1\" no=\"3\">105,co5,42</chat>"));
        }
    }
}
