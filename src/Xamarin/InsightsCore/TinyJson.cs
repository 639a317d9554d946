/*
 * Part of TinyJson, whose Serialize is what ApiBlob.DataString calls to turn an Envelope record
 * into JSON. Here a single value is routed to the writer for its runtime type. Scalars are written
 * directly, while dictionaries, enumerables and other objects also receive recursionLevel, indent
 * and options.
 */
using System.Collections;

namespace Xamarin.InsightsCore
{
    internal static partial class TinyJson
    {
        /// <summary>
        /// Writes any value by its runtime type: null, strings and chars, the numbers that
        /// SerializeNumber takes, bools, enums, dictionaries (before enumerables, which they also
        /// are), enumerables, and any other object member by member.
        /// </summary>
        private static void SerializeSomething(ref System.Text.StringBuilder builder, object value, uint recursionLevel, int indent = 0, JsonOptions options = JsonOptions.None)
        {
            // Without this test a null would match none of the type checks and fall through to
            // SerializeObject.
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string)
            {
                SerializeString(ref builder, (string)value);
            }
            else if (value is char)
            {
                // A char goes to a SerializeString overload, not to the number writers.
                SerializeString(ref builder, (char)value);
            }
            else if (value is float)
            {
                SerializeNumber(ref builder, (float)value);
            }
            else if (value is double)
            {
                SerializeNumber(ref builder, (double)value);
            }
            else if (value is int)
            {
                // Each is test matches only the exact boxed type, so the order among the number
                // cases does not change the result.
                SerializeNumber(ref builder, (int)value);
            }
            else if (value is uint)
            {
                SerializeNumber(ref builder, (uint)value);
            }
            else if (value is long)
            {
                SerializeNumber(ref builder, (long)value);
            }
            else if (value is ulong)
            {
                SerializeNumber(ref builder, (ulong)value);
            }
            else if (value is bool)
            {
                SerializeBool(ref builder, (bool)value);
            }
            else if (value is System.Enum)
            {
                // A boxed enum never matches is int, so enums reach this branch whatever their
                // underlying type.
                SerializeEnum(ref builder, (System.Enum)value);
            }
            else if (value is IDictionary)
            {
                SerializeDictionary(ref builder, (IDictionary)value, recursionLevel, indent, options);
            }
            else if (value is IEnumerable)
            {
                // Strings are enumerable too; because the string test comes first, a string is
                // never written as a list of chars.
                SerializeEnumerable(ref builder, (IEnumerable)value, recursionLevel, indent, options);
            }
            else
            {
                // Records such as RawException and DeviceInfo land here. JsonIgnore and
                // JsonFieldType decide which members are left out.
                SerializeObject(ref builder, value, recursionLevel, indent, options);
            }
        }
    }
}
