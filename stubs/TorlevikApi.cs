// Stands in for the maker's API library (TorlevikApi), which can't be had: the members that the
// app calls, doing their work with Microsoft.Data.SqlClient, System.Data and the BCL.
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace TorlevikApi
{
    public enum ApiLangues { E, F, NL, D }

    public enum IifLangueEnum { Cancel }

    public class TorlevikSqlParam
    {
        public TorlevikSqlParam(string name, object value, SqlDbType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }
        public string Name { get; }
        public object Value { get; }
        public SqlDbType Type { get; }
    }

    /// <summary>Opens the connection at once; on failure Connection is null and LastError says why.</summary>
    public class TorlevikSqlConnection : IDisposable
    {
        public SqlConnection Connection { get; private set; }
        public string LastError { get; private set; }

        public TorlevikSqlConnection(string connectionString)
        {
            try
            {
                Connection = new SqlConnection(connectionString);
                Connection.Open();
            }
            catch (Exception ex)
            {
                Connection?.Dispose();
                Connection = null;
                LastError = ex.Message;
            }
        }

        public void Dispose() => Connection?.Dispose();
    }

    public class RetZselecTypeAsync<T>
    {
        public List<T> Result;
        public string Error;
    }

    public class RetZselectDirectAsync
    {
        public object Result;
        public string Error;
    }

    public static class Api
    {
        public static string LastError { get; private set; }

        public static string Iif_langue(ApiLangues langue, string de, string en, string nl, string fr)
        {
            return langue switch { ApiLangues.D => de, ApiLangues.NL => nl, ApiLangues.F => fr, _ => en };
        }

        public static string Iif_langue(ApiLangues langue, IifLangueEnum text)
        {
            return Iif_langue(langue, "Abbrechen", "Cancel", "Annuleren", "Annuler");
        }

        public static string Replicate(string s, int count) => string.Concat(Enumerable.Repeat(s, count));

        public static string Chr(int code) => ((char)code).ToString();

        /// <summary>The text between the first begin and the next end; "" when either is missing.</summary>
        public static string StrExtract(string s, string begin, string end)
        {
            int p1 = s?.IndexOf(begin, StringComparison.Ordinal) ?? -1;
            if (p1 < 0) return "";
            p1 += begin.Length;
            int p2 = s.IndexOf(end, p1, StringComparison.Ordinal);
            return p2 < 0 ? "" : s.Substring(p1, p2 - p1);
        }

        /// <summary>SHA-1 of the text, in hexadecimal.</summary>
        public static string Xsha1(string s, Encoding encoding) => Convert.ToHexString(SHA1.HashData(encoding.GetBytes(s)));

        /// <summary>Each character XOR the key's character at the same place (the key repeats): applied twice it gives the text back.</summary>
        public static string CryptStr(string s, string key)
        {
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)(chars[i] ^ key[i % key.Length]);
            return new string(chars);
        }

        public static string JustStem(string path) => Path.GetFileNameWithoutExtension(path);

        /// <summary>A new unique identifier of letters and digits, fit for a temporary table's name.</summary>
        public static string Ident() => Guid.NewGuid().ToString("N");

        /// <summary>Reads a DataSet written with its schema; null, with LastError, on failure.</summary>
        public static DataSet DataSetFromXmlFile(string fileName)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(fileName, XmlReadMode.ReadSchema);
                return ds;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>Runs the select and fills a T for each row, member by column name; null, with LastError, on failure.</summary>
        public static List<T> Zselect<T>(SqlConnection conn, string sql, TorlevikSqlParam[] sqlParams = null) where T : new()
        {
            try
            {
                using SqlCommand cmd = Command(conn, sql, sqlParams);
                using SqlDataReader reader = cmd.ExecuteReader();
                return Fill<T>(reader);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        public static async Task<RetZselecTypeAsync<T>> ZselectAsync<T>(SqlConnection conn, string sql, TorlevikSqlParam[] sqlParams = null) where T : new()
        {
            try
            {
                using SqlCommand cmd = Command(conn, sql, sqlParams);
                using SqlDataReader reader = await cmd.ExecuteReaderAsync();
                return new RetZselecTypeAsync<T> { Result = Fill<T>(reader) };
            }
            catch (Exception ex)
            {
                return new RetZselecTypeAsync<T> { Error = ex.Message };
            }
        }

        /// <summary>Runs the select; Result is the DataTable of its rows.</summary>
        public static async Task<RetZselectDirectAsync> ZselectAsync(SqlConnection conn, string sql, TorlevikSqlParam[] sqlParams = null)
        {
            try
            {
                using SqlCommand cmd = Command(conn, sql, sqlParams);
                using SqlDataReader reader = await cmd.ExecuteReaderAsync();
                DataTable dt = new DataTable();
                dt.Load(reader);
                return new RetZselectDirectAsync { Result = dt };
            }
            catch (Exception ex)
            {
                return new RetZselectDirectAsync { Error = ex.Message };
            }
        }

        /// <summary>Runs the select; Result is the first column of the first row.</summary>
        public static async Task<RetZselectDirectAsync> ZselectDirectAsync(SqlConnection conn, string sql, TorlevikSqlParam[] sqlParams = null)
        {
            try
            {
                using SqlCommand cmd = Command(conn, sql, sqlParams);
                object result = await cmd.ExecuteScalarAsync();
                return new RetZselectDirectAsync { Result = result == DBNull.Value ? null : result };
            }
            catch (Exception ex)
            {
                return new RetZselectDirectAsync { Error = ex.Message };
            }
        }

        static SqlCommand Command(SqlConnection conn, string sql, TorlevikSqlParam[] sqlParams)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            foreach (TorlevikSqlParam p in sqlParams ?? Array.Empty<TorlevikSqlParam>())
                cmd.Parameters.Add(p.Name, p.Type).Value = p.Value ?? DBNull.Value;
            return cmd;
        }

        static List<T> Fill<T>(SqlDataReader reader) where T : new()
        {
            List<T> list = new List<T>();
            while (reader.Read())
            {
                T item = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    PropertyInfo property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property == null || !property.CanWrite || reader.IsDBNull(i)) continue;
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(reader.GetValue(i), type));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
