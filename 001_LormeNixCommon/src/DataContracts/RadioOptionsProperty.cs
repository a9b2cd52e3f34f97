/*
 * A property whose input is a radio-button group, carrying its choices alongside the usual
 * property fields.
 */
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public class RadioOptionsProperty : Property
    {
        public RadioOptionsProperty(string name, string displayName, RadioOptionsList options) : base(name, displayName)
        {
            OptionsList = options;
        }

        [DataMember(Name = "optionsList")]
        public RadioOptionsList OptionsList { get; private set; }

        internal override Property Clone()
        {
            // The clone gets the same RadioOptionsList instance, so the choices are shared between
            // the two objects, not copied.
            var clonedProperty = new RadioOptionsProperty(Name, DisplayName, OptionsList);
            // The base SetFields copies the common fields, including a fresh clone of each
            // sub-property.
            base.SetFields(clonedProperty);
            SetFields(clonedProperty);
            return clonedProperty;
        }

        protected void SetFields(RadioOptionsProperty target)
        {
        }
    }
}
