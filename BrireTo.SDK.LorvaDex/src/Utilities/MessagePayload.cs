/*
 * Immutable notification carrying a name plus either a text message or an object, chosen by
 * constructor, and the one not given stays null. A string second argument selects the string
 * overload.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class MessagePayload
    {
        #region ctors
        public MessagePayload(string notification)
        {
            Notification = notification;
        }

        public MessagePayload(string notification, string message)
        {
            Notification = notification;
            Message = message;
        }

        public MessagePayload(string notification, object messageObj)
        {
            Notification = notification;
            MessageObj = messageObj;
        }
        #endregion ctors

        public String Notification { get; }

        public String Message { get; }

        public Object MessageObj { get; }
    }
}
