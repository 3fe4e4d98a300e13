using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;
using IQuery;

namespace Example
{
    /// <summary>
    /// Does the host program's part: loads one query part by name and runs its job.
    /// Example.exe &lt;courier&gt; &lt;waybill&gt; [open]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Example.exe <courier> <waybill> [open]");
                return 1;
            }

            // The parts answer in Chinese, whatever the terminal's locale.
            Console.OutputEncoding = new UTF8Encoding(false);

            // The host loads each part as "QueryIn" + courier and creates its DataSpiderBuilder.
            string strAssembly = "QueryIn" + args[0];
            IQueryExpress objQuery = (IQueryExpress)Assembly.Load(strAssembly).CreateInstance(strAssembly + ".DataSpiderBuilder");

            if (args.Length > 2 && args[2] == "open")
            {
                objQuery.OpenWeb(args[1]);
                return 0;
            }

            if (objQuery.IsUseValidateCode)
            {
                Image objImage = objQuery.GetWebImage();
                if (objImage == null)
                {
                    Console.WriteLine("No verification code picture came.");
                }
                else
                {
                    objImage.Save("validatecode.png", ImageFormat.Png);
                    Console.WriteLine("Verification code picture saved as validatecode.png");
                }
                Console.Write("Verification code: ");
                objQuery.ValidateCode = Console.ReadLine();
            }

            Console.WriteLine(objQuery.GetHtmlContent(args[1]));
            return 0;
        }
    }
}
