using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// A command (button) offered next to a property or in the select script editor. New commands
    /// are enabled and visible.
    /// </summary>
    [DataContract]
    public class CommandInfo
    {
        public CommandInfo(string id, string displayName, string description)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            Behaviour = new CommandBehaviour();
            IsEnabled = true;
            IsVisible = true;
        }

        [DataMember(Name = "id")]
        public string Id { get; private set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; private set; }

        [DataMember(Name = "description")]
        public string Description { get; private set; }

        [DataMember(Name = "behaviour")]
        public CommandBehaviour Behaviour { get; private set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "isVisible")]
        public bool IsVisible { get; set; }
    }

    /// <summary>
    /// OAuth: the command runs an OAuth sign-in; Wait: the caller waits for the command to finish.
    /// </summary>
    [DataContract]
    public class CommandBehaviour
    {
        [DataMember(Name = "oauth")]
        public bool OAuth { get; set; }

        [DataMember(Name = "wait")]
        public bool Wait { get; set; }
    }
}
