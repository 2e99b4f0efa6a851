/*
 * Holds one SqlConnection built from the connection string named dbname in the per-user roaming
 * configuration, and exposes it through Con, Open and Close.
 */
using System.Configuration;
using System.Data.SqlClient;

namespace stip_portal {
	public class DbDef {
		private readonly SqlConnection _conn;

		public DbDef(string dbname) {
			var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
			// Con stays null when there are no connection strings or none is named dbname.
			if (config.ConnectionStrings.ConnectionStrings.Count > 0) {
				var connectionStringSettings = config.ConnectionStrings.ConnectionStrings[dbname];
				if (connectionStringSettings != null) {
					_conn = new SqlConnection(connectionStringSettings.ConnectionString);
				}
			}
		} // DbDef

		public SqlConnection Con {
			get { return _conn; }
		} // Con

		public void Open() {
			_conn.Open();
		} // Open

		public void Close() {
			_conn.Close();
		} // Close
	} // DbDef
} // stip_portal
