// Stand-in for the maker's Wlniao library (not served): its outside servers. The licence server
// always refuses; the SMS gateways and WeChat deliver to an outbox file under the working
// directory instead of the network. Written from this project's callers alone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wlniao.OpenApi
{
    public static class Common
    {
        /// <summary>The licence server: always refuses.</summary>
        public static ApiResult<T> Get<T>(string app, string method, params KeyValuePair<string, string>[] args)
        {
            return new ApiResult<T> { message = "授权服务不可用" };
        }
    }
    public static class Sid
    {
        /// <summary>A stable sid made from the account, with a dash in it.</summary>
        public static string Get(string account)
        {
            var md5 = Encryptor.Md5Encryptor32(account);
            return md5.Substring(0, 16) + "-" + md5.Substring(16);
        }
    }
    public static class Wx
    {
        internal static readonly ConcurrentDictionary<string, bool> Tokens = new ConcurrentDictionary<string, bool>();
        public class TemplateData
        {
            public TemplateData(string value, string color) { this.value = value; this.color = color; }
            public string value { get; set; }
            public string color { get; set; }
        }
        /// <summary>WeChat sign-in stand-in: a token made from its input.</summary>
        public static ApiResult<string> GetAccessToken(string appid, string secret)
        {
            // Here any two non-empty strings succeed, and the same pair always yields the same
            // token, which never expires. WeChat's token endpoint, by contrast, rejects unknown
            // credentials and issues tokens that expire.
            if (string.IsNullOrEmpty(appid) || string.IsNullOrEmpty(secret))
            {
                return new ApiResult<string> { message = "appid or secret missing" };
            }
            var token = Encryptor.Md5Encryptor32(appid + "&" + secret);
            Tokens[token] = true;
            return new ApiResult<string> { success = true, message = "success", data = token };
        }
    }
}
namespace Wlniao.Aliyun
{
    internal static class Outbox
    {
        public static void Append(string line)
        {
            lock (typeof(Outbox))
            {
                File.AppendAllText(IO.PathTool.Map("outbox.txt"), line + Environment.NewLine);
            }
        }
        public static ApiResult<T> Send<T>(string appKey, string appSecret, string mobile, string code, string product)
        {
            if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))
            {
                return new ApiResult<T> { message = "appKey or appSecret missing" };
            }
            Append(Serialization.Json.ToString(new { sms = mobile, code, product }));
            return new ApiResult<T> { success = true, message = "success" };
        }
    }
    public static class ApiMarket
    {
        public static ApiResult<T> Get<T>(string host, string path, string appKey, string appSecret, params KeyValuePair<string, string>[] args)
        {
            string Arg(string key) => args.Where(a => a.Key == key).Select(a => a.Value).FirstOrDefault();
            return Outbox.Send<T>(appKey, appSecret, Arg("to"), Arg("code"), Arg("product"));
        }
    }
    public static class Sms
    {
        public static ApiResult<string> SendWith(string appKey, string appSecret, string mobile, string signName, string template, string code, string product)
        {
            // This stub ignores signName and template, so only mobile, code and product reach the
            // outbox. A real Aliyun SMS send requires a sign name and a template code.
            return Outbox.Send<string>(appKey, appSecret, mobile, code, product);
        }
    }
}
namespace Wlniao.XServer
{
    public static class Common
    {
        /// <summary>WeChat's template message stand-in: answers in WeChat's JSON.</summary>
        public static string PostResponseString(string url, string body)
        {
            var token = url.Split("access_token=").Skip(1).FirstOrDefault() ?? "";
            if (!OpenApi.Wx.Tokens.ContainsKey(token))
            {
                return "{\"errcode\":40001,\"errmsg\":\"invalid credential\"}";
            }
            var openid = (string)JObject.Parse(body)["touser"] ?? "";
            if (openid.Length != 28 || !openid.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            {
                return "{\"errcode\":40003,\"errmsg\":\"invalid openid\"}";
            }
            Aliyun.Outbox.Append(body);
            return "{\"errcode\":0,\"errmsg\":\"ok\"}";
        }
    }
}
