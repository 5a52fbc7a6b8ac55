// Stand-in for the accounting ERP's two COM automation classes, which the Worker creates by ProgId
// through Interaction.CreateObject. The ERP is a host program that is not here; on Mono,
// CreateObject finds these classes beside the program by their full names.
// RecieveMsgFromXMPPUser appends "company code|financial year|data path or server|message" to
// ErpReceivedMessages.txt beside the program.
using System;
using System.IO;

namespace Busy2L21
{
    /// <summary>
    /// Opens and closes a company; the open company is shared with CFixedInterface1, as the real
    /// server's objects share it.
    /// </summary>
    public class CFixedInterface
    {
        internal static string OpenCompany;
        internal static int OpenYear;
        internal static string OpenDatabase;

        public void openDB(string erpPath, string dataPath, string compCode, int finYear)
        {
            if (!Directory.Exists(dataPath))
                throw new DirectoryNotFoundException("Data path not found: " + dataPath);
            Open(dataPath, compCode, finYear);
        }

        public void OpenCSDBForYear(string erpPath, string serverName, string userName, string password, string compCode, int finYear)
        {
            Open(serverName, compCode, finYear);
        }

        private static void Open(string database, string compCode, int finYear)
        {
            OpenDatabase = database;
            OpenCompany = compCode;
            OpenYear = finYear;
        }

        public void CloseDB()
        {
            OpenCompany = null;
        }
    }

    /// <summary>
    /// Takes the messages received over XMPP into the company that CFixedInterface opened.
    /// </summary>
    public class CFixedInterface1
    {
        public void RecieveMsgFromXMPPUser(string message, int mode)
        {
            if (CFixedInterface.OpenCompany == null)
                throw new InvalidOperationException("No company is open.");
            File.AppendAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErpReceivedMessages.txt"),
                $"{CFixedInterface.OpenCompany}|{CFixedInterface.OpenYear}|{CFixedInterface.OpenDatabase}|{message}{Environment.NewLine}");
        }
    }
}
