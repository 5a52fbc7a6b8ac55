/*
 * Holds shared constants and a nested bag of company, financial-year, XMPP account and database
 * connection settings; it has no behaviour, so the code that reads these values decides how they
 * are filled.
 */
namespace SameSeriesVoucherProcessor
{
    public class GlobalConst
    {
        public class XmppUserInfo
        {
            public string CompCode { get; set; }
            public string CompName { get; set; }
            public int FinYear { get; set; }
            public string BDEPID { get; set; }
            public string XMPPUser { get; set; }
            public string XMPPPwd { get; set; }
            /// <summary>
            /// A plain int, so nothing here limits it to the DB_ codes declared below.
            /// </summary>
            public int Provider { get; set; }
            public string BusyPath { get; set; }
            public string DataPath { get; set; }
            public string ServerName { get; set; }
            public string UserName { get; set; }
            public string DbPassword { get; set; }
            public string DataPathRoot { get; set; }
        }

        // DB Providers
        public const int DB_JET = 1;
        public const int DB_MSSQL = 2;
        public const int DB_ORACLE = 3;
        public const int DB_MYSQL = 4;
        public const int DB_PGSQL = 5;
        /// <summary>
        /// Three characters long, so splitting on it needs a string separator rather than a single
        /// char.
        /// </summary>
        public const string FLD_SEPARATOR = "~|~";
    }
}
