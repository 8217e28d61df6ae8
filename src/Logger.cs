/*
 * Keeps an in-memory history of timestamped log lines, shared by all threads, and mirrors each
 * line to the Unity console. Every entry point leads into Log(string, string), which formats the
 * line, stores it under log_lock, and picks Debug.LogError or Debug.Log by the ERROR prefix that
 * LogError adds.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace ixdaRia {
	public class Logger {
		private static object log_lock = new object();
		/// <summary>
		/// Holds at most 1000 lines, oldest first, and is only touched under log_lock.
		/// </summary>
		private static List<string> log = new List<string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="ixdaRia.Logger"/> class.
		/// </summary>
		public Logger() {
		}

		static Logger() {
		}

		public static string LogToString() {
			StringBuilder sb = new StringBuilder();

			lock(log_lock) {
				foreach (string s in log) {
					sb.Append(s + "\n");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Log the specified className and ex.
		/// </summary>
		/// <param name="className">Class name.</param>
		/// <param name="ex">Ex.</param>
		public static void Log(string className, Exception ex) {
			// Combines the message and, when present, the stack trace into one entry.
			string toLog = ex.Message;
			if (ex.StackTrace != null) {
				toLog += "\n" + ex.StackTrace;
			}
			Log(className, toLog);
		}

		public static void LogError(string className, string s) {
			Log(className, "ERROR: "+s);
		}

		/// <summary>
		/// Log the specified className and s.
		/// </summary>
		/// <param name="className">Class name.</param>
		/// <param name="s">S.</param>
		public static void Log(string className, string s) {

			string toLog = String.Empty;
			toLog += DateTime.Now.ToString();

			if (className != String.Empty) toLog += " [" + className + "]";
			toLog += " " + s;

			string lastEntry = String.Empty;

			lock(log_lock) {
				if (log.Count > 0) lastEntry = log[log.Count-1];
				// Only an exact repeat of the newest line is dropped, and the timestamp is part of
				// that text; the console still receives the repeat.
				if (toLog != lastEntry) {
					log.Add(toLog);

					// Adding the 1001st entry pushes out the first one, which keeps the cap at
					// 1000.
					if (log.Count > 1000) {
						log.RemoveAt(0);
					}

				}
			}

			if (s.StartsWith("ERROR")) {
				Debug.LogError(toLog);
			} else {
				Debug.Log(toLog);
			}
		}
	}

}
