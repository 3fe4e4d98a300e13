/*
 * Looks up a shipment ID on a parcel-tracking web page and turns the returned HTML into plain
 * text. GetWebImage should run first: it fetches a session cookie and the check image, and keeps
 * the cookie in a field that is sent with the later query. GetHtmlContent fills the query URL with
 * the ID and ValidateCode, reads the reply as gb2312 and records the ID. It then passes the page
 * to AnalyseHtml and strips the tags from the result. Failures along the way give back the same
 * not-found message rather than throwing.
 */
using System;
using System.Text;
using IQuery;
using Utility;
using System.Drawing;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace QueryInSF
{
    /*创建爬虫*/
    public class DataSpiderBuilder:IQueryExpress


    {

        
        /// <summary>
        /// In this format template, {0} takes the URL-encoded shipment ID and {1} takes the
        /// URL-encoded validate code.
        /// </summary>
        string m_strQueryUrl="http://embed.sf-express.com/sfwebc2_ch/result_c2.jsp?tracklist={0}&checkimg={1}";
        /// <summary>
        /// GetHtmlContent sets this before calling AnalyseHtml, which uses it to find where the
        /// result block starts.
        /// </summary>
        string m_strExpressID="";
        /// <summary>
        /// This stays empty until GetWebImage stores a cookie; the query sends whatever is held
        /// here.
        /// </summary>
        string m_strCookie = "";


        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL("http://embed.sf-express.com/sfwebc2_ch/track.jsp");
        }


        /// <summary>
        /// Always true, since no code here changes it.
        /// </summary>
        bool _IsUseValidateCode=true;
        public override  bool IsUseValidateCode
        {
            get { return _IsUseValidateCode; }
        }

        public  string GetHtmlContent(string ExpressID, string ValidateCode)
        {
            // The code is stored on the instance first, so the one-argument overload puts it into
            // the query URL.
            this.ValidateCode = ValidateCode;
            return GetHtmlContent(ExpressID);
        }
        
        //爬虫执行后返回的网页节选
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {


                string EnCoding = "gb2312";
                // The ID is encoded with Encoding.Default, while the validate code uses the
                // helper's overload without an encoding argument.
                WebResponse Response = clsUtility.GetResponse(string.Format(m_strQueryUrl, clsUtility.UrlEncode(ExpressID, Encoding.Default), clsUtility.UrlEncode(ValidateCode) ), m_strCookie);

                if (Response == null)
                {
                    return "没有找到该票号对应的数据";
                }

                StreamReader SR = new StreamReader(Response.GetResponseStream(), Encoding.GetEncoding(EnCoding));

                string Content = SR.ReadToEnd();
                SR.Close();
                if (Content.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                else
                {
                    try
                    {
                        // This must be set before AnalyseHtml runs, because it searches for an
                        // anchor built from this ID.
                        m_strExpressID = ExpressID;
                        return clsUtility.DeleteHtmlTag(AnalyseHtml(Content));
                    }
                    catch (System.Exception Exc)
                    {
                        Console.WriteLine(Exc.Message);
                    }
                }
            }
            catch (System.Exception Exc)
            {
                System.Console.Write(Exc.Message);

            }
            return "没有找到该票号对应的数据";
        }

        //在获得的源代码中分析出所需内容
        public override string AnalyseHtml(string Content)
        {

            try
            {
                // Line breaks, tabs and &nbsp; are stripped so that the markers and the regex
                // below match within a single line.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace("&nbsp;", "");

                int BeginIndex;
                int EndIndex;

                //分析这个字符串，确定其开始点
                BeginIndex = Content.IndexOf("<a href=\"#" + m_strExpressID);
                if (BeginIndex < 0)
                {
                    BeginIndex = Content.IndexOf("图片查询");
                }

                if (BeginIndex < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                //确定网页中大约结束的所在，用于截取网页
                EndIndex = Content.IndexOf("创建于", BeginIndex);
                if (EndIndex < 0)
                {
                    EndIndex = Content.IndexOf("</body>", BeginIndex);
                }

                if (EndIndex < 0 || EndIndex <= BeginIndex)
                {
                    return "没有找到该票号对应的数据";
                }

                //截取网页
                string sResult = Content.Substring(BeginIndex, EndIndex - BeginIndex);

                if (sResult != "")
                {
                    string TempStr = "";
                    
                    if (sResult.IndexOf("<a href=\"#") >= 0)
                    {
                        // All three calls use identical markers and pass sResult by ref, so they
                        // yield different cells only if the helper consumes text from it.
                        TempStr += "托运日期/时间：" + clsUtility.GetTagValue(ref sResult, "bg_new\">", "</td>", true) + "\r\n";
                        TempStr += "签收人：" + clsUtility.GetTagValue(ref sResult, "bg_new\">", "</td>", true) + "\r\n";
                        TempStr += "签收日期/时间：" + clsUtility.GetTagValue(ref sResult, "bg_new\">", "</td>", true);
                    }

                    // The lazy .*? limits each match to the text up to the nearest closing td.
                    string RegstrRecord = "left\" class=\"font_c\">(?<info>.*?)</td>";
                    Regex RegexRecord = new Regex(RegstrRecord, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection McRecord = RegexRecord.Matches(sResult);

                    if (McRecord.Count != 0)
                    {
                        TempStr += "\r\n\r\n-----------监控记录-----------------\r\n\r\n";
                        // Matches are read in pairs, joined on one line. With an odd count, the
                        // last match stands alone on its line.
                        for (int i = 0; i < McRecord.Count; i += 2)
                        {
                            TempStr += McRecord[i].Groups["info"].Value + "  " + (i + 1 < McRecord.Count ? McRecord[i+1].Groups["info"].Value : "") + "\r\n";
                        }
                    }
                    
                    // When neither the header fields nor any records are found, this returns an
                    // empty string, not the not-found message.
                    return TempStr;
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


        public override Image GetWebImage()
        {
            try
            {
                // The cookie is kept for GetHtmlContent, so the query carries the session in which
                // this image was fetched.
                m_strCookie = clsUtility.GetCookie("http://embed.sf-express.com/sfwebc2_ch/track.jsp");

                return clsUtility.GetWebImage("http://embed.sf-express.com/sfwebc2_ch/getCheckImg", m_strCookie);
            }
            catch (Exception)
            {
                // Returns null on failure, though m_strCookie may already hold a new cookie if
                // only the image request failed.
                return null;
            }

        }
    }
}
