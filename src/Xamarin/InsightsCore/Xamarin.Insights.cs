/*
 * Serializes arbitrary objects to JSON by reflection, times tracked actions, and queues analytics
 * records into a rotating journal that can be saved to disk. TinyJson walks dictionaries,
 * enumerables and object members recursively, taking one level from a recursion budget per nesting
 * step and writing a marker string when the budget runs out. TrackHandle measures one action with
 * a platform stopwatch and, when stopped, raises a ready event carrying its identifier and data
 * table. WebApi wraps each submitted crash, crash blob, identity, track or device record as an
 * ApiBlob and enqueues it into the current Journal under a shared lock. When the journal grows
 * large it swaps in a fresh one and closes the old one on a background task. CompressionHandler
 * runs a gzip round-trip test once and caches the result, and DefaultExceptionProcessor builds a
 * nested tree of exception types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Threading;
using Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Diagnostics;


namespace Xamarin.InsightsCore
{
    internal static partial class TinyJson
    {
        /// <summary>
        /// Flags for output layout; only Indent changes anything, and it is tested as a bit by
        /// PreStylize, PostStylize and every separator choice.
        /// </summary>
        [Flags]
        internal enum JsonOptions
        {
            None = 0,
            Indent = 1 << 0
        }

        /// <summary>
        /// Written in place of a value when the recursion budget reaches zero; SerializeObject,
        /// SerializeEnumerable and SerializeDictionary all write it as a quoted JSON string.
        /// </summary>
        internal const string MaxRecursionLevelReached = "X-Xamarin-MaxRecursionLevelReached";
        /// <summary>
        /// Maps a class-name pattern to a member-name pattern: when an object's full type name
        /// matches a key, members whose names match the value are dropped. With this single entry,
        /// types in a "Java." or "java." namespace keep only members whose names begin with
        /// StackTrace, stackTrace, InnerException or Message, because the value's negative
        /// lookahead matches every other name.
        /// </summary>
        private static readonly IDictionary<Regex, Regex> ignorableClassKeysRegexes = new Dictionary<Regex, Regex>() {
            { new Regex("^[J|j]ava\\..*"), new Regex("^(?!([S|s]tackTrace)|(InnerException)|Message).*") },
        };

        /// <summary>
        /// A maxRecursion of 0 means no limit (uint.MaxValue levels); each nested dictionary, list
        /// or object uses up one level. Null input yields an empty string, not "null". IDictionary
        /// is tested before IEnumerable because dictionaries are enumerable too; a string also
        /// implements IEnumerable and so takes the enumerable branch here.
        /// </summary>
        public static string Serialize(object obj, uint maxRecursion = 0, JsonOptions options = JsonOptions.None)
        {
            uint actualRecursion = maxRecursion == 0 ? uint.MaxValue : maxRecursion;
            // Preallocates room for one million characters so large payloads rarely force the
            // builder to grow.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(1000000);
            if (obj == null)
            {
                return "";
            }
            else if (obj is IDictionary)
            {
                SerializeDictionary(ref builder, obj as IDictionary, actualRecursion, options: options);
            }
            else if (obj is IEnumerable)
            {
                SerializeEnumerable(ref builder, obj as IEnumerable, actualRecursion, options: options);
            }
            else
            {
                SerializeSomething(ref builder, obj, actualRecursion, options: options);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes indentation only when Indent is set, optionally preceded by preStyle. Each indent
        /// level becomes two spaces, and the loop takes off one, two or three levels at a time by
        /// indent % 3. For example, with indent 5, 5 % 3 = 2 adds four spaces and leaves 3, which
        /// adds six more, for ten spaces in all.
        /// </summary>
        private static void PreStylize(ref System.Text.StringBuilder builder, int indent, JsonOptions options, string preStyle = "")
        {
            if ((options & JsonOptions.Indent) == 0)
            {
                return;
            }

            builder.Append(preStyle);
            while (indent > 0)
            {
                switch (indent % 3)
                {
                    case 0:
                        builder.Append("      ");
                        indent -= 3;
                        break;
                    case 1:
                        builder.Append("  ");
                        indent -= 1;
                        break;
                    case 2:
                        builder.Append("    ");
                        indent -= 2;
                        break;
                }
            }
        }

        /// <summary>
        /// Appends postStyle, an empty string or a newline at the call sites here, only when Indent
        /// is set, so compact output never gets line breaks.
        /// </summary>
        private static void PostStylize(ref System.Text.StringBuilder builder, JsonOptions options, string postStyle = "")
        {
            if ((options & JsonOptions.Indent) == 0)
            {
                return;
            }

            builder.Append(postStyle);
        }
        /// <summary>
        /// Writes the readable properties, then the public fields, then a trailing "getType" entry
        /// holding the runtime type's full name. A null object becomes null, and a spent budget
        /// becomes the quoted marker instead of braces. A member is skipped if its name starts with
        /// an underscore, if it carries JsonIgnore, if a JsonFieldType attribute's IgnoredType
        /// shares a bit with Device.DisabledCollectionTypes, or if the ignorable-keys pattern
        /// matches its name.
        /// </summary>
        private static void SerializeObject(ref System.Text.StringBuilder builder, object obj, uint recursionLevel = uint.MaxValue, int indent = 0, JsonOptions options = JsonOptions.None)
        {
            if (obj == null)
            {
                builder.Append("null");
                return;
            }

            if (recursionLevel < 1)
            {
                SerializeString(ref builder, MaxRecursionLevelReached);
                return;
            }

            PreStylize(ref builder, 0, options);
            builder.Append("{");
            PostStylize(ref builder, options, "\n");

            // Stays true until the first member is written; after that each new member is preceded
            // by a separator, and the getType entry gets one too if any member was written.
            bool comma = true;

            Regex ignorableClassKeys = null;
            // Scans the pattern table from its last entry to its first and keeps the first class
            // pattern that matches; null means no filtering of members by name.
            for (int j = ignorableClassKeysRegexes.Count - 1; j >= 0; j--)
            {
                var kvp = ignorableClassKeysRegexes.ElementAt(j);
                var classMatch = kvp.Key.Match(obj.GetType().FullName);
                if (classMatch.Success)
                {
                    ignorableClassKeys = kvp.Value;
                    break;
                }
            }

            var type = obj.GetType();

            foreach (var property in type.GetRuntimeProperties())
            {
                if (property.CanRead && !property.Name.StartsWith("_"))
                {
                    var attrs = property.GetCustomAttributes(true);
                    bool ignoreThisOne = false;
                    foreach (var attr in attrs)
                    {
                        if (attr is JsonIgnore)
                        {
                            ignoreThisOne = true;
                            break;
                        }
                    }
                    if (ignoreThisOne)
                    {
                        continue;
                    }

                    // The attribute scan runs only when some collection types are disabled; while
                    // the flags are 0, no JsonFieldType can cause a skip.
                    if (Device.DisabledCollectionTypes != 0)
                    {
                        bool skipThisOne = false;
                        foreach (var jfType in property.GetCustomAttributes(true).OfType<JsonFieldType>())
                        {
                            if ((jfType.IgnoredType & Device.DisabledCollectionTypes) != 0)
                            {
                                skipThisOne = true;
                            }
                        }
                        if (skipThisOne)
                        {
                            continue;
                        }
                    }

                    if (ignorableClassKeys == null || !ignorableClassKeys.Match(property.Name).Success)
                    {
                        var length = builder.Length;
                        try
                        {
                            if (!comma && builder != null)
                            {
                                builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                            }

                            var name = property.Name;
                            // Property getters can throw; the surrounding catch then drops this
                            // property and serialization continues with the next member.
                            var value = property.GetValue(obj, null);

                            PreStylize(ref builder, indent + 1, options);
                            builder.Append("\"" + name + "\": ");
                            // Nested values get one less recursion level and one more indent
                            // level.
                            SerializeSomething(ref builder, value, recursionLevel - 1, indent + 1, options);
                            PostStylize(ref builder, options);

                            comma = false;
                        }
                        catch (Exception)
                        {
                            builder.Length = length;
                        }
                    }
                }
            }

            foreach (FieldInfo field in type.GetRuntimeFields())
            {
                // Unlike properties, fields must be public, so private and internal fields never
                // appear in the output.
                if (field.IsPublic && !field.Name.StartsWith("_"))
                {
                    var attrs = field.GetCustomAttributes(true);
                    bool ignoreThisOne = false;
                    foreach (var attr in attrs)
                    {
                        if (attr is JsonIgnore)
                        {
                            ignoreThisOne = true;
                            break;
                        }
                    }
                    if (ignoreThisOne)
                    {
                        continue;
                    }
                    if (Device.DisabledCollectionTypes != 0)
                    {
                        bool skipThisOne = false;
                        foreach (var jfType in field.GetCustomAttributes(true).OfType<JsonFieldType>())
                        {
                            if ((jfType.IgnoredType & Device.DisabledCollectionTypes) != 0)
                            {
                                skipThisOne = true;
                                break;
                            }
                        }

                        if (skipThisOne)
                        {
                            continue;
                        }
                    }

                    if (ignorableClassKeys == null || !ignorableClassKeys.Match(field.Name).Success)
                    {
                        var length = builder.Length;
                        try
                        {
                            if (!comma)
                            {
                                builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                            }

                            var name = field.Name;
                            var value = field.GetValue(obj);

                            PreStylize(ref builder, indent + 1, options);
                            builder.Append("\"" + name + "\": ");
                            SerializeSomething(ref builder, value, recursionLevel - 1, indent + 1, options);
                            PostStylize(ref builder, options);

                            comma = false;
                        }
                        catch (Exception)
                        {
                            builder.Length = length;
                        }
                    }
                }
            }

            if (!comma)
            {
                builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
            }

            PreStylize(ref builder, indent + 1, options);
            builder.Append("\"getType\": ");
            // The type name is written flat, with the full budget and no indentation, whatever
            // options the caller passed.
            SerializeSomething(ref builder, obj.GetType().FullName, uint.MaxValue, 0, JsonOptions.None);
            PostStylize(ref builder, options);

            // When indenting, the closing brace goes on a new line at the object's own indent.
            PreStylize(ref builder, indent, options, "\n");
            builder.Append("}");
            PostStylize(ref builder, options);
        }

        /// <summary>
        /// Writes a dictionary key's text without quotes, since the caller supplies them. Strings
        /// are passed through Escape, and numeric and char keys are
        /// appended by value. Any other key becomes its text, a hyphen and its hash code. For
        /// example, an object whose text is "Foo" and whose hash code is 42 gives Foo-42, so keys
        /// with equal text but different hash codes stay apart.
        /// </summary>
        public static void EscapeKey(ref System.Text.StringBuilder builder, object key)
        {
            if (key is string)
            {
                Escape(ref builder, (string)key);
            }
            else if (key is Int32 || key is Int64 || key is float || key is double || key is byte || key is sbyte || key is char || key is decimal || key is uint || key is ulong || key is short || key is ushort)
            {
                builder.Append(key);
            }
            else
            {
                builder.Append(key + "-" + key.GetHashCode());
            }
        }

        /// <summary>
        /// Escapes newline, carriage return, double quote, backspace, form feed, tab and backslash.
        /// Every other character, including any other control character, is copied unchanged. A
        /// null str throws at the Length access.
        /// </summary>
        public static void Escape(ref System.Text.StringBuilder builder, string str)
        {
            for (int x = 0; x < str.Length; x++)
            {
                char chr = str[x];

                switch (chr)
                {
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    default:
                        builder.Append(chr);
                        break;
                }
            }
        }
        /// <summary>
        /// Reverses Escape for the same seven sequences. A backslash followed by any other
        /// character drops both characters: for example, a, backslash, q, b becomes "ab". A lone
        /// backslash in the last position is kept, because the last-index check runs before any
        /// escape handling.
        /// </summary>
        public static string Unescape(string str)
        {
            int index = 0;
            StringBuilder builder = new StringBuilder(str.Length);

            for (index = 0; index < str.Length; index++)
            {
                // The final character has no successor to pair with, so it is copied as it is and
                // the loop ends.
                if (index == str.Length - 1)
                {
                    builder.Append(str[index]);
                    break;
                }

                char currentChar = str[index];
                char nextChar = str[index + 1];

                if (currentChar == '\\')
                {
                    // The escaped character is consumed together with the backslash.
                    index++;

                    switch (nextChar)
                    {
                        case '\\':
                            builder.Append(@"\");
                            break;
                        case '"':
                            builder.Append("\"");
                            break;
                        case 'b':
                            builder.Append("\b");
                            break;
                        case 'n':
                            builder.Append("\n");
                            break;
                        case 'r':
                            builder.Append("\r");
                            break;
                        case 'f':
                            builder.Append("\f");
                            break;
                        case 't':
                            builder.Append("\t");
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    builder.Append(currentChar);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes a single char as a one-character, quoted and escaped JSON string.
        /// </summary>
        private static void SerializeString(ref System.Text.StringBuilder builder, char str)
        {
            builder.Append("\"");
            Escape(ref builder, str.ToString());
            builder.Append("\"");
        }

        private static void SerializeString(ref System.Text.StringBuilder builder, string str)
        {
            builder.Append("\"");
            Escape(ref builder, str);
            builder.Append("\"");
        }

        /// <summary>
        /// "G" with the invariant culture keeps a dot as the decimal separator whatever the device
        /// locale, so numbers stay valid JSON.
        /// </summary>
        private static void SerializeNumber(ref System.Text.StringBuilder builder, float number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeNumber(ref System.Text.StringBuilder builder, double number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeNumber(ref System.Text.StringBuilder builder, int number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeNumber(ref System.Text.StringBuilder builder, uint number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeNumber(ref System.Text.StringBuilder builder, long number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeNumber(ref System.Text.StringBuilder builder, ulong number)
        {
            builder.Append(number.ToString("G", CultureInfo.InvariantCulture));
        }

        private static void SerializeBool(ref System.Text.StringBuilder builder, bool value)
        {
            builder.Append(value ? "true" : "false");
        }

        /// <summary>
        /// Appends the enum's text form with no surrounding quotes.
        /// </summary>
        private static void SerializeEnum(ref System.Text.StringBuilder builder, System.Enum value)
        {
            builder.Append(value);
        }

        /// <summary>
        /// Writes the items as a JSON array, each with one less recursion level. The count check
        /// runs before each write, so at most 1025 items appear: items 0 through 1024 are written
        /// and the next one ends the loop. A spent budget writes the quoted marker with no
        /// brackets.
        /// </summary>
        private static void SerializeEnumerable(ref System.Text.StringBuilder builder, IEnumerable enumerator, uint recursionLevel = uint.MaxValue, int indent = 0, JsonOptions options = JsonOptions.None)
        {
            if (recursionLevel < 1)
            {
                SerializeString(ref builder, MaxRecursionLevelReached);
                return;
            }

            PreStylize(ref builder, 0, options);
            builder.Append("[");
            PostStylize(ref builder, options, "\n");
            bool comma = true;

            int count = 0;
            foreach (var item in enumerator)
            {
                if (count > 1024)
                {
                    break;
                }

                if (!comma)
                {
                    builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                }

                PreStylize(ref builder, indent + 1, options);
                SerializeSomething(ref builder, item, recursionLevel - 1, indent + 1, options);
                PostStylize(ref builder, options);

                comma = false;
                count++;
            }

            PreStylize(ref builder, indent, options, "\n");
            builder.Append("]");
            PostStylize(ref builder, options);
        }

        /// <summary>
        /// Writes an IDictionary as a JSON object, with keys put through EscapeKey between quotes
        /// and values recursing with one less level. Entries with a null key are skipped entirely.
        /// Only written entries clear the comma flag, so a skipped entry never leaves a stray
        /// separator.
        /// </summary>
        private static void SerializeDictionary(ref System.Text.StringBuilder builder, IDictionary dictionary, uint recursionLevel = uint.MaxValue, int indent = 0, JsonOptions options = JsonOptions.None)
        {
            if (recursionLevel < 1)
            {
                SerializeString(ref builder, MaxRecursionLevelReached);
                return;
            }

            PreStylize(ref builder, 0, options);
            builder.Append("{");
            PostStylize(ref builder, options, "\n");
            bool comma = true;
            foreach (DictionaryEntry de in dictionary)
            {
                if (de.Key != null)
                {
                    if (!comma)
                    {
                        builder.Append((options & JsonOptions.Indent) != 0 ? ",\n" : ",");
                    }

                    PreStylize(ref builder, indent + 1, options);
                    builder.Append("\"");
                    EscapeKey(ref builder, de.Key);
                    builder.Append("\": ");
                    SerializeSomething(ref builder, de.Value, recursionLevel - 1, indent + 1, options);
                    PostStylize(ref builder, options);

                    comma = false;
                }
            }

            PreStylize(ref builder, indent, options, "\n");
            builder.Append("}");
            PostStylize(ref builder, options);
        }
    }
    /// <summary>
    /// Raised by TrackHandle when Start or Stop is called on a handle that has already finished.
    /// </summary>
    internal class TrackAlreadyFired : Exception
    {
        public TrackAlreadyFired()
        {
        }
    }

    /// <summary>
    /// Payload of the ready event: the track identifier as Uid, and the finished data table
    /// including its duration entry.
    /// </summary>
    internal class TrackHandleReadyEventArgs : EventArgs
    {
        public readonly IDictionary<string, string> Table;
        public readonly string Uid;

        public TrackHandleReadyEventArgs(string uid, IDictionary<string, string> table)
        {
            Uid = uid;
            Table = table;
        }
    }

    /// <summary>
    /// Times one tracked action: the constructor starts the stopwatch at once, and Stop or Dispose
    /// finishes it. Finishing records the elapsed milliseconds into the data table and raises the
    /// ready event, and a handle can finish only one time.
    /// </summary>
    internal class TrackHandle : ITrackHandle, IDisposable
    {
        /// <summary>
        /// Not readonly because Stop passes it by ref to the sanitizer, which may replace the
        /// dictionary.
        /// </summary>
        private IDictionary<string, string> dataStore;
        private readonly TrackHandleReadyEvent finishedEvent;
        private readonly string identifier;
        private readonly IStopwatch timer;
        private bool finished;

        public TrackHandle(string identifier, IDictionary<string, string> dataStore = null, TrackHandleReadyEvent finishedEvent = null)
        {
            this.identifier = identifier;
            // A missing table is replaced by an empty one, so Stop always has a dictionary to
            // write the duration key into.
            this.dataStore = dataStore ?? new Dictionary<string, string>();
            this.finishedEvent = finishedEvent;
            finished = false;

            timer = Device.PlatformServices.GetStopwatch();
            Start();
        }

        /// <summary>
        /// Restarts timing from zero; calling it again before Stop discards the time already
        /// counted. For example, a restart 300 ms in starts counting from zero again.
        /// </summary>
        public void Start()
        {
            if (finished)
            {
                throw new TrackAlreadyFired();
            }
            timer.Restart();
        }

        public void Stop()
        {
            timer.Stop();
            Device.Core.SanitizeTrackData(ref dataStore);
            // The duration is written before the finished check, so a second Stop or Dispose still
            // updates it and then throws TrackAlreadyFired.
            dataStore["X-Xamarin-Duration"] = timer.ElapsedMilliseconds.ToString();
            if (finished)
            {
                throw new TrackAlreadyFired();
            }
            // Because finished is set before the event is raised, a handler that calls Stop again
            // gets TrackAlreadyFired instead of raising the event a second time.
            finished = true;
            if (finishedEvent == null)
            {
                return;
            }
            // Handler exceptions are swallowed so that a failing listener cannot make Stop throw.
            try
            {
                finishedEvent(this, new TrackHandleReadyEventArgs(identifier, dataStore));
            }
            catch (Exception)
            {
            }
        }

        public IDictionary<string, string> Data
        {
            get { return dataStore; }
        }

        /// <summary>
        /// Dispose calls Stop, so a using block around a handle that was already stopped explicitly
        /// throws TrackAlreadyFired when it disposes.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
    internal static class Utilities
    {
        /// <summary>
        /// Whole seconds since the epoch, truncated: for example, 1,234,567 ms gives 1234. CacheApi
        /// compares journal.Timestamp against this value.
        /// </summary>
        public static int GetUnixTimestamp()
        {
            return (int)(GetMillisecondsSinceEpoch() / 1000);
        }

        public static long GetMillisecondsSinceEpoch()
        {
            return Device.PlatformServices.GetMilliSecondsSinceEpoch();
        }

        private static readonly HashSet<object> TimersHashSet = new HashSet<object>();

        private static readonly object TimersHashSetLock = new object();

        public static System.Threading.Tasks.Task Delay(int milliseconds)
        {
            return System.Threading.Tasks.Task.Delay(milliseconds);
        }

        /// <summary>
        /// Returns a task that a one-shot timer callback completes after the given delay, and only
        /// if cancellation has not been requested when the callback runs. This method never cancels
        /// or faults the task.
        /// </summary>
        public static System.Threading.Tasks.Task Delay(int milliseconds, CancellationToken cancellationToken)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<object>();
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(obj =>
            {
                lock (TimersHashSetLock)
                {
                    TimersHashSet.Remove(timer);
                }
                timer.Dispose();
                if (!cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetResult(null);
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            // The set holds the timer until it fires, so it is not collected before then.
            lock (TimersHashSetLock)
            {
                TimersHashSet.Add(timer);
            }
            timer.Change(milliseconds, Timeout.Infinite);
            return tcs.Task;
        }

        /// <summary>
        /// Blocks the calling thread for the given time by waiting on an event that nothing
        /// signals.
        /// </summary>
        public static void Sleep(int milliseconds)
        {
            using (var mrse = new ManualResetEvent(false))
            {
                mrse.WaitOne(milliseconds);
            }
        }

        /// <summary>
        /// Returns an already finished task; CacheApi uses it as its result when no journal is
        /// closed.
        /// </summary>
        public static System.Threading.Tasks.Task GetCompletedTask()
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<object>();
            tcs.SetResult(null);
            return tcs.Task;
        }

        public static System.Threading.Tasks.Task<T> GetCompletedTask<T>(T result)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();
            tcs.SetResult(result);
            return tcs.Task;
        }
    }

    internal class JournalDidNotFlush : Exception
    {
        public JournalDidNotFlush(string message, Exception exception) : base(message, exception)
        {
        }
    }

    /// <summary>
    /// Collects records into a Journal and saves it. journalLock guards swapping the current
    /// journal and enqueuing into it. queuedBlobs counts CacheApi calls that have started but not
    /// yet enqueued, and Save waits on it before writing.
    /// </summary>
    internal class WebApi
    {
        private readonly string apiKey;
        private readonly object journalLock = new object();
        private volatile int queuedBlobs;
        private Journal journal;

        internal string JournalName
        {
            get { return journal.JournalName; }
        }

        /// <summary>
        /// Attached to every exception, crash blob and track record created after it is set;
        /// identity records use the uid passed in instead. Empty until assigned.
        /// </summary>
        public string LinkedIdentity = "";

        public WebApi(string apiKey)
        {
            this.apiKey = apiKey;
            journal = new Journal(apiKey);
        }

        /// <summary>
        /// Hands the current journal to the caller and replaces it under the lock, so records
        /// enqueued afterwards go into the fresh journal.
        /// </summary>
        public Journal TakeJournal()
        {
            Journal retval;
            lock (journalLock)
            {
                retval = journal;
                journal = new Journal(apiKey);
            }
            return retval;
        }

        /// <summary>
        /// Adds existing blobs to whichever journal is current, without CacheApi's size check or
        /// rotation.
        /// </summary>
        public void AddBlobsToCache(System.Collections.Generic.IEnumerable<ApiBlob> blobs)
        {
            foreach (var blob in blobs)
            {
                journal.Enqueue(blob);
            }
        }

        public void SubmitDeviceInfo(DeviceInfo deviceInfo)
        {
            Device.PlatformServices.LogDebug(deviceInfo.ToString());
            CacheApi("device", deviceInfo.ApiRevision, deviceInfo);
        }

        /// <summary>
        /// The "X-Unhandled-Exception" source also logs a warning; the crash record is then built
        /// with the linked identity.
        /// </summary>
        public void SubmitException(Exception exception, Insights.Severity warningLevel, string source = "")
        {
            if (source == "X-Unhandled-Exception")
            {
                Device.PlatformServices.LogWarning("Unhandled exception: " + exception);
            }

            var ex = RawException.GetRawException(LinkedIdentity, exception, warningLevel);
            ex.Source = source;
            CacheApi("crash", ex.ApiRevision, ex);
        }

        /// <summary>
        /// Works like SubmitException, but the returned task runs a continuation that starts Save
        /// once CacheApi's task is done; after a rotation, that is when the old journal's Close
        /// returns. The continuation starts Save and does not wait for it to finish.
        /// </summary>
        public System.Threading.Tasks.Task SubmitExceptionAndSave(Exception exception, Insights.Severity warningLevel, string source = "")
        {
            if (source == "X-Unhandled-Exception")
            {
                Device.PlatformServices.LogWarning("Unhandled exception: " + exception);
            }

            var ex = RawException.GetRawException(LinkedIdentity, exception, warningLevel);
            ex.Source = source;
            return CacheApi("crash", ex.ApiRevision, ex).ContinueWith(task => Save());
        }

        public void SubmitCrashBlob(byte[] blob, string type)
        {
            var cb = new CrashBlob(LinkedIdentity, blob, type);
            CacheApi("crashblob", cb.ApiRevision, cb);
        }

        public void SubmitIdentifyInformation(string uid, string key, string value)
        {
            SubmitIdentifyInformation(uid, new Dictionary<string, string>() { { key, value } });
        }

        public void SubmitIdentifyInformation(string uid, IDictionary<string, string> data)
        {
            var id = new Identity(uid, data);
            CacheApi("identity", id.ApiRevision, id);
        }

        public void SubmitTrackInformation(string trackIdentifier, IDictionary<string, string> trackTable)
        {
            var track = new Track(LinkedIdentity, trackIdentifier, trackTable);
            CacheApi("track", track.ApiRevision, track);
        }

        /// <summary>
        /// Runs on the thread pool. It spins until no CacheApi call is between its increment and
        /// decrement, then writes the current journal's JSON to disk under the journal's name. If
        /// the lock is busy at that moment, the write is skipped and the task completes without
        /// saving.
        /// </summary>
        public System.Threading.Tasks.Task Save()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                do
                {
                    // wait for any queued work to be completed
                } while (queuedBlobs > 0);

                if (!Monitor.TryEnter(journalLock))
                {
                    return;
                }

                try
                {
                    IOWriter.WriteDiskImage(journal.JournalName, journal.JsonRepresentation);
                }
                finally
                {
                    Monitor.Exit(journalLock);
                }
            });
        }

        /// <summary>
        /// Wraps payload as an ApiBlob for endpoint and enqueues it into the current journal under
        /// the lock. The returned task is already complete unless the journal was rotated, in which
        /// case it tracks the closing of the old one.
        /// </summary>
        public System.Threading.Tasks.Task CacheApi(string endpoint, int apiRevision, Envelope payload)
        {

            // Incremented before taking the lock, so a concurrent Save counts this call as pending
            // even while it is still waiting for the lock.
            Interlocked.Increment(ref queuedBlobs);
            System.Threading.Tasks.Task retval = Utilities.GetCompletedTask();

            lock (journalLock)
            {
                // If the journal was not started within the current second, holds at least one entry
                // and takes up at least 256 KB, start a new journal and close the old one
                if (journal.Timestamp != Utilities.GetUnixTimestamp() && journal.Count > 0 && journal.ApproximateJournalSizeInBytes >= 262144)
                {
                    // Closing runs on a separate task so that callers holding journalLock do not
                    // wait for it. 262144 bytes is 256 × 1024. For example, a journal created in
                    // second 100 that holds 300,000 bytes rotates on a call in second 101, but not
                    // on a call still in second 100.
                    var oldJournal = journal;
                    journal = new Journal(apiKey);
                    retval = System.Threading.Tasks.Task.Factory.StartNew(() => oldJournal.Close());
                }

                var blob = new ApiBlob(endpoint, payload);
                // Only RawException payloads get LazyCacheDataString called, before the blob
                // enters the journal.
                if (payload is RawException)
                {
                    blob.LazyCacheDataString();
                }

                journal.Enqueue(blob);
                // The decrement sits inside the lock after the enqueue, so Save's wait ends only
                // once the blob is in the journal.
                Interlocked.Decrement(ref queuedBlobs);
            }

            return retval;
        }
    }

    /// <summary>
    /// Wraps streams in gzip and tests once whether compression round-trips on this device; static
    /// fields keep the result for later calls.
    /// </summary>
    internal static class CompressionHandler
    {
        private static bool checkPerformed;
        private static bool cachedCheckResult;

        /// <summary>
        /// Gets the compressed stream.
        /// </summary>
        /// <returns>The compressed stream.</returns>
        /// <param name="mode">Mode.</param>
        /// <param name="stream">Stream.</param>
        public static Stream GetCompressedStream(Stream stream, global::Xamarin.InsightsCore.States.CompressionMode mode)
        {
            // Maps the library's own CompressionMode to the System.IO.Compression one; any value
            // other than Compress selects decompression.
            return new GZipStream(stream, mode == global::Xamarin.InsightsCore.States.CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress);
        }

		/// <summary>
		/// Compares the lengths first, then byte by byte, returning false at the first difference.
		/// </summary>
		private static bool ByteArrayEquals(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
			{
				return false;
			}
			for (int i = 0; i < arr1.Length && i < arr2.Length; ++i)
			{
				if (arr1[i] != arr2[i])
				{
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// Performs the compression check.
        /// </summary>
        public static bool PerformCompressionCheck()
        {
            // The check runs once: the finally block marks it done whether it passed, failed or
            // threw, so later calls return the cached result, which is false after any exception.
            if (checkPerformed)
            {
                return cachedCheckResult;
            }

            try
            {
                // Compresses a short known text through the platform's stream factory, which is
                // not necessarily GetCompressedStream above.
                var hw = Encoding.UTF8.GetBytes("hello world");
                var cData = new MemoryStream();
                var dData = new MemoryStream();
                Stream stream = Device.PlatformServices.GetCompressedStream(cData, global::Xamarin.InsightsCore.States.CompressionMode.Compress);
				stream.Write(hw, 0, hw.Length);
				stream.Flush();

				var result = cData.ToArray();
				// Output identical to the input means nothing was compressed, so compression is
				// reported as unusable.
				if (ByteArrayEquals(hw, result))
				{
					// need to force no compression
					cachedCheckResult = false;
					return cachedCheckResult;
				}

				// Rewinds the compressed buffer so that decompression reads from its start; the
				// check passes only if decompressing restores the original bytes exactly.
				cData.Seek(0, SeekOrigin.Begin);
				Stream uStream = Device.PlatformServices.GetCompressedStream(cData, global::Xamarin.InsightsCore.States.CompressionMode.Decompress);
				uStream.CopyTo(dData);
				var unresult = dData.ToArray();

				cachedCheckResult = ByteArrayEquals(hw, unresult);
				return cachedCheckResult;
            }
            catch (Exception)
            {
                cachedCheckResult = false;
                return cachedCheckResult;
            }
            finally
            {
                checkPerformed = true;
            }
        }
    }

    /// <summary>
    /// Exception processing that reports no logs and no stack frames; its extra data is a tree of
    /// exception type names.
    /// </summary>
    internal class DefaultExceptionProcessor : IExceptionProcessor
    {
        public string GetStackTrace(Exception exception)
        {
            return exception.StackTrace;
        }

        /// <summary>
        /// Returns a dictionary with a single key, "X-Xamarin-StackTrace", holding the tree built
        /// by GetExtendedStackTrace.
        /// </summary>
        public IDictionary GatherExtraDataForException(Exception exception)
        {
            var extra = new Dictionary<string, object>();

            extra["X-Xamarin-StackTrace"] = GetExtendedStackTrace(exception);

            return extra;
        }

        public IEnumerable<global::Xamarin.InsightsCore.Json.Log> GatherLogs()
        {
            return new System.Collections.Generic.List<global::Xamarin.InsightsCore.Json.Log>();
        }

        /// <summary>
        /// Returns an empty list every time, so every "frames" entry in the tree is empty.
        /// </summary>
        private IEnumerable GatherFrameData(Exception exception)
        {
            return new System.Collections.Generic.List<IDictionary>();
        }

        /// <summary>
        /// Builds a node holding the exception's short type name, its frames and, when there are
        /// any, an "inner" list of child nodes. An AggregateException adds one child per inner
        /// exception, so two wrapped exceptions give a two-item list; if it wraps none, the node
        /// gets no "inner" key. Any other exception adds at most its single InnerException.
        /// Recursion follows the nesting to any depth.
        /// </summary>
        private IDictionary GetExtendedStackTrace(Exception exception)
        {
            var retval = new Dictionary<string, object>();

            retval["type"] = exception.GetType().Name;
            retval["frames"] = GatherFrameData(exception);

            var ae = exception as AggregateException;
            if (ae != null)
            {
                var inner = new System.Collections.Generic.List<IDictionary>();

                foreach (var e in ae.InnerExceptions)
                {
                    inner.Add(GetExtendedStackTrace(e));
                }

                if (inner.Count > 0)
                {
                    retval["inner"] = inner;
                }
            }
            else if (exception.InnerException != null)
            {
                var inner = new System.Collections.Generic.List<IDictionary>();
                inner.Add(GetExtendedStackTrace(exception.InnerException));

                retval["inner"] = inner;
            }

            return retval;
        }
    }
    /// <summary>
    /// Adapts System.Diagnostics.Stopwatch to IStopwatch; each member forwards to the wrapped
    /// instance.
    /// </summary>
    internal class PlatformStopWatch : IStopwatch
    {
        private readonly Stopwatch stopwatch;

        public PlatformStopWatch()
        {
            stopwatch = new Stopwatch();
        }

        public void Start()
        {
            stopwatch.Start();
        }

        public void Stop()
        {
            stopwatch.Stop();
        }

        public void Restart()
        {
            stopwatch.Restart();
        }

        /// <summary>
        /// Whole milliseconds, including time from earlier runs unless Restart has reset the count.
        /// </summary>
        public long ElapsedMilliseconds
        {
            get { return stopwatch.ElapsedMilliseconds; }
        }
    }
}
