/*
 * A property model built only from its texts, group, style and optional value. PropertyModel
 * receives null for the attribute conditions and for the next argument, and 0 for the one after.
 */
namespace LormeNix.Common.Windows.Models
{
	public class EmptyPropertyModel : PropertyModel
	{
	    public EmptyPropertyModel(
	        string name,
	        string displayName,
	        string description,
	        string groupName,
	        string styleName,
	        string value = null)
	        : base(
	            name,
	            displayName,
	            description,
	            groupName,
	            styleName,
	            null,
	            null,
	            0,
	            value)
	    {
	    }
	}
}
