/*
 * Pins down the exact text that TinyJson.Serialize writes: how it handles each type of value, how
 * it writes an object member by member ending with a getType entry, and how it cuts output off at
 * a depth limit.
 */
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Json;
using Xunit;

namespace Tests
{
    public class TinyJsonTests
    {
        /// <summary>
        /// Getter B throws. The expected output shows that such a member is skipped and the rest of
        /// the object is still written.
        /// </summary>
        public class ThrowingGetter
        {
            public int A => 1;
            public int B => throw new InvalidOperationException();
            public int C => 3;
        }

        [Fact]
        public void SerializeDispatchesOnEachValueType()
        {
            var value = new Dictionary<string, object>
            {
                { "text", "say \"hi\"\n" },
                { "char", 'c' },
                { "double", 1.5 },
                { "long", 12L },
                { "bool", true },
                { "none", null },
                { "enum", Insights.Severity.Error },
                { "list", new List<object> { 1, "two", new Dictionary<string, int> { { "three", 3 } } } }
            };

            // Each colon is followed by a space but commas are not. Enums are written bare without
            // quotes, a char becomes a one-letter string, and quotes and newlines are escaped.
            Assert.Equal(
                "{\"text\": \"say \\\"hi\\\"\\n\",\"char\": \"c\",\"double\": 1.5,\"long\": 12,\"bool\": true,\"none\": null,\"enum\": Error,\"list\": [1,\"two\",{\"three\": 3}]}",
                TinyJson.Serialize(value));
        }

        [Fact]
        public void SerializeObjectWritesMembersButNotIgnoredOnes()
        {
            Device.PlatformServices = new PlatformServices(null);
            var json = TinyJson.Serialize(new Identity("u1", null));

            // The Time value changes from run to run, so only the start and end are pinned.
            // ApiRevision is expected to be left out.
            Assert.StartsWith("{\"Uid\": \"u1\",\"Data\": null,\"Time\": ", json);
            Assert.EndsWith(",\"getType\": \"Xamarin.InsightsCore.Json.Identity\"}", json);
            Assert.DoesNotContain("ApiRevision", json);

            Assert.Equal("{\"A\": 1,\"C\": 3,\"getType\": \"Tests.TinyJsonTests+ThrowingGetter\"}", TinyJson.Serialize(new ThrowingGetter()));
        }

        [Fact]
        public void SerializeStopsAtTheRecursionLimit()
        {
            var nested = new List<object> { new List<object> { new List<object> { 1 } } };

            // With a limit of 2, the two outer lists are written and the third level becomes the
            // marker string, so the innermost 1 never appears.
            Assert.Equal("[[\"X-Xamarin-MaxRecursionLevelReached\"]]", TinyJson.Serialize(nested, 2));
        }
    }
}
