/*
 * Tests of JSDKHelper against the API stand-in in stubs/, and of the page WebForm.aspx as served.
 * Run through start.sh (see the README), which starts both and sets WX_API_URL, WX_APP_ID and
 * WX_APP_SECRET.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace WXJS_SDK.Tests
{
    public class JSDKHelperTests
    {
        static readonly string AppId = Environment.GetEnvironmentVariable("WX_APP_ID");
        static readonly string Secret = Environment.GetEnvironmentVariable("WX_APP_SECRET");

        // Under Mono, System.Web's config system, which WebRequest and Trace read through once
        // System.Web is in use, needs the application paths that a hosted site has.
        static JSDKHelperTests()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        public JSDKHelperTests()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            HttpRuntime.Cache.Remove("RunWXToKen");
            HttpRuntime.Cache.Remove("RunWXTicket");
        }

        [Fact]
        public void ThePageShowsTheValuesSignedOverItsAddressAndTheHost()
        {
            string page = new WebClient().DownloadString("http://127.0.0.1:8080/AppData/WebForm.aspx");
            Assert.Contains("appId: '" + AppId + "'", page);
            long timestamp = long.Parse(Regex.Match(page, @"timestamp: (\d+)").Groups[1].Value);
            // The timestamp is in Unix seconds and must fall within the last minute.
            Assert.InRange(timestamp, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // If no 26-character alphanumeric nonce is found, this gives an empty string and the
            // signature check below fails.
            string nonce = Regex.Match(page, "nonceStr: '([A-Za-z0-9]{26})'").Groups[1].Value;
            // The stand-in hands out one ticket until it expires, so this is the site's ticket.
            string ticket = JSDKHelper.GetTicketStr(JSDKHelper.GetToKen(AppId, Secret));
            // The signed string takes its keys in alphabetical order and uses the page's fixed
            // address, not the host it was fetched from.
            Assert.Contains("signature: '" + JSDKHelper.Sha1("jsapi_ticket=" + ticket + "&noncestr=" + nonce + "&timestamp=" + timestamp + "&url=https://shop.example/AppData/WebForm.aspx") + "'", page);
            // The "<" right after the host shows that nothing follows it, such as the port 8080.
            Assert.Contains("Url: 127.0.0.1<", page);
        }

        [Fact]
        public void GetWXEntitySignsTheCachedTicketNonceTimestampAndUrl()
        {
            WXShareEntity entity = JSDKHelper.GetWXEntity(AppId, Secret, "http://127.0.0.1/a?b=c");
            // GetWXEntity leaves its ticket in the cache, so the signature can be rebuilt from
            // that same ticket.
            string ticket = (string)HttpRuntime.Cache["RunWXTicket"];
            Assert.NotNull(ticket);
            Assert.Equal(AppId, entity.AppId);
            Assert.Equal(JSDKHelper.Sha1("jsapi_ticket=" + ticket + "&noncestr=" + entity.NonceStr + "&timestamp=" + entity.Timestamp + "&url=http://127.0.0.1/a?b=c"), entity.Signature);
        }

        [Fact]
        public void GetToKenCachesTheStubsTokenAndReturnsNullForAWrongSecret()
        {
            // A failed token request gives null and caches nothing.
            Assert.Null(JSDKHelper.GetToKen(AppId, "wrong"));
            Assert.Null(HttpRuntime.Cache["RunWXToKen"]);
            string token = JSDKHelper.GetToKen(AppId, Secret);
            Assert.NotNull(token);
            Assert.Equal(token, HttpRuntime.Cache["RunWXToKen"]);
            // A request with the wrong secret would give null: the cached token comes without one.
            Assert.Equal(token, JSDKHelper.GetToKen(AppId, "wrong"));
        }

        [Fact]
        public void GetTicketStrCachesATicketForAnIssuedTokenAndReturnsNullForAnUnknownOne()
        {
            Assert.Null(JSDKHelper.GetTicketStr("unknown"));
            Assert.Null(HttpRuntime.Cache["RunWXTicket"]);
            string ticket = JSDKHelper.GetTicketStr(JSDKHelper.GetToKen(AppId, Secret));
            Assert.NotNull(ticket);
            Assert.Equal(ticket, HttpRuntime.Cache["RunWXTicket"]);
        }

        [Fact]
        public void HttpRequestDataGivesMinusOneWhenNothingListens()
        {
            // Nothing listens on port 1, and a failed request comes back as the string "-1" rather
            // than an exception.
            Assert.Equal("-1", JSDKHelper.HttpRequestData("http://127.0.0.1:1/", "a=b"));
        }

        [Fact]
        public void FormatBizQueryParaMapSortsJoinsAndEmptiesTheMap()
        {
            var map = new Dictionary<string, string> { { "c", "a b/é" }, { "", "dropped" }, { "B", "" }, { "a", "1" } };
            // With both flags true, the empty key is dropped, keys are lowercased and sorted, and
            // values are URL-encoded: the space becomes "+", "/" becomes %2F, and "é" becomes its
            // two UTF-8 bytes. The map is emptied afterwards.
            Assert.Equal("a=1&b=&c=a+b%2F%C3%A9", JSDKHelper.FormatBizQueryParaMap(map, true, true));
            Assert.Empty(map);
            map = new Dictionary<string, string> { { "B", "a b" } };
            // With both flags false, the key keeps its case and the value stays unencoded.
            Assert.Equal("B=a b", JSDKHelper.FormatBizQueryParaMap(map, false, false));
            // An empty map gives an empty string.
            Assert.Equal("", JSDKHelper.FormatBizQueryParaMap(new Dictionary<string, string>(), true));
        }

        [Fact]
        public void Sha1GivesLowercaseHex()
        {
            // This is the standard SHA-1 digest of "abc", written as lowercase hex.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", JSDKHelper.Sha1("abc"));
        }

        [Fact]
        public void CreateNoncestrAndGetTimeStamp()
        {
            // The argument sets the nonce length.
            Assert.Matches("^[A-Za-z0-9]{26}$", JSDKHelper.CreateNoncestr(26));
            // The timestamp comes as a string of Unix seconds and is allowed five seconds either
            // side of now.
            Assert.InRange(long.Parse(JSDKHelper.GetTimeStamp()), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5);
        }
    }
}
