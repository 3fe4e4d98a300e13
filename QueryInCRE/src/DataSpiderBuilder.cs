/*
 * Looks up a shipment number on a web page and turns the returned HTML into plain text.
 * GetHtmlContent fills the query URL, fetches the response through the shared utility helper,
 * decodes it as gb2312 and hands the text to AnalyseHtml. OpenWeb opens the same URL in a browser
 * instead of parsing it. AnalyseHtml cuts out the result region between start and end markers,
 * reads a record count and pulls label/value pairs for each record. Nearly every failure ends in
 * the same fixed not-found message; a missing response gives an empty string instead.
 */
using IQuery;
using System;
using System.Text;
using System.IO;
using System.Net;
using Utility;
using System.IO.Compression;


namespace QueryInCRE
{
    /// <summary>
    /// 中铁物资快递查询
    /// </summary>
    public class DataSpiderBuilder : IQueryExpress
    {
        /// <summary>
        /// The {0} slot takes the shipment number; GetHtmlContent URL-encodes it with
        /// Encoding.Default first, while OpenWeb inserts it as given.
        /// </summary>
        private string m_strQueryUrl = @"http://www.cre.cn/creweb/Fhwcxselect.jsp?sheet_no={0}";

        /// <summary>
        /// No shown code assigns this field, so IsUseValidateCode reports false for this lookup.
        /// </summary>
        private bool _IsUseValidateCode = false;

        public override bool IsUseValidateCode
        {
            get { return _IsUseValidateCode; }
        }

        /// <summary>
        /// 浏览器打开
        /// </summary>
        public override void OpenWeb(string ExpressID)
        {
            Utility.clsUtility.OpenURL(string.Format(m_strQueryUrl, ExpressID));
        }

        /// <summary>
        /// 查询
        /// </summary>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string url = string.Format(m_strQueryUrl, Utility.clsUtility.UrlEncode(ExpressID, Encoding.Default));

                // The body is always decoded as gb2312, whatever the response declares.
                string charSet = "gb2312";

                WebResponse wResp = clsUtility.GetResponse(url);

                // A null response yields an empty string rather than the not-found message, so
                // callers can tell "no response" apart from "no data".
                if (wResp == null)
                {
                    return "";
                }
                StreamReader sr = new StreamReader(wResp.GetResponseStream(), Encoding.GetEncoding(charSet));
                string strHtml = sr.ReadToEnd();
                sr.Close();

                if (strHtml.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }

                // A parse exception is only logged to the console; control then falls through to
                // the not-found message at the end.
                try
                {
                    return AnalyseHtml(strHtml);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                System.Console.Write(ex.Message);
            }
            // Reached only after an exception was caught, since every successful path returns
            // earlier.
            return "没有找到该票号对应的数据";
        }

        /// <summary>
        /// 分析处理转换
        /// </summary>
        public override string AnalyseHtml(string Content)
        {
            // Collapses all whitespace and &nbsp; first, so the markers below are searched in
            // their space-free form, e.g. "<fontcolor=\"red\">" and "<formname=\"form1\"". Any new
            // marker must be written without spaces too.
            try
            {
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace(" ", "");
                Content = Content.Replace("&nbsp;", "");
                
                // The result text is the primary start marker; the form tag is the fallback when
                // that text is absent.
                int iPosition = Content.IndexOf("您查询的号码");
                if (iPosition < 0)
                {
                    iPosition = Content.IndexOf("<formname=\"form1\"");
                }
                if (iPosition < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                // The end search starts at iPosition, so a match lies after the start; the image
                // path is the fallback end marker.
                int iPositionEnd = Content.IndexOf("</tbody>",iPosition);
                if (iPositionEnd < 0)
                {
                    iPositionEnd = Content.IndexOf("image/ywgg.jpg", iPosition);
                }
                if (iPositionEnd < 0 || iPositionEnd <= iPosition)
                {
                    return "没有找到该票号对应的数据";
                }

                // Example: start 500 and end 1200 give a 700-character slice that excludes the end
                // marker itself.
                string strShow = Content.Substring(iPosition,iPositionEnd - iPosition);


                if (strShow != "")
                {
                    int iNum = 1;

                    string strReturn = "";

                    // strShow is passed by ref, so each GetTagValue call can change it; this lets
                    // the repeated identical calls below return successive values. The first red
                    // font value is read as the record count.
                    string strNum = clsUtility.GetTagValue(ref strShow, "<fontcolor=\"red\">", "</font>", true);
                    if (strNum.Trim() != "")
                    {
                        // A blank count leaves one record; a non-numeric value makes
                        // Convert.ToInt32 throw, which the outer catch turns into the not-found
                        // message.
                        iNum = Convert.ToInt32(strNum);
                    }

                    // With a count of 0 or less the loop is skipped and an empty string is
                    // returned. Each pass reads eight label/value pairs; the first six each end a
                    // line, while the last two share one line.
                    for (int i = 0; i < iNum; i++)
                    {
                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        strReturn += "\r\n";

                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                       
                        strReturn += clsUtility.GetTagValue(ref strShow, "<fontsize=\"2\">", "</font>", true);
                        strReturn += clsUtility.GetTagValue(ref strShow, "<divalign=\"center\">", "</div>", true);
                        
                        // The dashed separator goes only between records, so a count of 3 adds it
                        // twice.
                        if (i != iNum - 1)
                        {
                            strReturn += "\r\n\r\n----------------------------\r\n\r\n";
                        }
                    }

                    return strReturn;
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
