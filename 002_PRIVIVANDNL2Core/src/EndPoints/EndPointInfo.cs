/*
 * Holds the connection string an endpoint connects to and an untyped endpoint-specific value, both
 * fixed at construction and read-only afterwards.
 */
#region Using Directives


#endregion

namespace PRIVIVAN.DNL2.Core.EndPoints
{
    public class EndPointInfo
    {
        #region Private Members

        private string _connectionString;
        private object _endPointSpecific;

        #endregion

        #region Public Properties

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public object EndPointSpecific { get { return _endPointSpecific; } }
        
        #endregion

        #region Constructors

        public EndPointInfo(string connectionString, object endPointSpecific)
        {
            _connectionString = connectionString;
            _endPointSpecific = endPointSpecific;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the connection string appears: "abc" gives {ConnectionString=abc}, and a null
        /// string gives {ConnectionString=}.
        /// </summary>
        public override string ToString()
        {
            return "{ConnectionString=" + _connectionString + "}";
        }

        #endregion
    }
}
