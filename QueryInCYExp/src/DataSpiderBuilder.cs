/*
 * Queries a parcel-tracking site by waybill number and turns its HTML reply into plain labelled
 * text. GetHtmlContent posts the number as form data, decodes the reply as GB2312 and passes the
 * page to AnalyseHtml. AnalyseHtml cuts out the results table, reads the header row and the
 * tracking rows with a regex, and strips leftover tags. A failure on either path ends in the same
 * not-found message rather than an exception, so callers cannot tell a network error from an empty
 * result.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using IQuery;
using Utility;
using System.Text.RegularExpressions;

namespace QueryInCYExp
{
	public class DataSpiderBuilder : IQueryExpress
    {
        /// <summary>
        /// Endpoint used both for the POST query in GetHtmlContent and for OpenWeb.
        /// </summary>
        private string m_strQueryUrl = "http://61.145.121.47/custSearch.jsp";
        private string m_strExpressID = "";
        private bool _IsUseValidateCode;
        public override bool IsUseValidateCode
        {
            get { return _IsUseValidateCode; }
        }
        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL(string.Format(m_strQueryUrl, ExpressID));
        }
        /// <summary>
        /// 获取查询返回结果     
        /// </summary>
        /// <returns></returns>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string encodingOfPage = "gb2312";
                string postDataStr = "bnos={0}";

                // The waybill number is URL-encoded before it is placed into the form body.
                string data = string.Format(postDataStr, clsUtility.UrlEncode(ExpressID));

                // A null response is answered with the same message as an empty page.
                System.Net.WebResponse response = clsUtility.GetResponse(m_strQueryUrl, data, "POST");
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }
                // The page is read as GB2312, because the Chinese markers AnalyseHtml searches for
                // would not match if the text were garbled by another encoding.
                System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encodingOfPage));
                string strHtml = sr.ReadToEnd();
                sr.Close();
                if (strHtml.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // Parsing errors are written to the console and fall through to the not-found
                // message at the end.
                try
                {
                    return AnalyseHtml(strHtml);
                }
                catch (Exception se)
                {
                    Console.WriteLine(se.Message);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
            return "没有找到该票号对应的数据";
        }

        /// <summary>
        /// Html解析函数
        /// </summary>
        /// <returns></returns>
        public override string AnalyseHtml(string Content)
        {
           
            try
            {
                // Line breaks and tabs are removed first, because the regex's dot does not match a
                // newline. With them gone, a row split across several lines still matches as one.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                // The slice starts at one of two header markers, and the image-query heading is
                // tried first.
                int starti = Content.IndexOf("color=#000000>图片查询");
                if (starti < 0)
                {
                    starti = Content.IndexOf("head\">查询结果</a>");
                }
                if (starti < 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // The slice ends at the first table close after the start or, failing that, at a
                // fixed marker string. An end at or before the start is rejected.
                int endi = Content.IndexOf("</table></td>",starti);
                if (endi < 0)
                {
                    endi = Content.IndexOf("69779707", starti);
                }
                if (endi < 0 || endi <= starti)
                {
                    return "没有找到该票号对应的数据";
                }
                string result = Content.Substring(starti, endi - starti);
               
                if (result != "")
                {
                    result = result.Replace("&nbsp;","");

                    // The lazy match captures each row's inner HTML on its own, so
                    // '<tr>a</tr><tr>b</tr>' gives two matches, 'a' and 'b'.
                    string pattern = "<tr>(?<info>.*?)</tr>";
                    Regex r = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    string context = "";
                    MatchCollection matches = r.Matches(result);
                    if (matches.Count != 0)
                    {
                        // The first row holds seven summary fields. Temp is passed by ref, and the
                        // seven identical calls read, in order, the number, origin, destination,
                        // ship date, receiver, signer and sign time.
                        string temp = matches[0].Groups["info"].Value;
                        if (temp != "")
                        {
                            context += "运单号码：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "发 件 地：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "目 的 地：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "托运日期：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "接 收 员：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "签 收 人：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "签收时间：" + clsUtility.GetTagValue(ref temp, "style3\">", "</",true).Trim() + "\r\n";
                            context += "\r\n\r\n";
                        }
                        // Tracking rows are read from index 2, so the second row is not read. Each
                        // row is lowercased and gives a date, a time and a record text from
                        // successive top-aligned cells.
                        for (int i = 2; i < matches.Count; i++)
                        {
                            temp = matches[i].Groups["info"].Value.Trim().ToLower();
                            context += "日期时间：" + clsUtility.GetTagValue(ref temp, "valign=\"top\">", "</",true).Trim() + " " + clsUtility.GetTagValue(ref temp, "valign=\"top\">", "</",true).Trim() + "\r\n";
                            context += "监控记录：" + clsUtility.GetTagValue(ref temp, "valign=\"top\">", "</",true).Trim() + "\r\n";
                            context += "\r\n";
                        }
                    }
                    // Tags left inside the extracted values are removed before the text is
                    // returned.
                    return clsUtility.DeleteHtmlTag(context);
                }
                return "没有找到该票号对应的数据";
            }
            catch
            {
                return "没有找到该票号对应的数据";
            }
        }
    }
}
