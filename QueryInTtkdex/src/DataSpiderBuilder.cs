/*
 * Looks up a shipment's tracking record by posting its ticket number to a query page and turning
 * the returned HTML into labelled plain text. GetHtmlContent builds the form body, sends it
 * through clsUtility, decodes the reply and hands it to AnalyseHtml, which cuts out the record
 * table and formats each row. Each failure path, whether a null response, an empty page, a missing
 * marker or an exception, returns the same not-found message instead of throwing.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Utility;

namespace QueryInTtkdex
{
	public class DataSpiderBuilder : IQuery.IQueryExpress
	{
		///查詢網址
        private string m_strQueryUrl = "http://61.172.202.149:800/webquery/index.asp";

        /// <summary>
        /// Never set after initialisation, so IsUseValidateCode always reports false.
        /// </summary>
        private bool _IsUseValidateCode = false;
        /// <summary>
        /// 是否需要验证码
        /// </summary>
        public override bool IsUseValidateCode
        {
            get
            {
                return _IsUseValidateCode;
            }
        }

		public DataSpiderBuilder()
		{
		}

        /// <summary>
        /// 默认打开页面
        /// </summary>
        /// <param name="ExpressID">票号</param>
		public override void OpenWeb(string ExpressID)
		{
			clsUtility.OpenURL(string.Format(m_strQueryUrl,ExpressID));
		}

        /// <summary>
        /// 得到html内容
        /// </summary>
        /// <param name="ExpressID">票号</param>
        /// <returns>返回网页的内容</returns>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {

                ///设置编码为gb2312
                string strEncoding = "gb2312";
                // The ticket number goes in the wen field, and submit.x and submit.y carry fixed
                // values; each value is URL-encoded first.
                string strPage = string.Format("wen={0}&submit.x={1}&submit.y={2}", clsUtility.UrlEncode(ExpressID),clsUtility.UrlEncode("12"), clsUtility.UrlEncode("16"));
                ///获取response
                WebResponse objResponse = clsUtility.GetResponse(m_strQueryUrl, strPage, "POST", "", "http://www.ttkdex.com");
                if (objResponse == null)
                {
                    return "没有找到该票号对应的数据";
                }
                ///new一个streamReader，读取response的内容
                StreamReader objReader = new StreamReader(objResponse.GetResponseStream(), Encoding.GetEncoding(strEncoding));
                string content = objReader.ReadToEnd();
                objReader.Close();

                if (content.Length <= 0)
                {
                    return "没有找到该票号对应的数据";
                }
                else
                {
                    // If AnalyseHtml throws, the message goes to the console and control falls
                    // through to the final not-found return.
                    try
                    {
                        return AnalyseHtml(content);
                    }
                    catch (System.Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }

                }
            }
            catch (System.Exception ex)
            {
                System.Console.Write(ex.Message);
            }
            return "没有找到该票号对应的数据";
        }

        public override string AnalyseHtml(string Content)
        {
            try
            {

                // Removing line breaks lets the row regex below, which lacks Singleline, match
                // across a whole row.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace("&nbsp;", "");

                // The start is the upload-time header cell or, failing that, the tracking-record
                // heading; with neither, the page holds no record.
                int ContentStart = Content.IndexOf("上传时间</span>");

                if (ContentStart < 0)
                {
                    ContentStart = Content.IndexOf("跟踪记录</strong>");
                }

                if (ContentStart < 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // The end is the first closing table tag after the start, else the mobile-query
                // notice. A start at 500 and an end at 2000 give a 1500-character slice.
                int ContentEnd = Content.IndexOf("</table>", ContentStart);
                if (ContentEnd < 0)
                {
                    ContentEnd = Content.IndexOf("手机查询请访问专用网址", ContentStart);
                }
                if (ContentEnd < 0 || ContentEnd <= ContentStart)
                {
                    return "没有找到该票号对应的数据";
                }

                string strListContent = Content.Substring(ContentStart, ContentEnd - ContentStart);

                if (strListContent != "")
                {
                    //获得行
                    string RightRow = "<tr>(?<info>.*?)</tr>";

                    Regex RightRowReg = new Regex(RightRow, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    string resultInfo = "";
                    // The lazy .*? stops at the first closing tr tag, so each row is one match.
                    MatchCollection RightRowMatches = RightRowReg.Matches(strListContent);
                    if (RightRowMatches.Count != 0)
                    {
                        string rowContent = "";
                        for (int j = 0; j < RightRowMatches.Count; j++)
                        {
                            // rowContent is passed by ref, so each GetTagValue call can change
                            // what the next one reads; the first cell is found by centre alignment
                            // and the other seven by left alignment, in the fixed label order.
                            rowContent = RightRowMatches[j].Groups["info"].Value;
                            resultInfo = resultInfo + "日    期：" +
                                clsUtility.GetTagValue(ref rowContent, "center\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "跟踪记录：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "班    次：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "目 的 地：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "件    数：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "重    量：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "物品类别：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "上传时间：" +
                                clsUtility.GetTagValue(ref rowContent, "left\">", "</td>", true).Trim() + "\r\n";

                            resultInfo = resultInfo + "\r\n";
                        }
                    }
                    // If no row matched, resultInfo is still empty and is passed on here in place
                    // of the not-found message.
                    return clsUtility.DeleteHtmlTag(resultInfo);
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
