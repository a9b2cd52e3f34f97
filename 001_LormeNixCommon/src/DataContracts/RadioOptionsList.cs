/*
 * Holds the ordered choices of a radio-button group. The list starts empty and can be added to but
 * not replaced.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public class RadioOptionsList
    {
        public RadioOptionsList()
        {
            Options = new List<RadioOption>();
        }
        [DataMember(Name = "options")]
        public List<RadioOption> Options { get; private set; }
    }
}
