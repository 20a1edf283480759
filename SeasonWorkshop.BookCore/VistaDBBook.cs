using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using VistaDB.Provider;

namespace SeasonWorkshop.BookCore.VistaDBBook {
    /// <summary>
    /// A book file, opened through the VistaDB engine
    /// </summary>
    public class BookDB {
        private static string _Info = "";
        private readonly VistaDBConnection _Connection;
        private VistaDBCommand _BookSql = null;

        public static void UpdateInfo(string pInfo) {
            _Info = pInfo;
        }

        public BookDB(string pFile, string pPassword, bool pReadOnly) {
            _Connection = new VistaDBConnection(string.Format("Data Source=\"{0}\";Password={1};Read Only={2}", pFile, pPassword, pReadOnly));
            _Connection.Open();
        }

        /// <summary>
        /// The command for SQL on the book; a new one when pNew, else the last one made
        /// </summary>
        public VistaDBCommand GetBookSql(bool pNew) {
            if (pNew || null == _BookSql) _BookSql = new VistaDBCommand("", _Connection);
            return _BookSql;
        }

        public void Close() {
            _Connection.Close();
        }
    }

    /// <summary>
    /// The book's structure, kept serialized in the binary value of the setting "$_book"
    /// </summary>
    public static class BookSchema {
        public const string BookKey = "$_book";

        public static Book.Book ReadBook(BookDB pBookDB) {
            List<BookSettings.SettingKeyPair> rows;
            if (!BookSettings.LoadCustomPatternSettings(pBookDB, BookKey).TryGetValue(BookKey, out rows))
                throw new InvalidDataException("The file holds no book.");

            using (MemoryStream ms = new MemoryStream(rows[0].BinaryValue)) {
                return (Book.Book)new BinaryFormatter { Binder = new BookTypesBinder() }.Deserialize(ms);
            }
        }
    }

    /// <summary>
    /// The book's settings: rows of (setting_key, string_value, binary_value) in the table book_settings
    /// </summary>
    public static class BookSettings {
        public class SettingKeyPair {
            public string StringValue { get; set; }
            public byte[] BinaryValue { get; set; }
        }

        /// <summary>
        /// The settings whose key is like pPattern, where % stands for any text and every other character for itself, grouped by key
        /// </summary>
        public static Dictionary<string, List<SettingKeyPair>> LoadCustomPatternSettings(BookDB pBookDB, string pPattern) {
            var result = new Dictionary<string, List<SettingKeyPair>>();
            VistaDBCommand sql = pBookDB.GetBookSql(true);
            sql.CommandText = "select setting_key, string_value, binary_value from book_settings where setting_key like @pattern escape '\\'";
            sql.Parameters.AddWithValue("@pattern", pPattern.Replace("_", "\\_"));
            using (IDataReader reader = sql.ExecuteReader()) {
                while (reader.Read()) {
                    string key = reader.GetString(0);
                    if (!result.ContainsKey(key)) result[key] = new List<SettingKeyPair>();
                    result[key].Add(new SettingKeyPair {
                        StringValue = reader.IsDBNull(1) ? null : reader.GetString(1),
                        BinaryValue = reader.IsDBNull(2) ? null : (byte[])reader.GetValue(2)
                    });
                }
            }
            return result;
        }
    }
}
