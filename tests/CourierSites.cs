using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IQuery;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in courier sites (stubs/couriers.py) on a free port, with a fixed
    /// verification code, and points the parts' requests at them as the proxy.
    /// </summary>
    public class CourierSites : IDisposable
    {
        public const string NotFound = "没有找到该票号对应的数据";
        public const string Captcha = "4821";
        // Queries asked in a row: a part that keeps its connections runs out of them by then.
        public const int QueriesInARow = 6;
        private Process m_objServer;

        public CourierSites()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int nPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();

            ProcessStartInfo objStart = new ProcessStartInfo("python3", Path.Combine(StubsFolder(), "couriers.py") + " " + nPort);
            objStart.UseShellExecute = false;
            objStart.EnvironmentVariables["COURIER_CAPTCHA"] = Captcha;
            m_objServer = Process.Start(objStart);
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", nPort).Close();
                    break;
                }
                catch (SocketException)
                {
                    if (i == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + nPort);
        }

        public void Dispose()
        {
            m_objServer.Kill();
        }

        public static string StubsFolder()
        {
            string strDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(strDir, "stubs")))
            {
                strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
            }
            return Path.Combine(strDir, "stubs");
        }

        /// <summary>
        /// The rows of couriers.tsv for one courier: waybill, then its cells.
        /// </summary>
        public static List<string[]> Rows(string strCourier)
        {
            List<string[]> lstRows = new List<string[]>();
            foreach (string strLine in File.ReadAllLines(Path.Combine(StubsFolder(), "couriers.tsv")))
            {
                string[] arrFields = strLine.Split('\t');
                if (arrFields[0] == strCourier)
                {
                    List<string> lstRow = new List<string>();
                    lstRow.Add(arrFields[1]);
                    lstRow.AddRange(arrFields[3].Split('|'));
                    lstRows.Add(lstRow.ToArray());
                }
            }
            return lstRows;
        }

        /// <summary>
        /// Loads a part the way the host does.
        /// </summary>
        public static IQueryExpress Load(string strCourier)
        {
            string strAssembly = "QueryIn" + strCourier;
            return (IQueryExpress)System.Reflection.Assembly.Load(strAssembly).CreateInstance(strAssembly + ".DataSpiderBuilder");
        }

        /// <summary>
        /// Asserts that the cells of each data row of the waybill stand in the text, in order.
        /// Some parts drop every space, so spaces are left out on both sides.
        /// </summary>
        public static void AssertCells(List<string[]> lstRows, string strWaybill, string strText)
        {
            string strFlat = strText.Replace(" ", "");
            int nPos = 0;
            foreach (string[] arrRow in lstRows)
            {
                if (arrRow[0] != strWaybill)
                {
                    continue;
                }
                for (int i = 1; i < arrRow.Length; i++)
                {
                    string strCell = arrRow[i].Replace(" ", "");
                    int nFound = strFlat.IndexOf(strCell, nPos, StringComparison.Ordinal);
                    Assert.True(nFound >= 0, "\"" + arrRow[i] + "\" missing in:\n" + strText);
                    nPos = nFound + strCell.Length;
                }
            }
        }
    }
}
