/*
 * Fetches a parcel's tracking status from a web form, and can open the same query page in a
 * browser. GetHtmlContent first GETs the query page, then lifts its __VIEWSTATE and
 * __EVENTVALIDATION hidden fields and POSTs them back with an __EVENTTARGET, as the page's own
 * postback would. It hands the reply to AnalyseHtml, which cuts out the tracking section and turns
 * each table row into one text line. Whenever a response is missing or empty, a marker is not
 * found, or an exception is caught, callers get the same not-found message instead of an error.
 */
using System;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using IQuery;
using Utility;

namespace QueryInAPEX
{
    public class DataSpiderBuilder : IQueryExpress
    {
        /// <summary>
        /// Format string whose {0} receives the tracking number; the %27 on each side wraps it in
        /// URL-encoded single quotes.
        /// </summary>
        private string m_strQueryUrl = "http://www.apex100.com/postqueryresult.aspx?barcode=%27{0}%27";
        private string m_strExpressID = "";//票号

        /// <summary>
        /// Backing field for IsUseValidateCode; nothing in this class sets it, so the property
        /// returns its default of false.
        /// </summary>
        private bool _IsUseValidateCode;
        public override bool IsUseValidateCode
        {
            get { return _IsUseValidateCode; }
        }

        public override void OpenWeb(string ExpressID)
        {
            // The tracking number is inserted as given here, while GetHtmlContent URL-encodes it
            // with Encoding.Default first.
            clsUtility.OpenURL(string.Format(this.m_strQueryUrl, ExpressID));
        }

        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string charset = "utf-8";
                string content = "";

                //第一步：得到 POST 查询页面
                string url = string.Format(this.m_strQueryUrl, clsUtility.UrlEncode(ExpressID, Encoding.Default));

                // The GET fetches the form whose hidden state fields the POST below must return.
                WebResponse response = clsUtility.GetResponse(url);
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }

                // The reply is always decoded as UTF-8, whatever charset the server declares.
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(charset));

                content = sr.ReadToEnd();

                sr.Close();
                response.Close();

                if (content.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }

                //第二步：分析 POST 查询页面
                string viewStateInputFlag = "id=\"__VIEWSTATE\" value=\"";
                // Each hidden value is the text between the marker's opening quote and the next
                // double quote.
                int nPos = content.IndexOf(viewStateInputFlag) + viewStateInputFlag.Length;
                int nEndPos = content.IndexOf("\"", nPos);
                string _viewstate = content.Substring(nPos, nEndPos - nPos);

                string eventValidationInputFlag = "id=\"__EVENTVALIDATION\" value=\"";
                nPos = content.IndexOf(eventValidationInputFlag) + eventValidationInputFlag.Length;
                nEndPos = content.IndexOf("\"", nPos);
                string _eventvalidation = content.Substring(nPos, nEndPos - nPos);

                //第三步：组合 POST 请求包
                string strPostData = "__VIEWSTATE={0}&__EVENTVALIDATION={1}&__EVENTTARGET={2}";

                // The state values are URL-encoded so characters such as '+', '/' and '=' survive
                // as form data; the event target names the control whose postback returns the
                // tracking result.
                string postForm = string.Format(strPostData, clsUtility.UrlEncode(_viewstate), //viewstate
                 clsUtility.UrlEncode(_eventvalidation), //eventvalidation
                clsUtility.UrlEncode("ctl00$ContentPlaceHolder1$DataList1$ctl01$Linkbutton2")); //eventtarget

                // The POST goes to the same URL, so the barcode stays in the query string.
                response = clsUtility.GetResponse(url, postForm, "POST");
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }

                sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(charset));
                content = sr.ReadToEnd();
                sr.Close();

                if (content.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }

                /*
                 * 成功的返回值如下:
                 * 
                    <div class="O2" id="t1">
                        <input type="hidden" name="ctl00$ContentPlaceHolder1$ydh" id="ydh" value="1201200871047" />
                        <table width="420" border="0" cellspacing="0" cellpadding="0">
                          <tr>
                            <td height="30" bgcolor="#E3E3E3" class="F14bOA">&nbsp;&nbsp;以下是1201200871047的运单信息</td>
                          </tr>
                          <tr><td>
                          <tr>
                            <td height="30">正在派送</td>
                          </tr></td></tr>
                          <tr><td>
                          <tr>
                            <td height="30">已签收</td>
                          </tr></td></tr>
                        </table>
                    </div>

                */

                try
                {
                    // The tracking number is kept on the instance before parsing.
                    m_strExpressID = ExpressID;
                    return AnalyseHtml(content);
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            catch (System.Exception ex)
            {
                Console.Write(ex.Message);
            }

            return "没有找到该票号对应的数据";
        }

        /// <summary>
        /// 从一个URL返回的HTML代码中分析出查询结果信息
        /// </summary>
        /// <param name="Content"></param>
        /// <returns>返回查询到的快件信息</returns>
        public override String AnalyseHtml(string Content)
        {
            try
            {
                // Line breaks and tabs are removed so the non-greedy '.' in the row pattern, which
                // stops at newlines without Singleline, can match rows that spanned several source
                // lines.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");

                // The start marker has a fallback because result pages can have either layout.
                int nStart = Content.IndexOf("工作描述</td>");

                if (nStart < 0)
                {
                    nStart = Content.IndexOf("class=\"f13b\">NO:");
                }

                if (nStart < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                // Two end markers cover different regional page layouts; the search begins at
                // nStart, so a match can only come after the start.
                int nEnd = Content.IndexOf("ctl00_ContentPlaceHolder1_showiframe", nStart); //广东地区
                if (nEnd < 0)
                {
                    nEnd = Content.IndexOf("请输入运单号码", nStart);   // 华北和华中地区
                }

                if (nEnd < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                if (nEnd <= nStart)
                {
                    return "没有找到该票号对应的数据";
                }

                string strHtmlInfo = Content.Substring(nStart, nEnd - nStart);
                if (strHtmlInfo != "")
                {
                    // Removing every space lets "<tr><td><tr>" match tags that were separated by
                    // spaces, but it also removes the spaces inside the extracted cell text.
                    strHtmlInfo = strHtmlInfo.Replace(" ", "");
                    string ret = "";
                    string patt = "<tr><td><tr>(?<info>.*?)</td></tr>";
                    Regex r = new Regex(patt, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection ms = r.Matches(strHtmlInfo);
                    // If no row matches, ret stays empty, so the caller gets an empty string
                    // rather than the not-found message.
                    if (ms.Count != 0)
                    {
                        string strSingleInfo = "";
                        for (int i = 0; i < ms.Count; ++i)
                        {
                            strSingleInfo = ms[i].Groups["info"].Value;
                            if (strSingleInfo != "")
                            {
                                // Up to three cell values from each row are joined with spaces and
                                // end with CRLF, so a row with cells A, B, C becomes "A B C\r\n".
                                // strSingleInfo is passed by ref, so each call receives the string
                                // as the previous call left it.
                                ret += clsUtility.GetTagValue(ref strSingleInfo, "style=\"height:15px\">", "</td>") + " ";
                                ret += clsUtility.GetTagValue(ref strSingleInfo, "style=\"height:15px\">", "</td>") + " ";
                                ret += clsUtility.GetTagValue(ref strSingleInfo, "style=\"height:15px\">", "");
                                ret += "\r\n";
                            }
                        }
                    }

                    return ret;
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
