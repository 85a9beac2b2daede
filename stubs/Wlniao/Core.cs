// Stand-in for the maker's Wlniao library (not served): settings, results, conversions, dates,
// encryption and string/query extensions, written from this project's callers alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace Wlniao
{
    /// <summary>Settings come from environment variables; "" when unset.</summary>
    public static class Config
    {
        public static string GetSetting(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? "";
        }
    }
    public static class XCore
    {
        public static int ListenPort
        {
            get { var port = Convert.ToInt(Config.GetSetting("ListenPort")); return port > 0 ? port : 5000; }
        }
    }
    public static class XStorage
    {
        /// <summary>The local storage folder, named by the setting LocalStoragePath.</summary>
        public static class Local
        {
            public static string Path { get { return Config.GetSetting("LocalStoragePath"); } }
            public static bool Using { get { return Path.Length > 0; } }
        }
    }
    public static class DbConnectInfo
    {
        public static string WLN_CONNSTR { get { return Config.GetSetting("WLN_CONNSTR"); } }
    }
    public class ApiResult<T>
    {
        public bool success { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }
    public static class Convert
    {
        public static int ToInt(string s)
        {
            int.TryParse(s, out var i);
            return i;
        }
        public static long ToLong(string s)
        {
            long.TryParse(s, out var l);
            return l;
        }
    }
    public static class DateTools
    {
        public static long GetUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        public static long GetUnix(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
        public static string FormatUnix(long seconds, string format)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString(format);
        }
    }
    public static class Encryptor
    {
        public static string Md5Encryptor32(string s)
        {
            return System.Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s ?? "")));
        }
        public static string Md5Encryptor32(string s, int times)
        {
            for (var i = 0; i < times; i++)
            {
                s = Md5Encryptor32(s);
            }
            return s;
        }
        private static Aes Create(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
            aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(iv) ? key ?? "" : iv));
            return aes;
        }
        public static string AesEncrypt(string text, string key)
        {
            using var aes = Create(key, "");
            return System.Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), aes.IV));
        }
        public static string AesDecrypt(string text, string key, string iv = "")
        {
            try
            {
                using var aes = Create(key, iv);
                return Encoding.UTF8.GetString(aes.DecryptCbc(System.Convert.FromBase64String(text ?? ""), aes.IV));
            }
            catch
            {
                return "";
            }
        }
        public static string Base64Encrypt(string text)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }
        public static string Base64Decrypt(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(System.Convert.FromBase64String(text ?? ""));
            }
            catch
            {
                return "";
            }
        }
    }
    public static class StringExtend
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
        public static bool IsNotNullAndEmpty(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }
        /// <summary>Splits without empty items, so ",a,b," gives a and b.</summary>
        public static string[] SplitBy(this string s, string separator)
        {
            return (s ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }
    }
    public static class QueryExtend
    {
        /// <summary>Both conditions as one expression over the first one's parameter.</summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            var body = new Rebind(second.Parameters[0], first.Parameters[0]).Visit(second.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first.Body, body), first.Parameters);
        }
        /// <summary>Orders by the property named in Key (any case), descending when Value is "desc".</summary>
        public static IQueryable<T> GetOrderQuery<T>(this IQueryable<T> query, KeyValuePair<string, string> order)
        {
            var property = typeof(T).GetProperties().FirstOrDefault(p => string.Equals(p.Name, order.Key, StringComparison.OrdinalIgnoreCase));
            if (property == null)
            {
                return query;
            }
            var parameter = Expression.Parameter(typeof(T), "a");
            var key = Expression.Lambda(Expression.Property(parameter, property), parameter);
            var name = string.Equals(order.Value, "desc", StringComparison.OrdinalIgnoreCase) ? "OrderByDescending" : "OrderBy";
            var call = Expression.Call(typeof(Queryable), name, new[] { typeof(T), property.PropertyType }, query.Expression, Expression.Quote(key));
            return query.Provider.CreateQuery<T>(call);
        }
        private class Rebind : ExpressionVisitor
        {
            private readonly ParameterExpression from, to;
            public Rebind(ParameterExpression from, ParameterExpression to) { this.from = from; this.to = to; }
            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == from ? to : node;
            }
        }
    }
}
namespace Wlniao.Serialization
{
    public static class Json
    {
        public static string ToString(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }
    }
}
namespace Wlniao.Runtime
{
    public static class Reflection
    {
        public static void SetPropertyValue(object obj, string name, object value)
        {
            obj.GetType().GetProperty(name)?.SetValue(obj, value);
        }
    }
}
namespace Wlniao.Data
{
    public class Pager<T>
    {
        private int _size;
        public int page { get; set; }
        /// <summary>20 when none is asked for.</summary>
        public int size { get { return _size > 0 ? _size : 20; } set { _size = value; } }
        public int index { get { return page > 0 ? page : 1; } }
        public int skip { get { return (index - 1) * size; } }
        public int total { get; set; }
        public List<T> rows { get; set; } = new List<T>();
        public string message { get; set; }
        public static Pager<T> Format(List<T> rows, int total, int index, int size)
        {
            return new Pager<T> { rows = rows ?? new List<T>(), total = total, page = index, size = size };
        }
    }
}
