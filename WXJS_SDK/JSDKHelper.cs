/*
 * Produces the values a web page needs to set up the chat platform's JavaScript kit: app id, Unix
 * timestamp, random nonce and a SHA-1 signature. GetWXEntity drives the flow. It gets an access
 * token through GetToKen, trades it for a page ticket through GetTicketStr, joins ticket, nonce,
 * timestamp and url into a sorted query string with FormatBizQueryParaMap, and hashes that string
 * with Sha1. Token and ticket are both fetched by HttpRequestData as form POSTs and kept in the
 * ASP.NET cache for two hours, so a live HttpContext is required. The token must be obtained
 * before the ticket, because the ticket request carries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Web;
using System.Net;
using System.IO;

namespace WXJS_SDK
{
    /// <summary>
    /// Every member is static and holds no fields; the only shared state is the two
    /// application-cache entries, RunWXToKen and RunWXTicket.
    /// </summary>
    public class JSDKHelper
    {
        /// <summary>
        /// 根据AppId和Secret获取微信Js访问实体类
        /// </summary>
        public static WXShareEntity GetWXEntity(string appId,string secret,string url)
        {
            WXShareEntity resultModel = new WXShareEntity();
            resultModel.AppId = appId;
            // The timestamp and nonce stored on the entity are the same values that get signed
            // below, so the page must send them back unchanged or the signature will not match.
            resultModel.Timestamp = GetTimeStamp();
            resultModel.NonceStr = CreateNoncestr(26);
            //获取TicketStr
            string ticketStr = GetTicketStr(GetToKen(appId, secret));
            // The keys are already lowercase, so passing tolower false below changes nothing. For
            // example, the signed string looks like
            // jsapi_ticket=T&noncestr=N&timestamp=1500000000&url=U.
            Dictionary<string, string> ht = new Dictionary<string, string>();
            ht.Add("jsapi_ticket", ticketStr);
            ht.Add("noncestr", resultModel.NonceStr);
            ht.Add("timestamp", resultModel.Timestamp);
            ht.Add("url", url);
            // Values are joined raw, without URL encoding, and the url must be exactly the one the
            // page reports.
            string str = FormatBizQueryParaMap(ht, false, false);
            resultModel.Signature = Sha1(str);
            return resultModel;
        }
        /// <summary>
        /// 获取Timestamp
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            DateTime time = DateTime.Now;
            time = time.ToUniversalTime();
            // 621355968000000000 is the tick count of the Unix epoch, and a tick is 100 ns, so
            // dividing by 10^7 gives whole Unix seconds. For example, a UTC time 10 s past the
            // epoch has Ticks 621355968100000000 and returns "10".
            return ((time.Ticks - 621355968000000000L) / TimeSpan.TicksPerSecond).ToString();
        }

        public static string Sha1(string s)
        {
            char[] hexDigits = {'0', '1', '2', '3', '4', '5', '6', '7',
                   '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};
            try
            {
                byte[] btInput = Encoding.UTF8.GetBytes(s);
                SHA1 mdInst = new SHA1CryptoServiceProvider();
                byte[] md = mdInst.ComputeHash(btInput);
                int j = md.Length;
                char[] str = new char[j * 2];
                int k = 0;
                // Each hash byte becomes two lowercase hex digits, high nibble first. For example,
                // 0x3F gives "3f", so SHA-1's 20 bytes yield a 40-character string.
                for (int i = 0; i < j; i++) {
                    byte byte0 = md[i];
                    str[k++] = hexDigits[byte0 >> 4 & 0xf];
                    str[k++] = hexDigits[byte0 & 0xf];
                }
                return new string(str);
            } catch (Exception e) {
                Console.Error.WriteLine(e.StackTrace);
                return null;
            }
        }


        /// <summary>
        /// 随机字符串.
        /// </summary>
        /// <param name="length">指定长度</param>
        /// <returns></returns>
        public static string CreateNoncestr(int length)
        {
            string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            string str = "";
            Random rad = new Random();
            // Builds the string by appending one random character per step, so length 26 yields 26
            // letters or digits. Each call creates a new Random seeded from the clock.
            for (var i = 0; i < length; i++)
            {
                str = str + chars[rad.Next(chars.Length)];
            }
            return str;
        }

        /// <summary>
        /// 格式化参数格式化成url参数
        /// </summary>
        /// <param name="paraMap"></param>
        public static string FormatBizQueryParaMap(Dictionary<string, string> paraMap, bool urlencode, bool tolower = true)
        {
            var buff = "";
            try
            {
                // Copies the pairs before sorting them. The caller's dictionary is then cleared,
                // so it is empty once this method returns.
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>(paraMap);

                pairs.Sort(delegate (KeyValuePair<string, string> s1, KeyValuePair<string, string> s2) {
                    // Ordinal position comes from string.CompareTo, which compares with the
                    // current culture's rules.
                    return s1.Key.CompareTo(s2.Key);
                });
                paraMap.Clear();

                foreach (KeyValuePair<string, string> item in pairs)
                { 
                    // Pairs with an empty key are dropped. Empty values are kept and produce key=
                    // with nothing after it.
                    if (item.Key != "")
                    {
                        var key = item.Key;
                        var val = item.Value;
                        if (urlencode)
                        {
                            val = UrlEncode(val);
                        }
                        if (tolower)

                            buff = buff + key.ToLower() + "=" + val + "&";
                        else

                            buff = buff + key + "=" + val + "&";
                    }
                }
                // Removes the trailing '&' left by the loop. When no pair was written, the result
                // is an empty string.
                if (buff.Length == 0)
                    buff = "";
                else
                     buff = buff.Substring(0, buff.Length - 1);
            }
            catch (Exception e)
            {
                throw e;
            }
            return buff;
        }

        private static String UrlEncode(String temp)
        {
            StringBuilder builder = new StringBuilder();

            // Encodes one character at a time. Characters that HttpUtility leaves unchanged are
            // copied as is, and escapes are uppercased, so "/" becomes "%2F" instead of "%2f". A
            // space encodes to "+", which ToUpper leaves alone.
            for (int i = 0; i < temp.Length; i++)
            {
                String t = temp[i].ToString();
                String k = HttpUtility.UrlEncode(t);
                if (t == k)
                {
                    builder.Append(t);
                }
                else
                {
                    builder.Append(k.ToUpper());
                }
            }

            return builder.ToString();
        }

        // The API's base address: WX_API_URL when set, the platform's own address otherwise.
        private static string ApiUrl()
        {
            return Environment.GetEnvironmentVariable("WX_API_URL") ?? "https://api.weixin.qq.com";
        }

        /// <summary>
        /// 获取微信Ticket 票缓存结果集
        /// </summary>
        public static string GetTicketStr(string token)
        {
            // A cached ticket is returned without using the token argument at all.
            if (HttpContext.Current.Cache["RunWXTicket"] != null)
            {
                return HttpContext.Current.Cache["RunWXTicket"] as string;
            }
            else
            {
                string url = ApiUrl() + "/cgi-bin/ticket/getticket";
                string paras = "access_token=" + token + "&type=jsapi";
                string t_result = HttpRequestData(url, paras);
                // "-1" is the marker HttpRequestData returns when the request throws a
                // WebException.
                if (t_result != "-1")
                {
                    Dictionary<object, object> values = JsonConvert.DeserializeObject<Dictionary<object, object>>(t_result);
                    if (values.ContainsKey("ticket"))
                    {
                        string t_ticket = values["ticket"].ToString();
                        if (t_ticket != "")
                        {
                            // Absolute expiry two hours from now, with no sliding window, so the
                            // entry drops out even while in use.
                            HttpContext.Current.Cache.Add("RunWXTicket", t_ticket, null, System.DateTime.Now.AddHours(2), TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
                            return t_ticket;
                        }
                    }
                }
                // Null is returned when the request failed, when the reply has no ticket field, or
                // when that field is empty.
                return null;
            }
        }

        /// <summary>
        /// 获取微信token 用户AccessToken缓存 或者项目缓存
        /// </summary>
        /// <returns></returns>
        public static string GetToKen(string appId, string secret)
        {
            string url = ApiUrl() + "/cgi-bin/token";
            string paras = string.Format("grant_type={0}&appid={1}&secret={2}", "client_credential", appId, secret);
            // The cache is keyed only by name, so a token cached for one appId is returned for any
            // other appId too.
            if (HttpContext.Current.Cache["RunWXToKen"] != null)
            {
                return HttpContext.Current.Cache["RunWXToKen"] as string;
            }
            else
            {
                string t_result = HttpRequestData(url, paras);
                if(t_result != "-1")
                {
                    Dictionary<Object, object> values = JsonConvert.DeserializeObject<Dictionary<object, object>>(t_result);
                    if(values.ContainsKey("access_token"))
                    {
                        string t_token = values["access_token"].ToString();
                        if(t_token != "")
                        {
                           // Cached on the same two-hour absolute expiry as the ticket. A failed
                           // or empty reply is not cached, so the next call tries again.
                           HttpContext.Current.Cache.Add("RunWXToKen", t_token, null, System.DateTime.Now.AddHours(2), TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
                           return t_token;
                        }                        
                    }
                }              
                return null;
            }
        }

        /// <summary>
        /// 写入请求数据
        /// </summary>
        /// <param name="url"></param>
        /// <param name="paras"></param>
        static public string HttpRequestData(string url, string paras)
        {
            try
            {
                // The parameters are sent as the UTF-8 body of a form POST rather than in the
                // query string.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(paras);

                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.KeepAlive = true;
                // Waits at most 60 seconds. A timeout arrives as a WebException and is turned into
                // "-1" below.
                req.Timeout = 60000;
                req.ContentLength = data.Length;
                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();              
               
                using (HttpWebResponse rep = req.GetResponse() as HttpWebResponse)
                using (StreamReader reader = new StreamReader(rep.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    // The whole reply is read as UTF-8 text; callers parse it as JSON.
                    return reader.ReadToEnd();
                }
             }
            catch (WebException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);          
                // Only WebException is caught; other exceptions reach the caller.
                return "-1";
            }
        }
    }



    /// <summary>
    /// Carries the result of GetWXEntity to the page. GetWXEntity fills AppId, Timestamp, NonceStr
    /// and Signature, but leaves Url unset.
    /// </summary>
    public class WXShareEntity
    {
        private string appId;
        public string AppId
        {
            get { return appId; }
            set { appId = value; }
        }
        private string timestamp;
        public string Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }
        private string nonceStr;
        public string NonceStr
        {
            get { return nonceStr; }
            set { nonceStr = value; }
        }
        private string signature;
        public string Signature
        {
            get { return signature; }
            set { signature = value; }
        }
        private string url;
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

    }
}
