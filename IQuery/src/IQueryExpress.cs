/*
 * Abstract base whose subclasses fetch HTML content for an ID, analyse that content into a string
 * and open a web page for the ID, with an optional validate code.
 */
using System.Drawing ;

namespace IQuery
{
    public abstract class IQueryExpress
    {		
        #region 属性
        private string _ValidateCode="";
        public abstract bool IsUseValidateCode {get;}
        public virtual string ValidateCode {
            get {
                return _ValidateCode;
            }
            set {
                _ValidateCode=value;
            }
        }
        #endregion

        #region 抽象方法
        public abstract string GetHtmlContent(string ExpressID);
        public abstract string AnalyseHtml(string Content);
        public abstract void OpenWeb(string ExpressID);	
        #endregion

        #region 虚方法
        /// <summary>
        /// Returns null unless a subclass overrides it, so callers must handle a missing image.
        /// </summary>
        public virtual Image GetWebImage(){
            return null;
        }
        #endregion
    }
}
