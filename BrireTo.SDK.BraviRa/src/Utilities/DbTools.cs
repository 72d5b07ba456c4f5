using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.BraviRa.Utilities
{
	public class DbTools
	{
		private ILDConnection _conn;

		public DbTools(ILDConnection connection)
		{
			_conn = connection;
		}

		/// <summary>
		/// Access user database. This is a limited interface. User
		/// table (<key,value>) will be opaque to on-device code, but
		/// fully enumeratable from client-side.
		/// </summary>
		public Task<JsonResponse> UserDbQuery(JObject body)
		{
			// Single query body holding "qid", optional "args" and optional "where".
			return SendQuery("userdbquery", body);
		}

		/// <summary>
		/// Access user database. This is a limited interface. User
		/// table (<key,value>) will be opaque to on-device code, but
		/// fully enumeratable from client-side.
		/// </summary>
		public Task<JsonResponse> UserDbQueryBulk(JObject body)
		{
			// Body is {"items":[...]}, with one query object per item, sent in one request.
			return SendQuery("userdbquerybulk", body);
		}

		/// <summary>
		/// Access service database. This differs from the above in that the DB
		/// tables (<MROUTE>, <PACKAGE>, <SECTION>, <REPORT>) are accessed.
		/// </summary>
		public Task<JsonResponse> AudCalDbQuery(JObject body)
		{
			return SendQuery("dbquery", body);
		}

		/// <summary>
		/// A simple general-purpose query-send function.
		/// </summary>
		public async Task<JsonResponse> SendQuery(string func, JObject body)
		{
			// func picks the device handler, e.g. "userdbquery" gives "/sdk?func=userdbquery".
			string urlTail = $"/sdk?func={func}";
			// The body is sent as compact UTF-8 JSON with no indentation.
			byte[] buffer = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
			var rsp = await _conn.GetJsonAsync(urlTail, buffer);
			return rsp;
		}
	}
}
