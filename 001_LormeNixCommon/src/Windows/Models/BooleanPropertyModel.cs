/*
 * Wraps a property whose string Value encodes a boolean, keeping BooleanValue and Value in step.
 * Reading parses Value as an integer or a bool, and writes store "1" or "0".
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
    public class BooleanPropertyModel : PropertyModel 
    {
        private bool _booleanValue;

        public BooleanPropertyModel(string name, string displayName, string description, string groupName, string styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, List<PropertyModel> subPropertyModelList, string value = null) : base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, subPropertyModelList, value: value)
        {
            int intValue;
            // An integer maps by sign: "5" becomes true, while "0" or "-1" becomes false. Only the
            // true case goes through the setter, so Value is rewritten to "1"; in the false case
            // the original text stays.
            if (int.TryParse(Value, out intValue))
            {
                BooleanValue = intValue > 0;
                return;
            }
            // Other text goes through bool.TryParse, so anything other than "true" or "false"
            // gives false. The field is set directly here, so the following assignment sees no
            // change and Value keeps its original text.
            bool.TryParse(Value, out  _booleanValue);
            BooleanValue = _booleanValue;
        }

        public bool BooleanValue {
            get { return _booleanValue; }
            set {
                if (_booleanValue != value)
                {
                    _booleanValue = value;
                    this.Value = _booleanValue ? "1" : "0";
                    OnPropertyChanged(nameof(BooleanValue));
                }
            }
        }

        public override object GetValueAsObject()
        {
            return BooleanValue;
        }

    }
}
