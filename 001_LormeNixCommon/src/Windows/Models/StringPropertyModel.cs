/*
 * A property model for string values that forwards its name, display text, description, group,
 * style, condition metadata and optional initial value to PropertyModel.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Properties;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.Windows.Models
{
    public class StringPropertyModel : PropertyModel
    { 
        /// <summary>
        /// Passes null and 0 for the two base parameters between the condition list and the value;
        /// the value defaults to null.
        /// </summary>
        public StringPropertyModel( string name,
                             string displayName,
                             string description,
                             string groupName,
                             string styleName,
                             List<AttributeConditionMetadata> attributeConditionMetadataList,
                             string value = null )
            : base( name, displayName, description, groupName, styleName, attributeConditionMetadataList, null, 0, value )
        {
        }
    }
}
