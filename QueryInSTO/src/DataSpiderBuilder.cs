/*
 * Fetches the tracking page for one parcel number over HTTP and cuts its tracking history section
 * out as plain text. GetHtmlContent fills the URL template, gets the response through clsUtility,
 * decodes the body as gb2312 and passes it to AnalyseHtml. Every failure path, including caught
 * exceptions, ends in the same fixed not-found message. OpenWeb instead hands the filled URL to
 * clsUtility to open.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using Utility;


namespace QueryInSTO
{
    public class DataSpiderBuilder:IQuery.IQueryExpress
    {
	    /// <summary>
	    /// The {0} placeholder takes the tracking number: GetHtmlContent URL-encodes it with the
	    /// system default encoding first, while OpenWeb inserts it as given.
	    /// </summary>
	    private string m_strQueryUrl ="http://203.0.113.10:8080/sto/index.jsp?wen={0}";
	    private bool _IsUseValidateCode;

	    public override bool IsUseValidateCode
	    {
		    get
		    {
			    return _IsUseValidateCode;
		    }
	    }


        public override void OpenWeb(string ExpressID)
        {
            clsUtility.OpenURL(string.Format(m_strQueryUrl, ExpressID));
        }

        public override string GetHtmlContent(string ExpressID)
        {
            try
            {
                string StrSearch = string.Format(m_strQueryUrl, clsUtility.UrlEncode(ExpressID, Encoding.Default));
                string Charset = "gb2312";

                WebResponse response = clsUtility.GetResponse(StrSearch);
                if (response == null)
                {
                    return "没有找到该票号对应的数据";
                }
                // The body is decoded as gb2312 whatever charset the response itself declares.
                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(Charset));
                string Content = sr.ReadToEnd();
                sr.Close();
                // An empty body skips parsing and falls through to the not-found message, and so
                // does a parse exception after it is written to the console.
                if (Content.Length > 0)
                {
                    try
                    {
                        return AnalyseHtml(Content);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
            return "没有找到该票号对应的数据";
        }

        public override string AnalyseHtml(string Content)
        {
            try
            {
                // Line breaks, tabs and "&nbsp;" are removed; plain spaces stay, so dates, times
                // and words in the history text keep apart.
                Content = Content.Replace("\n", "");
                Content = Content.Replace("\r", "");
                Content = Content.Replace("\t", "");
                Content = Content.Replace("&nbsp;", "");

                // The bare text is tried next for pages without the strong tag.
                int BeginPos = Content.IndexOf("<strong>跟踪记录</strong>");
                if (BeginPos < 0)
                {
                    BeginPos = Content.IndexOf("跟踪记录");
                }
                if (BeginPos < 0)
                {
                    return "没有找到该票号对应的数据";
                }

                // The section ends at the first "</table>" after the marker, or else at the next
                // "<table". For example, a marker at 500 and "</table>" at 900 give a
                // 400-character slice that keeps the heading text.
                int EndPos = Content.IndexOf("</table>", BeginPos);
                if (EndPos < 0)
                {
                    EndPos = Content.IndexOf("<table", BeginPos);
                }

                if (EndPos < 0 || EndPos <= BeginPos)
                {
                    return "没有找到该票号对应的数据";
                }

                string strResultHtml = Content.Substring(BeginPos, EndPos - BeginPos);

                if (strResultHtml != "")
                {
                    return clsUtility.DeleteHtmlTag(strResultHtml);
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
