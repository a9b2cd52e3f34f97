/*
 * Declares the select prerequisite kinds, and a notification contract whose title and description
 * serialize as title and description.
 */
using System.Runtime.Serialization;

namespace LormeNix.Common.Metadata
{
    public enum SelectPrerequisiteType
    {
        None,
        Database,
        Owner,
        DatabaseAndOwner,
        Custom
    }

    public interface IUserNotificationInfo
    {
        [DataMember(Name = "title")]
        string Title { get; }

        [DataMember(Name = "description")]
        string Description { get; }
    }
}
