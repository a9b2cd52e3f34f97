using System.Runtime.Serialization;

namespace LormeNix.Common.JSON
{
    /// <summary>
    /// A name in a list answered to the client, for example an owner.
    /// </summary>
    [DataContract]
    public class NamedItem
    {
        public NamedItem(string name)
        {
            Name = name;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }
    }
}
