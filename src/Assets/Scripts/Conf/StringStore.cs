/*
 * Stores strings in an in-memory tree of folder and file nodes addressed by slash-separated paths,
 * and converts that tree to and from JSON. Save creates any missing folders and overwrites file
 * content, and Load walks the same path back. On the reading side, StringStoreJson layers its
 * checks: an optional structural probe, a character scan of bracket depth before parsing, a reader
 * that caps token count and depth during Newtonsoft deserialisation, and finally
 * StringStoreValidator on the built tree. Failures surface as StringStoreLoadException, which
 * TryPopulateFromJson turns into an error string.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Virtual filesystem persisting USER_GAMES as JSON (StringStoreJson).
    /// </summary>
    [Serializable]
    public class StringStore
    {
        /// <summary>
        /// Root starts as an empty folder; deserialising JSON that has no Root member keeps this
        /// default node.
        /// </summary>
        public StringStoreNode Root = new StringStoreNode("root", true);

        public void Save(string path, string content)
        {
            if (string.IsNullOrEmpty(path)) return;
            StringStoreValidator.EnsureWithinDepthLimit(path);

            // Empty segments are dropped, so "a//b/" and "a/b" address the same file.
            string[]? parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            StringStoreNode current = Root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string folderName = parts[i];
                // Lookups filter on IsFolder, so a folder and a file with the same name can sit
                // side by side in one parent.
                var folder = current.Children.FirstOrDefault(c => c.Name == folderName && c.IsFolder);
                if (folder == null)
                {
                    folder = new StringStoreNode(folderName, true);
                    current.Children.Add(folder);
                }
                current = folder;
            }
            string fileName = parts.Last();
            var file = current.Children.FirstOrDefault(c => c.Name == fileName && !c.IsFolder);
            if (file == null)
            {
                file = new StringStoreNode(fileName, false);
                current.Children.Add(file);
            }
            file.Content = content;
        }

        public string? Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[]? parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            StringStoreNode? current = Root;
            for (int i = 0; i < parts.Length; i++)
            {
                // Folders lead to the last part, which is a file, so a same-named file and folder
                // in one parent are both reachable.
                current = current.Children.FirstOrDefault(c => c.Name == parts[i] && c.IsFolder == (i < parts.Length - 1));
                if (current == null) return null;
            }
            // When no segments remain, as with path "/", current stays at Root, which is a folder,
            // so the result is null.
            return current is { IsFolder: false } ? current.Content : null;
        }

        public bool Exists(string path)
        {
            // A file whose stored content is null counts as absent, because Load returns that
            // null.
            return Load(path) != null;
        }
    }

    /// <summary>
    /// JSON (de)serialisation for <see cref="StringStore"/>.
    /// </summary>
    public static class StringStoreJson
    {
        /// <summary>
        /// Shared limit for the bracket pre-scan and the guarded reader's depth check.
        /// </summary>
        private const int MaxJsonNestingDepth = 76;
        /// <summary>
        /// Set above MaxJsonNestingDepth, so the reader's own depth check, which trips at 77, is
        /// reached before Newtonsoft's built-in MaxDepth check.
        /// </summary>
        private const int SerializerMaxDepth = 80;
        /// <summary>
        /// Upper bound on Read calls in one deserialisation, counted in
        /// GuardedStringStoreJsonReader.
        /// </summary>
        private const int MaxJsonTokenReads = 500000;

        /// <summary>
        /// Null members are left out on write, and a reference cycle in the tree makes
        /// serialisation throw instead of recursing.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MaxDepth = SerializerMaxDepth,
            ReferenceLoopHandling = ReferenceLoopHandling.Error
        };

        public static string ToJson(StringStore store)
        {
            // A null store serialises as "{}", which FromJson reads back as a store with a fresh
            // empty root.
            if (store == null) return "{}";
            return JsonConvert.SerializeObject(store, Settings);
        }

        public static StringStore FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new StringStore();

            // Rejects over-deep input by scanning characters before Newtonsoft builds any objects.
            EnsureJsonBracketNestingWithinLimit(json, "deserialize");
            return FromJsonWithoutNestingPrecheck(json);
        }

        /// <summary>
        /// Both callers in this class run the nesting pre-scan first; this method relies on the
        /// guarded reader and the validator alone.
        /// </summary>
        private static StringStore FromJsonWithoutNestingPrecheck(string json)
        {
            using var textReader = new System.IO.StringReader(json);
            using var reader = new GuardedStringStoreJsonReader(textReader);
            var serializer = JsonSerializer.Create(Settings);
            var store = serializer.Deserialize<StringStore>(reader);
            // The JSON literal null deserialises to null and becomes an empty store, which still
            // goes through the validator.
            if (store == null)
                store = new StringStore();
            StringStoreValidator.EnsureLoadableOrThrow(store);
            return store;
        }

        /// <summary>
        /// Parses into a new store and moves only its Root into store. On any failure, store keeps
        /// its previous tree and the reason is returned in error.
        /// </summary>
        public static bool TryPopulateFromJson(string json, StringStore store, out string error)
        {
            error = null;
            if (store == null)
            {
                error = "Target store is null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(json))
                return true;

            if (!TryValidateJsonStructure(json, out error))
                return false;

            try
            {
                EnsureJsonBracketNestingWithinLimit(json, "deserialize");
                StringStore? loaded = FromJsonWithoutNestingPrecheck(json);
                if (loaded?.Root == null)
                {
                    error = "Parsed store has no root node.";
                    return false;
                }

                store.Root = loaded.Root;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the pre-scan, reader, serializer or validator all become the
                // error text here.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Lightweight structural probe for corrupt <c>USER_GAMES</c> PlayerPrefs payloads
        /// (e.g. <c>}]}]</c>) before handing off to the full deserializer.
        /// </summary>
        public static bool TryValidateJsonStructure(string json, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(json))
                return true;

            // Leading whitespace is trimmed, so " {" still passes; the first remaining character
            // must be '{'.
            json = json.Trim();
            if (!json.StartsWith("{", StringComparison.Ordinal))
            {
                error = "USER_GAMES JSON is not a JSON object.";
                return false;
            }

            // Brackets are counted without matching their kinds, so "{]" passes this check.
            if (!HasBalancedBrackets(json, out int problemIndex))
            {
                error = "USER_GAMES JSON is not valid JSON: unbalanced brackets near position " +
                        problemIndex + ".";
                return false;
            }

            return true;
        }

        private static bool HasBalancedBrackets(string json, out int problemIndex)
        {
            problemIndex = -1;
            int depth = 0;
            bool inString = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    // Inside a string, a backslash skips the next character, so an escaped quote
                    // does not end the string and brackets inside string values are not counted.
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    depth++;
                    continue;
                }

                if (c == '}' || c == ']')
                {
                    depth--;
                    // The first closer that drives depth below zero is reported: for "{}}" that is
                    // index 2.
                    if (depth < 0)
                    {
                        problemIndex = i;
                        return false;
                    }
                }
            }

            // Unclosed input reports the last index: "{{}" ends at depth 1 with problemIndex 2.
            if (depth != 0)
            {
                problemIndex = json.Length - 1;
                return false;
            }

            return true;
        }

        public static void PopulateFromJson(string json, StringStore store)
        {
            if (!TryPopulateFromJson(json, store, out string error))
                throw new StringStoreLoadException(error ?? "Failed to populate StringStore from JSON.");
        }

        /// <summary>
        /// Reject <c>USER_GAMES</c> JSON with deeply nested containers before Newtonsoft allocates
        /// unbounded object graphs.
        /// </summary>
        internal static int MeasureMaxJsonBracketNestingDepth(string json, out int firstExceededIndex)
        {
            firstExceededIndex = -1;
            if (string.IsNullOrEmpty(json))
                return 0;

            int depth = 0;
            int maxDepth = 0;
            bool inString = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    depth++;
                    maxDepth = Math.Max(maxDepth, depth);
                    // Only the first opener beyond the limit is recorded: 77 consecutive '{' give
                    // firstExceededIndex 76 and a returned depth of 77.
                    if (depth > MaxJsonNestingDepth && firstExceededIndex < 0)
                        firstExceededIndex = i;
                    continue;
                }

                if (c == '}' || c == ']')
                {
                    // Floored at zero so stray closers cannot offset later openers; "]]{{"
                    // measures 2, not 0.
                    depth = Math.Max(0, depth - 1);
                }
            }

            return maxDepth;
        }

        private static void EnsureJsonBracketNestingWithinLimit(string json, string phase)
        {
            int maxDepth = MeasureMaxJsonBracketNestingDepth(json, out int exceedIndex);
            // Input at exactly 76 levels passes; 77 or more throws.
            if (maxDepth <= MaxJsonNestingDepth)
                return;

            throw new StringStoreLoadException(
                BuildNestingExceededMessage(json, phase, maxDepth, exceedIndex));
        }

        private static string BuildNestingExceededMessage(
            string json,
            string phase,
            int maxDepth,
            int exceedIndex)
        {
            var message = new System.Text.StringBuilder();
            message.Append("USER_GAMES JSON ")
                .Append(phase)
                .Append(" rejected bracket nesting depth ")
                .Append(maxDepth)
                .Append(" (limit ")
                .Append(MaxJsonNestingDepth)
                .Append(")");

            if (exceedIndex >= 0)
            {
                message.Append(" near char ").Append(exceedIndex).Append(':');
                // The snippet starts up to 40 characters before the offending bracket and spans at
                // most 120 characters; for example, exceedIndex 76 gives start 36.
                int start = Math.Max(0, exceedIndex - 40);
                int length = Math.Min(json.Length - start, 120);
                message.Append(" '").Append(json.Substring(start, length));
                if (start + length < json.Length)
                    message.Append("...");
                message.Append('\'');
            }

            message.Append(". JSON length=").Append(json.Length).Append('.');
            message.Append(" JSON preview: ");
            // The preview repeats the start of the input, cut at 240 characters with "..."
            // appended.
            message.Append(json.Length <= 240 ? json : json.Substring(0, 240) + "...");
            return message.ToString();
        }

        private sealed class GuardedStringStoreJsonReader : JsonTextReader
        {
            private int readCount;

            public GuardedStringStoreJsonReader(System.IO.TextReader reader) : base(reader)
            {
                MaxDepth = SerializerMaxDepth;
            }

            public override bool Read()
            {
                // Counted after base.Read, so the final Read that returns false at end of input
                // also counts toward the limit.
                bool result = base.Read();
                readCount++;
                if (readCount > MaxJsonTokenReads)
                {
                    throw new StringStoreLoadException(
                        "USER_GAMES JSON exceeded token read limit " +
                        MaxJsonTokenReads +
                        " near path '" + Path + "'.");
                }

                // Uses the reader's Depth, the number of containers Newtonsoft has entered, and
                // throws StringStoreLoadException with the JSON path instead of Newtonsoft's own
                // depth error.
                if (Depth > MaxJsonNestingDepth)
                {
                    throw new StringStoreLoadException(
                        "USER_GAMES JSON nesting depth " + Depth +
                        " exceeds limit " + MaxJsonNestingDepth +
                        " near path '" + Path + "'.");
                }

                return result;
            }
        }
    }

    /// <summary>
    /// Raised by the depth and token guards and by PopulateFromJson, so callers can catch load
    /// failures from this file as one type.
    /// </summary>
    public sealed class StringStoreLoadException : Exception
    {
        public StringStoreLoadException(string message) : base(message)
        {
        }
    }

    public class NodeInfo
    {
        public string Name;
        public bool IsFolder;
        public string FullPath;

        public NodeInfo(string name, bool isFolder, string fullPath)
        {
            Name = name;
            IsFolder = isFolder;
            FullPath = fullPath;
        }
    }
}
