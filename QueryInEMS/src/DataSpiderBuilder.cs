/*
 * Looks up an EMS mail number on the ems.com.cn tracking site and turns the result page into plain
 * text. GetWebImage has to run first. It loads the search page and keeps the session cookie in
 * m_strCookie. It also takes the reqCode and myEmsbarCode values from that page, then downloads
 * the captcha image under the same cookie. GetHtmlContent puts those values, the mail number and
 * the typed code into the query URL, reads the gb2312 reply and passes it to AnalyseHtml. Errors
 * are caught and the fixed not-found message is returned instead.
 */
namespace QueryInEMS
{
    using System;
    using System.Text;
    using IQuery;
    using Utility;
    using System.Net;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Drawing;

    public class DataSpiderBuilder : IQueryExpress
    {
        /// <summary>
        /// The four placeholders take, in order, the scraped reqCode, the scraped myEmsbarCode, the
        /// mail number and the validate code. Each is URL-encoded with the system default encoding.
        /// </summary>
        private string m_strQueryUrl = "http://www.ems.com.cn/qcgzOutQueryAction.do?reqCode={0}&myEmsbarCode={1}&mailNum={2}&F19F0A49886F0B61B907CA2={3}";
        private string m_strExpressID = "";
        private string m_strCookie = "";

        private string m_strReqCode = "";
        private string m_strMyEmsbarCode = "";

        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL("http://www.ems.com.cn/qcgzOutQueryAction.do?reqCode=gotoSearch");
        }


        private bool _IsUseValidateCode = true;

        /// <summary>
        /// is use validatecode
        /// </summary>
        public override bool IsUseValidateCode
        {
            get
            {
                return _IsUseValidateCode;
            }
        }


        /// <summary>
        /// The code is stored in the inherited ValidateCode property first, because the
        /// one-argument overload reads it from there rather than taking it as a parameter.
        /// </summary>
        public string GetHtmlContent(string ExpressID, string ValidateCode)
        {
            this.ValidateCode = ValidateCode;
            return GetHtmlContent(ExpressID);
        }

        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string encoding = "gb2312";

                WebResponse res = clsUtility.GetResponse(string.Format(m_strQueryUrl,
                    clsUtility.UrlEncode(m_strReqCode, System.Text.Encoding.Default),
                    clsUtility.UrlEncode(m_strMyEmsbarCode, System.Text.Encoding.Default),
                    clsUtility.UrlEncode(ExpressID, System.Text.Encoding.Default),
                    clsUtility.UrlEncode(ValidateCode, System.Text.Encoding.Default)),
                  m_strCookie);

                // A null response gives the same not-found text as a failed parse, so the caller
                // cannot tell a network failure from an unknown number.
                if (res == null)
                {
                    return "没有找到该票号对应的数据";
                }

                StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.GetEncoding(encoding));
                string strRet = sr.ReadToEnd();
                sr.Close();

                if (strRet.Length > 0)
                {
                    // The mail number is remembered only once a non-empty reply has arrived, and
                    // before parsing is tried.
                    m_strExpressID = ExpressID;
                    try
                    {
                        return clsUtility.DeleteHtmlTag(AnalyseHtml(strRet));
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }

                }
            }
            catch (Exception fe)
            {
                System.Console.Write(fe.Message);
            }

            return ("没有找到该票号对应的数据");
        }

        public override string AnalyseHtml(string Content)
        {
            try
            {
                // Line breaks and tabs are removed so the start and end markers and the row regex
                // can match across the page's original lines.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");

                //先找信息
                int pos = Content.IndexOf("您的邮件于");
                // Pages without the first marker are tried with the mail-status header cell
                // instead.
                if (pos < 0)
                {
                    pos = Content.IndexOf("td-tt1\">邮 件 状 态</td>");
                }
                if (pos < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                // The block runs from the start marker up to the form or the footer script.
                // Because the search starts at pos, pos1 can never be less than pos, so the check
                // only rejects a missing marker or an empty block.
                int pos1 = Content.IndexOf("<form name=\"form1\"", pos);
                if (pos1 < 0)
                {
                    pos1 = Content.IndexOf("include/foot.js", pos);
                }
                if (pos1 < 0 || pos1 <= pos)
                {
                    return "没有找到该票号对应的数据";
                }

                string str = Content.Substring(pos, pos1 - pos);

                if (str != "")
                {
                    // Spaces are removed before &nbsp; is turned into a space, so only spaces that
                    // came from &nbsp; survive. The removal is also why the row pattern below
                    // reads "<tralign" with no space.
                    str = str.Replace(" ", "").Replace("&nbsp;", " ");

                    // The same markers are used three times and str is passed by ref, so each call
                    // works on str as the previous call left it. The three results are joined with
                    // single spaces.
                    string ret = clsUtility.GetTagValue(ref str, "info-e-time\">", "</span>", true) + " ";
                    ret = ret + clsUtility.GetTagValue(ref str, "info-e-time\">", "</span>", true) + " ";
                    ret = ret + clsUtility.GetTagValue(ref str, "info-e-time\">", "</span>", true);

                    // The lazy group ends each match at the first </tr>, so every centered row
                    // yields its own match.
                    string pattern = "<tralign=\"center\">(?<info>.*?)</tr>";

                    Regex myRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);

                    MatchCollection mc = myRegex.Matches(str);
                    if (mc.Count != 0)
                    {
                        string sinfo = "";

                        ret = ret + "\r\n\r\n" + "-----------处 理 过 程-----------------" + "\r\n\r\n";
                        for (int iLop = 0; iLop < mc.Count; iLop++)
                        {
                            sinfo = mc[iLop].Groups["info"].Value;

                            // Each row gives three cells: the one 150 wide, a centered one, then
                            // the next cell after a closing quote and bracket. They are joined by
                            // spaces, one line per row.
                            ret = ret + clsUtility.GetTagValue(ref sinfo, "width=\"150\">", "</td>", true) + " ";
                            ret = ret + clsUtility.GetTagValue(ref sinfo, "align=\"center\">", "</td>", true) + " ";
                            ret = ret + clsUtility.GetTagValue(ref sinfo, "\">", "</td>", true);
                            ret = ret + "\r\n";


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

        public override System.Drawing.Image GetWebImage()
        {
            try
            {
                // The search page is loaded mainly for its cookie, which GetCookie writes into
                // m_strCookie through ref. Later requests send it so the site can link the captcha
                // to the query.
                WebResponse wr = clsUtility.GetCookie("http://www.ems.com.cn/qcgzOutQueryAction.do?reqCode=gotoSearch", ref m_strCookie);
                if (wr != null)
                {
                    string encoding = "gb2312";
                    StreamReader sr = new StreamReader(wr.GetResponseStream(), Encoding.GetEncoding(encoding));
                    string strRet = sr.ReadToEnd();
                    sr.Close();

                    if (strRet.Length > 0)
                    {
                        // These hidden form values are sent back as the first two query
                        // parameters. If the page was empty, they keep their earlier values.
                        m_strReqCode = clsUtility.GetTagValue(ref strRet, "reqCode\" value=\"", "\"", true);
                        m_strMyEmsbarCode = clsUtility.GetTagValue(ref strRet, "myEmsbarCode\" value=\"", "\"", true);
                    }
                }

                // The captcha is requested even when the search page could not be read. In that
                // case the cookie and codes may be empty or stale.
                return clsUtility.GetWebImage("http://www.ems.com.cn/servlet/ImageCaptchaServlet", m_strCookie);                  
            }
            catch (Exception)
            {
                // Any failure gives a null image, which callers have to handle.
                return null;
            }

        }
    }
}
