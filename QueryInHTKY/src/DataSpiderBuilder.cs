/*
 * Looks up a parcel tracking number by fetching a result page over HTTP, decoding it as gb2312 and
 * cutting the tracking rows out of the HTML. GetHtmlContent builds the query URL, downloads the
 * page and hands it to AnalyseHtml, which extracts one line per table row. On any failure along
 * this path both methods return the same fixed not-found message instead of throwing. OpenWeb only
 * opens the same URL through clsUtility.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;

using System.Text.RegularExpressions;

using IQuery;
using Utility;

namespace QueryInHTKY
{
    public class DataSpiderBuilder : IQuery.IQueryExpress
    {
        /// <summary>
        /// Query URL template whose {0} is filled with the tracking number. GetHtmlContent
        /// URL-encodes the number first; OpenWeb inserts it unencoded.
        /// </summary>
        private string m_strQueryUrl = @"http://www.htky365.com/track.do?inputNumber={0}";
        private bool _IsUseValidateCode = false;
        public override bool IsUseValidateCode
        {
            get { return _IsUseValidateCode; } 
        }

        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL(string.Format(m_strQueryUrl, ExpressID));
        }

        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string strSearchUrl = string.Format(m_strQueryUrl,  clsUtility.UrlEncode(ExpressID, Encoding.Default));

                // The body is always decoded as gb2312, whatever charset the response declares.
                string sCharset = "gb2312";
                System.Net.WebResponse response = clsUtility.GetResponse(strSearchUrl);
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }
                StreamReader srd = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding(sCharset));
                string strDetailContent = srd.ReadToEnd();
                srd.Close();
                if (strDetailContent.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                else
                {
                    //解析
                    try
                    {
                        // Errors from parsing are only written to the console, and control falls
                        // through to the not-found return at the end.
                        return AnalyseHtml(strDetailContent);
                    }
                    catch (Exception exp)
                    {
                        System.Console.WriteLine(exp.Message);
                    }
                }
            }
            catch (Exception exp)
            {
                System.Console.Write(exp.Message);
            }
            return "没有找到该票号对应的数据";
        }

        public override string AnalyseHtml(string Content)
        {
            try
            {
                // Line breaks, tabs, &nbsp; and <br> are stripped first so the single-line regex
                // below can match a row that spans several source lines.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace("&nbsp;", "");
                Content = Content.Replace("<br>", "");

                // The start of the tracking block is found by a text marker, with a second marker
                // as a fallback.
                int headTextTag = Content.IndexOf("]跟踪记录");
                if (headTextTag < 0)
                {
                    headTextTag = Content.IndexOf(">返回页头");
                }
                if (headTextTag < 0) return "没有找到该票号对应的数据";
                // The end marker is searched from the start marker onward, so it can only be found
                // at or after it.
                int tailTextTag = Content.IndexOf("无运单结束", headTextTag);
                if (tailTextTag < 0)
                {
                    tailTextTag = Content.IndexOf("青岛元智查询系统", headTextTag);
                }
                if (tailTextTag < 0 || tailTextTag <= headTextTag) return "没有找到该票号对应的数据";

                string strAllInfo = Content.Substring(headTextTag, tailTextTag - headTextTag);


                if (strAllInfo != "")
                {

                    // If this heading is missing, IndexOf gives -1, Substring throws and the outer
                    // catch returns the not-found message.
                    strAllInfo = strAllInfo.Substring(strAllInfo.IndexOf("<b>跟踪记录</b>"));

                    string strReturnInfo = "";
                    // The lazy group takes each row from <tr> up to the first following
                    // </font></td>. Because line breaks were removed earlier, one match can span
                    // what were several source lines.
                    string matchExpression = "<tr>(?<info>.*?)</font></td>";
                    Regex r = new Regex(matchExpression, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection m = r.Matches(strAllInfo);
                    if (m.Count != 0)
                    {
                        for (int i = 0; i < m.Count; i++)
                        {
                            // Each captured row is trimmed and ends with CRLF, so three matches
                            // give three lines before clsUtility.DeleteHtmlTag processes the whole
                            // text.
                            strReturnInfo += m[i].Groups["info"].Value.Trim() + "\r\n";
                        }
                        strReturnInfo = clsUtility.DeleteHtmlTag(strReturnInfo);
                    }


                    // When no rows match, an empty string is returned here rather than the
                    // not-found message.
                    return strReturnInfo;
                }
                else
                {
                    return "没有找到该票号对应的数据";
                }
            }
            catch
            {
                return "没有找到该票号对应的数据";
            }

        }


    }
}
