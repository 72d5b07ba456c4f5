/*
 * Opens four tables over one connection and offers filter-string deletes, an alert insert and
 * named user queries. Every method returns the database task without awaiting it.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class UsersDbAccess
    {
        public DbTable ScheduleTable { get; private set; }
        public DbTable TriggersTable { get; private set; }
        public DbTable AlertsTable { get; private set; }
        public DbTable UsersTable { get; private set; }

        public UsersDbAccess(ILDConnection conn)
        {
            ScheduleTable = new DbTable("Schedules", conn);
            TriggersTable = new DbTable("Triggers", conn);
            AlertsTable = new DbTable("Alerts", conn);
            UsersTable = new DbTable("Users", conn);
        }

        //---- Schedule 
        public Task<JsonResponse> ScheduleTableDelete(string id)
        {
            // id is placed into the filter text unchanged; for example "7" gives "Id == 7".
            return ScheduleTable.Delete($"Id == {id}");
        }

        public Task<JsonResponse> ScheduleTableDeleteExcpDay(string id)
        {
            return ScheduleTable.Delete($"DoWDate == {id}");
        }

        public Task<JsonResponse> ScheduleTableDeleteAll()
        {
            // "Id > 0" serves as the match-all condition, so only rows with a positive Id are
            // deleted.
            return ScheduleTable.Delete("Id > 0");
        }

        //-------- Triggers 
        public Task<JsonResponse> TriggersTableDelete(string id)
        {
            return TriggersTable.Delete($"Id == {id}");
        }

        public Task<JsonResponse> TriggersTableDeleteAll()
        {
            return TriggersTable.Delete("Id > 0");
        }

       //-------- Alerts
        public Task<JsonResponse> AlertsTableAddfunction(string scheduleId, string userId)
        {
            var data = new JObject
            {
                ["ScheduleId"] = scheduleId,
                ["UserId"] = userId
            };
            return AlertsTable.Add(data);
        }

        public Task<JsonResponse> AlertsTableDelete(string scheduleId, string userId)
        {
            // Deletes only the rows that match both the schedule and the user.
            return AlertsTable.Delete($"ScheduleId == {scheduleId} AND UserId == {userId}");
        }

        public Task<JsonResponse> AlertsTableDeleteAll()
        {
            return AlertsTable.Delete("Id > 0");
        }

        //--- Users
        public Task<JsonResponse> ListUsers()
        {
            // Listing and counting send a qid through UserDbQuery, while user creation sends a
            // command name through SendQuery.
            var data = new JObject { ["qid"] = "ListUsers" };
            return UsersTable.DbTools.UserDbQuery(data);
        }

        public Task<JsonResponse> CreateUser(JObject user)
        {
            // Rewrites Id and Perm in the caller's JObject as numbers. Non-numeric values make
            // Convert throw. In the default unchecked context a Perm of -1 becomes 4294967295.
            user["Id"] = Convert.ToUInt64(user["Id"]);
            user["Perm"] = (uint)Convert.ToInt64(user["Perm"]);
            return UsersTable.DbTools.SendQuery("createUser", user);
        }

        public Task<JsonResponse> CreateUsers(JObject users)
        {
            // Sends the batch as given, without the numeric conversion CreateUser applies.
            return UsersTable.DbTools.SendQuery("createUsers", users);
        }

        public Task<JsonResponse> GetCounts()
        {
            JObject data = new JObject{ ["qid"] = "GetCounts" }; 
            return UsersTable.DbTools.UserDbQuery(data);                        
        }
    }
}
