/*
 * Resolves the authorisation record for a request's domain and keeps it in a static per-domain
 * cache for thirty minutes. Get checks the cache first, then asks the remote wkey API and decrypts
 * the returned payload. It keeps a copy in a local file, which is read back only when the API call
 * fails outside server mode. The decrypted JSON is checked for a key, the domain and the expiry;
 * failures come back as a wKey holding only a message in Content. Clear expires an instance's
 * cache entry early so the next Get reloads it.
 */
using System;
using Wlniao;
using Wlniao.IO;
using Wlniao.Log;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;

namespace Wlniao.i
{
    public class wKey
    {
        /// <summary>
        /// Keyed by the requested domain; entries are never removed, only marked expired through
        /// CacheTime.
        /// </summary>
        static Dictionary<string, wKey> cache = new Dictionary<string, wKey>();
        public string wkey { get; set; }
        public string domains { get; set; }
        public int organ { get; set; }
        public int user { get; set; }
        /// <summary>
        /// Unix time after which the authorisation lapses; zero or less means no expiry check.
        /// </summary>
        public long past { get; set; }
        public string wepay { get; set; }
        public string oem { get; set; }
        public string redirect { get; set; }
        /// <summary>
        /// Set to a message on every failure result that Get builds.
        /// </summary>
        public string Content { get; set; }
        public string Token { get; set; }
        public string Domain { get; set; }
        public string SuperId { get; set; }
        public DateTime CacheTime { get; set; }
        public void Clear()
        {
            // Uses this instance's Domain, which Get fills in only on the entries it stores in the
            // cache; setting MinValue makes the next Get go back to the API.
            if (cache.ContainsKey(Domain))
            {
                if (cache[Domain].CacheTime > DateTime.Now)
                {
                    cache[Domain].CacheTime = DateTime.MinValue;
                }
            }
        }
        public static wKey Get(string domain)
        {
            //优先从缓存里面读取授权信息
            if (cache.ContainsKey(domain) && cache[domain].CacheTime > DateTime.Now)
            {
                // Wrapping both sides in commas matches whole entries only: a.com is found in
                // ,a.com,b.com, but not in ,aa.com,.
                if (("," + cache[domain].domains + ",").Contains("," + domain + ","))
                {
                    return cache[domain];
                }
                else
				{
                    // The entry is expired rather than removed, and the message is returned
                    // without calling the API.
                    cache[domain].CacheTime = DateTime.MinValue;
                    return new wKey() { Content = "当前访问的域名与授权内容不一致" };
				}
            }
            var content = "";
            var wkeyFile = PathTool.Map("wlniao.wkey");
            var result = OpenApi.Common.Get<string>("xsapp", "wkey", new KeyValuePair<string, string>("domain", domain));
            if (result.success)
            {
                content = Encryptor.AesDecrypt(result.data, "WKEY_AES_KEY", "");
                if (!string.IsNullOrEmpty(content))
                {
                    // The encrypted payload, not the decrypted text, is written, so the file can
                    // later be decrypted the same way.
                    FileEx.Write(wkeyFile, result.data);
                }
            }
            else if (!global::Utility.WlnServer && FileEx.Exists(wkeyFile))
            {
                content = Encryptor.AesDecrypt(FileEx.Read(wkeyFile), "WKEY_AES_KEY", "");
                if(string.IsNullOrEmpty(content) || !content.Contains("wkey"))
				{
                    return new wKey() { Content = "授权文件加载失败，请检查证书配置是否正确" };
				}
            }
            var t = string.IsNullOrEmpty(content) ? null : JsonConvert.DeserializeObject<wKey>(content);
            if (t == null || string.IsNullOrEmpty(t.wkey))
            {
                t = new wKey() { Content = "404 您正在访问的页面无效!" };
            }
            else if (!("," + t.domains + ",").Contains("," + domain + ","))
            {
                t = new wKey() { Content = "当前访问的域名与授权内容不一致" };
            }
            else if (t.past > 0 && t.past < DateTools.GetUnix())
            {
                t = new wKey() { Content = "授权服务期已超时，请及时续费" };
            }
            else if (cache.ContainsKey(domain) && !global::Utility.WlnServer)
            {
                // An expired entry for this domain outside server mode only gets its expiry
                // extended; the freshly parsed t is returned without Domain, Token or SuperId
                // being set.
                cache[domain].CacheTime = DateTime.Now.AddMinutes(30);
            }
            else
            {
				Models.MyContext db = new Models.MyContext();
				t.Domain = domain;
				// Moves the current domain to the front: with domain a.com and domains b.com,a.com
				// the text a.com,b.com,a.com becomes a.com,b.com.
				t.domains = (domain + "," + t.domains).Replace("," + domain, "");
				// Token and SuperId come from the tenant's Setting rows and are read only here,
				// when the cache entry is built.
				t.Token = Models.Setting.Get(t.wkey, "Token", "", db);
				t.SuperId = Models.Setting.Get(t.wkey, "SuperId", "", db);
				t.CacheTime = DateTime.Now.AddMinutes(30);
				if (cache.ContainsKey(domain))
                {
                    cache[domain] = t;
                }
                else
                {
                    Loger.Console("Loading wkey " + t.wkey + " on " + domain, ConsoleColor.DarkGreen);
                    cache.TryAdd(domain, t);
                }
            }
            return t;
        }
    }
}
