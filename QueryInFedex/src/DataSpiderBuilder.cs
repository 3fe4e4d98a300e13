/*
 * Fetches a tracking page for a given number and turns its result section into plain text lines of
 * "label：value", followed by any detail rows. GetHtmlContent builds the URL, downloads the page as
 * UTF-8 and hands the HTML to AnalyseHtml. AnalyseHtml strips whitespace, cuts out the text
 * between a start marker and an end marker, then reads fields from it in a fixed order. Every
 * failure path returns the same not-found message instead of throwing.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using Utility;

namespace QueryInFedex
{
    public class DataSpiderBuilder : IQuery.IQueryExpress
    {
        /// <summary>
        /// The {0} placeholder receives the tracking number; both OpenWeb and GetHtmlContent format
        /// this same template.
        /// </summary>
        private string m_strQueryUrl = "http://cndxp.apac.fedex.com/app/track?method=query&language=zh&region=CN&tn={0}";
        private bool _IsUseValidateCode;

        public override bool IsUseValidateCode
        {
            get { return this._IsUseValidateCode; }
        }

        /// <summary>
        /// 在浏览器中打开网页
        /// </summary>
        /// <param name="ExpressID"></param>
        public override void OpenWeb(string ExpressID )
        {
            // The number is inserted as given, without the URL encoding that GetHtmlContent
            // applies, and the result goes to clsUtility.OpenURL.
            clsUtility.OpenURL( string.Format ( m_strQueryUrl , ExpressID ) ); 
        }

        /// <summary>
        /// 获取当前票号的HTML内容
        /// </summary>
        /// <param name="ExpressID"></param>
        /// <returns></returns>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                // The number is URL-encoded using the system default code page before it is placed
                // in the query string.
                string url = string.Format(m_strQueryUrl, clsUtility.UrlEncode(ExpressID,Encoding.Default));


                // The body is decoded as UTF-8, independent of the code page used to encode the
                // query above.
                string encode = "utf-8" ;
                WebResponse response = clsUtility.GetResponse(url);
                // A null response gives the same message as a parse failure, so callers cannot
                // tell network errors from missing data.
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }

                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encode));
                string strHtml = sr.ReadToEnd();
                sr.Close();

                if (strHtml.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // Parse errors are logged here with WriteLine, and download errors by the outer
                // catch with Write; both fall through to the final return.
                try
                {
                    return AnalyseHtml(strHtml);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
            return "没有找到该票号对应的数据";
        }

        /// <summary>
        /// 解析生成文本内容
        /// </summary>
        /// <param name="Content"></param>
        /// <returns></returns>
        public override string AnalyseHtml(string Content)
        {
            try
            {
                // Removing all whitespace and &nbsp; lets the marker and tag searches match
                // regardless of page layout; for example "<td> A B </td>" becomes "<td>AB</td>",
                // so the extracted values lose their spaces too.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace(" ", "");
                Content = Content.Replace("&nbsp;", "");


                // The first heading marker is tried, then the alternate one.
                int iBeginQuery = Content.IndexOf("货件明细内容");

                if ( iBeginQuery < 0 ) 
                {
                    iBeginQuery = Content.IndexOf("详细结果");
                }

                if (iBeginQuery < 0)
                {
                    return "没有找到该票号对应的数据";
                }

               // The end marker is searched only after the start; the button text is tried first,
               // then the alternate marker.
               int iEndQuery = Content.IndexOf("value=\"打印\"", iBeginQuery);

               if ( iEndQuery < 0 )
               {
                   iEndQuery = Content.IndexOf("查询更多货件号码" , iBeginQuery ) ;

               }

               if ( iEndQuery < 0 || iEndQuery <= iBeginQuery )
               {
                   return "没有找到该票号对应的数据";
               }


                string sContent = Content.Substring(iBeginQuery, iEndQuery - iBeginQuery);
                if (sContent != "")
                {
                    string sResult = "";
                    // The result of this first call is discarded; it only moves past the opening
                    // part of the section.
                    clsUtility.GetTagValue(ref sContent, "<b>", "</td>", true);

                    // Because sContent is passed by ref and each call repeats the same tags, the
                    // calls must run in this order to pair each label with its following cell;
                    // reordering them would shift the pairs.
                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n" ;

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, "<td>", "</td>", true);
                    sResult += "\r\n";

                    // The eighth pair uses different delimiters and adds no trailing line break.
                    sResult += clsUtility.GetTagValue(ref sContent, "<b>", "</b></td>", true) + "：";
                    sResult += clsUtility.GetTagValue(ref sContent, ">", "</td>", true);


                    // The lazy pattern takes each run from a <b> to the nearest </tr> in what is
                    // left of sContent, giving one detail line per row.
                    string sStrRegex = @"<b>(?<info>.*?)</tr>";
                    Regex r = new Regex(sStrRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    MatchCollection mc = r.Matches(sContent);

                    // The detail header is added only when at least one row matched.
                    if (mc.Count != 0)
                    {
                        sResult += "\r\n\r\n-----------详细资料-----------------\r\n\r\n";
                        foreach (Match m in mc)
                        {
                            sResult += clsUtility.DeleteHtmlTag(m.Groups["info"].Value) +"\r\n" ;
                        }
                    }

                    return sResult;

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
