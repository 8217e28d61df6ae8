/*
 * Thin static wrapper that turns objects into JSON text and back through Newtonsoft.Json's
 * JsonConvert, used for every packet body.
 */
using UnityEngine;
using System.Net.Sockets;

namespace ixdaRia {
	public class Json {

		/// <summary>
		/// Handle serializing JSON with .NET Newtonsoft.Json library.
		/// </summary>
		public Json() {

		}

		public static string ToJson(object o) {
			return Newtonsoft.Json.JsonConvert.SerializeObject(o);
		}

		public static T FromJson<T>(string json){
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
		}
	}
}
