/*
 * Builds JSON query bodies for one named table and hands them to DbTools, which sends them over
 * the connection. Each body's qid is an operation letter joined to the table name. Each method
 * returns the response task without awaiting it.
 */
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.BraviRa.Utilities
{
	public class DbTable
	{
		private string _name;

		public DbTools DbTools { get; set; }

		public DbTable(string name, ILDConnection conn)
		{
			_name = name;
			DbTools = new DbTools(conn);
		}

		public Task<JsonResponse> Add(JObject data)
		{
			// For a table named "orders", qid here becomes "corders".
			var body = new JObject
			{
				["qid"] = "c" + _name,
				["args"] = data
			};

			return DbTools.UserDbQuery(body);
		}

		public Task<JsonResponse> BulkAdd(JArray items)
		{
			var body = new JObject();

			// Each item becomes its own qid/args operation, and all are sent in one bulk request;
			// an empty array sends an empty "items" list.
			var iter = new JArray();
			foreach (var item in items)
			{
				var operation = new JObject
				{
					["qid"] = "c" + _name,
					["args"] = item
				};

				iter.Add(operation);
			}
			body["items"] = iter;

			return DbTools.UserDbQueryBulk(body);
		}

		public Task<JsonResponse> Read(string where = null)
		{
			var body = new JObject
			{
				["qid"] = "r" + _name
			};

			// A null or empty filter leaves "where" out of the body entirely.
			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}

		public Task<JsonResponse> Update(JObject data, string where = null)
		{
			var body = new JObject
			{
				["qid"] = "u" + _name,
				["args"] = data
			};

			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}

		public Task<JsonResponse> Delete(string where = null)
		{
			var body = new JObject
			{
				["qid"] = "d" + _name
			};

			// With no filter, the body carries only qid.
			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}
	}
}
