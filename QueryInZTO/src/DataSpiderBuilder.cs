/*
 * Looks up a parcel by its express number on a fixed tracking-page URL and turns the page into
 * plain-text lines. OpenWeb opens that URL in a browser. GetHtmlContent downloads the page,
 * decodes it and hands it to AnalyseHtml. AnalyseHtml cuts out the tracking-record section and
 * returns one line per table row. Every failure path returns the same fixed not-found message
 * instead of throwing, so a caller cannot tell a network error from a missing record.
 */
using System;
using System.Text;
using IQuery;
using Utility;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;

namespace QueryInZTO
{
    /// <summary>
    /// DataSpiderBuilder实现
    /// </summary>
    public class DataSpiderBuilder : IQueryExpress
    {
        #region 变量定义
        /// <summary>
        /// The {0} slot takes the express number. GetHtmlContent URL-encodes it with the system
        /// default encoding first, while OpenWeb inserts it unencoded.
        /// </summary>
        private string m_strQueryUrl = "http://www.zto.cn/bill.asp?id={0}";

        private bool _IsUseValidateCode;
        /// <summary>
        /// 是否使用验证码
        /// </summary>
        public override bool IsUseValidateCode
        {
            // Nothing in this class assigns the backing field, so this returns its default, false.
            get
            {
                return _IsUseValidateCode;
            }
        }
        #endregion 变量定义

        #region 方法 OpenWeb
        ///<summary>
        /// 打开对应的查询界面（浏览器实现）
        ///</summary>
        ///<param name="ExpressID">快递号</param>
        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL(string.Format(m_strQueryUrl, ExpressID));
        }
        #endregion

        #region 方法 GetHtmlContent
        ///<summary>
        /// 获取页面源代码
        ///<param name="ExpressID">快递号</param>
        ///</summary>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string url = string.Format(m_strQueryUrl, clsUtility.UrlEncode(ExpressID, Encoding.Default));
                   
                // The body is decoded as gb2312 whatever charset the server declares.
                string encoding = "gb2312";

                WebResponse response = clsUtility.GetResponse(url);
                // A null response is reported as a missing record, not as an error.
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encoding));
                string data = reader.ReadToEnd();
                reader.Close();
                // An empty body also gets the not-found text, so AnalyseHtml is never called with
                // an empty page.
                if(data.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                
                // AnalyseHtml already catches its own exceptions. If anything still escapes, it is
                // only logged, and control falls to the final not-found return.
                try
                {
                    return AnalyseHtml(data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);	
                }
            }
            catch (Exception exReader)
            {
                Console.Write(exReader.Message);
            }
            return "没有找到该票号对应的数据";
        }
        #endregion 方法 GetHtmlContent

        #region 方法 AnalyseHtml
        /// <summary>
        /// 解析HTML，返回查询到的信息
        /// </summary>
        /// <param name="Content">HTML源代码</param>
        public override string AnalyseHtml(string Content)
        {
            try
            {
                // All whitespace and &nbsp; are stripped before searching, so the start and end
                // markers and the <tr> pattern match regardless of page formatting; words in the
                // returned lines are therefore run together.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace(" ", "");
                Content = Content.Replace("&nbsp;", "");

                //定位到查询记录位置
                int nStart = Content.IndexOf("<b>跟踪记录</b>");
                if (nStart < 0)
                {
                    // This falls back to the bare heading text when the bold-tagged form is
                    // absent.
                    nStart = Content.IndexOf("跟踪记录");
                }
                if (nStart < 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // The footer marker is searched only from nStart onward, so an earlier occurrence
                // of the same text on the page is ignored. A second marker is tried if the first
                // is absent.
                int nEnd = Content.IndexOf("智腾达科技",nStart);
                if (nEnd < 0)
                {
                    nEnd = Content.IndexOf("邮箱登陆", nStart);
                }
                if (nEnd < 0 || nEnd <= nStart)
                {
                    return "没有找到该票号对应的数据";
                }
                string strInfo = Content.Substring(nStart, nEnd - nStart);
                if (strInfo != "")
                {
                    string strRtn = "";
                    // The lazy .*? matches each <tr>…</tr> pair separately. For example,
                    // "<tr><td>A</td><td>B</td></tr>" gives info "<td>A</td><td>B</td>", which
                    // becomes "<td>A <td>B " before being passed to DeleteHtmlTag.
                    String strRegex = "<tr>(?<info>.*?)</tr>";
                    Regex r = new Regex(strRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection mc = r.Matches(strInfo);
                    if (mc.Count != 0)
                    {
                        foreach (Match m in mc)
                        {
                            strRtn += clsUtility.DeleteHtmlTag(m.Groups["info"].Value.Replace("</td>", " ")) + "\r\n";
                        }
                    }
                    // If the section has no rows, this returns an empty string rather than the
                    // not-found message.
                    return strRtn;	
                }
                return "没有找到该票号对应的数据";
            }
            catch
            {
                return "没有找到该票号对应的数据";
            }
        }
        #endregion 方法 AnalyseHtml
    }
}
