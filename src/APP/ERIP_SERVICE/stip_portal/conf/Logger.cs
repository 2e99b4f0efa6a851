/*
 * Appends timestamped lines to a daily log file under the base directory's logs folder, optionally
 * echoes them to the console, and reads back the last lines of today's file. WriteError and
 * WriteProgress both go through WriteLine. The file name joins the application name from
 * StringTools with today's date, so each day starts a new file. WriteProgress passes skipOutput,
 * so its bars reach only the console.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace stip_portal {
	public class Logger {
		static byte progressSpinner;

		/// <summary>
		/// Frame 0 is this method and frame 1 its caller, so WriteError passes 1 to name its own
		/// caller.
		/// </summary>
		private static string GetMethodName(int stackDepth = 0) {
			var stackTrace = new StackTrace();
			MethodBase method = stackTrace.GetFrame(1 + stackDepth).GetMethod();
			return method.DeclaringType.FullName + "." + method.Name;
		} // GetMethodName

		private static string LogFilePath(string LogDestination) {
			// export to the Logs folder the applicationName.YYYYMMDD.log file.
			return string.Format("{0}{1}.{2}.log", LogDestination, StringTools.GetApplicationName(), DateTime.Now.ToString("yyyyMMdd"));
		} // LogFilePath

		public static void WriteLine(string line, bool skipOutput = false) {
			var logDestination = StringTools.GetPath(true) + "logs\\";

			var writeMessageToConsole = true;

			try {
				// Any value other than exactly "true" turns echoing off; a missing setting throws
				// on null and the catch keeps the default of true.
				writeMessageToConsole = ConfigurationManager.AppSettings["WriteMessagesToConsole"].ToString(CultureInfo.InvariantCulture) == "true";
			} catch {
			} // try

			var dt = DateTime.Now.ToString("yyyyMMddHHmmss.fffffff");
			
			if (!Directory.Exists(logDestination)) {
				Directory.CreateDirectory(logDestination);
			} // if
			
			if (!skipOutput) {
				using (var fileStream = File.Open(LogFilePath(logDestination), FileMode.Append))
				using (StreamWriter stream = new StreamWriter(fileStream, Encoding.UTF8)) {
					stream.WriteLine(dt + "\t" + line);
				} // using
			} // if
			
			if (writeMessageToConsole) {
				try {
					Console.WriteLine(dt + "\t" + line);
				} catch {} // try
			} // if
		} // WriteLine

		public static string ReadLines(int lineCount = 50) {
			var logDestination = StringTools.GetPath(true) + "logs\\";

			if (Directory.Exists(logDestination)) {
				if (File.Exists(LogFilePath(logDestination))) {
					using (var stream = new StreamReader(LogFilePath(logDestination), Encoding.UTF8)) {
						var lines = new List<string>(lineCount);
						string line;
						//read the first few lines!
						for (var x=0;x<lineCount; x++) {
							line = stream.ReadLine();
							if (line == null) {
								return string.Join("\r\n", lines.ToArray());
							} // if
							lines.Add(line);
						} // x

						//continue reading the last few lines, overwriting the values in the arrray as we go
						var lastIndex = lineCount - 1;
						while ((line = stream.ReadLine()) != null) {
							lastIndex++;
							if (lastIndex == lineCount) {
								lastIndex = 0;
							} // if
							lines[lastIndex] = line;
						} // while
						
						//reorder the array and return!
						if (lastIndex == lineCount - 1) {
							return string.Join("\r\n", lines.ToArray());
						}
						
						// Rotates the ring oldest first: with lineCount 3 and lines a to e, the
						// list is [d,e,c] with lastIndex 1, which gives c, d, e.
						var finalLines = new string[lineCount];
						lines.CopyTo(lastIndex + 1, finalLines, 0, lineCount - lastIndex - 1);
						lines.CopyTo(0, finalLines, lineCount - lastIndex - 1, lastIndex + 1);
						return string.Join("\r\n", finalLines);
					} // using
				}
				return "";
			}
			return "";
		} // ReadLines

		public static void WriteError(Exception ex) {
			WriteLine(string.Format("Error in {0}: {1}", GetMethodName(1), ex.ToString()));
		} // WriteError

		public static void ClearCurrentConsoleLine() {
			int currentLineCursor = Console.CursorTop;
			Console.SetCursorPosition(0, Console.CursorTop);
			Console.Write(new string(' ', Console.WindowWidth));
			Console.SetCursorPosition(0, currentLineCursor);
		} // ClearCurrentConsoleLine

		public static void WriteProgress(decimal current = 0, decimal max = 0, bool first = false) {
			if (!first) {
				// Moves up one row so the new bar overwrites the previous one.
				Console.SetCursorPosition(0, Console.CursorTop - 1);
			} // if
			decimal pct = max == 0 ? 0 : current / max;
			// Pads current to the digit count of max and draws a 20-slot bar, e.g. 50 of 200 gives
			// [|||||...............] 050/200 (025.00%).
			WriteLine(string.Format("[{3}{4}] {0:" + new string('0', Math.Round(max).ToString().Length) + "}/{1} ({2:000.00}%)", current, max, pct * 100, new string('|', (int)Math.Round(20*pct)), new string('.', 20 - (int)Math.Round(20*pct))), true);
		} // WriteProgress
	} // Logger
} // stip_portal
