using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Utility
{
    /// <summary>
    /// Helpers shared by the query parts: the browser, URL encoding, HTTP requests and page text.
    /// </summary>
    public class clsUtility
    {
        /// <summary>
        /// Opens url in the system's browser through xdg-open.
        /// </summary>
        public static void OpenURL(string url)
        {
            ProcessStartInfo objStart = new ProcessStartInfo("xdg-open", "\"" + url + "\"");
            objStart.UseShellExecute = false;
            Process.Start(objStart);
        }

        public static string UrlEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }

        public static string UrlEncode(string value, Encoding encoding)
        {
            return HttpUtility.UrlEncode(value, encoding);
        }

        public static WebResponse GetResponse(string url)
        {
            return GetResponse(url, "", "GET", "", "");
        }

        public static WebResponse GetResponse(string url, string cookie)
        {
            return GetResponse(url, "", "GET", cookie, "");
        }

        public static WebResponse GetResponse(string url, string data, string method)
        {
            return GetResponse(url, data, method, "", "");
        }

        /// <summary>
        /// Sends one request; a POST carries data as a form body. Returns null on any failure.
        /// </summary>
        public static WebResponse GetResponse(string url, string data, string method, string cookie, string referer)
        {
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(url);
                objRequest.Method = method;
                if (!string.IsNullOrEmpty(cookie))
                {
                    objRequest.Headers["Cookie"] = cookie;
                }
                if (!string.IsNullOrEmpty(referer))
                {
                    objRequest.Referer = referer;
                }
                if (method == "POST")
                {
                    byte[] bytData = Encoding.ASCII.GetBytes(data);
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    objRequest.ContentLength = bytData.Length;
                    using (Stream objStream = objRequest.GetRequestStream())
                    {
                        objStream.Write(bytData, 0, bytData.Length);
                    }
                }
                return objRequest.GetResponse();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// GETs url and keeps the session cookie that the site sets in cookie.
        /// </summary>
        public static WebResponse GetCookie(string url, ref string cookie)
        {
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(url);
                objRequest.CookieContainer = new CookieContainer();
                WebResponse objResponse = objRequest.GetResponse();
                cookie = objRequest.CookieContainer.GetCookieHeader(objResponse.ResponseUri);
                return objResponse;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        public static string GetCookie(string url)
        {
            string strCookie = "";
            WebResponse objResponse = GetCookie(url, ref strCookie);
            if (objResponse != null)
            {
                objResponse.Close();
            }
            return strCookie;
        }

        /// <summary>
        /// Reads the picture that url answers, or null on failure.
        /// </summary>
        public static Image GetWebImage(string url, string cookie)
        {
            try
            {
                WebResponse objResponse = GetResponse(url, cookie);
                if (objResponse == null)
                {
                    return null;
                }
                // The image keeps reading its stream, so the copy stays open.
                MemoryStream objMemory = new MemoryStream();
                using (Stream objStream = objResponse.GetResponseStream())
                {
                    objStream.CopyTo(objMemory);
                }
                objResponse.Close();
                objMemory.Position = 0;
                return Image.FromStream(objMemory);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        public static string GetTagValue(ref string text, string begin, string end)
        {
            return GetTagValue(ref text, begin, end, true);
        }

        /// <summary>
        /// Returns the text between the first begin and the next end ("" for end: up to the end
        /// of text), or "" where begin is missing. With cut, text then starts just past that end.
        /// </summary>
        public static string GetTagValue(ref string text, string begin, string end, bool cut)
        {
            int nBegin = text.IndexOf(begin, StringComparison.Ordinal);
            if (nBegin < 0)
            {
                return "";
            }
            nBegin += begin.Length;

            int nEnd = end == "" ? -1 : text.IndexOf(end, nBegin, StringComparison.Ordinal);
            if (nEnd < 0)
            {
                nEnd = text.Length;
            }
            string strValue = text.Substring(nBegin, nEnd - nBegin);

            if (cut)
            {
                text = text.Substring(Math.Min(nEnd + end.Length, text.Length));
            }
            return strValue;
        }

        /// <summary>
        /// Removes every HTML tag and keeps the text between them.
        /// </summary>
        public static string DeleteHtmlTag(string html)
        {
            return Regex.Replace(html, "<[^>]*>", "");
        }
    }
}
