/*
 * Builds one SQLite "insert or replace" statement that writes many fingerprint and key rows at
 * once, passing each key through the encryptor before it is bound. GetQuery fills Parameters as it
 * builds the text, so callers read Parameters only after calling GetQuery, and each call replaces
 * them.
 */
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;

namespace Calverel.Common.Cache
{
    /// <summary>
    /// One insert-or-replace statement for a list of keys, each key encrypted by the encryptor;
    /// the values travel as Parameters.
    /// </summary>
    public class InsertMultipleKeysQueryProvider : IQueryProvider
    {
        private readonly IStringEncryptor _encryptor;
        private readonly List<EncryptionKeyEntry> _keys;
        private readonly string _table;
        private readonly string _fingerprintColumn;
        private readonly string _keyColumn;

        /// <summary>
        /// Null until GetQuery first runs; it then holds two parameters per key, in key order.
        /// </summary>
        public SqliteParameter[] Parameters { get; private set; }

        public InsertMultipleKeysQueryProvider(IStringEncryptor encryptor, List<EncryptionKeyEntry> keys, string table, string fingerprintColumn, string keyColumn)
        {
            _encryptor = encryptor;
            _keys = keys;
            _table = table;
            _fingerprintColumn = fingerprintColumn;
            _keyColumn = keyColumn;
        }

        public string GetQuery()
        {
            var parameters = new List<SqliteParameter>();
            // Table and column names go into the text as given, not as parameters.
            var query = new StringBuilder(string.Format("insert or replace into {0}({1}, {2}) values", _table, _fingerprintColumn, _keyColumn));
            for (var i = 0; i < _keys.Count; i++)
            {
                // For two keys the statement becomes "insert or replace into T(F, K) values (@f0,
                // @k0), (@f1, @k1);", with the index shared by each pair.
                query.AppendFormat("{0}(@f{1}, @k{1})", i == 0 ? " " : ", ", i);
                parameters.Add(new SqliteParameter("@f" + i, _keys[i].Fingerprint));
                parameters.Add(new SqliteParameter("@k" + i, _encryptor.GetEncryptedString(_keys[i].EncryptionKey)));
            }

            Parameters = parameters.ToArray();
            return query.Append(";").ToString();
        }
    }
}
