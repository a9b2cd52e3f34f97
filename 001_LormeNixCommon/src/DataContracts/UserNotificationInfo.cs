/*
 * Holds a notification's title and description. Both are set once through the constructor and
 * serialized under the lowercase data member names "title" and "description".
 */
using LormeNix.Common.Metadata;
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
	[Serializable]
	[DataContract]
	public class UserNotificationInfo : IUserNotificationInfo
	{
        public UserNotificationInfo(string title, string description)
        {
            Title = title;
            Description = description;
        }
        [DataMember(Name = "title")]
        public string Title { get; private set; }

        [DataMember(Name = "description")]
        public string Description { get; private set; }
    }
}
