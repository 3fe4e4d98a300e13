/*
 * Looks up a shipment by ticket number on a fixed query page and turns the returned HTML into
 * labelled plain-text lines. GetHtmlContent posts the number as a form, decodes the reply as
 * gb2312 text and hands it to AnalyseHtml. AnalyseHtml cuts out the result region, splits it into
 * table rows with a regex and reads cells from each row in order. Each failure in these two
 * methods, from a null response to a parse exception, ends in the same not-found message instead
 * of an exception, so callers always get a string back.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using IQuery;
using Utility;

namespace QueryInCCES
{
    public class DataSpiderBuilder:IQueryExpress
    {
        /// <summary>
        /// No code in this class assigns this private field, so IsUseValidateCode always returns
        /// false.
        /// </summary>
        private bool _IsUseValidateCode = false;
        private string m_strQueryUrl = "http://222.73.237.73/Express_WEBSite/cha.asp";		// 查询网页地址
        private string m_strExpressID = "";		// 保存中铁快运查询时的票号

        /// <summary>
        /// 判断是否需要验证码
        /// </summary>
        public override bool IsUseValidateCode
        {
            get
            {
                return this._IsUseValidateCode;
            }
        }
        /// <summary>
        /// 自动打开使用IE浏览器打开制定票号的查询结果
        /// </summary>
        /// <param name="ExpressID">票号</param>
        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL(string.Format(m_strQueryUrl,ExpressID));
        }
        /// <summary>
        /// 获取指定单号查询结果的Html内容
        /// </summary>
        /// <param name="ExpressID">ExpressID 单号</param>
        /// <returns>执行成功则返回Html内容</returns>
        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string strHtmlContent = "";				// 保存返回的Html源代码
               
                string strEncoding = "gb2312";		        // 发送的编码方式 
                string strParm = "JobNO={0}&x={1}&y={2}";
                // The ticket number and the fixed x and y values are URL-encoded separately before
                // being placed into the form body.
                string sendParm = string.Format(strParm, clsUtility.UrlEncode(ExpressID), clsUtility.UrlEncode("12"), clsUtility.UrlEncode("16"));
                {
                    WebResponse wr = clsUtility.GetResponse(m_strQueryUrl, sendParm, "POST", "", "http://www.cces.com.cn/");
                    if (wr == null)
                    {
                        return "没有找到该票号对应的数据";
                    }
                    
                    // The reply must be decoded as gb2312 so that the Chinese start markers
                    // searched for in AnalyseHtml can match the text.
                    StreamReader sr = new StreamReader(wr.GetResponseStream(), Encoding.GetEncoding(strEncoding));
                    strHtmlContent = sr.ReadToEnd();
                    sr.Close();
                    if (strHtmlContent.Length <= 0)
                    {
                        return "没有找到该票号对应的数据";
                    }
                    
                    // An exception from AnalyseHtml is only logged here. Control then falls
                    // through to the final not-found return.
                    try
                    {
                        return AnalyseHtml(strHtmlContent);
                    }
                    catch(Exception eE)
                    {
                        Console.WriteLine(eE.Message);
                    }
                }
            }
            catch(Exception eExp)
            {
                Console.Write(eExp.Message);				// 输出调试信息
            }
            return "没有找到该票号对应的数据";						// 执行失败或没有找到任何数据则返回该提示
        }
        /// <summary>
        /// 分析Html源代码，得到物流信息
        /// </summary>
        /// <param name="Content">Html源代码</param>
        /// <returns>分析后的物流信息</returns>
        public override string AnalyseHtml(string Content)
        {
            try
            {
                // The regex below is built without Singleline, so '.' does not match newlines.
                // Removing line breaks lets one <tr> match span what were several source lines.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                // The first marker is tried first. The second marker is a fallback, and if neither
                // is present there is nothing to parse.
                int i_begIndex = Content.IndexOf("签收图片");
                if (i_begIndex < 0)
                {
                    i_begIndex = Content.IndexOf("查询结果");
                }
                if (i_begIndex < 0)
                {
                    return "没有找到该票号对应的数据";
                }
                // The end search starts at i_begIndex so an earlier occurrence of the end marker
                // is ignored.
                int i_endIndex = Content.IndexOf("javascript:history.back()",i_begIndex);
                if (i_endIndex < 0)
                {
                    i_endIndex = Content.IndexOf("</BODY>",i_begIndex);
                }
                if (i_endIndex < 0 || i_endIndex <= i_begIndex)
                {
                    return "没有找到该票号对应的数据";
                }
                // For example, if i_begIndex is 100 and i_endIndex is 450, this takes 350
                // characters from index 100. The end marker itself is not included.
                string strRtn = Content.Substring(i_begIndex,i_endIndex-i_begIndex);
                if(strRtn != "")
                {
                    // "&nbsp;" is removed before parsing so blank-looking cells trim to empty
                    // strings.
                    strRtn = strRtn.Replace("&nbsp;", "");
                    string strInfoBlock = "<tr (?<info>.*?)</tr>";
                    Regex regex = new Regex(strInfoBlock, RegexOptions.IgnoreCase|RegexOptions.Multiline);
                    string strData = "";
                    MatchCollection mc = regex.Matches(strRtn);
                    if(mc.Count!=0)
                    {
                        // The first row is read as the summary. The seven calls pass strMc by ref
                        // with identical markers, so the label order must match the order of the
                        // cells on the page.
                        string strMc = mc[0].Groups["info"].Value;
                        if (strMc != "")
                        {
                            strData += "运单号码："+clsUtility.GetTagValue(ref strMc, "style5\">", "</", true).Trim()+"\r\n";
                            strData += "日    期："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "始 发 站："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "目 的 地："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "件    数："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "签 收 人："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "签收时间："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "\r\n"+"\r\n";
                        }

                        // Rows from index 2 onward are read as history entries, each giving a
                        // time, a status and a branch-info cell. The row at index 1 is not read.
                        for(int j = 2;j < mc.Count;j ++)
                        {
                            // The row is lowercased because the markers below are lowercase.
                            // Without this, cells written with different casing on the page would
                            // not be found.
                            strMc = mc[j].Groups["info"].Value.Trim().ToLower();
                            strData += "时    间："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "状    态："+clsUtility.GetTagValue(ref strMc,"style5\">","</",true).Trim()+"\r\n";
                            strData += "网点信息："+clsUtility.GetTagValue(ref strMc,"colspan=4 >","</td>",true).Trim()+"\r\n";
                            strData += "\r\n";
                        }
                    }

                    return clsUtility.DeleteHtmlTag(strData);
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
