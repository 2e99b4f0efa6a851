/*
 * Static helpers for text formatting and small lookups: zero padding, hour-based TimeSpan strings,
 * the application path and name that Logger uses for its log files, an area name read by a stored
 * procedure over the caller's connection, CSJ formatting, and two HTML table cells that list
 * business-rule violations from a comma-separated ID list.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace stip_portal {
	public class StringTools {
		/// <summary>
		/// Pads on the left to len characters, e.g. Lzero(42, 5) gives "00042"; longer values come
		/// back unchanged.
		/// </summary>
		public static string Lzero(object num, int len) {
			return new string('0', Math.Max(0, len - Convert.ToString(num).Length)) + Convert.ToString(num);
		} // Lzero

		/// <summary>
		/// Whole days fold into the hour field, so 1 day 2:03:04 gives "26:03:04" for c; C leaves
		/// the hours unpadded, G adds seven decimal places of seconds, and any other format returns
		/// an empty string.
		/// </summary>
		public static string TsToString(TimeSpan ts, string format) {
			switch (format) {
				case "c":
					return String.Format("{0:00}:{1:00}:{2:00}", ts.Days*24 + ts.Hours, ts.Minutes, ts.Seconds);
				case "C":
					return String.Format("{0}:{1:00}:{2:00}", ts.Days*24 + ts.Hours, ts.Minutes, ts.Seconds);
				case "G":
					return String.Format("{0}:{1:00}:{2:00.0000000}", ts.Days*24 + ts.Hours, ts.Minutes, ts.Seconds + ts.Milliseconds*0.001);
			} // switch

			return "";
		} // TsToString

		public static string GetPath(bool bPhysical = false) {
			return bPhysical
				? AppDomain.CurrentDomain.BaseDirectory
				: ConfigurationManager.AppSettings["URL"].ToString(CultureInfo.InvariantCulture);
		} // GetPath

		public static string GetApplicationName() {
			var lstrAppName = AppDomain.CurrentDomain.FriendlyName.ToString(CultureInfo.InvariantCulture);
			// Keeps the text before the first dot, e.g. "stip_portal.exe" becomes "stip_portal".
			lstrAppName = lstrAppName.Substring(0, lstrAppName.IndexOf("."));
			return lstrAppName;
		} // GetApplicationName

		/// <summary>
		/// Needs an open connection. Only the first row is read, and an empty string is returned
		/// when no row comes back. returnType 1 prefixes D- or M-, 2 and 3 append a district or MPO
		/// suffix, and any other returnType or TYPE_ID leaves the bare NAME.
		/// </summary>
		public static string GetAreaName(SqlConnection con, long areaId, int returnType) {
			var name = new StringBuilder();
			using (SqlCommand command = new SqlCommand("usp_TBL_REF_AREAnamebyID", con)) {
				command.CommandType = CommandType.StoredProcedure;

		     	command.Parameters.AddWithValue("@ID", areaId);
			
				using (SqlDataReader reader = command.ExecuteReader()) {
					if (reader.HasRows) {
						if (reader.Read()) {
							name = new StringBuilder(Convert.ToString(reader["NAME"]));

							switch (returnType) {
								case 1:
									switch (Convert.ToInt32(reader["TYPE_ID"])) {
										case 1: // DISTRICT
											name.Insert(0, "D-");
											break;
										case 2: // MPO
											name.Insert(0, "M-");
											break;
									}

									break;
								case 2: // Full Name Version
									switch (Convert.ToInt32(reader["TYPE_ID"])) {
										case 1: // DISTRICT
											name.Append(" DISTRICT");
											break;
										case 2: // MPO
											// The ordinal, case-sensitive check keeps names that
											// already contain MPO from getting it twice.
											if (Convert.ToString(reader["NAME"]).IndexOf("MPO", StringComparison.Ordinal) == -1) {
												name.Append(" MPO");
											} // if
											break;
									}

									break;
								case 3:
									switch (Convert.ToInt32(reader["TYPE_ID"])) {
										case 1: // DISTRICT
											name.Append(" DISTRICT");
											break;
										case 2: // MPO
											if (Convert.ToString(reader["NAME"]).IndexOf("MPO", StringComparison.Ordinal) == -1) {
												name.Append(" METROPOLITAN PLANNING ORGANIZATION");
											} // if
											break;
									}

									break;
							}
						} // if
					} // if
				} // using
			} // using

			return name.ToString();
		} // GetAreaName

		public static string FormatCSJ(object csj) {
			if (DBNull.Value.Equals(csj) || csj == null) {
				return "0000-00-000";
			} // if

			var str = new StringBuilder(Lzero(Convert.ToString(csj), 9));

			// Inserting at 6 before 4 keeps the later position from shifting: 12345678 pads to
			// 012345678, then becomes 012345-678, then 0123-45-678.
			str.Insert(6, "-");
			str.Insert(4, "-");

			return str.ToString();
		} // FormatCSJ

		public static string GetBusRuleNames(string violationsIDList) {
			// Wrapping the list in commas makes each ID match whole, so a list "10" matches
			// neither ,1, nor ,0,; IDs with spaces around them don't match at all.
			violationsIDList = "," + violationsIDList + ",";

			// The first cell covers IDs 0 to 5 and the second IDs 6 to 9; e.g. "1,6" yields Limits
			// in the first cell and Cost in the second.
			var violationNames = new StringBuilder("<td class=\"ep eb\">");

			if (violationsIDList.IndexOf(",0,", StringComparison.Ordinal) > -1 ||
			    violationsIDList.IndexOf(",5,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebh\">Cost</span>,");
			} // if

			if (violationsIDList.IndexOf(",1,", StringComparison.Ordinal) > -1 ||
			    violationsIDList.IndexOf(",2,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebl\">Limits</span>,");
			} // if

			if (violationsIDList.IndexOf(",3,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebn\">Description</span>,");
			} // if

			if (violationsIDList.IndexOf(",4,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebm\">Phase</span>,");
			} // if

			// Drops the trailing comma; if nothing was added, the last character is the tag's
			// closing bracket, so a non-breaking space fills the empty cell.
			if (violationNames.ToString(violationNames.Length - 1, 1) == ",") {
				violationNames.Length = violationNames.Length - 1;
			} else {
				violationNames.Append("&nbsp;");
			} // if

			violationNames.Append("</td>");

			violationNames.Append("<td class=\"ep eb\">");

			if (violationsIDList.IndexOf(",6,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebh\">Cost</span>,");
			} // if

			if (violationsIDList.IndexOf(",7,", StringComparison.Ordinal) > -1 ||
			    violationsIDList.IndexOf(",8,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebl\">Limits</span>,");
			} // if

			if (violationsIDList.IndexOf(",9,", StringComparison.Ordinal) > -1) {
				violationNames.Append("<span class=\"ebn\">Description</span>,");
			} // if

			// Same trim or fill for the second cell.
			if (violationNames.ToString(violationNames.Length - 1, 1) == ",") {
				violationNames.Length = violationNames.Length - 1;
			} else {
				violationNames.Append("&nbsp;");
			} // if

			violationNames.Append("</td>");

			return violationNames.ToString();
		} // GetBusRuleNames
	} // StringTools
} // stip_portal
