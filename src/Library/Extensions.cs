/*
 * Static helpers for strings, files, XML and SQL. The conversion helpers return a default instead
 * of throwing on null or unparsable input. The SQL helpers either build statement text from
 * reflection or a dictionary, or run a parameterised lookup through Dapper. The methods share no
 * state; GenerateInsert is the only one that calls another (SqlValue).
 */
using Dapper;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Library
{
    public static class Extensions
    {
        /// <summary>
        /// Lowers with the current culture; null gives an empty string instead of throwing.
        /// </summary>
        public static string ToSafeLowerString(this string value)
        {
            return value == null ? string.Empty : value.ToLower();
        }

        public static bool isStringEmptyNull(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Only text that bool.TryParse reads as true, such as "true" or " TRUE ", gives true;
        /// null, "yes", "1" and "false" give false.
        /// </summary>
        public static bool ToSafeBoolean(this string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        /// <summary>
        /// Text that int.TryParse rejects, including null and out-of-range "3000000000", yields 0,
        /// the same as a real "0".
        /// </summary>
        public static int ToSafeInt(this string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        // Creates the folder when it is missing and returns its path.
        public static string isDirectoryExist(this string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        // The name with each character that a file or folder name can't hold replaced by '_'.
        public static string ToSafeFileName(this string name)
        {
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }

        // Returns the file name with the first free number appended: name_1.xml, name_2.xml ...
        public static string AppendFileNumberIfExists(string path)
        {
            // Only the name is returned, without the folder, and numbering starts at 1 even when
            // the plain name is free: with good_1.xml present, good.xml becomes good_2.xml.
            var folder = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var number = 1;
            while (File.Exists(Path.Combine(folder, name + "_" + number + extension)))
                number++;
            return name + "_" + number + extension;
        }

        // True when the drive or mount that holds the folder has room for the given bytes.
        public static bool IsDiskSpaceAvailable(string folder, long bytes)
        {
            var separator = Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(folder).TrimEnd(separator) + separator;
            // The longest root that prefixes the path wins, so /mnt/data/in matches both / and
            // /mnt/data/ and the latter is chosen. The separator added on both sides keeps /mnt/d
            // from matching /mnt/data.
            var drive = DriveInfo.GetDrives()
                                 .Where(d => fullPath.StartsWith(d.RootDirectory.FullName.TrimEnd(separator) + separator, StringComparison.OrdinalIgnoreCase))
                                 .OrderByDescending(d => d.RootDirectory.FullName.Length)
                                 .First();
            return drive.AvailableFreeSpace >= bytes;
        }

        public static string StringRemoveAllNamespaces(this string xmlDocument, Logger log)
        {
            // Elements and prefixed attributes lose their namespace and xmlns declarations are
            // dropped, so an unprefixed XPath in XMLGetNode can match afterwards.
            var root = XElement.Parse(xmlDocument);
            foreach (var element in root.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
                element.ReplaceAttributes(element.Attributes()
                                                 .Where(a => !a.IsNamespaceDeclaration)
                                                 .Select(a => new XAttribute(a.Name.LocalName, a.Value))
                                                 .ToList());
            }
            return root.ToString();
        }

        public static XmlNode XMLGetNode(this string xml, string xpath)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document.SelectSingleNode(xpath);
        }

        // SELECT of the model's properties from the table named as its class.
        public static string GenerateSelect<T>(T model)
        {
            // Columns are T's public properties; for tblSend this gives SELECT
            // [id],[msgpurpose_id],[uri],[enterprise_id] FROM [tblSend].
            var columns = typeof(T).GetProperties().Select(p => "[" + p.Name + "]");
            return string.Format("SELECT {0} FROM [{1}]", string.Join(",", columns), typeof(T).Name);
        }

        public static string GenerateInsert(string table, Dictionary<string, object> fields, List<string> excluded)
        {
            // Excluded names match keys case-insensitively: fields {id:5, logfile:"a'b"} with
            // excluded ["ID"] give INSERT INTO [t] ([logfile]) VALUES ('a''b').
            var included = fields.Where(f => !excluded.Any(e => string.Equals(e, f.Key, StringComparison.OrdinalIgnoreCase))).ToList();
            return string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})",
                                 table,
                                 string.Join(",", included.Select(f => "[" + f.Key + "]")),
                                 string.Join(",", included.Select(f => SqlValue(f.Value))));
        }

        static string SqlValue(object value)
        {
            // Values become literals: a DateTime in a fixed invariant format with milliseconds, a
            // string quoted with its apostrophes doubled, anything else in invariant culture so
            // 1.5 stays 1.5.
            if (value == null)
                return "NULL";
            if (value is DateTime)
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (value is string)
                return "'" + ((string)value).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static async Task<(bool, List<dynamic>)> IsRecordFoundAsync(string table, Dictionary<string, string> where, IDbConnection connection)
        {
            // Each key names both a column and a Dapper parameter, so {RecipientId,
            // MessagePurpose} gives [RecipientId] = @RecipientId AND [MessagePurpose] =
            // @MessagePurpose.
            var sql = string.Format("SELECT * FROM [{0}] WHERE {1}", table, string.Join(" AND ", where.Keys.Select(k => "[" + k + "] = @" + k)));
            var rows = (await connection.QueryAsync(sql, where.ToDictionary(p => p.Key, p => (object)p.Value))).ToList();
            return (rows.Count >= 1, rows);
        }
    }
}
